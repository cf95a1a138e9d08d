using System;
using System.Linq;
using System.Net;
using System.Threading;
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
            Assert.Equal(InformationPacketListenerResult.OK, InformationPacketListenerFactory.CreateStartedListener(out listener));
            Assert.IsType<InformationPacketServiceListener>(listener);

            var received = new ManualResetEventSlim();
            InformationPacketEventArgs got = null;
            listener.informationPacketReceiveEvent += (s, e) => { got = e; received.Set(); };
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
    }
}
