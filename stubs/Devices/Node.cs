// One node played by the device stand-in (see DeviceStandIn.cs): its identity, the state it
// announces, the configuration values it keeps and what the commands it was sent changed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Stubs.Devices
{
    public class Node
    {
        public string Type;         // TX, RX, BR or BX
        public string Model;
        public string Mac;          // 00:11:22:33:44:55
        public IPAddress Address;
        public string HostName;
        public Node Master;         // the TX that lists this node in its node list, or null
        public bool Announces = true;
        public short Rssi;
        public ushort Status;               // NodeStatus flags: 1 restarting
        public ushort VideoStatus = 3;      // video input detected and output
        public DateTime Started = DateTime.Now;
        public string Firmware = "1.0.0";
        public string PendingFirmware;      // version of a firmware uploaded and not yet committed
        public readonly Dictionary<string, string> Config = new Dictionary<string, string>();
        /// <summary>What the control commands set, reported in the [State] section of the status.</summary>
        public readonly Dictionary<string, string> State = new Dictionary<string, string>();

        /// <summary>TYPE,MODEL,MAC,ADDRESS,HOSTNAME[,MASTER-HOSTNAME][,silent]</summary>
        public static Node Parse(string spec, IEnumerable<Node> known)
        {
            var f = spec.Split(',');
            if (f.Length < 5) throw new FormatException("node: TYPE,MODEL,MAC,ADDRESS,HOSTNAME[,MASTER][,silent]: " + spec);
            var node = new Node { Type = f[0].ToUpperInvariant(), Model = f[1], Mac = f[2].ToUpperInvariant(), Address = IPAddress.Parse(f[3]), HostName = f[4] };
            node.Rssi = (short)(node.Type == "TX" ? -40 : -55);
            foreach (var extra in f.Skip(5))
            {
                if (extra == "silent") node.Announces = false;
                else node.Master = known.First(n => n.HostName == extra);
            }
            node.ResetConfig();
            return node;
        }

        public byte[] MacBytes { get { return Mac.Split(':', '-').Select(x => Convert.ToByte(x, 16)).ToArray(); } }

        public string MacWithoutSeparator { get { return Mac.Replace(":", ""); } }

        public uint UptimeSeconds { get { return (uint)(DateTime.Now - Started).TotalSeconds; } }

        /// <summary>Factory settings: every value of the configuration list at its default.</summary>
        public void ResetConfig()
        {
            foreach (var item in ConfigList.Items) Config[item.Id] = item.Default(this);
        }

        /// <summary>The node's row in a GetNodeList reply.</summary>
        public string NodeListRow()
        {
            return string.Join(",", Type, Model, Mac, Address, HostName, "VA" + (Type == "TX" ? "D" : ""), Config["0501"],
                Firmware, "2.2.0", Status.ToString("X"), VideoStatus.ToString("X"), "0", Rssi, UptimeSeconds);
        }

        /// <summary>The node's status in the INI form that GetNodeStatus reads.</summary>
        public string StatusIni()
        {
            var ini = new List<string> { "[System]", "HostName=" + HostName, "Model=" + Model, "NodeType=" + Type, "MacAddress=" + Mac,
                "IPAddress=" + Address, "Firmware=" + Firmware, "RpcVersion=2.2.0", "Uptime=" + UptimeSeconds,
                "NodeStatus=" + Status.ToString("X"), "VideoStatus=" + VideoStatus.ToString("X"), "[State]" };
            ini.AddRange(State.Select(s => s.Key + "=" + s.Value));
            return string.Join("\r\n", ini) + "\r\n";
        }
    }

    /// <summary>
    /// The configuration list the nodes answer GetConfigList with, one CSV record an item: hex
    /// variable id, label, type, models (T/R/B), permissions, bulk permissions, then the range.
    /// </summary>
    public class ConfigList
    {
        public string Id, Label, Type, Models, Permission, Range;
        private Func<Node, string> defaultValue;

        public static readonly ConfigList[] Items =
        {
            new ConfigList("0102", "IP Address", "IPV4", "TRB", "RW", "", n => n.Address.ToString()),
            new ConfigList("0103", "Subnet Mask", "IPV4", "TRB", "RW", "", n => "255.0.0.0"),
            new ConfigList("0106", "Apply Network Settings", "INT", "TRB", "W", "0,1", n => "0"),
            new ConfigList("0403", "Host Name", "STR", "TRB", "RW", "1,16", n => n.HostName),
            new ConfigList("0501", "Group Number", "DWORD", "TRB", "RW", "0,255", n => "0"),
            new ConfigList("0601", "OSD Language", "ENUM", "R", "RW", "2,English,Japanese", n => "0"),
            new ConfigList("5044", "Video Mode", "ENUM", "T", "RW", "6,1080p60,5,8000,720p60,5,4000", n => "1"),
            new ConfigList("5074", "PIN Code", "STR", "TRB", "RW", "4,5", n => "1234"),
        };

        ConfigList(string id, string label, string type, string models, string permission, string range, Func<Node, string> defaultValue)
        {
            Id = id; Label = label; Type = type; Models = models; Permission = permission; Range = range;
            this.defaultValue = defaultValue;
        }

        public string Default(Node node) { return defaultValue(node); }

        public string Record()
        {
            return string.Join(",", Id, Label, Type, Models, Permission, Permission) + (Range.Length > 0 ? "," + Range : "");
        }

        /// <summary>Whether the node takes the value: the type's form and the range's bounds.</summary>
        public bool Accepts(string value)
        {
            var r = Range.Split(',');
            long n;
            switch (Type)
            {
                case "IPV4":
                    IPAddress ip;
                    return IPAddress.TryParse(value, out ip) && ip.GetAddressBytes().Length == 4 && value.Count(c => c == '.') == 3;
                case "INT":
                case "DWORD":
                    return long.TryParse(value, out n) && n >= long.Parse(r[0]) && n <= long.Parse(r[1]);
                case "ENUM":
                    return long.TryParse(value, out n) && n >= 0 && n < int.Parse(r[0]);
                default: // STR: the maximum counts a terminating NUL
                    return value.Length >= int.Parse(r[0]) && value.Length < int.Parse(r[1]);
            }
        }
    }
}
