// The RPC commands of the device stand-in (see DeviceStandIn.cs): each node answers from its own
// state. Replies start with the two-digit result code of MiraRiaResultCode: 20 done, 30 accepted
// (asynchronous: polled with GetAsyncResult, answered 31 while running, then 21), 32 one line a
// target for a multiple-target request, and the device errors 40 (unknown command), 41 (unknown
// node), 42 (no body), 43 (bad body), 45 (unknown asynchronous id, or its node is gone), 52 (not
// now: a video adjustment in maintenance mode).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Stubs.Devices
{
    public partial class DeviceStandIn
    {
        public const string NodeListHeader = "Node Type,Model Name,MAC Address,IP Address,Host Name,Service,Group Number,F/W Version,RPC Version,NodeStatus,VideoStatus,AudioStatus,RSSI,Uptime";

        class AsyncCommand
        {
            public Node Node;
            public string Progress;
            public bool Polled;
            public Func<string> Complete;
        }

        private readonly Dictionary<uint, AsyncCommand> asyncCommands = new Dictionary<uint, AsyncCommand>();
        private uint lastAsyncId = 0x1A00;

        static byte[] Reply(string text) { return Encoding.UTF8.GetBytes(text); }

        static string Arg(IEnumerable<KeyValuePair<string, string>> args, string name)
        {
            return args.Where(a => a.Key == name).Select(a => a.Value).FirstOrDefault();
        }

        Node FindByMac(string mac)
        {
            mac = mac.Replace(":", "").Replace("-", "").ToUpperInvariant();
            lock (Nodes) return Nodes.FirstOrDefault(n => n.MacWithoutSeparator == mac);
        }

        /// <summary>The reply to one RPC request asked at the local address.</summary>
        public byte[] Answer(IPAddress local, IList<KeyValuePair<string, string>> args, byte[] body)
        {
            string command = Arg(args, "C");
            if (command == "GetAsyncResult") return Reply(AsyncResult(Arg(args, "I")));

            Node asked;
            lock (Nodes) asked = Nodes.FirstOrDefault(n => n.Address.Equals(local));
            if (asked == null) return Reply("41\r\nno node at " + local + "\r\n");

            // T= names the node a master relays for; SetNodeSource's own T= (the source) comes last.
            var targets = args.Where(a => a.Key == "T").Select(a => a.Value).ToList();
            string source = null;
            if (command == "SetNodeSource" && targets.Count > 0)
            {
                source = targets.Last();
                targets.RemoveAt(targets.Count - 1);
            }
            var node = asked;
            if (targets.Count > 0 && (node = FindByMac(targets[0])) == null) return Reply("41\r\nno node " + targets[0] + "\r\n");

            if (Arg(args, "H") == "1")
            {
                // Multiple targets: the body's first line is "T=" and the MACs, the rest is the command's.
                var text = Encoding.ASCII.GetString(body);
                int end = text.IndexOf('\n');
                var line = (end < 0 ? text : text.Substring(0, end)).Trim();
                if (!line.StartsWith("T=")) return Reply("43\r\nno target list\r\n");
                var rest = end < 0 ? new byte[0] : body.Skip(end + 1).ToArray();
                var results = new StringBuilder("32\r\n");
                foreach (var mac in line.Substring(2).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var target = FindByMac(mac);
                    var code = target == null ? "41" : Encoding.UTF8.GetString(Command(target, command, args, rest, source, true)).Substring(0, 2);
                    results.AppendFormat("{0},{1} {2}\r\n", mac, code, code == "20" ? "OK" : "failed");
                }
                return Reply(results.ToString());
            }
            return Command(node, command, args, body, source, false);
        }

        /// <summary>One command for one node; immediate runs an asynchronous one to its end at once.</summary>
        byte[] Command(Node node, string command, IList<KeyValuePair<string, string>> args, byte[] body, string source, bool immediate)
        {
            var text = Encoding.ASCII.GetString(body).Trim();
            switch (command)
            {
                case "GetNodeList":
                    return Reply(GetNodeList(node));
                case "GetNodeStatus":
                case "GetLatestNodeStatus":
                    lock (Nodes) return Reply("20\r\n" + node.StatusIni());
                case "GetConfigList":
                    return Reply("20\r\n" + string.Join("\r\n", ConfigList.Items.Select(i => i.Record())) + "\r\n");
                case "GetConfigData":
                    lock (Nodes) return Reply("20\r\n" + string.Join("\r\n", ConfigList.Items.Where(i => i.Permission.Contains('R')).Select(i => i.Id + "=" + node.Config[i.Id])) + "\r\n");
                case "SetConfigData":
                    return Reply(SetConfigData(node, text));
                case "BasicAuthorization":
                    return Reply("20\r\n");
                case "RestartSystem":
                    return Reply(Async(node, "restarting", immediate, () => { node.Started = DateTime.Now; return Count(node, "Restarts"); }));
                case "FactoryDefault":
                    return Reply(Async(node, "restoring factory settings", immediate, () => { node.ResetConfig(); return Count(node, "FactoryDefaults"); }));
                case "VideoControl":
                    switch (text)
                    {
                        case "STARTAUTOADJUST":
                            return Reply(Async(node, "adjusting video", immediate, () =>
                                (node.VideoStatus & 0x10) != 0 ? "52\r\nin maintenance mode\r\n" : Count(node, "VideoAdjusts")));
                        case "STARTMAINTENANCEMODE":
                            node.VideoStatus |= 0x10;
                            return Reply("20\r\n");
                        case "STOPMAINTENANCEMODE":
                            node.VideoStatus &= unchecked((ushort)~0x10);
                            return Reply("20\r\n");
                    }
                    return Reply(text.Length == 0 ? "42\r\n" : "43\r\nunknown video control\r\n");
                case "LEDControl":
                    return Reply(Keep(node, "LedPattern", text, text.Length > 0 && text.All(char.IsDigit)));
                case "AVControl":
                    var sub = Arg(args, "S");
                    if (sub == "UploadStartupImage" || sub == "UploadStandbyImage")
                        return Reply(body.Length == 0 ? "42\r\nno image\r\n" : Keep(node, sub, body.Length + " bytes", true));
                    return Reply(Keep(node, "AvControl", sub, sub == "VideoCaptureAdjust" || sub == "VideoSaveFrame" || sub == "AudioSaveFrame"));
                case "STBControl":
                    var verb = text.Split(' ')[0];
                    return Reply(Keep(node, "StbCommand", text, new[] { ".reloadschedule", ".stop", ".pause", ".resume", ".nextcontents", ".nextframe" }.Contains(text)
                        || ((verb == ".seek" || verb == ".playfile") && text.Length > verb.Length)));
                case "CECControl":
                    var cec = Arg(args, "S");
                    return Reply(Keep(node, "Cec", cec, cec == "ViewOn" || cec == "Standby"));
                case "SetSystemTime":
                    DateTime time;
                    bool valid = DateTime.TryParseExact(text, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out time);
                    return Reply(Keep(node, "SystemTime", text, valid));
                case "DeleteNode":
                    lock (Nodes)
                    {
                        Nodes.Remove(node);
                        foreach (var slave in Nodes.Where(n => n.Master == node)) slave.Master = null;
                    }
                    return Reply("20\r\n");
                case "SetNodeSource":
                    var sourceNode = source == null ? null : FindByMac(source);
                    if (sourceNode == null) return Reply("41\r\nno source node\r\n");
                    return Reply(Keep(node, "Source", sourceNode.Mac, true));
                default:
                    return FileCommand(node, command, args, body) ?? Reply("40\r\nunknown command " + command + "\r\n");
            }
        }

        string Keep(Node node, string key, string value, bool valid)
        {
            if (string.IsNullOrEmpty(value)) return "42\r\nno data\r\n";
            if (!valid) return "43\r\nbad value " + value + "\r\n";
            lock (Nodes) node.State[key] = value;
            return "20\r\n";
        }

        string Count(Node node, string key)
        {
            string n;
            lock (Nodes) node.State[key] = ((node.State.TryGetValue(key, out n) ? int.Parse(n) : 0) + 1).ToString();
            return "21\r\n";
        }

        /// <summary>Accepts a command that runs on: 30 and its id, then 31 and the progress, then 21.</summary>
        string Async(Node node, string progress, bool immediate, Func<string> complete)
        {
            if (immediate)
            {
                var result = complete();
                return result.StartsWith("21") ? "20\r\n" : result;
            }
            lock (asyncCommands)
            {
                uint id = ++lastAsyncId;
                node.Status |= 1;   // restarting: it keeps announcing, marked busy
                asyncCommands[id] = new AsyncCommand { Node = node, Progress = progress, Complete = () => { node.Status &= unchecked((ushort)~1); return complete(); } };
                return string.Format("30\r\n{0:X}\r\n", id);
            }
        }

        string AsyncResult(string idText)
        {
            uint id;
            AsyncCommand command;
            lock (asyncCommands)
            {
                if (!uint.TryParse(idText, NumberStyles.HexNumber, null, out id) || !asyncCommands.TryGetValue(id, out command))
                    return "45\r\nunknown id " + idText + "\r\n";
            }
            bool gone;
            lock (Nodes) gone = !Nodes.Contains(command.Node);    // never while holding asyncCommands
            lock (asyncCommands)
            {
                if (gone || command.Polled) asyncCommands.Remove(id);
                if (gone) return "45\r\nnode gone\r\n";
                if (!command.Polled)
                {
                    command.Polled = true;
                    return "31\r\n" + command.Progress + "\r\n";
                }
            }
            return command.Complete();
        }

        string GetNodeList(Node node)
        {
            var reply = new StringBuilder("20\r\n" + NodeListHeader + "\r\n" + node.NodeListRow() + "\r\n");
            lock (Nodes)
            {
                foreach (var slave in Nodes.Where(n => n.Master == node))
                {
                    reply.Append(slave.NodeListRow() + "\r\n");
                }
            }
            return reply.ToString();
        }

        /// <summary>
        /// Keeps the KEY=VALUE lines it is sent when every key is in the configuration list and
        /// every value in its range. 0403 is the host name; 0102 is the node's IP address, and
        /// the node announces and answers from it when it is in 127.0.0.0/8.
        /// </summary>
        string SetConfigData(Node node, string text)
        {
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return "42\r\nno data\r\n";
            var values = new List<KeyValuePair<string, string>>();
            foreach (var line in lines)
            {
                int eq = line.IndexOf('=');
                var item = eq > 0 ? ConfigList.Items.FirstOrDefault(i => i.Id == line.Substring(0, eq).ToUpperInvariant()) : null;
                if (item == null || !item.Permission.Contains('W') || !item.Accepts(line.Substring(eq + 1)))
                    return "43\r\nbad setting " + line + "\r\n";
                values.Add(new KeyValuePair<string, string>(item.Id, line.Substring(eq + 1)));
            }
            lock (Nodes)
            {
                foreach (var v in values) node.Config[v.Key] = v.Value;
                node.HostName = node.Config["0403"];
                var address = IPAddress.Parse(node.Config["0102"]);
                if (address.GetAddressBytes()[0] == 127) node.Address = address;
            }
            return "20\r\n";
        }
    }
}
