/*
 * Tests the started application from outside, sharing one App fixture through the "app"
 * collection. They fetch the page served on port 61907 and read the output App recorded at start.
 * They count the failed server tries of a second Form1 started on the same port, and drive
 * OnFormClosing and command messages on the UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jellyfish_Connect.Tests
{
    [Collection("app")]
    public class StartTests
    {
        private readonly App app;

        public StartTests(App app)
        {
            this.app = app;
        }

        [Fact]
        public async Task startServesThePageAndStartsItsSession()
        {
            using (HttpClient client = new HttpClient())
            {
                HttpResponseMessage page = await client.GetAsync("http://localhost:61907/");
                Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
                Assert.Contains("window.chrome.webview.postMessage", await page.Content.ReadAsStringAsync());
                // Any path the server does not serve must return 404.
                Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("http://localhost:61907/missing.js")).StatusCode);
            }

            string started = app.startOutput;
            Assert.Equal("windows", (string)App.argument(started, "onGetAppInfo")["os"]);
            JArray adapters = (JArray)App.argument(started, "onGetNetworkInterfaces");
            Assert.Contains(adapters, a => (string)a["serviceName"] == "jfc0" && a["ipAddress"].Values<string>().SequenceEqual(new[] { "192.168.77.1" }));
            // IndexOf returns -1 when the hideAppLoader call is absent, so this fails unless the
            // loader is hidden after the adapter list was sent.
            Assert.True(started.IndexOf("window.hideAppLoader('')") > started.IndexOf("window.onGetNetworkInterfaces("));
        }

        [Fact]
        public void aStartWhoseServerCannotStartGivesUpAfterFiveTries()
        {
            // Marks where this test's output begins, so the count below ignores earlier starts.
            int from = app.mark;
            Thread second = new Thread(() => new Form1().Dispose()) { IsBackground = true };
            // Form1 is a WinForms form, which needs a single-threaded apartment thread.
            second.SetApartmentState(ApartmentState.STA);
            second.Start();

            // The port is the first start's, so each try fails; each message box is closed, and a
            // start that shows a second one is stopped.
            int boxes = 0;
            Stopwatch waited = Stopwatch.StartNew();
            // Polls every 100 ms until the second start ends or 60 seconds pass.
            while (!second.Join(100) && waited.Elapsed < TimeSpan.FromSeconds(60))
            {
                // ToList copies the open forms first, because closing one changes
                // Application.OpenForms during the loop; Invoke runs Close on the thread that owns
                // the box.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is Form1)).ToList())
                {
                    box.Invoke((Action)box.Close);
                    boxes++;
                }
                if (boxes > 1) second.Abort();
            }
            Assert.Equal(1, boxes);
            // Exactly five failure lines must follow the mark, one for each try.
            Assert.Equal(5, app.startOutput.Substring(from).Split('\n').Count(l => l.StartsWith("Failed to start server with error")));
        }

        [Fact]
        public void closingTheWindowIsCancelledUnlessWindowsEndsTheSession()
        {
            foreach (CloseReason reason in new[] { CloseReason.WindowsShutDown, CloseReason.UserClosing })
            {
                FormClosingEventArgs closing = new FormClosingEventArgs(reason, false);
                // OnFormClosing is protected, so it is called by reflection on the UI thread.
                app.onUiThread(() => typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app.form, new object[] { closing }));
                Assert.Equal(reason == CloseReason.UserClosing, closing.Cancel);
            }
            // Shows the window again and restores it to normal for the other tests.
            app.onUiThread(() => { app.form.Show(); app.form.WindowState = FormWindowState.Normal; });
        }

        [Fact]
        public void messagesAreDispatchedByTheirCommand()
        {
            string logFile = Path.Combine(App.exeFolder, "log.txt");

            app.send("logger {\"data\":\"hello\"}", "Frontend log: hello");
            // Reads the newest log line, which send's handling has already written.
            Assert.EndsWith("Frontend log: hello", File.ReadAllLines(logFile).Last());

            app.send("noSuchCommand", "not handled");
            // An unknown command is logged, not rejected.
            Assert.EndsWith("Front end handler 'noSuchCommand' not handled", File.ReadAllLines(logFile).Last());

            string listed = app.send("getNetworkInterfaces", "window.onGetNetworkInterfaces(");
            Assert.Contains(App.argument(listed, "onGetNetworkInterfaces"), a => (string)a["serviceName"] == "jfc0");
        }
    }
}
