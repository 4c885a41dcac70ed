/*
 * Drives the remote access messages through the shared App: install and uninstall, status, joining
 * and leaving a network, and copying the host id to the clipboard. Before each test the
 * constructor deletes the remote access folder under common application data and writes a fresh
 * installer file in the work folder, so every test starts uninstalled. The status helper stops the
 * polling after each read, so no timer keeps writing status calls into the output that later waits
 * search.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jellyfish_Connect.Tests
{
    /// <summary>
    /// Remote access: installing ZeroTier (the msiexec stand-in), its status, and joining and
    /// leaving a network through zerotier-cli (the powershell stand-in).
    /// </summary>
    [Collection("app")]
    public class RemoteAccessTests
    {
        private const string network = "{\"networkId\":\"8056c2e21c000001\"}";
        private readonly App app;
        private readonly string installer;

        public RemoteAccessTests(App app)
        {
            this.app = app;
            // Deleting this installer file is what sends the install down its failure path.
            installer = Path.Combine(app.workFolder, "Jellyfish Remote Access.msi");
            string zeroTier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZeroTier");
            if (Directory.Exists(zeroTier)) Directory.Delete(zeroTier, true);
            File.WriteAllText(installer, "ZeroTier One installer stand-in");
        }

        /// <summary>
        /// The status once, with the polling that getRemoteAccessStatus starts stopped again.
        /// </summary>
        private JObject status()
        {
            string sent = app.send("getRemoteAccessStatus", "window.onGetRemoteAccessStatus(");
            // The stop reply is a log line rather than a window call, so it is matched by its
            // text.
            app.send("stopGettingRemoteAccessStatus", "Stopping Remote Access status timer");
            return (JObject)App.argument(sent, "onGetRemoteAccessStatus");
        }

        [Fact]
        public void installRemoteAccessThenUninstallIt()
        {
            Assert.False((bool)status()["isInstalled"]);
            Assert.Equal("", (string)status()["hostId"]);

            app.send("installRemoteAccess", "window.onRemoteAccessInstallSuccess()");
            JObject installed = status();
            Assert.True((bool)installed["isInstalled"]);
            // Once installed, the host id is expected to be ten lowercase hex digits; before that
            // it is the empty string.
            Assert.Matches("^[0-9a-f]{10}$", (string)installed["hostId"]);

            app.send("uninstallRemoteAccess", "window.onRemoteAccessUninstallSuccess()");
            Assert.False((bool)status()["isInstalled"]);
        }

        [Fact]
        public void installRemoteAccessWithoutTheInstallerFails()
        {
            File.Delete(installer);

            // Waits on the prefix shared by the Success and Error calls, so whichever reply comes
            // first ends the wait.
            string failed = app.send("installRemoteAccess", "window.onRemoteAccessInstall");

            Assert.Contains("window.onRemoteAccessInstallError(", failed);
            Assert.False((bool)status()["isInstalled"]);
        }

        [Fact]
        public void connectToRemoteAccessNetworkShowsItUntilDisconnected()
        {
            app.send("installRemoteAccess", "window.onRemoteAccessInstallSuccess()");

            string connected = app.send("connectToRemoteAccessNetwork " + network, "window.onRemoteAccessConnect");
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"status\":\"OK\",\"networkId\":\"8056c2e21c000001\"}"), App.argument(connected, "onRemoteAccessConnectSuccess")));
            // Connecting is followed by a fresh services call, which is waited for from the
            // current end of the output.
            app.waitFor("window.onGetServices(", app.mark);

            // Switching the view to advanced is enough to produce a status call, and its argument
            // carries the joined network.
            JObject shown = (JObject)App.argument(app.send("setViewId \"advanced\"", "window.onGetRemoteAccessStatus("), "onGetRemoteAccessStatus");
            Assert.Equal("8056c2e21c000001", (string)shown["networkId"]);
            Assert.Equal("OK", (string)shown["status"]);

            app.send("copyRemoteAccessHostIdToClipboard", "Copy to clipboard Remote Access hostId");
            string copied = null;
            // The clipboard is read through the form's STA thread, where the clipboard calls run.
            app.onUiThread(() => copied = Clipboard.GetText());
            Assert.Equal((string)shown["hostId"], copied);

            // After leaving, networkId and status are still present but hold empty strings.
            app.send("disconnectFromRemoteAccessNetwork " + network, "window.onRemoteAccessDisconnectSuccess('DISCONNECTED')");
            JObject left = status();
            Assert.Equal("", (string)left["networkId"]);
            Assert.Equal("", (string)left["status"]);
        }
    }
}
