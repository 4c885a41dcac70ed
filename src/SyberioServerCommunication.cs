/*
 * Prepares a client for a server service through one shared instance: it sets up the selected
 * network adapter, writes a hosts file entry for the server, and pings the server to confirm it is
 * reachable. Every hosts file change follows the same path: read the system hosts file into lines,
 * edit them in memory, write them to a temporary file in the app's common application data folder,
 * then move that file over the system hosts file. Adapter settings come from the public fields
 * dbxType, userNumber, clientIpAddress, clientNetMask and selectedNetworkService, which callers
 * set before configureClientAsync runs. Results and failures go to the log, and hostname updates
 * are reported back to the web view through script calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jellyfish_Connect
{
    public sealed class SyberioServerCommunication
    {

        /// <summary>
        /// Created on first access to Instance. Lazy's default mode lets only one thread run the
        /// constructor, so every caller shares one set of the fields below.
        /// </summary>
        private static readonly Lazy<SyberioServerCommunication> lazy =
        new Lazy<SyberioServerCommunication>(() => new SyberioServerCommunication());

        public static SyberioServerCommunication Instance { get { return lazy.Value; } }

        /// <summary>
        /// Set true only when a ping in configureClientAsync succeeds, and false only when all its
        /// tries fail; other failures leave it unchanged.
        /// </summary>
        public bool serverFound = false;

        /// <summary>
        /// The adapter that configureNetworkService reads and rewrites. It must be non-null for a
        /// non-remote configureClientAsync call, because its address list and description are used
        /// directly.
        /// </summary>
        public NetworkInterface selectedNetworkService;

        public const string kUserIdKey = "userId";
        public const string kIpaKey = "ipa";
        public const string dhcpKey = "dhcp";
        /// <summary>
        /// Chooses the branch in configureNetworkService. kUserIdKey derives the address from
        /// userNumber, kIpaKey applies clientIpAddress as set, and dhcpKey switches the adapter to
        /// DHCP; any other value leaves the adapter untouched.
        /// </summary>
        public string dbxType = kUserIdKey;
        /// <summary>
        /// 9999 marks a user number that is not yet set; with dbxType kUserIdKey,
        /// configureNetworkService then logs an error and returns without changing the adapter.
        /// </summary>
        public int userNumber = 9999;
        public string hostname = "";
        /// <summary>
        /// The mask that the userId and ipa branches compare against the adapter's mask and then
        /// apply.
        /// </summary>
        public string clientNetMask = "255.255.255.0";
        public string clientIpAddress = "000.000.000.000";
        public string serverIpAddress = "0.0.0.0";
        public string serverIpAddressDefault = "0.0.0.0";
        public int serverId = 250;

        /// <summary>
        /// Relative to the system folder, so readHostFileContents and replaceHostsFile both resolve
        /// it to the system's drivers\etc\hosts.
        /// </summary>
        private readonly string hostsFilePath = "drivers/etc/hosts";

        /// <summary>
        /// Private, so the only instance is the one created by lazy.
        /// </summary>
        private SyberioServerCommunication()
        {
        }

        /// <summary>
        /// Returns false instead of throwing: an unresolvable name or any other Ping failure is
        /// caught and logged. The default argument is a host name, which depends on name
        /// resolution, while configureClientAsync passes the server's IP address.
        /// </summary>
        public bool pingServer(string ip = "jellyfish")
        {
            try
            {
                var isPingable = false;
                Ping pinger = new Ping();
                isPingable = (pinger.Send(ip).Status == IPStatus.Success);
                LogWriter.Instance.LogWrite($"Ping Jellyfish {ip}: pingable: {isPingable}");
                return isPingable;
            }
            catch (Exception error)
            {
                LogWriter.Instance.LogWrite("Ping Jellyfish " + ip + " failed with error: " + error.Message);
                return false;
            }
        }
        /// <summary>
        /// Sets up the client for one service object in this order: the adapter unless the service
        /// is remote, a hostname and serial fetched from the server if missing, the hosts entry,
        /// the MTU, then up to four pings. It changes service in place and throws on failure.
        /// </summary>
        public async Task configureClientAsync(JObject service)
        {
            bool isRemote = (bool)service["isRemote"];
            LogWriter.Instance.LogWrite("Configure" + (isRemote? " remote" : "") + " client for selectedNetworkService: " + ((selectedNetworkService == null)? "null" : selectedNetworkService.Description));
            // Work goes ahead when an adapter is selected, when userNumber still holds 9999, or
            // when the service is remote; otherwise the method returns without doing anything.
            if (selectedNetworkService != null || this.userNumber == 9999 || isRemote)
            {
                try
                {
                    if (isRemote == false)
                    {
                        configureNetworkService();
                    }

                    string serverIp = service["serverIpAddress"].ToString();
                    // get latest info from Jellyfish if hostname and serial blank
                    if (String.IsNullOrEmpty(service["hostname"].ToString()) || String.IsNullOrEmpty(service["serial"].ToString()))
                    {
                        using (HttpClient api = new HttpClient())
                        {
                            // A failed request or a reply that is not JSON throws and is rethrown
                            // by the outer catch, so the hosts file is not touched.
                            var response = await api.GetStringAsync("http://" + serverIp + "/api/system/info");
                            JObject jfInfo = JObject.Parse(response);
                            // The fetched values are written into the caller's service object, so
                            // the hosts entry below and later users of that object see them.
                            service["hostname"] = jfInfo["hostName"];
                            service["serial"] = jfInfo["serial"];
                        }
                    }
                    // A false result (hosts file missing, a value that is not a single token, or a
                    // failed write) skips the replace without error, and configuration still goes
                    // on to the ping.
                    if (createTempHostsFile(service))
                    {
                        // override the hosts file with the temp one we just created
                        if (!replaceHostsFile()) throw new Exception("Failed to replace the hosts file");
                    }
                    if (!isRemote)
                    {
                        try
                        {
                            NetworkInterfaces.setMtu(selectedNetworkService);
                        }
                        catch (System.Exception)
                        {
                            // dont let this error bubble up to the user
                            LogWriter.Instance.LogWrite("Failed to set MTU");
                        }
                    }
                    // Runs after the replace has normally moved the temp file away, so it usually
                    // deletes nothing; its result is ignored and never stops configuration.
                    removeTempFiles();
                    // ping jellyfish to check if connected
                    int tryPing = 0;
                    int tryLimit = 4;
                    // Pings back to back with no pause. One success returns at once; four failures
                    // in a row set serverFound false and throw.
                    while (tryPing < tryLimit)
                    {
                        if (pingServer(serverIp))
                        {
                            serverFound = true;
                            LogWriter.Instance.LogWrite("Server initialized");
                            return;
                        }
                        tryPing++;
                        if (tryPing >= tryLimit)
                        {
                            serverFound = false;
                            string err = "error: Server was initialized but cannot ping " + serverIp;
                            LogWriter.Instance.LogWrite(err);
                            throw new System.Exception(err);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Brings the selected adapter in line with dbxType, calling NetworkInterfaces only when
        /// the adapter's current address or mask differs from the wanted one. Return code 0 means
        /// applied, 1 means applied but a reboot is needed, and any other code is logged and
        /// thrown.
        /// </summary>
        private void configureNetworkService()
        {
            var ipCollection = this.selectedNetworkService
                .GetIPProperties()
                .UnicastAddresses;
            // The adapter's first IPv4 unicast address is taken, or its first address when it has
            // no IPv4 one. An adapter with no unicast addresses throws here.
            var selectedUnicast = ipCollection.FirstOrDefault(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ?? ipCollection[0];
            var selectedIpv4 = selectedUnicast.Address.ToString();
            LogWriter.Instance.LogWrite("configuring service for selectedIpv4: " + selectedIpv4);

            var selectedIpMask = selectedUnicast.IPv4Mask.ToString();

            if (dbxType.Equals(kUserIdKey))
            {
                // Returns rather than throws, so configureClientAsync goes on to the hosts file
                // and the ping with the adapter unchanged.
                if (userNumber == 9999)
                {
                    string msg = "error: User ID was not set before trying to set adapter ip address";
                    LogWriter.Instance.LogWrite(msg);
                    return;
                }

                clientIpAddress = "172.27." + userNumber.ToString() + ".25";
                // A difference in either the address or the mask triggers a rewrite; when both
                // already match, nothing is called.
                if (!clientIpAddress.Equals(selectedIpv4) || !clientNetMask.Equals(selectedIpMask))
                {
                    int err = NetworkInterfaces.setNetworkInterface(clientIpAddress, clientNetMask, selectedNetworkService.Description);
                    if (err == 0)
                    {
                        LogWriter.Instance.LogWrite("Successfully configured network service, no reboot required");
                    }
                    else if (err == 1)
                    {
                        LogWriter.Instance.LogWrite("Successfully configured network service, reboot required");
                    }
                    else
                    {
                        string err_msg = $"Failed to set network adapter, error code: {err}";
                        LogWriter.Instance.LogWrite(err_msg);
                        throw new Exception(err_msg);
                    }
                }
                // otherwise adapter is already configured correctly
            }
            else if (dbxType.Equals(kIpaKey))
            {
                // Uses clientIpAddress exactly as callers set it, with no derivation from
                // userNumber.
                if (!clientIpAddress.Equals(selectedIpv4) || !clientNetMask.Equals(selectedIpMask))
                {
                    int err = NetworkInterfaces.setNetworkInterface(clientIpAddress, clientNetMask, selectedNetworkService.Description);
                    if (err == 0)
                    {
                        LogWriter.Instance.LogWrite("Successfully configured network service, no reboot required");
                    }
                    else if (err == 1)
                    {
                        LogWriter.Instance.LogWrite("Successfully configured network service, reboot required");
                    }
                    else
                    {
                        string err_msg = $"Failed to set network adapter, error code: {err}";
                        LogWriter.Instance.LogWrite(err_msg);
                        throw new Exception(err_msg);
                    }
                }
                // otherwise adapter is already configured correctly
            }
            else if ( dbxType.Equals(dhcpKey) )
            {
                // The description is the only adapter identifier passed to
                // setNetworkInterfaceDhcp, so an empty one is rejected first.
                if (String.IsNullOrEmpty(this.selectedNetworkService.Description))
                {
                    string msg = "error: DHCP selected adapter is empty";
                    LogWriter.Instance.LogWrite(msg);
                    throw new Exception(msg);
                }

                // When DHCP is already on, nothing is changed; the address read earlier only has
                // to parse as an IP address.
                if (this.selectedNetworkService.GetIPProperties().GetIPv4Properties().IsDhcpEnabled)
                {
                    IPAddress parsedIp;
                    bool isValid = IPAddress.TryParse(selectedIpv4, out parsedIp);
                    if (!isValid)
                    {
                        var msg = "error: Set ip address failed via DHCP, IpAddress not valid.";
                        LogWriter.Instance.LogWrite(msg);
                        throw new Exception(msg);
                    }
                }
                else
                {
                    // When DHCP is off, the adapter is switched to DHCP, with the same handling of
                    // return codes 0, 1 and others as the static branches.
                    int err = NetworkInterfaces.setNetworkInterfaceDhcp(this.selectedNetworkService.Description);
                    if (err == 0)
                    {
                        LogWriter.Instance.LogWrite("Successfully configured network service for DHCP, no reboot required");
                    }
                    else if (err == 1)
                    {
                        LogWriter.Instance.LogWrite("Successfully configured network service for DHCP, reboot required");
                    }
                    else
                    {
                        var msg = $"Failed to set network adapter, error code: {err}";
                        LogWriter.Instance.LogWrite(msg);
                        throw new Exception(msg);
                    }
                }
            }
        }

        public bool checkHostsForEntry(JObject service)
        {
            var hostname = service["hostname"].ToString();
            var lines = readHostFileContents();
            if (lines == null)
            {
                LogWriter.Instance.LogWrite("error: drivers\\etc\\hosts file doesn't exist");
                return false;
            }

            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                if (line.StartsWith("#") && !line.Contains("manualSetup")) continue;
                // An empty separator array makes Split break on any whitespace, and
                // RemoveEmptyEntries collapses runs of tabs and spaces.
                string[] entries = line.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
                if (entries.Length > 2 && entries[1] == hostname)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes the first hosts line whose second token is the hostname and whose fourth token
        /// contains the service's serial, then rewrites the hosts file through the temp file. When
        /// hasNewHostname is true, oldHostname is matched, so the line written under the previous
        /// name is found. The serial check is a substring match, so serial AB also matches a line
        /// ending in ABC.
        /// </summary>
        public bool removeServiceFromHosts(JObject service)
        {
            var found = false;
            var lines = readHostFileContents();

            var hostname = service["hasNewHostname"] != null && (bool)service["hasNewHostname"] ?
            service["oldHostname"].ToString() :
            service["hostname"].ToString();

            LogWriter.Instance.LogWrite("Removing hostname: " + hostname);

            // The loop stops at the first match, so any duplicate entries after it stay in the
            // file.
            for (int i = 0; i < lines.Count && !found; i++)
            {
                string line = lines[i];
                if (line.StartsWith("#") && !line.Contains("manualSetup")) continue;
                string[] entries = line.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
                if (entries.Length > 3)
                {
                    var lineHostname = entries[1];
                    var lineSerial = entries[3];
                    if (lineHostname.Equals(hostname) && lineSerial.Contains(service["serial"].ToString()))
                    {
                        lines.RemoveAt(i);
                        found = true;
                    }
                }
            }
            // The hosts file is only rewritten when an entry was actually removed, and the entry
            // only counts as removed once the hosts file was replaced.
            if (found && populateTempHostsFile(lines.ToArray()))
            {
                found = replaceHostsFile();
            }
            return found;
        }

        /// <summary>
        /// Moves the temp file over the system hosts file with File.Replace, which also deletes the
        /// temp file; with a null backup name, no copy of the old hosts file is kept. Returns false
        /// when no temp file exists or the replace throws, for example when the process lacks
        /// rights to the system folder.
        /// </summary>
        private bool replaceHostsFile()
        {
            var didReplace = false;
            try
            {
                string tempHostsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Jellyfish Connect\.tmphosts");

                if (File.Exists(tempHostsFilePath))
                {
                    string dstHostFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), hostsFilePath);
                    File.Replace(tempHostsFilePath, dstHostFilePath, null);
                    didReplace = true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.LogWrite("Failed to replace host file with error: " + ex.Message);
            }
            return didReplace;
        }

        /// <summary>
        /// Returns null rather than an empty list when the hosts file is missing, so callers must
        /// check. The list it returns can be changed, so callers edit lines in it before writing
        /// them back.
        /// </summary>
        public List<string> readHostFileContents()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), this.hostsFilePath);
            if (!File.Exists(path))
            {
                LogWriter.Instance.LogWrite("error: hosts file path does not exist: " + path);
                return null;
            }
            return new List<string>(File.ReadAllLines(path));
        }

        /// <summary>
        /// Builds the new hosts contents and writes them only to the temp file; replaceHostsFile is
        /// the next step. With updateEntry false it appends one entry for the service, and with
        /// updateEntry true it renames oldHostname to hostname in the existing lines. Returns false
        /// when the hosts file is missing, a value is not a single token, or the write fails.
        /// </summary>
        private bool createTempHostsFile(JObject service, bool updateEntry = false)
        {
            var lines = readHostFileContents();
            if (lines == null)
            {
                LogWriter.Instance.LogWrite("error: drivers\\etc\\hosts file doesn't exist");
                return false;
            }

            if (updateEntry)
            {
                // A hostname containing whitespace or control characters would split into extra
                // tokens or lines and shift the token positions that every reader here relies on.
                if (!isSingleHostsToken(service["hostname"].ToString()))
                {
                    LogWriter.Instance.LogWrite("error: hostname is not a valid hosts file entry");
                    return false;
                }
                lines = lines.Select(line =>
            {
                string[] entries = line.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
                if (!line.StartsWith("#") || line.Contains("manualSetup"))
                {
                    if (entries.Count() >= 4)
                    {
                        if (entries[1].Equals(service["oldHostname"].ToString()))
                        {
                            entries[1] = service["hostname"].ToString();
                        }
                        return entries[0] + "\t" + entries[1] + "\t" + entries[2] + " " + entries[3] + (line.Contains("manualSetup") ? " " + entries[4] + " " + entries[5] : "");
                    }
                }
                // Lines that are not rebuilt are joined again with single spaces, so their tabs
                // and runs of spaces become single spaces.
                return string.Join(" ", entries);
            }).ToList();
            }
            else
            {
                // add new entry or override file if !useHostsFile
                bool useHostsFile = !service.ContainsKey("useHostsFile") || (bool)service["useHostsFile"];
                var serverIpAddress = service["serverIpAddress"].ToString();
                var hostname = service["hostname"].ToString();
                var serial = service["serial"].ToString();
                // Each value must be a single token because readers find hostname and serial by
                // their position after splitting on whitespace; an empty string also passes this
                // check.
                if (!isSingleHostsToken(serverIpAddress) || !isSingleHostsToken(hostname) || !isSingleHostsToken(serial))
                {
                    LogWriter.Instance.LogWrite("error: server address, hostname or serial is not a valid hosts file entry");
                    return false;
                }
                // A missing useHostsFile counts as true. When it is false, the entry is written
                // commented out with a manualSetup marker, so the resolver ignores it while the
                // readers in this class still find it.
                if (useHostsFile)
                {
                    lines.Add(serverIpAddress + "\t" + hostname + "\t" + "# " + serial);
                }
                else
                {
                    lines.Add("#" + serverIpAddress + "\t" + hostname + "\t" + "# " + serial + " ; manualSetup");
                }
            }

            bool didCreate = populateTempHostsFile(lines.ToArray());
            LogWriter.Instance.LogWrite("populateTempHostsFile " + (didCreate ? "success" : "failed"));

            return didCreate;
        }

        /// <summary>
        /// True when no character is whitespace or a control character; an empty string also
        /// returns true.
        /// </summary>
        private static bool isSingleHostsToken(string value)
        {
            return value.All(c => !char.IsWhiteSpace(c) && !char.IsControl(c));
        }

        /// <summary>
        /// Writes the lines to the temp file in the app's common application data folder. A
        /// non-comment line already seen is dropped, so an entry appended twice is written once and
        /// repeated blank lines collapse to one, while every line starting with # is kept. Returns
        /// false if the write throws.
        /// </summary>
        private bool populateTempHostsFile(string[] hostFileLines)
        {
            var didCreate = false;
            var tmpHostsStr = new StringBuilder();
            List<string> hostEntriesSet = new List<string>();
            foreach (var line in hostFileLines)
            {
                // remove duplicates
                if (line.StartsWith("#") || !hostEntriesSet.Contains(line))
                {
                    tmpHostsStr.AppendLine(line);
                    hostEntriesSet.Add(line);
                }
            }

            // Folder creation sits outside the try, so a failure there throws to the caller
            // instead of returning false.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Jellyfish Connect"));
            // save temphosts file
            string tempHostsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Jellyfish Connect\.tmphosts");
            try
            {
                File.WriteAllText(tempHostsFilePath, tmpHostsStr.ToString());
                LogWriter.Instance.LogWrite("Created temphosts file: " + tempHostsFilePath);
                didCreate = true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.LogWrite("Failed to create temphosts file " + tempHostsFilePath + " with error: " + ex.Message);
            }
            return didCreate;
        }

        /// <summary>
        /// Deletes the temp hosts file. File.Delete does not throw when the file is absent, so a
        /// false result means a real failure such as a locked file or denied access.
        /// </summary>
        private bool removeTempFiles()
        {
            var removed = false;
            string tempHostsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Jellyfish Connect\.tmphosts");
            try
            {
                File.Delete(tempHostsFilePath);
                removed = true;
                LogWriter.Instance.LogWrite("temp file removed at path: " + tempHostsFilePath);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.LogWrite("error: Failed to delete temphosts file at path " + tempHostsFilePath + " with error: " + ex.Message);
            }
            return removed;
        }

        /// <summary>
        /// Renames the service's hosts entry from oldHostname to hostname. Mounted shares are
        /// unmounted first, then the hosts file is rewritten, stored credentials and the auto mount
        /// list are updated when authUser is present, and the web view is told the outcome. Errors
        /// are not thrown to the caller: they are logged and reported through
        /// window.onServiceHostnameUpdateFailed.
        /// </summary>
        public async Task updateServiceHostname(JObject service, JArray mountedShares)
        {
            try
            {
                if (mountedShares != null && mountedShares.Count > 0)
                {
                    // Shares are unmounted one after another; if one unmount throws, the rest are
                    // skipped and the failure callback runs.
                    foreach (JObject connection in mountedShares)
                    {
                        await Shares.unmountShare(service, connection);
                    }
                }
                if (createTempHostsFile(service, true))
                {
                    // override the hosts file with the temp one we just created
                    if (!replaceHostsFile()) throw new Exception("Failed to replace the hosts file");
                }
                else
                {
                    // Unlike configureClientAsync, a failure to build the temp file is treated as
                    // an error here.
                    throw new Exception("Failed to update the hosts file");
                }
                if (service["authUser"] != null)
                {
                    // update the existing credentials
                    Shares.updateUserCredentials(service);
                    Shares.updateAutoMountList(service);
                }
                // Cleared before serializing, so the web view receives the service with the rename
                // marked done, and removeServiceFromHosts will then match hostname rather than
                // oldHostname.
                service["hasNewHostname"] = false;
                string serviceStr = JsonConvert.SerializeObject(service);
                // The service is serialized twice. The first pass gives JSON text, and the second
                // turns that text into a quoted, escaped JavaScript string literal, so the page
                // function receives a string that it must parse itself.
                await AppData.Instance.webView.ExecuteScriptAsync("window.onServiceHostnameUpdated(" + JsonConvert.SerializeObject(serviceStr) + ")");
            }
            catch (Exception error)
            {
                LogWriter.Instance.LogWrite("ERROR: Failed to update the hostname with error: " + error.Message);
                string serviceStr = JsonConvert.SerializeObject(service);
                await AppData.Instance.webView.ExecuteScriptAsync("window.onServiceHostnameUpdateFailed(" + JsonConvert.SerializeObject(serviceStr) + ")");
            }
        }
    }
}
