/*
 * Checks discovery of the lab server and each way the program connects this PC to it. Results are
 * judged from the page calls, the WMI lines in the output and the hosts file in the work folder.
 * The constructor resets hosts to localhost alone before every test, so each connect starts with
 * no entry for the server. The one test that changes the server runs a script from the
 * repository's stubs folder and restores the default in a finally block, because the App and the
 * server outlive a single test.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jellyfish_Connect.Tests
{
    /// <summary>
    /// Finding the server stand-in in jf-server and connecting this PC (jf-client) to it.
    /// </summary>
    [Collection("app")]
    public class ServerTests
    {
        /// <summary>
        /// The hosts line written for a connected server: address, hostname and then the serial
        /// after a comment sign, all tab separated.
        /// </summary>
        private const string entry = "192.168.77.2\tjf-lab\t# JF0001";
        /// <summary>
        /// Address fields shared by the connect messages; the manual test swaps the mask to show
        /// that the given mask reaches the adapter.
        /// </summary>
        private const string connection = "\"clientIpAddress\":\"192.168.77.5\",\"clientSubnetMask\":\"255.255.255.0\",\"serverIpAddress\":\"192.168.77.2\"";
        private readonly App app;

        public ServerTests(App app)
        {
            this.app = app;
            app.hosts = "127.0.0.1\tlocalhost\n";
        }

        private JObject getServices()
        {
            JArray services = (JArray)App.argument(app.send("getServices", "window.onGetServices("), "onGetServices");
            // Single throws unless exactly one service was found, which the tests calling this
            // helper rely on.
            return (JObject)services.Single();
        }

        private static void restartServer(string options)
        {
            // Runs the netns script under bash with the given options and blocks until it exits;
            // the finally block passes an empty string to bring back the default server.
            Process.Start("bash", "-c \"'" + App.repository + "/stubs/netns' up " + options + "\"").WaitForExit();
        }

        [Fact]
        public void getServicesListsTheServerAsSeenFromThisPc()
        {
            JObject service = getServices();

            Assert.Equal("JF0001", (string)service["serial"]);
            Assert.Equal("jf-lab", (string)service["hostname"]);
            Assert.Equal("Jellyfish lab", (string)service["displayName"]);
            // With the server's default answers, an update is recommended but not required.
            Assert.True((bool)service["jfmRecommendsUpdate"]);
            Assert.False((bool)service["jfmRequiresUpdate"]);
            Assert.False((bool)service["isConnected"]);
            JObject address = (JObject)((JArray)service["ipv4"]).Single();
            Assert.Equal("192.168.77.2", (string)address["ipServer"]);
            // The address entry pairs this PC's own address with the server's, both on adapter
            // jfc0.
            Assert.Equal("192.168.77.1", (string)address["ip"]);
            Assert.Equal("jfc0", (string)address["name"]);
            Assert.Equal("jfc0", (string)service["interfaces"][0]["name"]);
        }

        [Fact]
        public void connectServiceSetsTheAdapterAndTheHostsEntryOnce()
        {
            JObject service = getServices();
            // Merge adds the address choice to the service as listed, so the request carries
            // everything getServices returned as well.
            service.Merge(JObject.Parse("{" + connection + ",\"isRemote\":false,\"useDhcp\":false}"));
            string request = "connectService " + service.ToString(Formatting.None);

            string connected = app.send(request, "window.onConnectServiceComplete(");
            // The adapter change shows up as a logged WMI line, which is checked for the exact
            // address and mask.
            Assert.Contains("WMI EnableStatic on 'jfc0': IPAddress=192.168.77.5 SubnetMask=255.255.255.0", connected);
            Assert.Contains(entry, app.hosts);

            JObject listed = getServices();
            Assert.True((bool)listed["isConnected"]);
            Assert.True((bool)listed["ipv4"][0]["isUsed"]);

            // Repeating the same request is refused, as the hosts file already names the host.
            string refused = app.send(request, "window.onConnectServiceFailed(");
            Assert.Equal("ERR_SERVICE_HOSTNAME_EXISTS", (string)App.argument(refused, "onConnectServiceFailed")["err"]);
        }

        [Fact]
        public void connectRemoteServiceLeavesTheAdapterAlone()
        {
            // A remote connect writes the same hosts entry but logs no WMI line, so the adapter
            // stays as it was.
            string connected = app.send("connectRemoteService {\"hostname\":\"jf-lab\",\"serial\":\"JF0001\"," + connection + ",\"isRemote\":true,\"useDhcp\":false}", "window.onConnectServiceComplete(");

            Assert.DoesNotContain("WMI", connected);
            Assert.Contains(entry, app.hosts);
        }

        [Fact]
        public void connectServiceManuallyGivesAFixedAddressOrDhcp()
        {
            string manual = "connectServiceManually {\"hostname\":\"jf-lab\",\"serial\":\"JF0001\",\"isRemote\":false,\"networkInterfaceName\":\"jfc0\"," + connection.Replace("255.255.255.0", "255.255.0.0");

            string fixedAddress = app.send(manual + ",\"networkInterfaceType\":\"ipAddress\"}", "window.onConnectServiceComplete(");
            Assert.Contains("WMI EnableStatic on 'jfc0': IPAddress=192.168.77.5 SubnetMask=255.255.0.0", fixedAddress);
            Assert.Contains(entry, app.hosts);

            // Hosts is reset between the two requests so that the DHCP connect does not meet the
            // entry the first one wrote.
            app.hosts = "127.0.0.1\tlocalhost\n";
            string dhcp = app.send(manual + ",\"networkInterfaceType\":\"dhcp\"}", "window.onConnectServiceComplete(");
            Assert.Contains("WMI EnableDHCP on 'jfc0'", dhcp);
            // The DHCP path also clears the DNS server list, which is logged as null.
            Assert.Contains("WMI SetDNSServerSearchOrder on 'jfc0': DNSServerSearchOrder=null", dhcp);
        }

        [Fact]
        public void updateServiceHostnameRenamesTheHostsEntry()
        {
            app.hosts = "127.0.0.1\tlocalhost\n" + entry + "\n";

            // The reply's hasNewHostname is expected to be false once the rename is done, and the
            // old name must leave the hosts file.
            string update = "updateServiceHostname {\"service\":{\"hostname\":\"jf-lab2\",\"oldHostname\":\"jf-lab\",\"hasNewHostname\":true,\"serial\":\"JF0001\"},\"mountedShares\":[]}";
            string updated = app.send(update, "window.onServiceHostnameUpdated(");

            Assert.False((bool)App.argument(updated, "onServiceHostnameUpdated")["hasNewHostname"]);
            Assert.Contains("192.168.77.2\tjf-lab2\t# JF0001", app.hosts);
            Assert.DoesNotContain("\tjf-lab\t", app.hosts);

            // A mount point cannot be replaced, so the hosts file keeps its old name.
            app.hosts = "127.0.0.1\tlocalhost\n" + entry + "\n";
            string hostsPath = Path.Combine(app.workFolder, "drivers", "etc", "hosts");
            // The bind mount is undone in the finally block even when an assertion fails, since it
            // would otherwise stay after the test.
            Process.Start("mount", "--bind " + hostsPath + " " + hostsPath).WaitForExit();
            try
            {
                // Waits on the prefix shared by the Updated and UpdateFailed calls.
                string failed = app.send(update, "window.onServiceHostname");
                Assert.Contains("window.onServiceHostnameUpdateFailed(", failed);
                Assert.Contains(entry, app.hosts);
            }
            finally
            {
                Process.Start("umount", hostsPath).WaitForExit();
            }
        }

        [Fact]
        public void disconnectServiceRemovesItsEntryOnly()
        {
            app.hosts = "127.0.0.1\tlocalhost\n" + entry + "\n192.168.77.3\tjf-other\t# JF0002\n";

            app.send("disconnectService " + App.service, "window.onDisconnectServiceComplete(");
            // Only the JF0001 line goes; localhost and the other server's line stay, in their
            // order.
            Assert.Equal(new[] { "127.0.0.1\tlocalhost", "192.168.77.3\tjf-other\t# JF0002" }, File.ReadAllLines(Path.Combine(app.workFolder, "drivers", "etc", "hosts")));

            // A second disconnect finds no entry and ends in onDisconnectServiceFailed.
            app.send("disconnectService " + App.service, "window.onDisconnectServiceFailed(");
        }

        [Fact]
        public void getServicesFallsBackWhenTheServerSaysLessOrSkipsJfm1()
        {
            try
            {
                // Each step restarts the server with other options. Legacy-only answers still give
                // a version. Without info, the text records fill in the fields with version
                // unknown and a display name in different case. With neither, or with version
                // 1.9.0, the list is empty.
                restartServer("--legacy-only");
                Assert.Equal("2.2.5", (string)getServices()["jfmVersion"]);

                restartServer("--no-info");
                JObject fromTxt = getServices();
                Assert.Equal("unknown", (string)fromTxt["jfmVersion"]);
                Assert.Equal("JF0001", (string)fromTxt["serial"]);
                Assert.Equal("Jellyfish Lab", (string)fromTxt["displayName"]);
                Assert.Equal("jf-lab", (string)fromTxt["hostname"]);

                restartServer("--no-info --no-txt");
                // The getServices helper is not used here, because its Single would throw on the
                // empty list.
                Assert.Empty((JArray)App.argument(app.send("getServices", "window.onGetServices("), "onGetServices"));

                restartServer("--jfm-version 1.9.0");
                Assert.Empty((JArray)App.argument(app.send("getServices", "window.onGetServices("), "onGetServices"));
            }
            finally
            {
                // Restored with default options so that later tests find the server as usual.
                restartServer("");
            }
        }

        [Fact]
        public void openNetworkPreferencesOpensTheNetworkConnectionsPanel()
        {
            app.post("openNetworkPreferences");

            // post rather than send, because the only result is the launch, read back through the
            // launch record.
            Assert.Contains("NCPA.cpl", app.waitForLaunch("NCPA.cpl"));
        }
    }
}
