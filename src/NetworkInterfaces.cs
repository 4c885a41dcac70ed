/*
 * Lists, picks and reconfigures Windows network adapters. getNetworkInterfaces gathers the IPv4
 * addresses of adapters that pass a description filter and sends them as JSON to the page in
 * AppData's webView. The other methods change adapter settings: addressing through WMI
 * Win32_NetworkAdapterConfiguration, connection names through the registry, and MTU through
 * PowerShell and netsh. Several methods find adapters by exact Description text, which is the same
 * text sent to the page as serviceName.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;


namespace Jellyfish_Connect
{
    public static class NetworkInterfaces
    {
        public static async Task syncFrontEnd()
        {
            // Logs and then awaits the full refresh, so the page callback has run by the time this
            // task completes.
            LogWriter.Instance.LogWrite("Updating network interfaces...");
            await getNetworkInterfaces();
        }

        public static async Task getNetworkInterfaces()
        {
            LogWriter.Instance.LogWrite("Getting network interfaces...");

            List<Adapter> retval = new List<Adapter>();

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                Adapter adapter = new Adapter();
                adapter.serviceName = ni.Description;
                // Each word in ignoreableAdapters is a case-sensitive substring test, so "Hyper-V
                // Virtual Ethernet Adapter" is dropped, while a description containing only
                // lower-case "virtual" is kept.
                if (!ignoreableAdapters.Any(adapter.serviceName.Contains)) {
                    List<string> adapterIPs = new List<string>();

                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses) {
                        // The address is formatted and parsed back, and only InterNetwork (IPv4)
                        // results are kept, so IPv6 and link-local v6 entries never reach the
                        // list.
                        if (IPAddress.TryParse(ip.Address.ToString(), out IPAddress ipAddr)) {
                            if (ipAddr.AddressFamily.Equals(AddressFamily.InterNetwork)) {
                                adapterIPs.Add(ipAddr.ToString());
                            }
                        }
                    }
                    // An adapter with no IPv4 address is still reported, with an empty array, as
                    // long as its description is not blank.
                    adapter.ipAddress = adapterIPs.ToArray();
                    if (!string.IsNullOrWhiteSpace(adapter.serviceName))
                        retval.Add(adapter);
                }
            }

            var outputStr = JsonConvert.SerializeObject(retval);

            // The JSON text is placed inside single quotes in the script, so
            // window.onGetNetworkInterfaces receives it as a string rather than as an object.
            await AppData.Instance.webView.ExecuteScriptAsync("window.onGetNetworkInterfaces('" + outputStr + "')");
        }

        private static readonly string[] ignoreableAdapters = new string[] { "Virtual", "Loopback", "Bluetooth" };

        private class Adapter
        {
            public string serviceName;
            public string[] ipAddress;
        }

        /// <summary>
        /// Returns the first adapter whose Description matches exactly, with case and spacing
        /// significant, or null when none matches.
        /// </summary>
        public static NetworkInterface getInterfaceWithDescription(string desc)
        {
            LogWriter.Instance.LogWrite("Getting interface for description: " + desc);
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()) {
                if (adapter.Description.Equals(desc)) {
                    return adapter;
                }
            }
            return null;
        }

        /// <summary>
        /// Picks the adapter with an operational (Up) status whose address is numerically nearest
        /// to targetIp, treating each address as an unsigned 32-bit number. It returns null if no
        /// adapter has an address of the target's family.
        /// </summary>
        public static NetworkInterface GetBestNetworkInterface(IPAddress targetIp)
        {
            NetworkInterface bestInterface = null;
            long minDiff = long.MaxValue;

            foreach (NetworkInterface netIntf in NetworkInterface.GetAllNetworkInterfaces()) {

                // Targets beginning with "172.27" consider only wired Ethernet interface types.
                // Interfaces whose names contain "bluetooth" or "zerotier" are also skipped for
                // these targets. The check at the bottom of the loop is the exact negation, so
                // each interface goes through only one of the two branches.
                if (targetIp.ToString().StartsWith("172.27")) {
                    if (netIntf.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                    netIntf.NetworkInterfaceType == NetworkInterfaceType.Ethernet3Megabit ||
                    netIntf.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx ||
                    netIntf.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT ||
                    netIntf.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet) {
                        foreach (UnicastIPAddressInformation ip in netIntf.GetIPProperties().UnicastAddresses) {
                            if (ip.Address.AddressFamily == targetIp.AddressFamily) {
                                long diff = Math.Abs((long)(uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(targetIp.GetAddressBytes(), 0)) - (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ip.Address.GetAddressBytes(), 0)));
                                string adapterLower = netIntf.Name.ToLower();
                                if (diff < minDiff && netIntf.OperationalStatus == OperationalStatus.Up && netIntf.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 &&
                                !adapterLower.Contains("bluetooth") && !adapterLower.Contains("zerotier")) {
                                    bestInterface = netIntf;
                                    minDiff = diff;
                                }
                            }
                        }
                    }
                }

                if (!targetIp.ToString().StartsWith("172.27")) {
                    foreach (UnicastIPAddressInformation ip in netIntf.GetIPProperties().UnicastAddresses) {
                        if (ip.Address.AddressFamily == targetIp.AddressFamily) {
                            // Same distance rule as the branch above, but any interface type
                            // qualifies. A strictly smaller diff is required, so on a tie the
                            // interface enumerated first is kept.
                            long diff = Math.Abs((long)(uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(targetIp.GetAddressBytes(), 0)) - (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ip.Address.GetAddressBytes(), 0)));
                            if (diff < minDiff && netIntf.OperationalStatus == OperationalStatus.Up) {
                                bestInterface = netIntf;
                                minDiff = diff;
                            }
                        }
                    }
                }
            }
            return bestInterface;
        }

        /// <summary>
        /// Applies a static IPv4 address and mask to the first IP-enabled adapter whose Description
        /// equals interfaceDesc. It returns the WMI method's return code, or -1 when no adapter
        /// matches or the call throws.
        /// </summary>
        public static int setNetworkInterface(string ipv4, string subnet, string interfaceDesc)
        {
            LogWriter.Instance.LogWrite("Setting network interface ip: " + ipv4);
            var networkAdapters =
                new ManagementClass("Win32_NetworkAdapterConfiguration").GetInstances()
                    .Cast<ManagementObject>()
                    .Where(managementObject => (bool)managementObject["IPEnabled"]);

            foreach (var item in networkAdapters) {

                // The parameter object is fetched and disposed for every adapter, even those that
                // don't match, because the description check happens inside the using block.
                using (var mobj = item.GetMethodParameters("EnableStatic")) {
                    if (item["Description"].Equals(interfaceDesc)) {
                        try {
                            mobj["IPAddress"] = new string[] { ipv4 };
                            mobj["SubnetMask"] = new string[] { subnet };

                            var returnValue = item.InvokeMethod("EnableStatic", mobj, null);
                            // The WMI result is a uint and is cast to int unchanged for the
                            // caller.
                            return (int)(uint)returnValue["returnValue"];

                        } catch (Exception ex) {
                            LogWriter.Instance.LogWrite("Failed to set the network inteface " + interfaceDesc + " with exception: " + ex.Message);
                        }
                    }
                }
            }
            return -1;

        }

        /// <summary>
        /// Switches the matching adapter to DHCP and then clears its DNS server list by passing a
        /// null search order. The returned code comes from EnableDHCP only; the result of
        /// SetDNSServerSearchOrder is ignored.
        /// </summary>
        public static int setNetworkInterfaceDhcp(string interfaceDesc)
        {
            LogWriter.Instance.LogWrite("Setting network interface dhcp: " + interfaceDesc);
            var networkAdapters =
                new ManagementClass("Win32_NetworkAdapterConfiguration").GetInstances()
                    .Cast<ManagementObject>()
                    .Where(managementObject => (bool)managementObject["IPEnabled"]);

            foreach (var item in networkAdapters) {
                if (item["Description"].Equals(interfaceDesc)) {
                    try {
                        var mobj = item.GetMethodParameters("SetDNSServerSearchOrder");
                        mobj["DNSServerSearchOrder"] = null;
                        var outParams = item.InvokeMethod("EnableDHCP", null, null);
                        item.InvokeMethod("SetDNSServerSearchOrder", mobj, null);
                        return (int)(uint)outParams["returnValue"];
                    }
                    catch (Exception ex) {
                        LogWriter.Instance.LogWrite("Failed to set DHCP for network interface " + interfaceDesc + " with exception: " + ex.Message);
                    }
                }
            }
            return -1;

        }

        /// <summary>
        /// With no GUID, every "ZeroTier" connection name in both registry trees is rewritten to
        /// use "Jellyfish". With a GUID, only that connection is renamed to "Jellyfish". Any
        /// registry failure, including a missing key or value, is logged and returns false.
        /// </summary>
        public static bool renameNetworkInterface(string nicGuid="")
        {
            LogWriter.Instance.LogWrite($"Renaming network interface for guid '{nicGuid}'");
            try {
                RegistryKey rk = Registry.LocalMachine;
                if (String.IsNullOrWhiteSpace(nicGuid)) {
                    // This tree holds the enumerated device entries whose FriendlyName is shown
                    // for the device. ControlSet001 is opened by number here, unlike the
                    // CurrentControlSet path used below.
                    rk = rk.OpenSubKey(@"SYSTEM\ControlSet001\Enum\ROOT\NET\");

                    string[] subKeysDesc = rk.GetSubKeyNames();
                    foreach (string id in subKeysDesc) {
                        RegistryKey sKey = rk.OpenSubKey(id, true);
                        string name = sKey.GetValue("FriendlyName").ToString();
                        if (name.Contains("ZeroTier")) {
                            name = name.Replace("ZeroTier", "Jellyfish");
                            sKey.SetValue("FriendlyName", name);
                        }
                        sKey.Close();
                    }
                    rk.Close();

                    rk = Registry.LocalMachine;
                    rk = rk.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\");
                    string[] subKeys = rk.GetSubKeyNames();

                    foreach (string id in subKeys) {
                        // "Descriptions" is a subkey of this class key that has no Connection
                        // child, so it is skipped.
                        if (!id.Equals("Descriptions")) {
                            RegistryKey sKey = rk.OpenSubKey(id + @"\Connection", true);
                            string name = sKey.GetValue("Name").ToString();
                            if (name.Contains("ZeroTier")) {
                                // The match test uses "ZeroTier" but the replacement looks for
                                // "ZeroTier One". A name containing "ZeroTier" without " One" is
                                // written back unchanged.
                                name = name.Replace("ZeroTier One", "Jellyfish");
                                sKey.SetValue("Name", name);
                            }
                            sKey.Close();
                        }
                    }
                    rk.Close();
                    return true;
                }
                else {
                    rk = rk.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\" + nicGuid + @"\Connection", true);
                    rk.SetValue("Name", "Jellyfish");
                    // Reads the value back after writing so that the return value reflects what
                    // the registry now holds.
                    if (rk.GetValue("Name").Equals("Jellyfish")) {
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex) {
                LogWriter.Instance.LogWrite($"Failed to rename network interface for guid '{nicGuid} ' with exception: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sets a 1500 MTU on adapters of 1 Gbps or less and 9000 on faster ones. Jumbo frames are
        /// enabled first when 9000 is chosen. Failures in the shell commands throw.
        /// </summary>
        public static void setMtu(NetworkInterface adapter)
        {
            // Integer division to whole Gbps: 100 Mbps gives 0, 1 Gbps gives 1 and 2.5 Gbps gives
            // 2, so only adapters of 2 Gbps and up get the jumbo path.
            int adapterSpeed = (int)(adapter.Speed / 1000000000);
            int adapterCurrentMtu = adapter.GetIPProperties().GetIPv4Properties().Mtu;
            int adapterIndex = adapter.GetIPProperties().GetIPv4Properties().Index;
            bool setRequired = false;

            ProcessStartInfo startInfo = new ProcessStartInfo {
                FileName = "powershell.exe",
                Arguments = "netsh interface ipv4 show interface " + adapterIndex.ToString() + " | Select-String -Pattern 'MTU'",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            Process mtuOutput = new Process {
                StartInfo = startInfo
            };
            mtuOutput.Start();
            string output = mtuOutput.StandardOutput.ReadToEnd();
            string stdErrStr = mtuOutput.StandardError.ReadToEnd();
            mtuOutput.WaitForExit();
            mtuOutput.Dispose();

            if (!String.IsNullOrEmpty(stdErrStr)) {
                throw new Exception(stdErrStr);
            }
            else if (output.Contains("MTU")) {
                //Get mtu value from string (ex "MTU: 9000 bytes")
                int mtu = int.Parse(output.Split(':')[1].Split(' ')[1]);
                // Parsing "MTU: 9000 bytes": splitting on ':' gives " 9000 bytes", and splitting
                // that on ' ' puts "9000" at index 1.
                setRequired = adapterCurrentMtu != mtu;
            }

            // If the current MTU already matches the target and netsh agrees, setRequired stays
            // false and nothing is run. Otherwise the target value replaces adapterCurrentMtu.
            if ((adapterSpeed <= 1 && adapterCurrentMtu != 1500) || (adapterSpeed <= 1 && setRequired)) {
                adapterCurrentMtu = 1500;
                setRequired = true;
            }
            else if ((adapterSpeed > 1 && adapterCurrentMtu != 9000) || (adapterSpeed > 1 && setRequired)) {
                adapterCurrentMtu = 9000;
                setRequired = true;
            }

            if (setRequired) {
                LogWriter.Instance.LogWrite($"Set mtu: {adapterCurrentMtu}, speed: {adapterSpeed}");

                // Single quotes in the adapter name are doubled so the name stays one PowerShell
                // single-quoted string. The *JumboPacket value 9014 is set before the netsh
                // commands in the same PowerShell call.
                string jumboCommand = adapterCurrentMtu == 9000 ? "Set-NetAdapterAdvancedProperty -Name '"
                    + adapter.Name.Replace("'", "''") + "' -RegistryKeyword '*JumboPacket' -RegistryValue 9014 ;" : "";
                // Reuses startInfo with new arguments. Both the IPv4 and IPv6 subinterfaces get
                // the same MTU, stored persistently.
                startInfo.Arguments = jumboCommand + " netsh interface ipv4 set subInterface " + adapterIndex.ToString()
                        + " mtu=" + adapterCurrentMtu.ToString() + " store=persistent ; netsh interface ipv6 set subInterface " + adapterIndex.ToString()
                        + " mtu=" + adapterCurrentMtu.ToString() + " store=persistent";

                Process mtuSet = new Process {
                    StartInfo = startInfo
                };
                mtuSet.Start();
                output = mtuSet.StandardOutput.ReadToEnd();
                stdErrStr = mtuSet.StandardError.ReadToEnd();
                mtuSet.WaitForExit();
                mtuSet.Dispose();

                // Success requires empty stderr and "Ok" in the output. Otherwise the output is
                // logged and an exception carrying stderr is thrown.
                if (!String.IsNullOrEmpty(stdErrStr) || !output.Contains("Ok")) {
                    LogWriter.Instance.LogWrite("Failed to set mtu for network interface " + adapter.Description + "\nWith output of: " + output + "\nAnd error output: " + stdErrStr);
                    throw new Exception(stdErrStr);
                }
            }
            else {
                LogWriter.Instance.LogWrite($"Set not needed for mtu: {adapterCurrentMtu}, speed: {adapterSpeed}");
            }
        }
    }
}
