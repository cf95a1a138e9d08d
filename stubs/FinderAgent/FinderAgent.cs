// Stand-in for the finder agent service, the separate program that TelleVex's
// InformationPacketServiceListener talks to over the named pipe
// "garlatix.mvds.finder.agent.infopacket" (under Mono on Linux a Unix socket in /tmp). It
// receives node announcements on UDP port 50000 and forwards each one to its clients as a
// ForwardPacket message with the sender's address, answers SenderRequest and SenderRelease with
// Ack, sends the data of SendData messages as UDP datagrams, and notifies its clients when the
// machine's addresses change. Message layout: ../shared/protocols.md §2. It exits when its last
// client has gone, or when none has come within a few seconds, so that it does not outlive the
// finder (the pipe is a file in /tmp, seen from every network namespace).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Stubs.FinderAgent
{
    public static class FinderAgent
    {
        const string PipeName = "garlatix.mvds.finder.agent.infopacket";
        const int AnnouncementPort = 50000;
        const int FirstClientSeconds = 10;

        // Message types and commands
        const ushort ForwardPacket = 0, Command = 1, Ack = 2, Notify = 4;
        const ushort SenderRequest = 4, SenderRelease = 5, SendData = 6, NotifyAddressChange = 10;

        static readonly List<Client> clients = new List<Client>();
        static UdpClient udp;
        static bool hadClient;

        class Client
        {
            public NamedPipeServerStream Pipe;
            public readonly object WriteLock = new object();

            /// <summary>One message a write: the client reads one message a read.</summary>
            public void Send(byte[] message)
            {
                lock (WriteLock)
                {
                    Pipe.Write(message, 0, message.Length);
                    Pipe.Flush();
                    Thread.Sleep(10);
                }
            }
        }

        public static int Main(string[] args)
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, AnnouncementPort));
            udp.EnableBroadcast = true;
            new Thread(ReceiveAnnouncements) { IsBackground = true }.Start();
            new Thread(WatchAddresses) { IsBackground = true }.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
            Console.WriteLine("finder agent stand-in: UDP {0}, pipe {1}", AnnouncementPort, PipeName);

            for (var started = DateTime.Now; ; Thread.Sleep(100))
            {
                lock (clients)
                {
                    if (clients.Count == 0 && (hadClient || (DateTime.Now - started).TotalSeconds > FirstClientSeconds)) return 0;
                }
            }
        }

        static void AcceptClients()
        {
            while (true)
            {
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                pipe.WaitForConnection();
                var client = new Client { Pipe = pipe };
                lock (clients)
                {
                    clients.Add(client);
                    hadClient = true;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(Client client)
        {
            var buffer = new byte[2560];
            try
            {
                int read;
                while ((read = client.Pipe.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // A read may hold several messages; each is 16 bytes of header and its data.
                    for (int at = 0; at + 16 <= read;)
                    {
                        ushort type = Word(buffer, at + 4), command = Word(buffer, at + 6), length = Word(buffer, at + 14);
                        if (Word(buffer, at) != 0x5358 || at + 16 + length > read) break;
                        if (type == Command && (command == SenderRequest || command == SenderRelease))
                        {
                            client.Send(Message(Ack, command, new IPEndPoint(IPAddress.Any, 0), new byte[0]));
                        }
                        else if (type == Command && command == SendData)
                        {
                            var data = new byte[length];
                            Array.Copy(buffer, at + 16, data, 0, length);
                            udp.Send(data, data.Length, Endpoint(buffer, at));
                        }
                        at += 16 + length;
                    }
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException || e is ObjectDisposedException)) Console.Error.WriteLine(e);
            }
            lock (clients) clients.Remove(client);
            client.Pipe.Dispose();
        }

        static void ReceiveAnnouncements()
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = udp.Receive(ref from);
                }
                catch (SocketException)
                {
                    continue;
                }
                if (data.Length > 2048) continue;
                Broadcast(Message(ForwardPacket, 0, from, data));
            }
        }

        /// <summary>Polls the machine's addresses and tells the clients when they change.</summary>
        static void WatchAddresses()
        {
            string known = Addresses();
            while (true)
            {
                Thread.Sleep(2000);
                string now = Addresses();
                if (now != known)
                {
                    known = now;
                    Broadcast(Message(Notify, NotifyAddressChange, new IPEndPoint(IPAddress.Any, 0), new byte[0]));
                }
            }
        }

        static string Addresses()
        {
            return string.Join(" ", NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString()).OrderBy(a => a));
        }

        static void Broadcast(byte[] message)
        {
            Client[] all;
            lock (clients) all = clients.ToArray();
            foreach (var c in all)
            {
                try { c.Send(message); }
                catch (Exception) { /* gone: its reader removes it */ }
            }
        }

        static ushort Word(byte[] b, int at) { return (ushort)(b[at] | b[at + 1] << 8); }

        static IPEndPoint Endpoint(byte[] b, int at)
        {
            return new IPEndPoint(new IPAddress(new[] { b[at + 11], b[at + 10], b[at + 9], b[at + 8] }), Word(b, at + 12));
        }

        /// <summary>16 bytes of header (little-endian words; the IPv4 address with its octets reversed) and the data.</summary>
        static byte[] Message(ushort type, ushort command, IPEndPoint endpoint, byte[] data)
        {
            var m = new byte[16 + data.Length];
            ushort[] words = { 0x5358, 0, type, command };
            for (int i = 0; i < 4; i++) { m[2 * i] = (byte)words[i]; m[2 * i + 1] = (byte)(words[i] >> 8); }
            var ip = endpoint.Address.GetAddressBytes();
            for (int i = 0; i < 4; i++) m[8 + i] = ip[3 - i];
            m[12] = (byte)endpoint.Port; m[13] = (byte)(endpoint.Port >> 8);
            m[14] = (byte)data.Length; m[15] = (byte)(data.Length >> 8);
            Array.Copy(data, 0, m, 16, data.Length);
            return m;
        }
    }
}
