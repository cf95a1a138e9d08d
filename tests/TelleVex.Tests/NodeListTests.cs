/*
 * Checks how NodeInfoCollection keeps its nodes: InformationPacket parsing and building,
 * UpdateItem turning announcements into nodes keyed by MAC, held-back events released only by the
 * last flush, and GetNodeList replies that make remote children under the polled master and drop
 * the ones no longer listed. It also covers how an async wait on a remote child spreads to its
 * master through the MiraRia access lock, and how the background pass takes silent nodes offline.
 * Replies go straight into GetNodeList's protected parser through a subclass, so no HTTP is
 * involved.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using Stubs.Devices;
using TelleVex.MiraRia;
using Xunit;

namespace TelleVex.Tests
{
    /// <summary>
    /// The rules the node list rests on: announcements, node-list replies and expiry.
    /// </summary>
    public class NodeListTests
    {
        /// <summary>
        /// Defaults describe a directly announcing TX with host name "master" and RSSI -40.
        /// </summary>
        internal static Node Device(string type, string mac, string model = "VX-T1", short rssi = -40)
        {
            return new Node { Type = type, Model = model, Mac = mac, Address = IPAddress.Loopback, HostName = "master", Rssi = rssi };
        }

        /// <summary>A v200 announcement as the device stand-in sends it, received from ip.</summary>
        internal static InformationPacket Announce(string ip, string type, string mac, uint expire)
        {
            var pkt = new InformationPacket();
            // The announcement payload does not carry the sender address, so it is set afterwards,
            // as the listener does from the datagram.
            Assert.True(pkt.Parse(DeviceStandIn.Announcement(Device(type, mac), expire, 1)));
            pkt.IpAddress = IPAddress.Parse(ip);
            return pkt;
        }

        /// <summary>Feeds a reply body to GetNodeList's own parser, as the HTTP path does.</summary>
        class RepliedGetNodeList : GetNodeList
        {
            /// <summary>
            /// Fills the protected raw reply field. Receive then runs the success path, and Fail
            /// runs the error path on the same object.
            /// </summary>
            public RepliedGetNodeList(NodeInfo master, string reply) : base(master) { rawResultString = reply; }
            public void Receive() { AfterReceiveResult(); }
            public void Fail() { AfterRequestError(); }
        }

        /// <summary>
        /// The reply starts with a status line and a column header, and the rows below follow that
        /// column order.
        /// </summary>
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

            // While reporting is suspended, UpdateItem holds NodeInfoAddedEvent back until
            // FlushEventReport.
            nodes.SuspendEventReport();
            var node = nodes.UpdateItem(Announce("127.0.0.2", "TX", "00:11:22:33:44:55", 0));
            Assert.Equal(0, added);
            Assert.True(nodes.FlushEventReport());
            Assert.Equal(1, added);

            // The collection's indexer is keyed by the MAC address's long value.
            Assert.Same(node, nodes[new MacAddress("00:11:22:33:44:55").GetLong()]);
            Assert.Equal(NodeType.TX, node.Type);
            Assert.Equal("VX-T1", node.Model);
            Assert.Equal("master", node.HostName);
            Assert.Equal("1.0.0", node.FirmwareVersion);
            Assert.Equal("127.0.0.2", node.IpAddress.ToString());
            Assert.Equal(-40, node.Rssi.Down);
            // The node was announced with an expire of 0 and ends up with 10.
            Assert.Equal(10u, node.ExpireTime);
            Assert.Equal("Video sending", node.GetStatusString());
            Assert.True(node.Routing.IsOnline);
            Assert.True(node.Routing.IsDirectNode);

            // A second announcement updates the same node in place.
            nodes.UpdateItem(Announce("127.0.0.9", "TX", "00:11:22:33:44:55", 0));
            // Same MAC, new address: the existing node is updated and its IP changes, while the
            // count stays 1.
            Assert.Single(nodes);
            Assert.Equal("127.0.0.9", node.IpAddress.ToString());

            // Two batches at once, as the background pass and a node-list reply: the events wait
            // for the one that ends last.
            nodes.SuspendEventReport();
            // Suspends nest as a count: the first flush returns true yet raises nothing, and only
            // the second releases the held event.
            nodes.SuspendEventReport();
            nodes.UpdateItem(Announce("127.0.0.3", "RX", "00:11:22:33:44:66", 0));
            Assert.True(nodes.FlushEventReport());
            Assert.Equal(1, added);
            Assert.True(nodes.FlushEventReport());
            Assert.Equal(2, added);
        }

        [Fact]
        public void MalformedAnnouncementsAreRejected()
        {
            var pkt = new InformationPacket();
            // Six bytes are too short to be an announcement.
            Assert.False(pkt.Parse(new byte[] { 0, 2, 0, 0, 0, 1 }));
            var bad = DeviceStandIn.Announcement(Device("TX", "00:11:22:33:44:55"), 0, 1);
            // Changing the first byte alone is enough to make the parse fail.
            bad[0] = 0x7F;
            Assert.False(pkt.Parse(bad));
            bad = DeviceStandIn.Announcement(Device("TX", "00:11:22:33:44:55"), 0, 1);
            bad[113] += 1; // SDP length past the datagram
            Assert.False(pkt.Parse(bad));
            // With an empty model name, this RX parses with "[5G]" as its model.
            Assert.True(pkt.Parse(DeviceStandIn.Announcement(Device("RX", "00:11:22:33:44:55", ""), 0, 1)));
            Assert.Equal("[5G]", pkt.ModelName);
            Assert.Equal(NodeType.RX, pkt.Type);

            // A v100 packet reads back as it was built.
            var v100 = new InformationPacket(0x00010000) { PacketType = InformationPacketType.DeviceAnnounce, HostName = "cam", Sdp = "v=0\r\nd=fw-1.0.0:pd-VX-T1" };
            var built = v100.BuildInformationPacket();
            Assert.Equal(224 + v100.Sdp.Length, built.Length);
            Assert.True(pkt.Parse(built));
            Assert.Equal(InformationPacketType.DeviceAnnounce, pkt.PacketType);
            Assert.Equal("VX-T1", pkt.ModelName);
        }

        [Fact]
        public void NodeListReplyMakesRemoteChildrenAndDropsMissingOnes()
        {
            var nodes = new NodeInfoCollection();
            var master = nodes.UpdateItem(Announce("127.0.0.2", "TX", "00:11:22:33:44:55", 0));
            var request = new RepliedGetNodeList(master, Header + MasterRow + Slave1Row + Slave2Row);
            request.UpdateNodeInformationEvent += nodes.GetNodeList_Callback;
            request.Receive();

            // The count is 3 and not 4 because the master's own row updates the announced master
            // instead of adding a node.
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
            // The master stays a direct node with no parent. Only the listed rows become its
            // children.
            Assert.Null(master.Routing.ParentNode);

            // slave1's command runs on (30): the master waits for its polls.
            Assert.True(slave1.LockMiraRiaAccess(false, false));
            slave1.EnterAsyncWaitMode();
            slave1.ReleaseMiraRiaAccess();
            Assert.Equal(OperationState.RemoteAsyncWaiting, master.Operation);
            Assert.False(master.LockMiraRiaAccess(false, false));

            // A poll for slave2 through the waiting master leaves it waiting for slave1.
            Assert.True(slave2.LockMiraRiaAccess(false, true));
            slave2.ReleaseMiraRiaAccess();
            Assert.Equal(OperationState.RemoteAsyncWaiting, master.Operation);

            // slave1's last poll ends the wait on both.
            Assert.True(slave1.LockMiraRiaAccess(false, true));
            slave1.ExitAsyncWaitMode();
            slave1.ReleaseMiraRiaAccess();
            // Both nodes return to Ready only when the child that entered the wait leaves it.
            Assert.Equal(OperationState.Ready, master.Operation);
            Assert.Equal(OperationState.Ready, slave1.Operation);

            // The next poll lists slave1 only: slave2 loses its route.
            request = new RepliedGetNodeList(master, Header + MasterRow + Slave1Row);
            request.UpdateNodeInformationEvent += nodes.GetNodeList_Callback;
            request.Receive();
            Assert.True(slave1.Routing.IsOnline);
            // slave2 is absent from this reply, so it loses its route even though it is still in
            // the collection.
            Assert.False(slave2.Routing.IsOnline);

            // A failed poll drops all of the master's children.
            request = new RepliedGetNodeList(master, "");
            request.UpdateNodeInformationEvent += nodes.GetNodeList_Callback;
            request.Fail();
            Assert.False(slave1.Routing.IsOnline);
            // The master came from its own announcement, so a failed poll takes only its children
            // offline.
            Assert.True(master.Routing.IsOnline);

            // A route forced remote has no parent to merge.
            var forced = new RoutingInformation();
            forced.SetForceRemoteFlag();
            slave1.Routing.MargeRoutingInformation(forced);
            // Merging a route that has the force-remote flag leaves the node marked as forced
            // remote.
            Assert.True(slave1.Routing.IsForceRemote);
        }

        [Fact]
        public void SilentNodeGoesOfflineAfterItsExpireTime()
        {
            var nodes = new NodeInfoCollection();
            var offline = new ManualResetEventSlim();
            NodeInfo[] reported = null;
            nodes.NodeOnlineStatusChangedEvent += (s, e) => { reported = e.Nodes; offline.Set(); };
            // An expire of 1 with a 200 ms background pass lets the node lapse within the 5 s
            // wait.
            var node = nodes.UpdateItem(Announce("127.0.0.2", "TX", "00:11:22:33:44:55", 1));
            node.Visible = true;

            nodes.StartBackgroundService(200);
            try
            {
                Assert.True(offline.Wait(5000));
            }
            finally
            {
                // Shutting the background service down in finally keeps its thread from outliving
                // the test, even when the wait fails.
                nodes.ShutdownBackgroundService();
            }
            Assert.Equal(new[] { node }, reported);
            Assert.False(node.Routing.IsOnline);
            Assert.Equal("Offline", node.GetStatusString());

            // Coming back is held back until the flush, like every other event.
            reported = null;
            nodes.SuspendEventReport();
            // The node is offline here, so this announcement brings it back online. The
            // online-status event is held until the flush below.
            nodes.UpdateItem(Announce("127.0.0.2", "TX", "00:11:22:33:44:55", 1));
            Assert.Null(reported);
            nodes.FlushEventReport();
            Assert.Equal(new[] { node }, reported);
        }
    }
}
