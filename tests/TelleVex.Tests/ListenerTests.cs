/*
 * Exercises the two announcement listeners end to end: the factory path that starts the agent
 * executable and receives a device announcement through it, the UDP listener's stop and restart on
 * a fixed port, and the pipe listener's framing of agent messages and its sender-token handshake.
 * The listeners' port number and pipe name are process-wide statics. Tests swap them through small
 * subclasses and restore them in finally blocks, so later tests see the defaults again. The
 * assembly attribute turns off parallel tests because these statics and the shared ports and pipes
 * would otherwise collide.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Stubs.Devices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelleVex.Tests
{
    /// <summary>
    /// Announcements through the finder agent, as InformationPacketListenerFactory finds it. Runs
    /// in the private network namespace, with MONO_IOMAP=all (README).
    /// </summary>
    public class ListenerTests
    {
        [Fact]
        public void FactoryStartsTheAgentAndReceivesThroughIt()
        {
            // The launcher looks in the common files folder first: point it at the agent
            // stand-in built beside these tests.
            UdpServiceLuncher.SetAgentPathBase("SxUdpSvc.exe", AppDomain.CurrentDomain.BaseDirectory);
            InformationPacketListener listener;
            // The out parameter carries the started listener. The next assert requires the factory
            // to have picked the agent-backed service listener rather than the UDP one.
            Assert.Equal(InformationPacketListenerResult.OK, InformationPacketListenerFactory.CreateStartedListener(out listener));
            Assert.IsType<InformationPacketServiceListener>(listener);

            var received = new ManualResetEventSlim();
            InformationPacketEventArgs got = null;
            // The handler keeps the event and then signals, so got is already set when Wait
            // returns. An announcement sent before this subscription is made up for by the 300 ms
            // repeat.
            listener.informationPacketReceiveEvent += (s, e) => { got = e; received.Set(); };
            // Disposing the devices before StopListen ends the announcements, so no event arrives
            // once the listener is stopping.
            using (var devices = new DeviceStandIn { AnnounceIntervalMs = 300, HttpPort = 8080 })
            {
                devices.Nodes.Add(Node.Parse("RX,VX-R1,00:11:22:33:44:66,127.0.0.3,slave1", devices.Nodes));
                devices.Start();
                Assert.True(received.Wait(10000), "no announcement came through the agent");
            }
            listener.StopListen();

            Assert.Equal(IPAddress.Parse("127.0.0.3"), got.InformationPacketData.IpAddress);
            Assert.Equal("00:11:22:33:44:66", got.InformationPacketData.MacAddr.ToString());
            Assert.Equal("VX-R1", got.InformationPacketData.ModelName);
        }

        /// <summary>Points the listeners at a port and a pipe of the test's own.</summary>
        class OwnPort : InformationPacketUdpListener
        {
            /// <summary>
            /// Derives from the listener only to reach its static port field. Returns the previous
            /// value so the caller can put it back.
            /// </summary>
            public static int Use(int port) { var was = infopacketUdpLocalPortNumber; infopacketUdpLocalPortNumber = port; return was; }
        }

        class OwnPipe : InformationPacketServiceListener
        {
            /// <summary>
            /// Does the same for the pipe name that the service listener connects to.
            /// </summary>
            public static string Use(string pipe) { var was = PIPE_NAME; PIPE_NAME = pipe; return was; }
        }

        [Fact]
        public void UdpListenerListensAgainAfterAStop()
        {
            var port = OwnPort.Use(50010);
            try
            {
                var listener = new InformationPacketUdpListener();
                var got = new SemaphoreSlim(0);
                listener.informationPacketReceiveEvent += (s, e) => got.Release();
                Assert.Equal(InformationPacketListenerResult.OK, listener.StartListen());
                listener.StopListen();
                // Binding a new socket to 50010 throws if the stopped listener still held the
                // port.
                new UdpClient(50010).Close(); // the port is free once stopped
                Assert.Equal(InformationPacketListenerResult.OK, listener.StartListen());
                var packet = DeviceStandIn.Announcement(NodeListTests.Device("TX", "00:11:22:33:44:55"), 0, 1);
                using (var sender = new UdpClient())
                {
                    // Each datagram is awaited before the next is sent, so the restarted socket
                    // must keep receiving, not just take one read.
                    for (int i = 0; i < 2; i++)
                    {
                        sender.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 50010));
                        Assert.True(got.Wait(5000), "datagram " + i + " was not received");
                    }
                }
                listener.StopListen();
            }
            finally
            {
                OwnPort.Use(port);
            }
        }

        /// <summary>An agent's message: the 16-byte header (little-endian words, the address's octets reversed) and the data.</summary>
        static byte[] Message(ushort type, ushort command, string address, byte[] data)
        {
            var header = new byte[] { 0x58, 0x53, 0, 0, (byte)type, 0, (byte)command, 0 }
                .Concat(IPAddress.Parse(address).GetAddressBytes().Reverse()).Concat(new byte[] { 0x50, 0xC3, (byte)data.Length, (byte)(data.Length >> 8) });
            return header.Concat(data).ToArray();
        }

        /// <summary>
        /// Starts waiting for a client before StartListen, so the listener's connect (2000 ms
        /// timeout) finds a server end waiting. Each call uses one of the pipe's two instances.
        /// </summary>
        static InformationPacketServiceListener Connect(NamedPipeServerStream agent)
        {
            var listener = new InformationPacketServiceListener();
            var connected = agent.WaitForConnectionAsync();
            Assert.Equal(InformationPacketListenerResult.OK, listener.StartListen(2000));
            Assert.True(connected.Wait(5000));
            return listener;
        }

        [Fact]
        public void ServiceListenerTakesTheAgentsMessagesHoweverTheyArrive()
        {
            const string name = "tellevex.tests.agent";
            var pipe = OwnPipe.Use(name);
            try
            {
                // Two server instances share the name, with a limit of 2. The later checks take
                // listener to be paired with agent and other with otherAgent.
                using (var agent = new NamedPipeServerStream(name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                using (var otherAgent = new NamedPipeServerStream(name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    var listener = Connect(agent);
                    var other = Connect(otherAgent);
                    var from = new List<string>();
                    var three = new CountdownEvent(3);
                    // The lock is there because the event can be raised on the listener's reading
                    // thread while the test thread reads from later.
                    listener.informationPacketReceiveEvent += (s, e) => { lock (from) from.Add(e.InformationPacketData.IpAddress.ToString()); three.Signal(); };

                    // Two messages in one write, then one in two writes.
                    var announcement = DeviceStandIn.Announcement(NodeListTests.Device("RX", "00:11:22:33:44:66"), 0, 1);
                    // Two whole messages in one buffer: the listener has to split them at the
                    // header's length field.
                    var two = Message(0, 0, "127.0.0.3", announcement).Concat(Message(0, 0, "127.0.0.4", announcement)).ToArray();
                    agent.Write(two, 0, two.Length);
                    agent.Flush();
                    var third = Message(0, 0, "127.0.0.5", announcement);
                    // The first 20 bytes are the full 16-byte header plus 4 data bytes. The
                    // listener must keep this partial message until the rest arrives, and the
                    // sleep makes the two parts arrive as separate reads.
                    agent.Write(third, 0, 20);
                    agent.Flush();
                    Thread.Sleep(200);
                    agent.Write(third, 20, third.Length - 20);
                    Assert.True(three.Wait(5000), "messages lost");
                    Assert.Equal(new[] { "127.0.0.3", "127.0.0.4", "127.0.0.5" }, from);

                    // The token's acknowledgement to another listener does not answer this one.
                    var request = Task.Run(() => listener.RequestSenderToken());
                    // The request reaches this listener's agent as a bare 16-byte header with no
                    // data.
                    Assert.Equal(16, agent.Read(new byte[16], 0, 16));
                    // The acknowledgement is type 2, command 4, the zero address and no data.
                    var ack = Message(2, 4, "0.0.0.0", new byte[0]);
                    otherAgent.Write(ack, 0, ack.Length);
                    Assert.False(request.Wait(500));
                    agent.Write(ack, 0, ack.Length);
                    Assert.True(request.Wait(5000));
                    Assert.True(request.Result);

                    // Without its agent, releasing the token fails instead of waiting for an answer.
                    agent.Dispose();
                    var release = Task.Run(() => listener.ReleaseSenderToken());
                    Assert.True(release.Wait(5000), "release waits for an agent that has gone");
                    // A false result means the token was not released, and the call returned
                    // rather than hanging.
                    Assert.False(release.Result);
                    other.StopListen();
                }
            }
            finally
            {
                OwnPipe.Use(pipe);
            }
        }
    }
}
