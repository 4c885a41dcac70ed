// Stand-in for the WebView2 renderer (Microsoft.Web.WebView2), which does not run under Mono.
// It has only the members the program calls. The page it stands for is a console:
// - setting Source fetches that URL over HTTP, then raises NavigationCompleted on the UI thread;
// - each line read from standard input is raised as WebMessageReceived on the UI thread, as the
//   page's window.chrome.webview.postMessage would;
// - ExecuteScriptAsync writes the script as one line to standard output and returns "null".
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        public CoreWebView2WebMessageReceivedEventArgs(string message)
        {
            this.message = message;
        }

        public string TryGetWebMessageAsString()
        {
            return message;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
    }

    public class WebView2 : Control, ISupportInitialize
    {
        private static readonly HttpClient http = new HttpClient();
        private SynchronizationContext uiContext;
        private Uri source;

        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public double ZoomFactor { get; set; } = 1;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        /// <summary>
        /// Makes the core and starts reading the page's messages from standard input.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                uiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
                CoreWebView2 = new CoreWebView2();
                Thread reader = new Thread(readMessages) { IsBackground = true, Name = "WebView2 messages" };
                reader.Start();
            }
            return Task.CompletedTask;
        }

        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                _ = navigate(value);
            }
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.Out.WriteLine(javaScript.Replace("\r", " ").Replace("\n", " "));
            Console.Out.Flush();
            return Task.FromResult("null");
        }

        /// <summary>
        /// Loads the page; as in the real control, NavigationCompleted follows a failed load too.
        /// </summary>
        private async Task navigate(Uri uri)
        {
            try
            {
                (await http.GetAsync(uri)).Dispose();
            }
            catch (HttpRequestException)
            {
            }
            uiContext.Post(_ => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()), null);
        }

        private void readMessages()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                string message = line;
                uiContext.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message)), null);
            }
        }
    }
}
