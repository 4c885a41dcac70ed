// Replacement for the Zeroconf package, which is not served here. It browses for one DNS-SD
// service type over multicast DNS (the mDNS work is Makaretu.Dns.Multicast's) and returns one host
// per service instance that answered, with its IPv4 address and TXT properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Zeroconf
{
    public class ZeroconfHost
    {
        /// <summary>The instance name, such as "Jellyfish jf-lab".</summary>
        public string DisplayName { get; internal set; }

        /// <summary>The instance's IPv4 address.</summary>
        public string IPAddress { get; internal set; }

        /// <summary>Keyed by service name.</summary>
        public IReadOnlyDictionary<string, Service> Services { get; internal set; }
    }

    public class Service
    {
        /// <summary>One dictionary per TXT record, its keys in record order.</summary>
        public IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; internal set; }
    }

    public static class ZeroconfResolver
    {
        /// <summary>
        /// Browses for the service type (such as "_syberio._tcp.local.") for three seconds.
        /// </summary>
        public static async Task<IReadOnlyList<ZeroconfHost>> ResolveAsync(string protocol)
        {
            DomainName serviceType = new DomainName(protocol.TrimEnd('.'));
            List<ResourceRecord> records = new List<ResourceRecord>();

            using (MulticastService mdns = new MulticastService())
            {
                mdns.AnswerReceived += (sender, e) =>
                {
                    lock (records)
                    {
                        records.AddRange(e.Message.Answers.Concat(e.Message.AdditionalRecords));
                    }
                };
                mdns.Start();
                mdns.SendQuery(serviceType, type: DnsType.PTR);
                await Task.Delay(TimeSpan.FromSeconds(3));
                mdns.Stop();
            }

            List<ZeroconfHost> hosts = new List<ZeroconfHost>();
            IEnumerable<DomainName> instances = records.OfType<PTRRecord>()
                .Where(ptr => ptr.Name == serviceType)
                .Select(ptr => ptr.DomainName)
                .Distinct();
            foreach (DomainName instance in instances)
            {
                SRVRecord srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == instance);
                ARecord address = srv == null ? null : records.OfType<ARecord>().FirstOrDefault(r => r.Name == srv.Target);
                if (address == null) continue;

                List<IReadOnlyDictionary<string, string>> properties = records.OfType<TXTRecord>()
                    .Where(r => r.Name == instance)
                    .GroupBy(r => string.Join("\n", r.Strings))
                    .Select(g => (IReadOnlyDictionary<string, string>)toProperties(g.First().Strings))
                    .ToList();

                hosts.Add(new ZeroconfHost
                {
                    DisplayName = instance.Labels[0],
                    IPAddress = address.Address.ToString(),
                    Services = new Dictionary<string, Service>
                    {
                        [serviceType.ToString()] = new Service { Properties = properties }
                    }
                });
            }
            return hosts;
        }

        private static Dictionary<string, string> toProperties(IEnumerable<string> strings)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            foreach (string entry in strings)
            {
                int equals = entry.IndexOf('=');
                string key = equals < 0 ? entry : entry.Substring(0, equals);
                if (!properties.ContainsKey(key))
                {
                    properties.Add(key, equals < 0 ? "" : entry.Substring(equals + 1));
                }
            }
            return properties;
        }
    }
}
