using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using CredentialManagement;

namespace Jellyfish_Connect
{
    public sealed class Shares
    {
        /// <summary>
        /// The single instance is built on first access to Instance; Lazy&lt;T&gt; in its default
        /// mode builds it at most once, even across threads.
        /// </summary>
        private static readonly Lazy<Shares> lazy = new Lazy<Shares>(() => new Shares());
        /// <summary>
        /// Read once when the type is initialized; the shown code never reassigns it, so a later
        /// change to AppData.Instance.isDebug does not reach getMountedShares.
        /// </summary>
        private static bool isDebug = AppData.Instance.isDebug;
        /// <summary>
        /// Win32 call that looks up the remote name of a local device such as "Z:". It returns 0 on
        /// success, and bufferSize counts UTF-16 characters, not bytes.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, IntPtr remoteName, ref int bufferSize);
        private class ShareData
        {
            public string name { get; set; }
            public string serverPath { get; set; }
            public string path { get; set; }
            public string type { get; set; }
            public bool isMounted { get; set; }
            public bool isAutoMountEnabled { get; set; }
            public bool isPinned { get; set; }
        }

        private Shares() { }

        public static Shares Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        public Array allShares { get; set; }

        // gets the properties for a list of shares
        public async static Task getSharePropsAsync(JObject service, JArray shares)
        {
            // Collects one property object per SMB share. Shares of any other type are left out of
            // the reply.
            var sharesProps = new List<JObject>();
            // Drives are enumerated once per call, and every share is matched against this
            // snapshot.
            var mountedShares = getMountedShares();
            var autoMountSetting = Properties.Settings.Default.autoMount;
            var pinnedShares = Properties.Settings.Default.pinnedShares;

            foreach (JObject share in shares)
            {
                // A share without a "type" key makes ToString throw, and the method then ends
                // before any reply is sent.
                if (share["type"].ToString().Equals("smb"))
                {
                    var name = share["name"].ToString();
                    var serverPath = share["path"].ToString();
                    // With hostname "nas" and share "docs", the search path is "nas/docs".
                    var searchPath = string.Format("{0}/{1}", service["hostname"], name);
                    // A mounted path ends in "/host/share", so "nas/docs" does not match a mounted
                    // "nas/docs2". When nothing matches, path is empty and the share counts as
                    // unmounted.
                    var path = mountedShares.FirstOrDefault(s => s.EndsWith("/" + searchPath)) ?? "";
                    var isMounted = !string.IsNullOrEmpty(path);
                    var type = "smb";
                    // Auto-mount records have the form "serial;hostname;name;type". Here the
                    // record is matched without its trailing newline, so it is found anywhere in
                    // the stored list.
                    var isAutoMounted = autoMountSetting.Contains(string.Format("{0};{1};{2};{3}", service["serial"], service["hostname"], name, type));
                    // Pinned records end in "\n", the same form that setPinnedShare writes, for
                    // example "S1;docs\n".
                    var isPinned = pinnedShares.Contains(string.Format("{0};{1}\n", service["serial"], name));

                    JObject shareProps = new JObject(
                        new JProperty("name", name),
                        new JProperty("serverPath", serverPath),
                        new JProperty("path", path),
                        new JProperty("type", type),
                        new JProperty("isMounted", isMounted),
                        new JProperty("isAutoMounted", isAutoMounted),
                        new JProperty("isPinned", isPinned)
                    );

                    sharesProps.Add(shareProps);
                }
            }

            // The reply carries the share list along with the service it belongs to, so the page
            // can tell which service the shares are for.
            var sharesJson = new JObject(
                new JProperty("shares", sharesProps),
                new JProperty("service", service)
            );

            var serialized = JsonConvert.SerializeObject(sharesJson);
            // The serialized JSON is encoded once more as a string literal, so the page function
            // receives a string that it must parse itself.
            await AppData.Instance.webView.ExecuteScriptAsync("window.onGetShareProps(" + toScriptString(serialized) + ")");
        }

        // open the selected mounted drive
        public static void openSelectedShare(string share)
        {
            LogWriter.Instance.LogWrite("Opening share: " + share);

            // Opening explorer with an argument like "Z:" shows the root of that drive. The letter
            // is found by the volume label that matches the share name.
            var startInfo = new ProcessStartInfo
            {
                Arguments = getDriveLetter(share) + ":",
                UseShellExecute = false,
                FileName = "explorer.exe"
            };
            Process.Start(startInfo);
        }

        public static async Task mountShare (JObject service, JObject share)
        {
            string hostname = service["hostname"].ToString();
            string shareName = share["name"].ToString();
            // This reuses the letter the share had in the registry if there is one, and otherwise
            // takes the highest free letter.
            string driveLetter = getNextAvailableDriveLetter(shareName) + ":";

            LogWriter.Instance.LogWrite("Mounting share: " + shareName + ", host: " + hostname + ", drive: " + driveLetter);

            try
            {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = "powershell.exe";

                // Saved credentials decide the path. With credentials, `net use` maps the drive
                // directly; without them, the login script runs.
                var savedCreds = getSavedCredentials(hostname);
                var isAuthNeeded = false;

                if (savedCreds != null)
                {
                    var username = savedCreds.Item1;
                    var password = savedCreds.Item2;
                    // Every value sits inside a single-quoted PowerShell string after escaping.
                    // For drive Z:, host nas and share docs, this gives "net use Z: '\\nas\docs'
                    // /user:'u' 'p' /persistent:no". /persistent:no stops Windows from restoring
                    // the mapping at the next logon.
                    var arguments = "net use " + driveLetter + " '\\\\" + escapeForPowerShell(hostname) + "\\" + escapeForPowerShell(shareName) + "' /user:'" + escapeForPowerShell(username) + "' '" + escapeForPowerShell(password) + "' /persistent:no";
                    startInfo.Arguments = arguments;
                }
                else
                {
                    isAuthNeeded = true;
                    // The drive letter, host and share are passed to loginScript.ps1 as
                    // environment variables. The script is found in the current working directory,
                    // not necessarily the executable's folder.
                    var arguments = "$env:driveLetter = '" + driveLetter + "' ; $env:hostname = '" + escapeForPowerShell(hostname) + "' ; $env:shareName = '" + escapeForPowerShell(shareName) + "' ; powershell -ExecutionPolicy Bypass -File '" + escapeForPowerShell(Directory.GetCurrentDirectory()) + "\\loginScript.ps1'";
                    startInfo.Arguments = arguments;
                }

                // Both streams are redirected so their text can be checked. UseShellExecute must
                // be false for redirection to work, and CreateNoWindow hides the console.
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;

                Process process = new Process();
                process.StartInfo = startInfo;
                process.Start();


                var commandTimeoutInterval = 5000;
                // When the login script runs there is no 5000 ms limit, because the user may need
                // time to enter credentials. The ReadToEnd calls below then block until the script
                // closes its output.
                var hasExited = isAuthNeeded || process.WaitForExit(commandTimeoutInterval);
                if (hasExited)
                {
                    var output = process.StandardOutput.ReadToEnd();
                    var error = process.StandardError.ReadToEnd();
                    process.Dispose();

                    LogWriter.Instance.LogWrite(output);

                    // Output that contains "Cancel" but not "Connected" is taken to mean the user
                    // cancelled the login. It is reported as a mount error.
                    if (!output.Contains("Connected") && output.Contains("Cancel"))
                    {
                        throw new Exception("User Cancel");
                    }

                    // Any text at all on standard error counts as a failure, even if the mapping
                    // succeeded.
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        throw new Exception(error);
                    }

                    openSelectedShare(shareName);

                    share["path"] = driveLetter + "//" + hostname + "/" + shareName;
                    share["isMounted"] = true;

                    var serialized = JsonConvert.SerializeObject(new JObject(
                        new JProperty("share", share),
                        new JProperty("service", service)
                    ));

                    await AppData.Instance.webView.ExecuteScriptAsync("window.onShareMountComplete(" + toScriptString(serialized) + ")");
                }
                else
                {
                    // If `net use` is still running after 5 seconds, it is killed. The thrown
                    // exception sends the page to the error callback.
                    process.Kill();
                    process.Dispose();
                    throw new Exception("Failed to mount");
                }
            }
            catch (Exception e)
            {
                // The error reply sends back the share exactly as it was received, without the
                // path and isMounted changes made on success.
                LogWriter.Instance.LogWrite("Failed to mount share " + shareName + " with error: " + e.Message);

                var serialized = JsonConvert.SerializeObject(new JObject(
                    new JProperty("share", share),
                    new JProperty("service", service)
                ));

                await AppData.Instance.webView.ExecuteScriptAsync("window.onShareMountError(" + toScriptString(serialized) + ")");
            }
        }

        // Check if we have any saved credentials for a given hostname by checking the system cache
        // First check if we finished setup for that hostname by running a client auth script and storing the value in credential manager
        private static Tuple<string, string> getSavedCredentials(string hostname)
        {
            LogWriter.Instance.LogWrite("Getting saved creds for host: " + hostname);

            // Credentials are keyed by the bare hostname as a generic credential stored on the
            // local computer. storeUserCredentials writes them under the same key.
            using (var credential = new Credential())
            {
                credential.Target = hostname;
                credential.Type = CredentialType.Generic;
                credential.PersistanceType = PersistanceType.LocalComputer;

                // Load returns false when no entry exists for this target, and the method then
                // returns null.
                if (credential.Load())
                {
                    var username = credential.Username;
                    var password = credential.Password;
                    return Tuple.Create(username, password);
                }
            }

            return null;
        }

        // escapes a value for use inside a single-quoted PowerShell string
        private static string escapeForPowerShell(string value)
        {
            // PowerShell escapes a single quote inside a single-quoted string by doubling it, so
            // "it's" becomes "it''s". A null value becomes an empty string.
            return value == null ? "" : value.Replace("'", "''");
        }

        // encodes a JSON payload as a JavaScript string literal for a script call
        private static string toScriptString(string json)
        {
            // Serializing a string gives a quoted JSON string with quotes, backslashes and control
            // characters escaped, which is also a valid JavaScript string literal.
            return JsonConvert.SerializeObject(json);
        }

        public static async Task unmountShare (JObject service, JObject share)
        {
            // Some callers send "shareName" and "localPath" instead of "name" and "path". These
            // are copied over only when both usual keys are missing.
            if(share["name"] == null && share["path"] == null)
            {
                share["name"] = share["shareName"];
                share["path"] = share["localPath"];
            }

            string shareName = share["name"].ToString();
            string driveName = share["path"].ToString().Split(':')[0];
            LogWriter.Instance.LogWrite("Unmounting share: " + shareName + ", drive: " + driveName);

            try
            {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = "powershell.exe";
                // /y answers yes to any prompt from `net use`, such as a question about open
                // files, so the hidden process does not wait for input.
                startInfo.Arguments = "net use '" + escapeForPowerShell(driveName) + ":' /delete /y";
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;

                Process process = new Process { StartInfo = startInfo };
                process.Start();

                // Standard error is read to the end before standard output. Any error text sends
                // the page to the unmount error callback.
                var error = process.StandardError.ReadToEnd();

                if (!string.IsNullOrWhiteSpace(error))
                {
                    throw new Exception(error);
                }

                // There is no WaitForExit here. Reading both streams to the end is what waits for
                // `net use` to finish.
                var output = process.StandardOutput.ReadToEnd();
                LogWriter.Instance.LogWrite(output);

                LogWriter.Instance.LogWrite("Drive " + shareName + " unmapped successfully");

                var serialized = JsonConvert.SerializeObject(new JObject(
                    new JProperty("share", share),
                    new JProperty("service", service)
                ));

                // On success the share is sent back unchanged. Clearing its mounted state is left
                // to the page.
                await AppData.Instance.webView.ExecuteScriptAsync("window.onShareUnmountComplete(" + toScriptString(serialized) + ")");
            }
            catch (Exception e)
            {
                LogWriter.Instance.LogWrite("Failed to unmount share " + shareName + " with error: " + e.Message);

                var serialized = JsonConvert.SerializeObject(new JObject(
                    new JProperty("share", share),
                    new JProperty("service", service)
                ));

                await AppData.Instance.webView.ExecuteScriptAsync("window.onShareUnmountError(" + toScriptString(serialized) + ")");
            }
        }

        private static string getDriveLetter (string name)
        {
            DriveInfo[] mappedDrives = DriveInfo.GetDrives();
            foreach (DriveInfo mappedDrive in mappedDrives)
            {
                // Only network drives are checked, and a drive matches when its volume label
                // equals the share name exactly. The first match wins, and null is returned when
                // nothing matches.
                if (mappedDrive.DriveType.Equals(DriveType.Network) && mappedDrive.VolumeLabel.Equals(name))
                {
                    // A drive name like "z:\" gives "Z".
                    string letter = mappedDrive.Name.Substring(0, 1).ToUpper();
                    LogWriter.Instance.LogWrite("driveLetter for '" + name + "': '" + letter + "'");
                    return letter;
                }
            }
            LogWriter.Instance.LogWrite("driveLetter for '" + name + "': not found");
            return null;
        }

        private static char getNextAvailableDriveLetter (string share = null)
        {
            // Check Registry to see if this share already has a drive letter associated
            // This works better than the check below because DriveInfo.GetDrives does not get network drives on other machines
            if (share != null)
            {
                // HKCU\Network holds one subkey per persistent mapped drive, named after its
                // letter. This finds earlier mappings even when DriveInfo does not list them.
                RegistryKey network = Registry.CurrentUser;
                network = network.OpenSubKey("Network");
                if (network != null)
                {
                    foreach (string subkey in network.GetSubKeyNames())
                    {
                        // Under HKCU\Network each subkey is named after a drive letter and holds a
                        // RemotePath value. A share that was mapped before gets its old letter
                        // back, found by the path's last part, the share name.
                        RegistryKey drive = network.OpenSubKey(subkey);
                        // A subkey without a RemotePath value is read as an empty string, so it
                        // never matches.
                        string remotePath = (drive.GetValue("RemotePath") ?? "").ToString();
                        drive.Close();
                        // The match is on the path's ending "\share" only, so the host is not
                        // compared. For example, "\\nas\docs" matches share "docs".
                        if (remotePath.EndsWith("\\" + share))
                        {
                            // The subkey name's first character is the letter it was mapped to.
                            // That letter is returned even if it is in use right now.
                            char nextAvailableLetter = subkey.ToCharArray()[0];
                            LogWriter.Instance.LogWrite($"Next available drive letter from Registry: {nextAvailableLetter}");
                            network.Close();
                            return nextAvailableLetter;
                        }
                    }
                    network.Close();
                }
            }

            // The letters are listed from Z down to A, so the highest free letter is picked first.
            var availableLetters = new List<char>() { 'Z', 'Y', 'X', 'W', 'V', 'U', 'T', 'S', 'R', 'Q', 'P', 'O', 'N', 'M', 'L', 'K', 'J', 'I', 'H', 'G', 'F', 'E', 'D', 'C', 'B', 'A' };
            foreach (var existingDrive in DriveInfo.GetDrives())
            {
                // A drive name like "C:\" removes 'C'. Removing a letter that is not in the list
                // does nothing.
                availableLetters.Remove(existingDrive.Name[0]);
            }
            // This throws when all 26 letters are taken.
            var nextAvailableDriveLetter = availableLetters.ToArray()[0];
            LogWriter.Instance.LogWrite($"Next available drive letter from DriveInfo: {nextAvailableDriveLetter}");
            return nextAvailableDriveLetter;
        }

        private static string[] getMountedShares()
        {
            try
            {
                var drives = DriveInfo.GetDrives();
                // When there are no drives or enumeration throws, the failure is logged and the
                // result is empty, so callers see no mounted shares.
                if (drives != null && drives.Length != 0)
                {
                    var mapping = new List<string>();
                    foreach (DriveInfo drive in drives)
                    {
                        // Drives that are not ready are skipped, so a disconnected mapping does
                        // not count as mounted.
                        if (drive.IsReady)
                        {
                            if (isDebug)
                            {
                                LogWriter.Instance.LogWrite($"Drive found - Name: {drive.VolumeLabel}, Format: {drive.DriveFormat}, Letter: {drive.Name}, Type: {drive.DriveType}");
                            }

                            if (drive.DriveType.Equals(DriveType.Network))
                            {
                                string fullPath = GetFullNetworkPath(drive.Name.Split('\\')[0]);
                                mapping.Add(fullPath);
                            }
                        }
                    }

                    LogWriter.Instance.LogWrite("Get mounted shares success");
                    return mapping.ToArray();
                }
                else
                {
                    LogWriter.Instance.LogWrite("Failed to get the list of mounted shares");
                    return new string[0];
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.LogWrite("Failed to get the list of mounted shares with error: " + e.Message);
                return new string[0];
            }
        }

        private static string GetFullNetworkPath (string driveLetter)
        {
            // The buffer holds 256 UTF-16 characters, so it needs 512 bytes.
            int bufferSize = 256;
            IntPtr ptr = Marshal.AllocHGlobal(bufferSize * 2);
            // A return of 0 means success, and the buffer then holds a string such as
            // "\\nas\docs".
            if (WNetGetConnection(driveLetter, ptr, ref bufferSize) == 0)
            {
                string fullName = Marshal.PtrToStringUni(ptr);
                fullName = fullName.Replace('\\', '/');
                Marshal.FreeHGlobal(ptr);
                return driveLetter + fullName;
            }
            // The unmanaged buffer is freed on both paths before returning or throwing.
            Marshal.FreeHGlobal(ptr);
            throw new Exception("Failed to get full network path.");
        }

        public static async void setAutoMountShare (JObject service, JObject share)
        {
            LogWriter.Instance.LogWrite($"Setting auto-mount for share: {share["name"]}");

            var autoMountString = Properties.Settings.Default.autoMount;
            // The record ends in "\n", for example "S1;nas;docs;smb\n". This keeps entries one per
            // line, which mountAutoMounts and updateAutoMountList rely on.
            var searchString = $"{service["serial"]};{service["hostname"]};{share["name"]};{share["type"]}\n";
            
            // The current flag is toggled. "isAutoMounted" must be present and boolean, or the
            // cast throws.
            if (!(bool)share["isAutoMounted"]) // then set to auto-mount
            {
                autoMountString += searchString;
                share["isAutoMounted"] = true;
            }
            else // then remove from auto-mount list
            {
                // Replace removes every copy of the record, so duplicates are cleared together.
                autoMountString = autoMountString.Replace(searchString, "");
                share["isAutoMounted"] = false;
            }

            Properties.Settings.Default.autoMount = autoMountString;
            // Save writes the settings to disk so the list survives a restart.
            Properties.Settings.Default.Save();

            var serialized = JsonConvert.SerializeObject(new JObject(
                new JProperty("share", share),
                new JProperty("service", service)
            ));

            await AppData.Instance.webView.ExecuteScriptAsync("window.onSetAutoMountSuccess(" + toScriptString(serialized) + ")");
        }


        public static void storeUserCredentials(JObject service, JObject user)
        {
            // Only one credential is kept per hostname, so saving again for the same host replaces
            // the earlier one.
            var credential = new Credential()
            {
                Target = service["hostname"].ToString(),
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Username = user["name"].ToString(),
                Password = user["password"].ToString()
            };

            LogWriter.Instance.LogWrite("Saving credentials for host: " + credential.Target);
            // A failed save is only logged, and the user record below is still stored.
            if (!credential.Save())
            {
                LogWriter.Instance.LogWrite("Failed to save the credentials for host: " + credential.Target);
            }


            // authUsers is stored as a JSON object that maps each service serial to a user object.
            var authUserString = Properties.Settings.Default.authUsers;
            Dictionary<string, JObject> authUsers;
            if (!string.IsNullOrEmpty(authUserString))
            {
                authUsers = JsonConvert.DeserializeObject<Dictionary<string, JObject>>(authUserString);
            }
            else
            {
                authUsers = new Dictionary<string, JObject>();
            }
            // The password is cleared on the caller's own JObject before storing, so it does not
            // reach the settings file. The caller also sees the change.
            user["password"] = null; // remove password value from accesToken entry
            // Each serial keeps one user, and a later call overwrites the earlier one.
            authUsers[service["serial"].ToString()] = user;
            Properties.Settings.Default.authUsers = JsonConvert.SerializeObject(authUsers);
            Properties.Settings.Default.Save();
        }

        public static void updateUserCredentials(JObject service)
        {
            // the manual hostname entry will auto-trim http/https and trailing "/" so we need the exact value for updating the credential manager entries below
            string oldHostname = service["oldHostname"].ToString();
            string newHostname = service["hostname"].ToString();

            LogWriter.Instance.LogWrite("Updating credentials for host: " + oldHostname + " > " + newHostname);
            using (var credential = new Credential())
            {
                credential.Target = oldHostname;

                if (credential.Load())
                {
                    // The entry is saved under the new hostname before the old one is deleted. If
                    // the save fails, the exception is thrown before the delete runs, so the
                    // credential is not lost.
                    credential.Target = newHostname;
                    if (!credential.Save())
                    {
                        throw new Exception("Failed to update the credential entry.");
                    }

                    credential.Target = oldHostname;
                    // If deleting the old entry fails, both entries remain and this is only
                    // logged.
                    if (!credential.Delete())
                    {
                        LogWriter.Instance.LogWrite("Failed to delete the old credentials for Jellyfish " + oldHostname);
                    }
                }
            }
        }

        public static void removeUserCredentials(JObject service)
        {
            var credential = new Credential();

            // If the hostname was changed and the credential not yet moved, it is still stored
            // under the old hostname.
            var hasNewHostname = service["hasNewHostname"] != null && (bool)service["hasNewHostname"];

            credential.Target = hasNewHostname ? service["oldHostname"].ToString() : service["hostname"].ToString();
            credential.Type = CredentialType.Generic;
            credential.PersistanceType = PersistanceType.LocalComputer;

            LogWriter.Instance.LogWrite("Removing credentials for host: " + credential.Target);
            // The authUsers entry is removed only when a credential was found for the host.
            if (credential.Load())
            {
                if (!credential.Delete())
                {
                    LogWriter.Instance.LogWrite("Failed to delete the credentials for the service " + credential.Target);
                }

                var authUserString = Properties.Settings.Default.authUsers;
                // A null result from deserializing is replaced by an empty map, so the Remove call
                // below is still valid.
                var authMap = JsonConvert.DeserializeObject<Dictionary<string, JObject>>(authUserString) ?? new Dictionary<string, JObject>();
                authMap.Remove(service["serial"].ToString());

                Properties.Settings.Default.authUsers = JsonConvert.SerializeObject(authMap);
                Properties.Settings.Default.Save();
            }
        }

        public static Task mountAutoMounts()
        {
            var autoMounts = Properties.Settings.Default.autoMount;
            // When no records are stored, drives are not enumerated.
            var mountedShares = string.IsNullOrEmpty(autoMounts) ? new string[0] : getMountedShares();

            foreach(var line in autoMounts.Split('\n')) 
            {
                // Blank lines, such as the one after the final "\n", are skipped.
                if(!string.IsNullOrEmpty(line) && line.Contains(";"))
                {
                    // Each record must have at least four parts, "serial;hostname;name;type". The
                    // serial in parts[0] is not read here.
                    string[] parts = line.Split(';');
                    var hostname = parts[1];
                    var shareName = parts[2];
                    var type = parts[3]; // not used but available

                    // Shares that are already mapped are skipped, again by the path's ending
                    // "/host/share".
                    if (!mountedShares.Any(share => share.EndsWith("/" + hostname + "/" + shareName)))
                    {
                        try
                        {
                            // The letter is chosen fresh for each share, after earlier shares in
                            // this loop have been mapped.
                            string driveLetter = getNextAvailableDriveLetter(shareName) + ":";

                            var startInfo = new ProcessStartInfo();
                            startInfo.FileName = "powershell.exe";

                            var savedCreds = getSavedCredentials(hostname);
                            if (savedCreds != null)
                            {
                                var username = savedCreds.Item1;
                                var password = savedCreds.Item2;
                                var arguments = "net use " + driveLetter + " '\\\\" + escapeForPowerShell(hostname) + "\\" + escapeForPowerShell(shareName) + "' /user:'" + escapeForPowerShell(username) + "' '" + escapeForPowerShell(password) + "' /persistent:no";
                                startInfo.Arguments = arguments;
                            }
                            else
                            {
                                var arguments = "$env:driveLetter = '" + driveLetter + "' ; $env:hostname = '" + escapeForPowerShell(hostname) + "' ; $env:shareName = '" + escapeForPowerShell(shareName) + "' ; powershell -ExecutionPolicy Bypass -File '" + escapeForPowerShell(Directory.GetCurrentDirectory()) + "\\loginScript.ps1'";
                                startInfo.Arguments = arguments;
                            }

                            startInfo.RedirectStandardOutput = true;
                            startInfo.RedirectStandardError = true;
                            startInfo.UseShellExecute = false;
                            startInfo.CreateNoWindow = true;

                            Process process = new Process { StartInfo = startInfo };
                            // Unlike mountShare, there is no time limit here. ReadToEnd waits
                            // until the command or login script closes its output, and shares are
                            // mounted one after another.
                            process.Start();

                            var output = process.StandardOutput.ReadToEnd();
                            var error = process.StandardError.ReadToEnd();
                            process.Dispose();

                            LogWriter.Instance.LogWrite(output);

                            if (!output.Contains("Connected") && output.Contains("Cancel"))
                            {
                                throw new Exception("User Cancel");
                            }

                            if (!string.IsNullOrWhiteSpace(error))
                            {
                                throw new Exception(error);
                            }

                            LogWriter.Instance.LogWrite("Successfully auto mounted "+ shareName);
                        }
                        catch (Exception e)
                        {
                            // Each failure is logged and the loop moves on to the next record. No
                            // reply is sent to the page.
                            LogWriter.Instance.LogWrite("Failed to auto mount share " + shareName + " with error:\n" + e.Message);
                        }
                    }
                }
            }

            // All the work above runs synchronously, so the task returned is already complete.
            return Task.CompletedTask;
        }

        public static async void setPinnedShare(JObject service, JObject share)
        {
            var pinnedShares = Properties.Settings.Default.pinnedShares;
            // Pinned records have the form "serial;name\n", for example "S1;docs\n".
            var searchString = $"{service["serial"]};{share["name"]}\n";

            // The current flag is toggled. "isPinned" must be present and boolean, or the cast
            // throws.
            if (!(bool)share["isPinned"]) // then pin
            {
                LogWriter.Instance.LogWrite($"Pinning share: {share["name"]}");
                pinnedShares += searchString;
                share["isPinned"] = true;
            }
            else // then unpin
            {
                LogWriter.Instance.LogWrite($"Unpinning share: {share["name"]}");
                // Replace removes every copy of the record for this serial and name.
                pinnedShares = pinnedShares.Replace(searchString, "");
                share["isPinned"] = false;
            }

            Properties.Settings.Default.pinnedShares = pinnedShares;
            Properties.Settings.Default.Save();

            var serialized = JsonConvert.SerializeObject(new JObject(
                new JProperty("share", share),
                new JProperty("service", service)
            ));

            await AppData.Instance.webView.ExecuteScriptAsync("window.onSetPinnedSuccess(" + toScriptString(serialized) + ")");
        }

        public static void updateAutoMountList(JObject service)
        {
            LogWriter.Instance.LogWrite("Updating auto-mount list...");

            // replace '[sn];[host];' with '[sn];[host-new];'
            string lines = Properties.Settings.Default.autoMount;

            // Only lines with exactly four parts whose serial and old hostname match are
            // rewritten. All other lines, including the empty one after the final "\n", go back
            // unchanged. For example, "S1;old;docs;smb\n" becomes "S1;new;docs;smb\n".
            var updatedString = String.Join("\n",
                lines.Split('\n').Select(line =>
                {
                    var lineParts = line.Split(';');
                    if (lineParts.Length == 4)
                    {
                        if (lineParts[0].Equals(service["serial"].ToString()) && lineParts[1].Equals(service["oldHostname"].ToString()))
                        {
                            lineParts[1] = service["hostname"].ToString();
                        }
                    }
                    return String.Join(";", lineParts);
                })
            );

            Properties.Settings.Default.autoMount = updatedString;
            // This keeps the stored auto-mount records in step with the credential entry that
            // updateUserCredentials moves to the new hostname.
            Properties.Settings.Default.Save();
        }
    }
}
