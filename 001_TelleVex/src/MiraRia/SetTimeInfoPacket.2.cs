/*
 * Announces this software to a node with UDP information packets. The constructor opens the socket
 * and fills a template packet once. Each Request then sends it three times, 100 ms apart, to port
 * 50000 on targetHostname, bumping the sequence number and refreshing the timestamps before each
 * build. OK is returned without any reply being awaited. Dispose closes the socket.
 */
using TelleVex.Properties;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;


namespace TelleVex.MiraRia
{
    public class SetTimeInfoPacket : MiraRiaRequest, IDisposable
    {
        private InformationPacket myInfoPkt;
        private UdpClient udpSock;

        public SetTimeInfoPacket(NodeInfo ni) : base(ni, MiraRiaCommand.SetTimeInfoPacket)
        {
            udpSock = new UdpClient();
            makeInfoPacketBase();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing) udpSock.Close();
        }

        private void makeInfoPacketBase()
        {
            myInfoPkt = new InformationPacket(0x20000U);
            myInfoPkt.Type = NodeType.Software;
            // UTC ticks divided by 10^7 gives whole seconds since year 1, truncated to 32 bits.
            myInfoPkt.SequenceNumber = (UInt32) (DateTime.UtcNow.Ticks/(long) 10000000);
            myInfoPkt.PacketType = InformationPacketType.SoftwareAnnouce;
            // This placeholder MAC stays only if no interface qualifies below.
            myInfoPkt.MacAddr = new MacAddress(1);
            myInfoPkt.NtpUpdateTimestamp = DateTime.UtcNow;
            myInfoPkt.NtpSourceRank = (UInt16) 0x1010;
            myInfoPkt.HostName = Dns.GetHostName();
            myInfoPkt.ModelName = "MiraRia.DLL";
            myInfoPkt.FirmwareVer = "1.1.0";
            myInfoPkt.ExpireTime = 120;

            NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
            // Every interface that is up and has a non-loopback unicast address overwrites
            // MacAddr, so the last one enumerated wins.
            foreach (NetworkInterface ni in nis)
            {
                if (ni.OperationalStatus.Equals(OperationalStatus.Up))
                {
                    bool found = false;
                    foreach (UnicastIPAddressInformation addr in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (! IPAddress.IsLoopback(addr.Address)) {
                            found = true;
                            break;
                        }
                    }
                    if (found) {
                        PhysicalAddress pa = ni.GetPhysicalAddress();
                        myInfoPkt.MacAddr = new MacAddress(pa.ToString());
                    }
                }
            }
        }

        private void updateInfoPacketTimestamp()
        {
            myInfoPkt.SysUptime = (UInt32) Environment.TickCount;
            myInfoPkt.RtcDateTime = DateTime.UtcNow;
            myInfoPkt.FPGATime = (UInt32) (0.009*myInfoPkt.RtcDateTime.Ticks);
        }

        protected void SendTo(string destination)
        {
            myInfoPkt.SequenceNumber += 1;
            updateInfoPacketTimestamp();
            byte[] infopkt = myInfoPkt.BuildInformationPacket_v200();
            // If the builder returns null, or the name resolves to no addresses, the send is
            // skipped.
            if (infopkt == null) return;
            IPAddress[] addrs = Dns.GetHostAddresses(destination); // may block
            if (addrs == null || addrs.Length == 0) return;
            // Only the first resolved address is used.
            IPEndPoint infopktEp = new IPEndPoint(addrs[0], 50000);
            udpSock.Send(infopkt, infopkt.Length, infopktEp);
        }

        public override MiraRiaResultCode Request()
        {
            // Request skips BuildRequestObject and returns OK no matter what happened on the
            // network.
            for (int i = 0; i < 3; ++i) {
                SendTo(this.targetHostname);
                Thread.Sleep(100);
            }

            return MiraRiaResultCode.OK;
        }

        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_SetTimeInfoPacket;
        }
    }
}
