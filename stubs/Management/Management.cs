// Stand-in for WMI (System.Management), which Mono does not implement; the adapters it configures
// are a device. Only Win32_NetworkAdapterConfiguration is known: one object per adapter of this
// machine, with IPEnabled and Description. A method call (EnableStatic, EnableDHCP,
// SetDNSServerSearchOrder) writes what it was asked to standard output, changes nothing on the
// machine and returns returnValue 0.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties.TryGetValue(propertyName, out object value) ? value : null; }
            set { properties[propertyName] = value; }
        }

        internal IEnumerable<KeyValuePair<string, object>> Properties
        {
            get { return properties; }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            IEnumerable<string> parameters = (inParameters?.Properties ?? Enumerable.Empty<KeyValuePair<string, object>>())
                .Select(p => p.Key + "=" + (p.Value is string[] values ? string.Join(",", values) : p.Value ?? "null"));
            Console.WriteLine("WMI {0} on '{1}'{2}", methodName, this["Description"], parameters.Any() ? ": " + string.Join(" ", parameters) : "");

            ManagementBaseObject result = new ManagementBaseObject();
            result["returnValue"] = 0u;
            return result;
        }
    }

    public class ManagementClass
    {
        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObject[] GetInstances()
        {
            if (path != "Win32_NetworkAdapterConfiguration")
            {
                throw new NotSupportedException("The WMI stand-in knows only Win32_NetworkAdapterConfiguration, not " + path);
            }
            return NetworkInterface.GetAllNetworkInterfaces().Select(adapter =>
            {
                ManagementObject configuration = new ManagementObject();
                configuration["Description"] = adapter.Description;
                configuration["IPEnabled"] = adapter.GetIPProperties().UnicastAddresses.Count > 0;
                return configuration;
            }).ToArray();
        }
    }
}
