/*
 * Holds the application's shared state: a lazily created singleton carrying the WebView2 control
 * and its hosting form, plus static properties that read and write user settings, report version
 * strings and manage a Windows scheduled task for starting at logon. Most setters save
 * Properties.Settings.Default straight away, and the string getters fall back to a fixed default
 * when the stored text is blank. syncFrontEnd combines the version properties into JSON and hands
 * it to the page, so webView must be assigned before it runs.
 */
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32.TaskScheduler;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Jellyfish_Connect
{
    public sealed class AppData
    {
        private AppData()
        {
        }
        public static AppData Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        /// <summary>
        /// Lazy&lt;T&gt; creates the instance thread-safely by default, so every caller of Instance
        /// gets the same object, built on first access.
        /// </summary>
        private static readonly Lazy<AppData> lazy =
            new Lazy<AppData>(() => new AppData());


        // Properties
        public WebView2 webView { get; set; }
        public Form webViewForm { get; set; }

        public bool preventFormFromHiding { get; set; }

        /// <summary>
        /// Hard-coded false, so LogWriter writes its format without the member name.
        /// </summary>
        public bool isDebug
        {
            get
            {
                return false;
            }
        }

        public static string appVersion
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return String.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
        }
            
        public static string buildVersion
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version.Revision.ToString();
            }
        }
            
        public static string operatingSystemName
        {
            get
            {
                // ComputerInfo from the VisualBasic library supplies the full OS product name.
                return new ComputerInfo().OSFullName;
            }
        }

        public static bool startupWithAutomount
        {
            get
            {
                // Any failure reading or casting the setting, such as a missing key, yields true,
                // so automount counts as on.
                try
                {
                    return (bool)Properties.Settings.Default["startupWithAutomount"];
                }
                catch
                {
                    return true;
                }
            }
            set
            {
                Properties.Settings.Default["startupWithAutomount"] = value;
                Properties.Settings.Default.Save();
            }
        }

        public static String angularViewID
        {
            get; set;
        }


        public async static System.Threading.Tasks.Task syncFrontEnd()
        {
            String results = JsonConvert.SerializeObject(new{
                appVersion = appVersion,
                buildVersion = buildVersion,
                os = "windows"
            });

            LogWriter.Instance.LogWrite("System Info: " + results);

            // The JSON goes to the page as a single-quoted string that the page must parse; it
            // holds only version digits, dots and fixed text.
            await AppData.Instance.webView.ExecuteScriptAsync("window.onGetAppInfo('" + results + "')");
        }



        public static bool launchOnStartup
        {
            get
            {
                try
                {

                    
                    // Passing true makes FindTask search subfolders as well; the name matches the
                    // one the setter registers in the root folder.
                    Microsoft.Win32.TaskScheduler.Task t =
                      TaskService.Instance.FindTask("Jellyfish Connect", true);
                    if (t != null)
                    {
                        // IsActive depends on the task being enabled, not just present, so a
                        // disabled task reads as false.
                        return TaskService.Instance.GetTask("Jellyfish Connect").IsActive;
                    }
                    else
                    {
                        // With no task registered, the stored flag is reset to false and saved,
                        // keeping the setting in step with the scheduler.
                        Properties.Settings.Default["launchOnStartup"] = false;
                        Properties.Settings.Default.Save();
                    }


                    return false;

                }
                catch
                {
                    // Any scheduler error, such as lacking access, reads as not launching on
                    // startup.
                    return false;
                }
            }

            set
            {
                try
                {

                    // The flag changes in memory first but is saved only after the task work; if
                    // that work throws, Save is skipped and the exception reaches the caller.
                    Properties.Settings.Default["launchOnStartup"] = value;

                    // Check to see if available
                    if (value == true)
                    {
                        Microsoft.Win32.TaskScheduler.Task t =
                        TaskService.Instance.FindTask("Jellyfish Connect", true);

                        if (t == null)
                        {

                            // New Task
                            TaskDefinition td = TaskService.Instance.NewTask();

                            td.RegistrationInfo.Description = "Jellyfish Connect Startup";
                            // Highest run level makes the scheduled launch start the program
                            // elevated.
                            td.Principal.RunLevel = TaskRunLevel.Highest;

                            LogonTrigger lt = new LogonTrigger();
                            lt.UserId = Environment.UserName;
                            // Fires only at logon of the current user, 30 seconds after sign-in.
                            lt.Delay = TimeSpan.FromSeconds(30);

                            // Add Trigger
                            td.Triggers.Add(lt);

                            // Add Action
                            td.Actions.Add(new ExecAction(Assembly.GetEntryAssembly().Location));

                            // Register task
                            TaskService.Instance.RootFolder.RegisterTaskDefinition(
                              "Jellyfish Connect", td);

                        }
                        else
                        {
                            // Enable
                            Microsoft.Win32.TaskScheduler.TaskService.Instance.GetTask("Jellyfish Connect").Enabled = true;
                        }
                    }
                    else
                    {
                        // With no task yet there is nothing to turn off.
                        Microsoft.Win32.TaskScheduler.Task t = TaskService.Instance.GetTask("Jellyfish Connect");
                        if (t != null) t.Enabled = false;
                    }

                    Properties.Settings.Default.Save();
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }


        public static string serverIpAddressOverride
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Properties.Settings.Default["serverIpAddressOverride"].ToString()))
                {
                    return Properties.Settings.Default["serverIpAddressOverride"].ToString();
                }
                return "0.0.0.0";
              
            }
            set
            {
                Properties.Settings.Default["serverIpAddressOverride"] = value;
                Properties.Settings.Default.Save();
            }
        }

        public static string serverIdOverride
        {
            get
            {

                if (!String.IsNullOrWhiteSpace(Properties.Settings.Default["serverIdOverride"].ToString()))
                {
                    return Properties.Settings.Default["serverIdOverride"].ToString();
                }
                // Default ID returned whenever no override text is stored.
                return "250";

            }
            set
            {
                Properties.Settings.Default["serverIdOverride"] = value;
                Properties.Settings.Default.Save();
            }
        }

        public static string serverIpIdOverrideType
        {
            get
            {
                // Blank gives "serverIp"; other values are returned as stored and are not checked
                // against a fixed set.
                if (!String.IsNullOrWhiteSpace(Properties.Settings.Default["serverIpIdOverrideType"].ToString()))
                {
                    return Properties.Settings.Default["serverIpIdOverrideType"].ToString();
                }
                return "serverIp";
            }
            set
            {
                Properties.Settings.Default["serverIpIdOverrideType"] = value;
                Properties.Settings.Default.Save();
            }
        }

        public static string netmaskOverride
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(Properties.Settings.Default["netmaskOverride"].ToString()))
                {
                    return Properties.Settings.Default["netmaskOverride"].ToString();
                }
                // Falls back to a /24 mask when nothing is stored.
                return "255.255.255.0";
            }
            set
            {
                Properties.Settings.Default["netmaskOverride"] = value;
                Properties.Settings.Default.Save();
            }
        }

        public static string networkInterfaceType
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(Properties.Settings.Default["networkInterfaceType"].ToString()))
                {
                    return Properties.Settings.Default["networkInterfaceType"].ToString();
                }
                // Falls back to "direct" when nothing is stored.
                return "direct";
            }
            set
            {
                Properties.Settings.Default["networkInterfaceType"] = value;
                Properties.Settings.Default.Save();
            }
        }

        public static string connectedServerIp
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(Properties.Settings.Default["connectedServerIp"].ToString()))
                {
                    return Properties.Settings.Default["connectedServerIp"].ToString();
                }
                return "0.0.0.0";
            }
            set
            {
                Properties.Settings.Default["connectedServerIp"] = value;
                Properties.Settings.Default.Save();
            }
        }



        public static bool smbOn
        {
            get
            {
                String str = Properties.Settings.Default["smbOn"].ToString();
                // Blank text counts as on; otherwise the stored value is cast to bool, so only a
                // stored false reads as off.
                if (String.IsNullOrWhiteSpace(str) || (bool) Properties.Settings.Default["smbOn"])
                {
                    return true;
                } else
                {
                    return false;
                }
                
            }
            set
            {
                Properties.Settings.Default["smbOn"] = value;
                Properties.Settings.Default.Save();
            }
        }
    }
}
