using System;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Jellyfish_Connect
{
    class ZeroTierNetwork
    {
        /// <summary>
        /// The status the ZeroTier service reports for one joined network ("OK" once joined and
        /// allowed), read from "zerotier-cli listnetworks -j". Empty when ZeroTier is not installed,
        /// the network is not joined or the CLI fails.
        /// </summary>
        public static string Status(string networkId)
        {
            if (!RemoteAccess.isInstalled || string.IsNullOrEmpty(networkId)) return "";
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"& '{RemoteAccess.ZeroTierCli}' listnetworks -j",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                Process process = new Process
                {
                    StartInfo = startInfo
                };
                process.Start();
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                if (!string.IsNullOrWhiteSpace(error)) return "";

                JObject network = JArray.Parse(output).OfType<JObject>()
                    .FirstOrDefault(n => (string)n["nwid"] == networkId);
                return network?["status"]?.ToString() ?? "";
            }
            catch (Exception ex)
            {
                LogWriter.Instance.LogWrite($"Failed to get the status of remote network '{networkId}' with error: {ex.Message}");
                return "";
            }
        }
    }
}
