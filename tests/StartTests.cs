using System.IO;
using System.Threading.Tasks;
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
                Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("http://localhost:61907/missing.js")).StatusCode);
            }

            string started = app.startOutput;
            Assert.Equal("windows", (string)App.argument(started, "onGetAppInfo")["os"]);
            JArray adapters = (JArray)App.argument(started, "onGetNetworkInterfaces");
            Assert.Contains(adapters, a => (string)a["serviceName"] == "jfc0" && a["ipAddress"].Values<string>().SequenceEqual(new[] { "192.168.77.1" }));
            Assert.True(started.IndexOf("window.hideAppLoader('')") > started.IndexOf("window.onGetNetworkInterfaces("));
        }

        [Fact]
        public void messagesAreDispatchedByTheirCommand()
        {
            string logFile = Path.Combine(App.exeFolder, "log.txt");

            app.send("logger {\"data\":\"hello\"}", "Frontend log: hello");
            Assert.EndsWith("Frontend log: hello", File.ReadAllLines(logFile).Last());

            app.send("noSuchCommand", "not handled");
            Assert.EndsWith("Front end handler 'noSuchCommand' not handled", File.ReadAllLines(logFile).Last());

            string listed = app.send("getNetworkInterfaces", "window.onGetNetworkInterfaces(");
            Assert.Contains(App.argument(listed, "onGetNetworkInterfaces"), a => (string)a["serviceName"] == "jfc0");
        }
    }
}
