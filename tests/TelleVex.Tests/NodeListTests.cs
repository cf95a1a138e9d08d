using System;
using System.Net;
using System.Text;
using System.Threading;
using TelleVex.MiraRia;
using Xunit;

namespace TelleVex.Tests
{
    /// <summary>
    /// The rules the node list rests on: announcements, node-list replies and expiry.
    /// </summary>
    public class NodeListTests
    {
        /// <summary>A v200 announcement laid out as ../shared/protocols.md gives it.</summary>
        internal static byte[] V200Packet(ushort typeBitmap, string mac, string host, short rssi, uint expire, ushort videoStatus, string sdp)
        {
            var b = new byte[116 + sdp.Length];
            b[1] = 0x02;
            b[4] = (byte)(typeBitmap >> 8); b[5] = (byte)typeBitmap;
            var m = mac.Split(':');
            for (int i = 0; i < 6; i++) b[18 + i] = Convert.ToByte(m[i], 16);
            b[24] = (byte)(rssi >> 8); b[25] = (byte)rssi;
            b[60] = (byte)(expire >> 24); b[61] = (byte)(expire >> 16); b[62] = (byte)(expire >> 8); b[63] = (byte)expire;
            Encoding.ASCII.GetBytes(host, 0, host.Length, b, 64);
            b[80] = 0x10;
            b[96] = (byte)(videoStatus >> 8); b[97] = (byte)videoStatus;
            b[112] = (byte)(sdp.Length >> 8); b[113] = (byte)sdp.Length;
            Encoding.ASCII.GetBytes(sdp, 0, sdp.Length, b, 116);
            return b;
        }

        internal static InformationPacket Announce(string ip, ushort typeBitmap, string mac, uint expire)
        {
            var pkt = new InformationPacket();
            Assert.True(pkt.Parse(V200Packet(typeBitmap, mac, "master", -40, expire, 3, "v=0\r\nc=IN IP4 0.0.0.0\r\nd=fw-1.0.0:rpc-2.2.0:pd-VX-T1")));
            pkt.IpAddress = IPAddress.Parse(ip);
            return pkt;
        }

        /// <summary>Feeds a reply body to GetNodeList's own parser, as the HTTP path does.</summary>
        class RepliedGetNodeList : GetNodeList
        {
            public RepliedGetNodeList(NodeInfo master, string reply) : base(master) { rawResultString = reply; }
            public void Receive() { AfterReceiveResult(); }
            public void Fail() { AfterRequestError(); }
        }

        const string Header = "20\r\nNode Type,Model Name,MAC Address,IP Address,Host Name,Service,Group Number,F/W Version,RPC Version,NodeStatus,VideoStatus,AudioStatus,RSSI,Uptime\r\n";
        const string MasterRow = "TX,VX-T1,00:11:22:33:44:55,127.0.0.2,master,VAD,0,1.0.0,2.2.0,0,3,0,-40,1234\r\n";
        const string Slave1Row = "RX,VX-R1,00:11:22:33:44:66,127.0.0.3,slave1,VA,0,1.0.0,2.2.0,0,3,0,-55/-60,1200\r\n";
        const string Slave2Row = "RX,VX-R1,00:11:22:33:44:77,127.0.0.4,slave2,VA,0,1.0.0,2.2.0,0,3,0,-50,1100\r\n";

        [Fact]
        public void AnnouncementBecomesOnlineNode()
        {
            var nodes = new NodeInfoCollection();
            int added = 0;
            nodes.NodeInfoAddedEvent += (s, e) => added += e.Nodes.Length;

            nodes.SuspendEventReport();
            var node = nodes.UpdateItem(Announce("127.0.0.2", 0x0001, "00:11:22:33:44:55", 0));
            Assert.Equal(0, added);
            Assert.True(nodes.FlushEventReport());
            Assert.Equal(1, added);

            Assert.Same(node, nodes[new MacAddress("00:11:22:33:44:55").GetLong()]);
            Assert.Equal(NodeType.TX, node.Type);
            Assert.Equal("VX-T1", node.Model);
            Assert.Equal("master", node.HostName);
            Assert.Equal("1.0.0", node.FirmwareVersion);
            Assert.Equal("127.0.0.2", node.IpAddress.ToString());
            Assert.Equal(-40, node.Rssi.Down);
            Assert.Equal(10u, node.ExpireTime);
            Assert.Equal("Video sending", node.GetStatusString());
            Assert.True(node.Routing.IsOnline);
            Assert.True(node.Routing.IsDirectNode);

            // A second announcement updates the same node in place.
            nodes.UpdateItem(Announce("127.0.0.9", 0x0001, "00:11:22:33:44:55", 0));
            Assert.Single(nodes);
            Assert.Equal("127.0.0.9", node.IpAddress.ToString());
        }

        [Fact]
        public void MalformedAnnouncementsAreRejected()
        {
            var pkt = new InformationPacket();
            Assert.False(pkt.Parse(new byte[] { 0, 2, 0, 0, 0, 1 }));
            var bad = V200Packet(1, "00:11:22:33:44:55", "h", 0, 0, 0, "d=pd-X");
            bad[0] = 0x7F;
            Assert.False(pkt.Parse(bad));
            bad = V200Packet(1, "00:11:22:33:44:55", "h", 0, 0, 0, "d=pd-X");
            bad[113] = 200; // SDP length past the datagram
            Assert.False(pkt.Parse(bad));
            Assert.True(pkt.Parse(V200Packet(2, "00:11:22:33:44:55", "h", 0, 0, 0, "")));
            Assert.Equal("[5G]", pkt.ModelName);
            Assert.Equal(NodeType.RX, pkt.Type);
        }

        [Fact]
        public void NodeListReplyMakesRemoteChildrenAndDropsMissingOnes()
        {
            var nodes = new NodeInfoCollection();
            var master = nodes.UpdateItem(Announce("127.0.0.2", 0x0001, "00:11:22:33:44:55", 0));
            var request = new RepliedGetNodeList(master, Header + MasterRow + Slave1Row + Slave2Row);
            request.UpdateNodeInformationEvent += nodes.GetNodeList_Callback;
            request.Receive();

            Assert.Equal(3, nodes.Count);
            var slave1 = nodes[new MacAddress("00:11:22:33:44:66").GetLong()];
            var slave2 = nodes[new MacAddress("00:11:22:33:44:77").GetLong()];
            Assert.Equal(NodeType.RX, slave1.Type);
            Assert.Equal("slave1", slave1.HostName);
            Assert.Equal("127.0.0.3", slave1.IpAddress.ToString());
            Assert.Equal(-55, slave1.Rssi.Down);
            Assert.True(slave1.Routing.IsRemoteNode);
            Assert.False(slave1.Routing.IsDirectNode);
            Assert.Same(master, slave1.Routing.ParentNode);
            Assert.Null(master.Routing.ParentNode);

            // The next poll lists slave1 only: slave2 loses its route.
            request = new RepliedGetNodeList(master, Header + MasterRow + Slave1Row);
            request.UpdateNodeInformationEvent += nodes.GetNodeList_Callback;
            request.Receive();
            Assert.True(slave1.Routing.IsOnline);
            Assert.False(slave2.Routing.IsOnline);

            // A failed poll drops all of the master's children.
            request = new RepliedGetNodeList(master, "");
            request.UpdateNodeInformationEvent += nodes.GetNodeList_Callback;
            request.Fail();
            Assert.False(slave1.Routing.IsOnline);
            Assert.True(master.Routing.IsOnline);
        }

        [Fact]
        public void SilentNodeGoesOfflineAfterItsExpireTime()
        {
            var nodes = new NodeInfoCollection();
            var offline = new ManualResetEventSlim();
            NodeInfo[] reported = null;
            nodes.NodeOnlineStatusChangedEvent += (s, e) => { reported = e.Nodes; offline.Set(); };
            var node = nodes.UpdateItem(Announce("127.0.0.2", 0x0001, "00:11:22:33:44:55", 1));
            node.Visible = true;

            nodes.StartBackgroundService(200);
            try
            {
                Assert.True(offline.Wait(5000));
            }
            finally
            {
                nodes.ShutdownBackgroundService();
            }
            Assert.Equal(new[] { node }, reported);
            Assert.False(node.Routing.IsOnline);
            Assert.Equal("Offline", node.GetStatusString());

            // Coming back is held back until the flush, like every other event.
            reported = null;
            nodes.SuspendEventReport();
            nodes.UpdateItem(Announce("127.0.0.2", 0x0001, "00:11:22:33:44:55", 1));
            Assert.Null(reported);
            nodes.FlushEventReport();
            Assert.Equal(new[] { node }, reported);
        }
    }
}
