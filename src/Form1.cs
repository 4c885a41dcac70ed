/*
 * Hosts the app's web UI in a window that lives in the tray. On construction it starts a local
 * HTTP server on port 61907, creates a WebView2 with its browser data folder cleared, and points
 * it at that server; after each completed navigation it runs StartUp.run. The page talks back
 * through web messages made of a command name plus an optional JSON payload, which
 * RegisterJSListenersAsync dispatches to Setup, Shares, RemoteAccess and others; replies go back
 * as calls to window functions through the web view shared in AppData. Closing or minimizing hides
 * the window instead of exiting, and remote access status polling is paused while it is hidden and
 * resumed on restore.
 */
using System;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Reflection;
using System.Drawing;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System.Runtime.InteropServices;


namespace Jellyfish_Connect
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Becomes true once the HttpServer constructor returns without throwing; the retry loop
        /// stops on it, and the web view setup is skipped while it is false.
        /// </summary>
        private bool serverStarted = false;
        private readonly System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));

        public Microsoft.Web.WebView2.WinForms.WebView2 webview;
        /// <summary>
        /// Stays null when every start attempt fails, in which case the Stop call in ExitApp throws
        /// and the error is only logged.
        /// </summary>
        private HttpServer jfcServer;
        private NotifyIcon notifyIcon;

        private AppData appData = AppData.Instance;
        /// <summary>
        /// This instance is used only for the status polling timer. Its isOpen flag decides whether
        /// polling is paused on hide and resumed on show; the other remote access calls go through
        /// static members.
        /// </summary>
        private readonly RemoteAccess ra = new RemoteAccess();


        public Form1()
        {

            InitializeComponent();
            // The task is discarded, so the constructor does not wait for it. Everything up to the
            // first await, including the whole server retry loop, still runs before the
            // constructor continues.
            _ = this.InitializeAsync();

            this.StartPosition = FormStartPosition.Manual;
            // Finds the screen that holds the form's current location and moves the window to its
            // top-right corner, 50 pixels in. For bounds 0,0 to 1920x1080 and a width of 566, this
            // gives (1304, 50). If no screen contains the location, the position is left
            // unchanged.
            foreach (Screen s in Screen.AllScreens)
            {
                if (s.Bounds.Contains(this.Location))
                {
                    int margin = 50;
                    this.Location = new Point(s.Bounds.Right - this.Width - margin, s.Bounds.Top + margin);
                    break;
                }
            }
            this.Resize += new EventHandler(Form_Resize);
        }

        private void Form_Resize(object sender, EventArgs e)
        {

            // Minimizing hides the window entirely, so only the tray icon remains.
            if (WindowState.Equals(FormWindowState.Minimized))
            {
                this.Hide();
                this.ControlBox = false;
                this.MinimizeBox = false;

                // Polling stops with the backend reason while the window is hidden; the tray click
                // and Open handlers restart it.
                if (ra.isOpen)
                {
                    ra.stopTimer("backend");
                }
            }
            else
            {

                this.ControlBox = true;
                this.MinimizeBox = true;
                Icon = ((Icon)(resources.GetObject("$this.Icon")));
            }
            // Sizes the web view to the client area minus its offset. With the location (0, -3)
            // and a 550x690 client area, the web view becomes 550x693, so it still reaches the
            // bottom edge.
            this.webview.Size = this.ClientSize - new Size(this.webview.Location);
        }

        private void notifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // This is bound to MouseDown. A left press always restores the window, while a right
            // press acts only when the window is already normal.
            if (this.WindowState.Equals(FormWindowState.Normal) || e.Button == MouseButtons.Left)
            {
                // Restoring restarts remote access polling if that view is open, balancing the
                // stop done on minimize.
                if (this.WindowState.Equals(FormWindowState.Minimized) && ra.isOpen)
                {
                    ra.startTimer();
                }
                this.Show();
                this.WindowState = FormWindowState.Normal;
                // Lifts the window above others; Form_LostFocus clears TopMost again, so the
                // window does not stay pinned on top.
                this.TopMost = true;
            }
        }

        private void openMenuItem_Click(object sender, EventArgs e)
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
            this.TopMost = true;
            // Unlike the tray click, this starts polling whenever the remote access view is open,
            // not only when coming back from minimized.
            if (ra.isOpen)
            {
                ra.startTimer();
            }
        }

        /// <summary>
        /// The script call is skipped until the web view has been stored in AppData, by
        /// InitializeAsync or by the first completed navigation.
        /// </summary>
        private async void Form_GainFocus(object sender, System.EventArgs e)
        {
            this.TopMost = true;
            if (AppData.Instance.webView != null)
            {
                await AppData.Instance.webView.ExecuteScriptAsync("window.onFocusDidBecomeActive()");

            }
        }
        private void Form_LostFocus(object sender, System.EventArgs e)
        {
            this.TopMost = false;
        }

        /// <summary>
        /// Closing the window does not end the app; it is turned into a minimize so the app keeps
        /// running in the tray, and only the Exit menu item or Windows ending the session ends it.
        /// </summary>
        private void Form_Close(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.WindowsShutDown) return;
            this.WindowState = FormWindowState.Minimized;
            // Runs the minimize handling directly, so the window is hidden and polling is stopped
            // before the close is cancelled.
            this.Form_Resize(sender, e);
            e.Cancel = true;
        }
        private void ExitApp(Object sender, EventArgs e)
        {
            try
            {
                // The return inside try does not skip finally, so the exit below is reached
                // whether Stop succeeds or throws.
                jfcServer.Stop();
                return;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.LogWrite("Failed to stop connect server with error: " + ex.Message);
            }
            finally
            {
                // Exit is requested only while this thread runs a message loop; otherwise the
                // method ends after the attempt to stop the server.
                if (Application.MessageLoop)
                {
                    notifyIcon.Visible = false;
                    Dispose(true);
                    Application.Exit();
                }
            }
        }

        async Task InitializeAsync()
        {
            LogWriter.Instance.LogWrite("◆ ◆ ◆ Jellyfish-Connect | version " + AppData.appVersion + "-" + AppData.buildVersion + " | " + AppData.operatingSystemName + " ◆ ◆ ◆");

            int attempts = 0;
            string lastError = "";
            // The loop exits once the server is constructed or after five failed constructions;
            // after the fifth the finally block calls stopApp, which shows a message, and the rest
            // of the start is skipped.
            while (!serverStarted && attempts <= 4)
            {
                try
                {
                    // Serves the server folder next to the executing assembly on port 61907, the
                    // same port the web view navigates to.
                    this.jfcServer = new HttpServer(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\server", 61907);
                    serverStarted = true;
                    continue;
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    LogWriter.Instance.LogWrite("Failed to start server with error: " + ex.Message);

                }
                finally
                {
                    // This check runs in finally even after a successful start, because continue
                    // still passes through finally, so it also asks that the server did not start.
                    if (attempts > 3 && !serverStarted)
                    {
                        string errorMsg = "Failed to start the server application with error " + lastError;
                        stopApp(errorMsg);
                        attempts++;

                    }
                    else if (!serverStarted)
                    {
                        // The count is logged before it is incremented, so the four retry messages
                        // read retrying(0) to retrying(3).
                        LogWriter.Instance.LogWrite(string.Format("Failed to start local http server, retrying({0})...", attempts));
                        attempts++;

                    }
                }
            }
            // A failed start has already gone through stopApp, so here only the web view setup is
            // skipped.
            if (!serverStarted) return;
            try
            {
                CoreWebView2Environment env = null;
                CoreWebView2EnvironmentOptions options = null;
                string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jellyfish Connect");

                string pathToRemove = dataFolder + @"\EBWebView";
                // The folder is removed before the environment is created over the same data
                // folder, so each start begins with empty browser data.
                if (Directory.Exists(pathToRemove)) Directory.Delete(pathToRemove, true); //clear browser cache

                LogWriter.Instance.LogWrite("Creating webview in: " + dataFolder);
                env = await CoreWebView2Environment.CreateAsync(null, dataFolder, options);
                // This must finish before CoreWebView2 is used below, because that property stays
                // null until initialization completes.
                await this.webview.EnsureCoreWebView2Async(env);

                //Set up event handlers for the Webview2 web view.
                this.webview.NavigationCompleted += new EventHandler<CoreWebView2NavigationCompletedEventArgs>(this.WebView2Control_NavigationCompleted);
                this.webview.WebMessageReceived += new EventHandler<CoreWebView2WebMessageReceivedEventArgs>(RegisterJSListenersAsync);

                //Navigate to the web app served by the local server.
                this.webview.Source = new Uri("http://localhost:61907", UriKind.Absolute);
                this.webview.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Stores the web view right away for code that runs before the first navigation
                // completes; NavigationCompleted assigns it again anyway.
                if (appData.webView == null)
                {
                    LogWriter.Instance.LogWrite("Attaching webview synchronously");
                    appData.webView = webview;
                }
            }
            catch (Exception ex)
            {
                string errorMsg = "Failed to initialize webview with error: " + ex.Message;
                LogWriter.Instance.LogWrite(errorMsg);
                // A failure anywhere from removing the cache to setting up navigation ends the app
                // through stopApp.
                stopApp(errorMsg);
            }
        }

        private static void openServerPage(string url)
        {
            // Only absolute http URLs that have a host are opened in the default browser; https
            // and other schemes are ignored. An empty address yields a URL with no host and is
            // rejected.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri pageUri) && pageUri.Scheme == Uri.UriSchemeHttp && !string.IsNullOrEmpty(pageUri.Host))
            {
                System.Diagnostics.Process.Start(pageUri.AbsoluteUri);
            }
        }

        private void stopApp(string errorMsg)
        {
            System.Windows.Forms.MessageBox.Show(errorMsg + " Please restart the Jellyfish Connect app.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            // Leaves through the same path as the tray Exit item once the blocking message box is
            // dismissed.
            this.ExitApp(new Object(), new EventArgs());
        }

        /// <summary>
        /// Runs after every completed navigation, including reloads, so StartUp.run repeats on each
        /// page load after the shared references are refreshed.
        /// </summary>
        private async void WebView2Control_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            appData.webView = webview;
            appData.webViewForm = this;

            await StartUp.run();
        }

        private async void RegisterJSListenersAsync(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {

            // A message is a command name, optionally followed by a space and a payload. For
            // example, mountShare is followed by a JSON object that holds service and share.
            string message = e.TryGetWebMessageAsString();
            string rawMsg = "";
            JObject jsonParam = new JObject();

            // Without a space, the whole message is the command, and jsonParam stays an empty
            // object.
            int index = message.IndexOf(' ');
            if (index >= 0)
            {
                try
                {
                    jsonParam = JsonConvert.DeserializeObject<JObject>(message.Substring(index + 1));

                }
                catch (Exception ex)
                {
                    // A payload that is valid JSON but not an object lands here. For example,
                    // setViewId "advanced" gives rawMsg advanced. Other parse errors leave
                    // jsonParam and rawMsg empty.
                    if (ex.Message.ToLower().Contains("unable to cast")){
                        rawMsg = message.Substring(index + 1).Trim(new char[] { '"' });
                    }
                }
                message = message.Substring(0, index);
                
                
            }


            #region Handlers
            switch (message)
            {
                case "goToLogs":
                    LogWriter.Instance.openLogFolder();
                    break;
                case "logError":
                    LogWriter.Instance.LogWrite("logError: JS Error: " + jsonParam);
                    break;
                case "logger":
                    LogWriter.Instance.LogWrite(String.Format("Frontend log: {0}", jsonParam["data"]));
                    break;
                case "gotoUpdates":
                    System.Diagnostics.Process.Start("https://support.lumaforge.com/jellyfish-connect-for-windows");
                    break;
                case "setViewId":
                    AppData.angularViewID = rawMsg;
                    // Only the advanced view triggers an immediate remote access push; any other
                    // id is just stored.
                    switch (AppData.angularViewID)
                    {
                        case "advanced":
                            RemoteAccess.syncFrontEnd();
                            break;
                    }
                    break;

                //setup command handlers
                case "getServices":
                    await Setup.getServices();
                    break;
                case "connectService":
                    await Setup.connectServiceAsync(jsonParam);
                    break;
                case "connectRemoteService":
                    await Setup.connectServiceAsync(jsonParam);
                    break;
                case "connectServiceManually":
                    await Setup.runManualSetupAsync(jsonParam);
                    break;
                case "disconnectService":
                    Setup.disconnectService(jsonParam);
                    break;
                case "openNetworkPreferences":
                    ProcessStartInfo startInfo = new ProcessStartInfo("NCPA.cpl") { UseShellExecute = true };
                    _ = Process.Start(startInfo);
                    break;
                case "getNetworkInterfaces":
                    await NetworkInterfaces.getNetworkInterfaces();
                    break;
                case "updateServiceHostname":
                    await SyberioServerCommunication.Instance.updateServiceHostname((JObject)jsonParam["service"], (JArray)jsonParam["mountedShares"]);
                    break;

                //drive command handlers
                case "getShareProps":
                    // A missing key casts to null, and that null is passed on unchanged.
                    JObject service = (JObject)jsonParam["service"];
                    JArray shares = (JArray)jsonParam["shares"];
                    await Shares.getSharePropsAsync(service, shares);
                    break;
                case "mountShare":
                    await Shares.mountShare((JObject)jsonParam["service"], (JObject)jsonParam["share"]);
                    break;
                case "openShareWindow":
                    Shares.openSelectedShare(jsonParam["name"].ToString());
                    break;
                case "resetServiceAuthUser":
                    Shares.removeUserCredentials((JObject)jsonParam["service"]);
                    break;
                case "selectShare":
                    Shares.openSelectedShare(jsonParam["name"].ToString());
                    break;
                case "setAutoMountShare":
                    Shares.setAutoMountShare((JObject)jsonParam["service"], (JObject)jsonParam["share"]);
                    break;
                case "setPinnedShare":
                    Shares.setPinnedShare((JObject)jsonParam["service"], (JObject)jsonParam["share"]);
                    break;
                case "storeServiceAuthUser":
                    Shares.storeUserCredentials((JObject)jsonParam["service"], (JObject)jsonParam["user"]);
                    break;
                case "unmountShare":
                    await Shares.unmountShare((JObject)jsonParam["service"], (JObject)jsonParam["share"]);
                    break;

                //browser command handlers
                case "gotoJellyfishManager":
                    openServerPage(string.Format("http://{0}/", jsonParam["address"]));
                    break;
                case "gotoJellyfishMediaEngine":
                    openServerPage(string.Format("http://{0}/media", jsonParam["address"]));
                    break;

                case "gotoSupportPortal":
                    System.Diagnostics.Process.Start("https://support.lumaforge.com/");
                    break;

                //undocumented command handlers
                case "goToUpdates":
                    System.Diagnostics.Process.Start("https://download.ixdefen.com/jellyfish/connect/windows");
                    break;

                case "goToUpdatesPage":
                    System.Diagnostics.Process.Start("https://www.ixdefen.com/support/jellyfish/jellyfish-connect-for-windows");

                    break;
                case "openAppUrl":
                    // Interpolation turns a missing url into an empty string, which fails
                    // TryCreate, so nothing opens.
                    string appUrl = $"{jsonParam["url"]}";
                    if (Uri.TryCreate(appUrl, UriKind.Absolute, out Uri appUri) && (appUri.Scheme == Uri.UriSchemeHttp || appUri.Scheme == Uri.UriSchemeHttps))
                    {
                        System.Diagnostics.Process.Start(appUrl);
                    }
                    break;


                case "getLaunchOnStartup":
                    // Produces JSON such as {"data":true} and passes it to the page inside a
                    // single-quoted script string.
                    String onboot = JsonConvert.SerializeObject(new { data = AppData.launchOnStartup });
                    _ = await appData.webView.ExecuteScriptAsync("window.onGetLaunchOnStartupComplete('" + onboot + "')");

                    break;


                case "setLaunchOnStartup":
                    try
                    {
                        // The cast throws when isOn is missing or is not a boolean. That failure,
                        // and any failure in the setter, is reported to the page through the error
                        // callback instead of the success one.
                        AppData.launchOnStartup = (Boolean)jsonParam["isOn"];
                        string str = JsonConvert.SerializeObject(jsonParam);
                        // On success, the whole received payload is echoed back.
                        _ = await appData.webView.ExecuteScriptAsync("window.onSetLaunchOnStartupComplete('" + str + "')");
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.LogWrite("Failed to update launch on startup with error:\n" + ex.Message);
                        JObject data = new JObject
                        {
                            ["err"] = ex.Message
                        };
                        string str = JsonConvert.SerializeObject(data);
                        _ = await appData.webView.ExecuteScriptAsync("window.onSetLaunchOnStartupError('" + str + "')");
                    }
                    break;
                case "copyRemoteAccessHostIdToClipboard":
                    RemoteAccess.copyRemoteAccessHostIdToClipboard();
                    break;

                case "installRemoteAccess":
                    await RemoteAccess.installZeroTier();
                    break;
                case "uninstallRemoteAccess":
                    await RemoteAccess.uninstallZeroTier();
                    break;
                case "connectToRemoteAccessNetwork":
                    RemoteAccess.connectToZeroTierNetwork(jsonParam["networkId"].ToString());
                    break;
                case "disconnectFromRemoteAccessNetwork":
                    RemoteAccess.disconnectFromZeroTierNetwork(jsonParam["networkId"].ToString());
                    break;
                case "getRemoteAccessStatus":
                    RemoteAccess.syncFrontEnd();
                    // Pushes the current state at once and then starts polling.
                    // stopGettingRemoteAccessStatus stops it with the frontend reason, in contrast
                    // to the backend reason used on minimize.
                    ra.startTimer();
                    break;
                case "stopGettingRemoteAccessStatus":
                    ra.stopTimer("frontend");
                    break;

                default:
                    // Unknown commands are logged by name, and nothing is sent back to the page.
                    LogWriter.Instance.LogWrite("Front end handler '" + message + "' not handled");
                    break;
            }

            #endregion
        }
    }

}
