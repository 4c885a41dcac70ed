/*
 * Finds devices advertising "_syberio._tcp.local." over mDNS, reads each one's info JSON, merges
 * records that share a serial number and passes the list to the web page through
 * window.onGetServices. The connect, manual-setup and disconnect paths copy a service object's
 * settings into AppData and the SyberioServerCommunication singleton, then call
 * configureClientAsync or removeServiceFromHosts and report the result through window callbacks.
 * addToService reads hostsFile, which getServices reloads first, so discovery must run before any
 * merge. While connecting or disconnecting, the form is kept topmost and prevented from hiding,
 * and both flags are cleared afterwards.
 */
using CredentialManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zeroconf;

namespace Jellyfish_Connect
{
    /// <summary>
    /// Holds only static members, so all state here is shared by every caller.
    /// </summary>
    public class Setup
    {
        /// <summary>
        /// Read once when the type is initialized, so later changes to AppData.Instance.isDebug do
        /// not affect logging here.
        /// </summary>
        private static readonly bool isDebug = AppData.Instance.isDebug;
        /// <summary>
        /// One client is reused for every info request in every discovery pass.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Lines of the hosts file, reloaded at the start of each getServices call and matched
        /// against devices in addToService.
        /// </summary>
        public static List<string> hostsFile = null;


        /// <summary>
        /// Resolves mDNS records, builds one JObject per device, skips JFM 1.x devices and sends
        /// the result to the page as a JSON string.
        /// </summary>
        public static async Task getServices()
        {
            LogWriter.Instance.LogWrite("Getting services...");
            hostsFile = SyberioServerCommunication.Instance.readHostFileContents();
            var services = new List<JObject>();
            var jellyfish = await ZeroconfResolver.ResolveAsync("_syberio._tcp.local.");
            // With no records the loop does not run, and the call at the end also sends an empty
            // list, so the page is notified twice.
            if (jellyfish.Count == 0)
            {
                await AppData.Instance.webView.ExecuteScriptAsync($"window.onGetServices('[]')");
            }
            foreach (var jelly in jellyfish)
            {
                // The current info path is tried first and the legacy path only after it fails; a
                // parse failure also counts as a failure.
                var sysInfoUrl = "http://" + jelly.IPAddress + "/api/system/info";
                var legacyUrl = "http://" + jelly.IPAddress + "/api/system/jellyfish/info";
                // Starts empty so the fallback below can add its keys to the same object.
                JObject jfInfo = new JObject();
                string response;
                try
                {
                    response = await client.GetStringAsync(sysInfoUrl);
                    jfInfo = JObject.Parse(response);
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.LogWrite("Failed to get the Jellyfish info with error:\n" + ex.Message + " on ip " + jelly.IPAddress);
                    LogWriter.Instance.LogWrite("Retry systemInfo at legacy url.\n  Service: " + jelly.DisplayName + "\n  Default url: " + sysInfoUrl + "\n  Legacy url: " + legacyUrl);
                    try
                    {
                        response = await client.GetStringAsync(legacyUrl);
                        jfInfo = JObject.Parse(response);
                    }
                    catch (Exception e)
                    {
                        LogWriter.Instance.LogWrite("Failed to get the Jellyfish info with error:\n" + e.Message + " on ip " + jelly.IPAddress);
                        // Fallback when neither info endpoint answers. The fields are built from
                        // the mDNS name and the first TXT property, so the object still has every
                        // key that later code indexes. A record with no services or properties
                        // leaves those fields null.
                        jfInfo["hostname"] = jelly.DisplayName.Split(' ').Last();
                        jfInfo["modelType"] = jelly.Services.Values.ElementAtOrDefault(0)?.Properties.ElementAtOrDefault(0)?.Values.ElementAtOrDefault(0);
                        jfInfo["model"] = jelly.Services.Values.ElementAtOrDefault(0)?.Properties.ElementAtOrDefault(0)?.Values.ElementAtOrDefault(1);
                        jfInfo["serial"] = jelly.Services.Values.ElementAtOrDefault(0)?.Properties.ElementAtOrDefault(0)?.Values.ElementAtOrDefault(2);
                        jfInfo["jfmVersion"] = "unknown";
                        jfInfo["displayName"] = $@"{jfInfo["model"]}";
                        jfInfo["modelSize"] = "";
                        jfInfo["modelSizeF"] = "";
                        jfInfo["ipv4"] = new JArray();
                        jfInfo["interfaces"] = new JArray();
                    }
                }
                //At this point we are guaranteed to have some JFM data
                if (jfInfo["modelType"].ToString().Equals("jupiter") || jfInfo["jfmVersion"].ToString().StartsWith("1.")) continue; //Check for and ignore JFM1.X devices
                try
                {
                    // A device resolved at several addresses becomes one entry: later records with
                    // a matching serial only add another address to the first entry.
                    var newServer = true;
                    foreach (var service in services)
                    {
                        if (jfInfo["serial"].Equals(service["serial"]))
                        {
                            newServer = false;
                            addToService(service, jelly.IPAddress, newServer);
                        }
                    }
                    if (newServer)
                    {
                        addToService(jfInfo, jelly.IPAddress, newServer);
                        services.Add(jfInfo);
                    }
                }
                catch (Exception e)
                {
                    LogWriter.Instance.LogWrite("Failed to apply Jellyfish system info for '" + jelly.DisplayName + "' (" + jelly.IPAddress + ") with error:\n" + e.Message);
                }
            }

            // The list is serialized twice, first to JSON text and then to a JavaScript string
            // literal, so the page receives a string that it must parse; an empty list arrives as
            // "[]".
            var json = JsonConvert.SerializeObject(services.ToArray());
            await AppData.Instance.webView.ExecuteScriptAsync($"window.onGetServices({JsonConvert.SerializeObject(json)})");
        }

        /// <summary>
        /// Expects serverIpAddress, clientIpAddress, clientSubnetMask, isRemote and useDhcp; the
        /// last two are cast to bool, so they must be present as booleans.
        /// </summary>
        public static async Task connectServiceAsync(JObject service)
        {
            LogWriter.Instance.LogWrite($"Connecting to service: {service}");
            // Keeps the window visible and in front while configuring. Both flags are reset on the
            // early return and after the try/catch.
            AppData.Instance.webViewForm.TopMost = true;
            AppData.Instance.preventFormFromHiding = true;

            var ip = (string)service["serverIpAddress"];
            var clientIp = (string)service["clientIpAddress"];
            var mask = (string)service["clientSubnetMask"];
            AppData.netmaskOverride = mask;
            var isRemote = (bool)service["isRemote"];
            var useDhcp = (bool)service["useDhcp"];

            // An existing hosts entry ends the attempt before any interface or address state is
            // changed.
            if (SyberioServerCommunication.Instance.checkHostsForEntry(service))
            {
                LogWriter.Instance.LogWrite("Failed to configure the service because hostname exists");
                onConnectServiceFailed("ERR_SERVICE_HOSTNAME_EXISTS", service);
                AppData.Instance.webViewForm.TopMost = false;
                AppData.Instance.preventFormFromHiding = false;
                return;
            }

            // Without a chosen interface, a local service uses the first ipv4 entry's name, which
            // addToService fills from the interface description. If the lookup finds nothing,
            // selectedNetworkService keeps its earlier value.
            if (service["selectedInterface"] == null && !isRemote)
            {
                var iface = NetworkInterfaces.getInterfaceWithDescription(service["ipv4"][0]["name"].ToString());
                if (iface != null) SyberioServerCommunication.Instance.selectedNetworkService = iface;
            }
            else
            {
                var iface = (string)service["networkInterfaceName"];
                if (iface != null)
                {
                    var networkInterface = NetworkInterfaces.getInterfaceWithDescription(iface);
                    if (networkInterface != null) SyberioServerCommunication.Instance.selectedNetworkService = networkInterface;
                }
            }

            // DHCP and remote services use the DHCP key and leave clientIpAddress unchanged; only
            // the fixed-address case sets the client IP.
            if (useDhcp || isRemote)
            {
                SyberioServerCommunication.Instance.dbxType = SyberioServerCommunication.dhcpKey;
            }
            else
            {
                SyberioServerCommunication.Instance.dbxType = SyberioServerCommunication.kIpaKey;
                SyberioServerCommunication.Instance.clientIpAddress = clientIp;

            }
            // Server address and mask are stored on both AppData and the singleton in every mode.
            AppData.serverIpAddressOverride = ip;
            SyberioServerCommunication.Instance.serverIpAddress = ip;
            SyberioServerCommunication.Instance.clientNetMask = mask;

            try
            {
                await SyberioServerCommunication.Instance.configureClientAsync(service); // hostname is known to be non-existent
                // This is async void and not awaited, so the page call may finish after this
                // method returns, and its exceptions are not caught here.
                onConnectServiceComplete(service);
            }
            catch (Exception e)
            {
                LogWriter.Instance.LogWrite("Failed to configure the service with error: " + e.Message);
                onConnectServiceFailed("", service);
            }

            AppData.Instance.webViewForm.TopMost = false;
            AppData.Instance.preventFormFromHiding = false;
        }

        /// <summary>
        /// Sends the service back to the page double-encoded, in the same way as the list in
        /// getServices.
        /// </summary>
        private static async void onConnectServiceComplete(JObject service)
        {
            LogWriter.Instance.LogWrite($"Connected to service: {service}");
            var json = JsonConvert.SerializeObject(service);
            await AppData.Instance.webView.ExecuteScriptAsync($"window.onConnectServiceComplete({JsonConvert.SerializeObject(json)})");
        }

        /// <summary>
        /// An empty err sends the bare service object; any other value sends {"err": ...,
        /// "service": ...}, so the page must handle both shapes.
        /// </summary>
        private static async void onConnectServiceFailed(string err, JObject service)
        {
            if (err == "")
            {
                LogWriter.Instance.LogWrite($"call window.onConnectServiceFailed for service: {service}");
                var json = JsonConvert.SerializeObject(service);
                await AppData.Instance.webView.ExecuteScriptAsync($"window.onConnectServiceFailed({JsonConvert.SerializeObject(json)})");
            }
            else
            {
                LogWriter.Instance.LogWrite($"call window.onConnectServiceFailed for service: {service} with error: {err}");
                var res = new JObject();
                res.Add("err", err);
                res.Add("service", service);
                var json = JsonConvert.SerializeObject(res);
                await AppData.Instance.webView.ExecuteScriptAsync($"window.onConnectServiceFailed({JsonConvert.SerializeObject(json)})");
            }


        }

        /// <summary>
        /// Runs synchronously. The result of removeServiceFromHosts alone decides which page
        /// callback runs.
        /// </summary>
        public static void disconnectService(JObject service)
        {
            if (isDebug) LogWriter.Instance.LogWrite("Setup.cs: disconnectService()");
            AppData.Instance.webViewForm.TopMost = true;
            AppData.Instance.preventFormFromHiding = true;

            if (SyberioServerCommunication.Instance.removeServiceFromHosts(service))
            {
                onDisconnectServiceComplete(service);
            }
            else onDisconnectServiceFailed(service);

            AppData.Instance.webViewForm.TopMost = false;
            AppData.Instance.preventFormFromHiding = false;
        }

        private static async void onDisconnectServiceComplete(JObject service)
        {
            LogWriter.Instance.LogWrite($"Disconnected service: {service}");
            // Only a successful disconnect clears the stored connected server address.
            AppData.connectedServerIp = "";
            var json = JsonConvert.SerializeObject(service);
            await AppData.Instance.webView.ExecuteScriptAsync($"window.onDisconnectServiceComplete({JsonConvert.SerializeObject(json)})");
        }

        private static async void onDisconnectServiceFailed(JObject service)
        {
            LogWriter.Instance.LogWrite($"Failed to disconnect service: {service}");
            var json = JsonConvert.SerializeObject(service);
            await AppData.Instance.webView.ExecuteScriptAsync($"window.onDisconnectServiceFailed({JsonConvert.SerializeObject(json)})");
        }

        /// <summary>
        /// For a new device, sets derived fields once. On every call it appends one ipv4 entry and
        /// one interfaces entry for the local interface that routes to ipAddress, then checks the
        /// hosts file to mark the device connected. Errors are logged and rethrown, so getServices
        /// leaves the device out.
        /// </summary>
        private static void addToService(JObject jellyfish, string ipAddress, bool isNewServer)
        {
            LogWriter.Instance.LogWrite($"Adding service: {jellyfish["hostName"]} ({ipAddress})");
            try
            {
                if (isNewServer)
                {
                    jellyfish["apiShares"] = JObject.FromObject(new Dictionary<string, object>());
                    // The setting holds a JSON map from serial number to user object; a match is
                    // attached as authUser.
                    var authUsers = Properties.Settings.Default.authUsers;
                    if (!string.IsNullOrEmpty(authUsers) && JsonConvert.DeserializeObject<Dictionary<string, JObject>>(authUsers).TryGetValue(jellyfish["serial"].ToString(), out JObject user))
                        jellyfish["authUser"] = user;
                    var displayName = jellyfish["displayName"].ToString();
                    // Capitalizes the first character, for example "jellyfish m" becomes
                    // "Jellyfish m"; an empty name throws here, so the fallback object from
                    // getServices is dropped when its model is null.
                    jellyfish["displayName"] = char.ToUpper(displayName[0]) + displayName.Substring(1);
                    // Accepts either key spelling and stores the value under "hostname";
                    // modelSizeF is used in preference to modelSize when present.
                    jellyfish["hostname"] = jellyfish["hostname"] ?? jellyfish["hostName"];
                    jellyfish["modelSize"] = jellyfish["modelSizeF"] ?? jellyfish["modelSize"];
                    jellyfish["isConnected"] = false;
                    jellyfish["jfmMinimumRequiredVersion"] = "2.2";
                    jellyfish["jfmMinimumRecommendedVersion"] = "2.3.12";
                    // Any suffix after '-' is dropped before comparing. For "2.3.10-beta" the
                    // version is 2.3.10: the minimum of 2.2 is lower, so no update is required,
                    // but 2.3.12 is higher, so an update is recommended. With "unknown" neither
                    // flag is set.
                    if (jellyfish["jfmVersion"].ToString() != "unknown")
                    {
                        var minimumRequiredVersion = new Version(jellyfish["jfmMinimumRequiredVersion"].ToString());
                        var minimumRecommendedVersion = new Version(jellyfish["jfmMinimumRecommendedVersion"].ToString());
                        var version = new Version(jellyfish["jfmVersion"].ToString().Split('-')[0]);
                        jellyfish["jfmRequiresUpdate"] = minimumRequiredVersion.CompareTo(version) > 0;
                        jellyfish["jfmRecommendsUpdate"] = minimumRecommendedVersion.CompareTo(version) > 0;
                    }
                }

                var ipv4 = (JArray)jellyfish["ipv4"];
                // The loop keeps the last IPv4 and the last IPv6 unicast address of that
                // interface.
                var iface = NetworkInterfaces.GetBestNetworkInterface(IPAddress.Parse(ipAddress));
                var isZT = iface.Name.ToLower().Contains("zerotier");
                var addresses = iface.GetIPProperties().UnicastAddresses;
                var IPv4 = "";
                var IPv6 = "";
                foreach (var add in addresses)
                {
                    var address = add.Address.ToString();
                    if (IPAddress.TryParse(address, out IPAddress localAddress))
                    {
                        switch (localAddress.AddressFamily)
                        {
                            case System.Net.Sockets.AddressFamily.InterNetwork:
                                IPv4 = address;
                                break;
                            case System.Net.Sockets.AddressFamily.InterNetworkV6:
                                IPv6 = address;
                                break;
                        }
                    }
                }
                var ip = ipAddress.StartsWith("172.27") ? ipAddress.Substring(0, ipAddress.Length - 1) : IPv4;
                // isUsed starts false and is set only when a hosts entry matches this address.
                var ipAdd = new { ipv6 = IPv6, name = iface.Description, @interface = iface.Name, type = iface.NetworkInterfaceType, mtu = iface.GetIPProperties().GetIPv4Properties().Mtu, mac = iface.GetPhysicalAddress().ToString(), ipServer = ipAddress, ip, dhcp = !ipAddress.StartsWith("172.27") && iface.GetIPProperties().GetIPv4Properties().IsDhcpEnabled, isRemote = isZT, isUsed = false };
                var interfaces = (JArray)jellyfish["interfaces"];
                JObject interfaceName = new JObject(new JProperty("name", ipAdd.@interface));
                interfaces.Add(interfaceName);
                ipv4.Add(JObject.FromObject(ipAdd));
                // Once one address has matched, later calls for the same device skip the hosts
                // scan.
                if (!((bool)jellyfish["isConnected"]))
                {
                    foreach (string hostEntry in hostsFile)
                    {
                        // Comment lines are skipped unless they contain manualSetup. Fields are
                        // split on whitespace; index 0 is the address, 1 the hostname and 3 the
                        // serial, and lines with fewer than four fields are ignored.
                        if (hostEntry.StartsWith("#") && !hostEntry.Contains("manualSetup")) continue;
                        string[] hostEntryParts = hostEntry.Split(new char[] { }, StringSplitOptions.RemoveEmptyEntries);
                        if (hostEntryParts.Length < 4) continue;
                        string ipHosts = hostEntryParts[0];
                        string hostname = hostEntryParts[1];
                        string serial = hostEntryParts[3];
                        // Both checks are substring matches, not exact comparisons.
                        if (ipHosts.Contains(ipAdd.ipServer) && serial.Contains(jellyfish["serial"].ToString()))
                        {
                            jellyfish["useHostsFile"] = !hostEntry.Contains("manualSetup");
                            jellyfish["isConnected"] = true;
                            string ipHostsFormatted = (bool)jellyfish["useHostsFile"] ? ipHosts : ipHosts.Substring(1);
                            JObject usedAddress = ipv4
                            .OfType<JObject>()
                            .FirstOrDefault(obj => obj.Value<string>("ipServer").Contains(ipHostsFormatted));
                            if (usedAddress != null)
                            {
                                usedAddress["isUsed"] = true;
                            }
                            // When the hosts entry names a different host, that name is kept as
                            // oldHostname.
                            jellyfish["hasNewHostname"] = !hostname.Equals(jellyfish["hostname"].ToString());
                            if ((bool)jellyfish["hasNewHostname"]) jellyfish["oldHostname"] = hostname;

                            break;
                        }
                    }
                }
                JObject remoteAddress = ipv4
                .OfType<JObject>()
                .FirstOrDefault(obj => obj.Value<bool>("isRemote").Equals(true));
                // A device counts as remote only when it has exactly one address and that address
                // is on an interface whose name contains "zerotier".
                jellyfish["isRemote"] = (ipv4.Count == 1) && (remoteAddress != null);
            }
            catch (Exception e)
            {
                LogWriter.Instance.LogWrite("Failed to create object for service with error: " + e.Message);
                throw e;
            }

        }


        /// <summary>
        /// Expects every key that is read here, even when its value is empty. Unlike
        /// connectServiceAsync, it does not check the hosts file and does not change the form
        /// flags.
        /// </summary>
        public static async Task runManualSetupAsync(JObject service)
        {
            LogWriter.Instance.LogWrite("Running manual setup for service: " + service);

            var manualConfig = SyberioServerCommunication.Instance;

            if (!string.IsNullOrEmpty(service["serverIpAddress"].ToString()))
            {
                AppData.serverIpAddressOverride = service["serverIpAddress"].ToString();
            }
            if (!string.IsNullOrEmpty(service["clientSubnetMask"].ToString()))
            {
                AppData.netmaskOverride = service["clientSubnetMask"].ToString();
            }
            // The mask comes from AppData, so an earlier override stays in effect when this
            // service leaves the mask empty.
            manualConfig.clientNetMask = AppData.netmaskOverride;
            if (service["networkInterfaceType"].ToString().Equals("direct"))
            {
                manualConfig.dbxType = SyberioServerCommunication.kUserIdKey;
                int.TryParse(AppData.serverIpAddressOverride.Split('.')[2], out manualConfig.userNumber);
            }
            else if (service["networkInterfaceType"].ToString().Equals("ipAddress"))
            {
                manualConfig.dbxType = SyberioServerCommunication.kIpaKey;
                manualConfig.clientIpAddress = service["clientIpAddress"].ToString();
            }
            else if (service["networkInterfaceType"].ToString().Equals("dhcp"))
            {
                // Without a server address, dbxType and serverIpAddress keep their earlier values.
                if (!string.IsNullOrEmpty(AppData.serverIpAddressOverride)) // No way to return to DHCP without IP
                {
                    manualConfig.dbxType = SyberioServerCommunication.dhcpKey;
                    manualConfig.serverIpAddress = AppData.serverIpAddressOverride;
                }
            }

            var networkInterfaceName = service["networkInterfaceName"].ToString();
            var iface = NetworkInterfaces.getInterfaceWithDescription(networkInterfaceName);
            // If no interface matches the description, the previously selected interface stays in
            // use.
            if (iface != null) manualConfig.selectedNetworkService = iface;

            try
            {
                await manualConfig.configureClientAsync(service);
                onConnectServiceComplete(service);
            }
            catch (Exception e)
            {
                LogWriter.Instance.LogWrite("Failed to configure the service manually with error: " + e.Message);
                onConnectServiceFailed("", service);
            }
        }
    }
}
