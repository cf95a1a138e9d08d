// Stand-in for System.Management (WMI), which Mono does not implement and no served package
// provides off Windows. It holds only what TelleVex's GalredexSetIpAddress calls, and answers the
// one query it makes, "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = True",
// from this machine's real interfaces: one object for each adapter that is up (loopback left out,
// as WMI leaves it out), with its IPv4 addresses in "IPAddress" and their masks in "IPSubnet".
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            if (!Regex.IsMatch(query, @"^\s*SELECT\s+\*\s+FROM\s+Win32_NetworkAdapterConfiguration\s+WHERE\s+IPEnabled\s*=\s*True\s*$", RegexOptions.IgnoreCase))
            {
                throw new NotSupportedException("WMI stand-in: unsupported query: " + query);
            }
            var adapters = new List<ManagementObject>();
            foreach (var nif in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nif.NetworkInterfaceType == NetworkInterfaceType.Loopback || nif.OperationalStatus != OperationalStatus.Up) continue;
                var v4 = nif.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && a.IPv4Mask != null).ToArray();
                if (v4.Length == 0) continue;
                var adapter = new ManagementObject();
                adapter.Properties["IPAddress"] = v4.Select(a => a.Address.ToString()).ToArray();
                adapter.Properties["IPSubnet"] = v4.Select(a => a.IPv4Mask.ToString()).ToArray();
                adapters.Add(adapter);
            }
            return new ManagementObjectCollection(adapters);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return Properties[propertyName]; }
        }
    }
}
