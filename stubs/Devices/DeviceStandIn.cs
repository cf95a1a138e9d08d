// Stand-in for the networked video devices ("nodes") that Finder and TelleVex talk to. One
// DeviceStandIn plays every node it is given: each announcing node sends a v200 announcement to
// the finder's UDP port from its own address, and every node answers the HTTP RPC
// (http://{address}/miraria?C=...) on port 80 by the address asked, or by the MAC named in T=
// when a master relays for a slave (Commands.cs). It also answers the IP address requests
// broadcast to UDP port 19541 that name one of its nodes, and takes the time information packets
// sent to a node's address on UDP port 50000. Wire formats: ../shared/protocols.md.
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
    public partial class DeviceStandIn : IDisposable
    {
        public readonly List<Node> Nodes = new List<Node>();
        public IPEndPoint FinderEndpoint = new IPEndPoint(IPAddress.Loopback, 50000);
        public int AnnounceIntervalMs = 3000;
        public uint ExpireSeconds;      // announced expire time; 0 means the finder's default of 10
        public int HttpPort = 80;
        public const int SetIpAddressPort = 19541;
        public const int InformationPacketPort = 50000;

        private TcpListener http;
        private UdpClient setIpAddress;
        private readonly Dictionary<IPAddress, UdpClient> timeInfo = new Dictionary<IPAddress, UdpClient>();
        private Thread announcer;
        private volatile bool stopping;
        private uint sequence;

        public void Start()
        {
            // Threads of its own, not the thread pool, which the library's requests block on.
            http = new TcpListener(IPAddress.Any, HttpPort);
            http.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "http" }.Start();
            setIpAddress = new UdpClient(new IPEndPoint(IPAddress.Any, SetIpAddressPort)) { EnableBroadcast = true };
            new Thread(SetIpAddressLoop) { IsBackground = true, Name = "set ip address" }.Start();
            announcer = new Thread(AnnounceLoop) { IsBackground = true, Name = "announcer" };
            announcer.Start();
        }

        public void Dispose()
        {
            stopping = true;
            if (http != null) http.Stop();
            if (setIpAddress != null) setIpAddress.Close();
            if (announcer != null) announcer.Join(5000);
            if (temporaryFiles && Directory.Exists(FilesRoot)) Directory.Delete(FilesRoot, true);
            lock (timeInfo) foreach (var socket in timeInfo.Values) socket.Close();
        }

        #region Announcements

        /// <summary>Each node announces every interval, the nodes spread over it as independent devices are.</summary>
        private void AnnounceLoop()
        {
            var next = new Dictionary<Node, DateTime>();
            while (!stopping)
            {
                Node[] nodes;
                lock (Nodes) nodes = Nodes.ToArray();
                foreach (var node in nodes) ListenForTimeInformation(node.Address);
                nodes = nodes.Where(n => n.Announces).ToArray();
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
        static uint GetDword(byte[] b, int at) { return (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]); }

        /// <summary>A v200 announcement of the node: 116 bytes of header, big-endian, then the SDP.</summary>
        public static byte[] Announcement(Node node, uint expireSeconds, uint sequence)
        {
            var sdp = string.Format("v=0\r\nc=IN IP4 0.0.0.0\r\nd=fw-{0}:rpc-2.2.0:pd-{1}", node.Firmware, node.Model);
            var b = new byte[116 + sdp.Length];
            PutDword(b, 0, 0x00020000);
            PutWord(b, 4, node.Type == "TX" ? 0x0001 : node.Type == "RX" ? 0x0002 : node.Type == "BR" ? 0x0006 : 0x0007);
            PutWord(b, 6, node.Status);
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

        /// <summary>
        /// Time information packets (SetTimeInfoPacket) come to the node's address on UDP port
        /// 50000, beside the finder's own socket on that port: the address-bound socket gets them.
        /// </summary>
        private void ListenForTimeInformation(IPAddress address)
        {
            lock (timeInfo)
            {
                if (stopping || timeInfo.ContainsKey(address)) return;
                var socket = new UdpClient();
                socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                try
                {
                    socket.Client.Bind(new IPEndPoint(address, InformationPacketPort));
                }
                catch (SocketException e)
                {
                    Console.Error.WriteLine("cannot take time information at {0}: {1}", address, e.Message);
                }
                timeInfo[address] = socket;
                if (socket.Client.IsBound) new Thread(() => TimeInformationLoop(address, socket)) { IsBackground = true }.Start();
            }
        }

        /// <summary>v200 packets whose NTP time (seconds since 1900 at offset 40) the node takes.</summary>
        private void TimeInformationLoop(IPAddress local, UdpClient socket)
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] packet;
                try
                {
                    packet = socket.Receive(ref from);
                }
                catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
                {
                    return;
                }
                if (packet.Length < 116 || GetDword(packet, 0) >> 16 != 2) continue;
                var time = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(GetDword(packet, 40));
                lock (Nodes)
                {
                    foreach (var node in Nodes.Where(n => n.Address.Equals(local)))
                    {
                        node.State["TimeInformation"] = time.ToString("s") + "Z";
                    }
                }
            }
        }

        #endregion

        #region IP address requests (UDP 19541)

        /// <summary>
        /// 88 bytes: 00 01 00 01, "SET IP_ADDR:", 01 06, the MAC and the new IPv4 address. A
        /// request naming one of the nodes is answered with a datagram back to its sender; the
        /// address itself changes through SetConfigData.
        /// </summary>
        private void SetIpAddressLoop()
        {
            while (!stopping)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request;
                try
                {
                    request = setIpAddress.Receive(ref from);
                }
                catch (ObjectDisposedException)
                {
                    return; // stopped
                }
                catch (SocketException)
                {
                    continue;
                }
                if (request.Length >= 28 && Encoding.ASCII.GetString(request, 4, 12) == "SET IP_ADDR:")
                {
                    bool known;
                    lock (Nodes) known = Nodes.Any(n => n.MacBytes.SequenceEqual(request.Skip(18).Take(6)));
                    if (known) setIpAddress.Send(request, request.Length, from);
                }
            }
        }

        #endregion

        #region HTTP

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = http.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var local = ((IPEndPoint)client.Client.LocalEndPoint).Address;
                    string requestLine = ReadLine(stream), header;
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    while ((header = ReadLine(stream)).Length > 0)
                    {
                        int colon = header.IndexOf(':');
                        if (colon > 0) headers[header.Substring(0, colon).Trim()] = header.Substring(colon + 1).Trim();
                    }
                    string value;
                    if (headers.TryGetValue("Expect", out value) && value.StartsWith("100"))
                    {
                        var go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                        stream.Write(go, 0, go.Length);
                    }
                    byte[] body;
                    if (headers.TryGetValue("Transfer-Encoding", out value) && value.Contains("chunked")) body = ReadChunked(stream);
                    else body = ReadExactly(stream, headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0);

                    var target = requestLine.Split(' ')[1];
                    var query = target.Contains('?') ? target.Substring(target.IndexOf('?') + 1) : "";
                    var args = query.Split('&').Where(p => p.Contains('='))
                        .Select(p => new KeyValuePair<string, string>(p.Substring(0, p.IndexOf('=')), Uri.UnescapeDataString(p.Substring(p.IndexOf('=') + 1)))).ToList();
                    var reply = Answer(local, args, body);

                    var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n");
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

        private static byte[] ReadExactly(Stream stream, int length)
        {
            var body = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = stream.Read(body, read, length - read);
                if (n <= 0) throw new IOException("request body cut short");
                read += n;
            }
            return body;
        }

        private static byte[] ReadChunked(Stream stream)
        {
            var body = new MemoryStream();
            int size;
            while ((size = Convert.ToInt32(ReadLine(stream).Split(';')[0].Trim(), 16)) > 0)
            {
                var chunk = ReadExactly(stream, size);
                body.Write(chunk, 0, size);
                ReadLine(stream);
            }
            while (ReadLine(stream).Length > 0) { }
            return body.ToArray();
        }

        #endregion
    }
}
