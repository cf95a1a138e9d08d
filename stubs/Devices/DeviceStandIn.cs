// Stand-in for the networked video devices ("nodes") that Finder and TelleVex talk to. One
// DeviceStandIn plays every node it is given: each announcing node sends a v200 announcement to
// the finder's UDP port from its own address, and every node answers the HTTP RPC
// (http://{address}/miraria?C=...) on port 80 by the address asked, or by the MAC named in T=
// when a master relays for a slave. It also answers the IP address requests broadcast to UDP
// port 19541 that name one of its nodes. Wire formats: ../shared/protocols.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.Devices
{
    /// <summary>One node the stand-in plays.</summary>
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
        public ushort VideoStatus = 3;  // video input detected and output
        public readonly Dictionary<string, string> Config = new Dictionary<string, string>();
        public readonly DateTime Started = DateTime.Now;

        /// <summary>TYPE,MODEL,MAC,ADDRESS,HOSTNAME[,MASTER-HOSTNAME][,silent]</summary>
        public static Node Parse(string spec, IList<Node> known)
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
            return node;
        }

        public byte[] MacBytes { get { return Mac.Split(':', '-').Select(x => Convert.ToByte(x, 16)).ToArray(); } }

        public uint UptimeSeconds { get { return (uint)(DateTime.Now - Started).TotalSeconds; } }

        /// <summary>The node's row in a GetNodeList reply.</summary>
        public string NodeListRow()
        {
            return string.Join(",", Type, Model, Mac, Address, HostName, "VA" + (Type == "TX" ? "D" : ""), "0",
                "1.0.0", "2.2.0", "0", VideoStatus.ToString("X"), "0", Rssi, UptimeSeconds);
        }
    }

    public class DeviceStandIn : IDisposable
    {
        public const string NodeListHeader = "Node Type,Model Name,MAC Address,IP Address,Host Name,Service,Group Number,F/W Version,RPC Version,NodeStatus,VideoStatus,AudioStatus,RSSI,Uptime";

        public readonly List<Node> Nodes = new List<Node>();
        public IPEndPoint FinderEndpoint = new IPEndPoint(IPAddress.Loopback, 50000);
        public int AnnounceIntervalMs = 3000;
        public uint ExpireSeconds;      // announced expire time; 0 means the finder's default of 10
        public int HttpPort = 80;
        public const int SetIpAddressPort = 19541;

        private TcpListener http;
        private UdpClient setIpAddress;
        private Thread announcer;
        private volatile bool stopping;
        private uint sequence;

        public void Start()
        {
            http = new TcpListener(IPAddress.Any, HttpPort);
            http.Start();
            http.BeginAcceptTcpClient(OnAccept, null);
            setIpAddress = new UdpClient(new IPEndPoint(IPAddress.Any, SetIpAddressPort)) { EnableBroadcast = true };
            setIpAddress.BeginReceive(OnSetIpAddressRequest, null);
            announcer = new Thread(AnnounceLoop) { IsBackground = true, Name = "announcer" };
            announcer.Start();
        }

        public void Dispose()
        {
            stopping = true;
            if (http != null) http.Stop();
            if (setIpAddress != null) setIpAddress.Close();
            if (announcer != null) announcer.Join();
        }

        #region Announcements

        /// <summary>Each node announces every interval, the nodes spread over it as independent devices are.</summary>
        private void AnnounceLoop()
        {
            var next = new Dictionary<Node, DateTime>();
            while (!stopping)
            {
                Node[] nodes;
                lock (Nodes) nodes = Nodes.Where(n => n.Announces).ToArray();
                for (int i = 0; i < nodes.Length; i++)
                {
                    var node = nodes[i];
                    DateTime due;
                    if (!next.TryGetValue(node, out due)) due = DateTime.Now.AddMilliseconds(i * AnnounceIntervalMs / nodes.Length);
                    if (due > DateTime.Now) { next[node] = due; continue; }
                    next[node] = due.AddMilliseconds(AnnounceIntervalMs);
                    try
                    {
                        using (var udp = new UdpClient(new IPEndPoint(node.Address, 0)))
                        {
                            var packet = Announcement(node, ExpireSeconds, ++sequence);
                            udp.Send(packet, packet.Length, FinderEndpoint);
                        }
                    }
                    catch (SocketException e)
                    {
                        Console.Error.WriteLine("{0}: cannot announce from {1}: {2}", node.HostName, node.Address, e.Message);
                    }
                }
                Thread.Sleep(50);
            }
        }

        static void PutWord(byte[] b, int at, int v) { b[at] = (byte)(v >> 8); b[at + 1] = (byte)v; }
        static void PutDword(byte[] b, int at, uint v) { PutWord(b, at, (int)(v >> 16)); PutWord(b, at + 2, (int)v); }

        /// <summary>A v200 announcement of the node: 116 bytes of header, big-endian, then the SDP.</summary>
        public static byte[] Announcement(Node node, uint expireSeconds, uint sequence)
        {
            var sdp = string.Format("v=0\r\nc=IN IP4 0.0.0.0\r\nd=fw-1.0.0:rpc-2.2.0:pd-{0}", node.Model);
            var b = new byte[116 + sdp.Length];
            PutDword(b, 0, 0x00020000);
            PutWord(b, 4, node.Type == "TX" ? 0x0001 : node.Type == "RX" ? 0x0002 : node.Type == "BR" ? 0x0006 : 0x0007);
            PutDword(b, 8, sequence);
            Array.Copy(node.MacBytes, 0, b, 18, 6);
            PutWord(b, 24, node.Rssi);
            PutDword(b, 32, node.UptimeSeconds);
            PutDword(b, 60, expireSeconds);
            var host = Encoding.ASCII.GetBytes(node.HostName);
            Array.Copy(host, 0, b, 64, Math.Min(16, host.Length));
            b[80] = 0x10;   // video service on
            b[81] = 0x10;   // audio service on
            PutWord(b, 96, node.VideoStatus);
            PutWord(b, 112, sdp.Length);
            Encoding.ASCII.GetBytes(sdp, 0, sdp.Length, b, 116);
            return b;
        }

        #endregion

        #region IP address requests (UDP 19541)

        /// <summary>
        /// 88 bytes: 00 01 00 01, "SET IP_ADDR:", 01 06, the MAC and the new IPv4 address. A
        /// request naming one of the nodes is answered with a datagram back to its sender; the
        /// address itself changes through SetConfigData.
        /// </summary>
        private void OnSetIpAddressRequest(IAsyncResult ar)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] request;
            try
            {
                request = setIpAddress.EndReceive(ar, ref from);
            }
            catch (ObjectDisposedException)
            {
                return; // stopped
            }
            catch (SocketException)
            {
                request = new byte[0];
            }
            if (request.Length >= 28 && Encoding.ASCII.GetString(request, 4, 12) == "SET IP_ADDR:")
            {
                bool known;
                lock (Nodes) known = Nodes.Any(n => n.MacBytes.SequenceEqual(request.Skip(18).Take(6)));
                if (known) setIpAddress.Send(request, request.Length, from);
            }
            try
            {
                setIpAddress.BeginReceive(OnSetIpAddressRequest, null);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        #endregion

        #region HTTP RPC

        private void OnAccept(IAsyncResult ar)
        {
            TcpClient client;
            try
            {
                client = http.EndAcceptTcpClient(ar);
                http.BeginAcceptTcpClient(OnAccept, null);
            }
            catch (Exception)
            {
                return; // stopped
            }
            ThreadPool.QueueUserWorkItem(_ => Serve(client));
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var local = ((IPEndPoint)client.Client.LocalEndPoint).Address;
                    string requestLine, header;
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    requestLine = ReadLine(stream);
                    while ((header = ReadLine(stream)).Length > 0)
                    {
                        int colon = header.IndexOf(':');
                        if (colon > 0) headers[header.Substring(0, colon).Trim()] = header.Substring(colon + 1).Trim();
                    }
                    string length, expect;
                    if (headers.TryGetValue("Expect", out expect) && expect.StartsWith("100"))
                    {
                        var go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                        stream.Write(go, 0, go.Length);
                    }
                    var body = new byte[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
                    for (int read = 0; read < body.Length;)
                    {
                        int n = stream.Read(body, read, body.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }

                    var target = requestLine.Split(' ')[1];
                    var query = target.Contains('?') ? target.Substring(target.IndexOf('?') + 1) : "";
                    var args = query.Split('&').Where(p => p.Contains('='))
                        .ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => Uri.UnescapeDataString(p.Substring(p.IndexOf('=') + 1)));
                    var reply = Encoding.UTF8.GetBytes(Answer(local, args, body));

                    var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(reply, 0, reply.Length);
                }
                catch (IOException)
                {
                }
            }
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int c;
            while ((c = stream.ReadByte()) >= 0 && c != '\n')
            {
                if (c != '\r') line.Append((char)c);
            }
            return line.ToString();
        }

        /// <summary>The reply body to one RPC request, asked at the local address.</summary>
        public string Answer(IPAddress local, IDictionary<string, string> args, byte[] body)
        {
            Node node, asked;
            lock (Nodes)
            {
                asked = Nodes.FirstOrDefault(n => n.Address.Equals(local));
                node = asked;
                string mac;
                if (args.TryGetValue("T", out mac))
                {
                    node = Nodes.FirstOrDefault(n => n.Mac.Replace(":", "") == mac.ToUpperInvariant());
                }
            }
            if (asked == null || node == null) return "41\r\nnode not found\r\n";

            string command;
            args.TryGetValue("C", out command);
            switch (command)
            {
                case "GetNodeList":
                    return GetNodeList(node);
                case "SetConfigData":
                    return SetConfigData(node, body);
                default:
                    return "40\r\ncommand not found\r\n";
            }
        }

        /// <summary>
        /// Keeps the KEY=VALUE lines it is sent. 0102 is the node's IP address: the node announces
        /// and answers from the new address when it is in 127.0.0.0/8.
        /// </summary>
        private string SetConfigData(Node node, byte[] body)
        {
            var lines = Encoding.ASCII.GetString(body).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return "42\r\nno data\r\n";
            if (lines.Any(l => l.IndexOf('=') <= 0)) return "43\r\nnot KEY=VALUE\r\n";
            lock (Nodes)
            {
                foreach (var line in lines)
                {
                    node.Config[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                }
                IPAddress address;
                string value;
                if (node.Config.TryGetValue("0102", out value) && IPAddress.TryParse(value, out address) && address.GetAddressBytes()[0] == 127)
                {
                    node.Address = address;
                }
            }
            return "20\r\n";
        }

        private string GetNodeList(Node node)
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

        #endregion
    }
}
