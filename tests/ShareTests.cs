/*
 * Checks share handling against the lab server: stored credentials, mapping and unmapping drives,
 * the auto-mount and pin flags, and the explorer launches that open a drive or the log folder.
 * Mapped drives are read back from net-use.txt under local application data, and launches from
 * launched.txt. Before each test the constructor clears hosts, that file, the launch record and
 * the stored credentials for jf-lab. A test thus begins with no user and nothing mapped.
 */
using System;
using System.IO;
using System.Linq;
using CredentialManagement;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jellyfish_Connect.Tests
{
    /// <summary>
    /// Mapping the server's shares: credentials, mount and unmount through net use, auto-mount and
    /// pins.
    /// </summary>
    [Collection("app")]
    public class ShareTests
    {
        /// <summary>
        /// The share as the page would send it, with both flags off; the toggle helper sends only
        /// name, type and one flag.
        /// </summary>
        private const string share = "{\"name\":\"media\",\"type\":\"smb\",\"path\":\"/media\",\"isAutoMounted\":false,\"isPinned\":false}";
        /// <summary>
        /// Each mapping appears in this file as one tab-separated line of drive, remote path and
        /// user; a missing file reads as empty.
        /// </summary>
        private static readonly string netUse = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jellyfish-stubs", "net-use.txt");
        private readonly App app;

        public ShareTests(App app)
        {
            this.app = app;
            app.hosts = "127.0.0.1\tlocalhost\n";
            File.Delete(netUse);
            app.forgetLaunches();
            // The reply to a credential reset is a log line, matched by its text.
            app.send("resetServiceAuthUser {\"service\":" + App.service + "}", "Removing credentials for host: jf-lab");
        }

        private void storeAnn()
        {
            // The password holds a single quote, so the later check shows that it is stored
            // unchanged.
            app.send("storeServiceAuthUser {\"service\":" + App.service + ",\"user\":{\"name\":\"ann\",\"password\":\"p'w\"}}", "Saving credentials for host: jf-lab");
        }

        private string mapped
        {
            get { return File.Exists(netUse) ? File.ReadAllText(netUse) : ""; }
        }

        private JObject toggle(string command, string flag, bool isOn)
        {
            // Waits on Success(, which both the auto-mount and the pin replies contain, then picks
            // the argument by whichever call came back.
            string toggled = app.send(command + " {\"service\":" + App.service + ",\"share\":{\"name\":\"media\",\"type\":\"smb\",\"" + flag + "\":" + (isOn ? "true" : "false") + "}}", "Success(");
            return (JObject)App.argument(toggled, toggled.Contains("onSetAutoMountSuccess") ? "onSetAutoMountSuccess" : "onSetPinnedSuccess")["share"];
        }

        private JObject shareProps()
        {
            // Two shares go in but one comes back, which Single checks; the second, nfs share is
            // left out of the reply.
            string props = app.send("getShareProps {\"service\":" + App.service + ",\"shares\":[" + share + ",{\"name\":\"raw\",\"type\":\"nfs\",\"path\":\"/raw\"}]}", "window.onGetShareProps(");
            return (JObject)((JArray)App.argument(props, "onGetShareProps")["shares"]).Single();
        }

        [Fact]
        public void storeServiceAuthUserKeepsThePasswordOnlyInTheCredentialStore()
        {
            storeAnn();

            JObject listed = (JObject)((JArray)App.argument(app.send("getServices", "window.onGetServices("), "onGetServices")).Single();
            // The listed user carries a null password, while the credential store under target
            // jf-lab holds the real one.
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"name\":\"ann\",\"password\":null}"), listed["authUser"]));
            using (Credential credential = new Credential { Target = "jf-lab" })
            {
                Assert.True(credential.Load());
                Assert.Equal("ann", credential.Username);
                Assert.Equal("p'w", credential.Password);
            }
        }

        [Fact]
        public void mountShareMapsTheShareAsTheStoredUserAndOpensIt()
        {
            storeAnn();
            // Drives mapped before: one with no path and another share whose name starts with this one's.
            Registry.CurrentUser.CreateSubKey(@"Network\X").Close();
            using (RegistryKey other = Registry.CurrentUser.CreateSubKey(@"Network\Y")) other.SetValue("RemotePath", @"\\jf-lab\media2");
            try
            {
                JObject mounted = (JObject)App.argument(app.send("mountShare {\"service\":" + App.service + ",\"share\":" + share + "}", "window.onShareMount"), "onShareMountComplete")["share"];

                // The mapping still takes drive Z for this share, so neither the key without a
                // path nor the media2 share counts as this share already mapped.
                Assert.Equal("Z://jf-lab/media", (string)mounted["path"]);
                Assert.True((bool)mounted["isMounted"]);
                Assert.Equal("Z:\t\\\\jf-lab\\media\tann\n", mapped);
                Assert.Contains("explorer.exe :", app.waitForLaunch("explorer.exe"));
            }
            finally
            {
                // Deleting the whole Network key also removes the X and Y entries, so later tests
                // meet no leftover drives.
                Registry.CurrentUser.DeleteSubKeyTree("Network");
            }
        }

        [Fact]
        public void unmountShareDeletesTheMappingOrReportsThatThereIsNone()
        {
            storeAnn();
            app.send("mountShare {\"service\":" + App.service + ",\"share\":" + share + "}", "window.onShareMountComplete(");
            string mountedShare = "{\"service\":" + App.service + ",\"share\":{\"name\":\"media\",\"path\":\"Z://jf-lab/media\"}}";

            app.send("unmountShare " + mountedShare, "window.onShareUnmountComplete(");
            Assert.Equal("", mapped);

            // A second unmount, with nothing mapped, ends in onShareUnmountError; the wait uses
            // the prefix of both replies.
            string failed = app.send("unmountShare " + mountedShare, "window.onShareUnmount");
            Assert.Contains("window.onShareUnmountError(", failed);
        }

        [Fact]
        public void resetServiceAuthUserLeavesTheMountToTheLoginPromptWhichIsCancelled()
        {
            storeAnn();
            app.send("resetServiceAuthUser {\"service\":" + App.service + "}", "Removing credentials for host: jf-lab");

            JObject listed = (JObject)((JArray)App.argument(app.send("getServices", "window.onGetServices("), "onGetServices")).Single();
            Assert.Null(listed["authUser"]);
            // With no stored user the mount falls to the login prompt, which is cancelled, so
            // nothing is mapped.
            string refused = app.send("mountShare {\"service\":" + App.service + ",\"share\":" + share + "}", "window.onShareMount");
            Assert.Contains("window.onShareMountError(", refused);
            Assert.Contains("User Cancel", refused);
            Assert.Equal("", mapped);
        }

        [Fact]
        public void setAutoMountShareTogglesTheShareForGetShareProps()
        {
            // The reply flips the flag that was sent, so sending false comes back true, and
            // getShareProps then reports the new value.
            Assert.True((bool)toggle("setAutoMountShare", "isAutoMounted", false)["isAutoMounted"]);
            Assert.True((bool)shareProps()["isAutoMounted"]);

            Assert.False((bool)toggle("setAutoMountShare", "isAutoMounted", true)["isAutoMounted"]);
            JObject props = shareProps();
            Assert.Equal("media", (string)props["name"]);
            Assert.False((bool)props["isAutoMounted"]);
        }

        [Fact]
        public void setPinnedShareTogglesThePinForGetShareProps()
        {
            Assert.True((bool)toggle("setPinnedShare", "isPinned", false)["isPinned"]);
            Assert.True((bool)shareProps()["isPinned"]);

            Assert.False((bool)toggle("setPinnedShare", "isPinned", true)["isPinned"]);
            Assert.False((bool)shareProps()["isPinned"]);
        }

        [Fact]
        public void eachPageLoadMountsTheAutoMountShares()
        {
            toggle("setAutoMountShare", "isAutoMounted", false);
            // Auto-mount is turned back off in the finally block, so page loads in other tests do
            // not try to mount media.
            try
            {
                int loaded = app.mark;
                // Setting Source to itself on the UI thread reloads the page, and each load runs
                // the auto-mount.
                app.onUiThread(() => app.form.webview.Source = app.form.webview.Source);
                app.waitFor("Failed to auto mount share media", loaded);
                // Without a stored user the auto-mount fails, and waiting for the loader to hide
                // lets that load finish before the next one starts.
                app.waitFor("window.hideAppLoader('')", loaded);

                storeAnn();
                // A new mark keeps lines from the first load from satisfying the waits for the
                // second.
                loaded = app.mark;
                app.onUiThread(() => app.form.webview.Source = app.form.webview.Source);
                app.waitFor("Successfully auto mounted media", loaded);
                Assert.Equal("Z:\t\\\\jf-lab\\media\tann\n", mapped);
            }
            finally
            {
                toggle("setAutoMountShare", "isAutoMounted", true);
            }
        }

        [Fact]
        public void goToLogsOpensTheLogFolder()
        {
            app.post("goToLogs");

            // The log folder opened is the folder that holds the program's assembly.
            Assert.Contains("explorer.exe " + App.exeFolder, app.waitForLaunch("explorer.exe"));
        }

        [Fact]
        public void selectShareAndOpenShareWindowOpenTheDrive()
        {
            // Both messages are posted without waiting for a reply, and each one is checked
            // through its own explorer launch.
            app.post("selectShare {\"name\":\"media\"}");
            Assert.Contains("explorer.exe :", app.waitForLaunch("explorer.exe"));

            app.post("openShareWindow {\"name\":\"media\"}");
            Assert.Contains("explorer.exe :", app.waitForLaunch("explorer.exe"));
        }
    }
}
