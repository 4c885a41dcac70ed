// Stand-in for a Jellyfish server (a device). It advertises one "_syberio._tcp" instance named
// "Jellyfish <hostname>" by multicast DNS, with the TXT properties modelType, model and serial in
// that order, and answers GET /api/system/info on port 80 with its system info as JSON.
// Usage: JellyfishServer.exe [--hostname jf-lab] [--serial JF0001] [--model-type lab]
//          [--model "Jellyfish Lab"] [--display-name "jellyfish lab"] [--jfm-version 2.2.5]
//          [--model-size 10TB] [--legacy-only | --no-info] [--no-txt]
// --legacy-only answers only the legacy path /api/system/jellyfish/info; --no-info answers neither;
// --no-txt advertises no TXT properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Makaretu.Dns;
using Newtonsoft.Json.Linq;

namespace JellyfishServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>
            {
                ["hostname"] = "jf-lab",
                ["serial"] = "JF0001",
                ["model-type"] = "lab",
                ["model"] = "Jellyfish Lab",
                ["display-name"] = "jellyfish lab",
                ["jfm-version"] = "2.2.5",
                ["model-size"] = "10TB",
            };
            string infoPath = "/api/system/info";
            bool hasTxt = true;
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i].TrimStart('-');
                if (name == "legacy-only") infoPath = "/api/system/jellyfish/info";
                else if (name == "no-info") infoPath = null;
                else if (name == "no-txt") hasTxt = false;
                else if (options.ContainsKey(name) && i + 1 < args.Length) options[name] = args[++i];
                else throw new ArgumentException("Unknown option " + args[i]);
            }

            JObject info = new JObject
            {
                ["hostName"] = options["hostname"],
                ["serial"] = options["serial"],
                ["modelType"] = options["model-type"],
                ["model"] = options["model"],
                ["displayName"] = options["display-name"],
                ["jfmVersion"] = options["jfm-version"],
                ["modelSize"] = options["model-size"],
                ["ipv4"] = new JArray(),
                ["interfaces"] = new JArray(),
            };

            IPAddress[] addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
                .ToArray();
            ServiceProfile profile = new ServiceProfile("Jellyfish " + options["hostname"], "_syberio._tcp", 80, addresses);
            // The profile starts with a "txtvers" entry; the server's own keys come first.
            profile.Resources.OfType<TXTRecord>().First().Strings.Clear();
            if (hasTxt)
            {
                profile.AddProperty("modelType", options["model-type"]);
                profile.AddProperty("model", options["model"]);
                profile.AddProperty("serial", options["serial"]);
            }
            else profile.Resources.RemoveAll(r => r is TXTRecord);

            MulticastService mdns = new MulticastService();
            ServiceDiscovery discovery = new ServiceDiscovery(mdns);
            discovery.Advertise(profile);
            mdns.Start();
            Console.WriteLine("Advertising '{0}' on {1}, info at {2}", profile.InstanceName, string.Join(", ", addresses.Select(a => a.ToString())), infoPath ?? "no path");

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:80/");
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                Console.WriteLine("{0} {1}", context.Request.HttpMethod, path);
                if (context.Request.HttpMethod == "GET" && path == infoPath)
                {
                    byte[] body = Encoding.UTF8.GetBytes(info.ToString());
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }
    }
}
