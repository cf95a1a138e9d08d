/*
 * Announces this software to a node by sending an InformationPacket over UDP. The constructor
 * opens the socket and fills the packet once. Each Request then sends three datagrams 100 ms apart
 * to port 50000 of the first address resolved for targetHostname. Before every send the sequence
 * number goes up by one and the uptime and time fields are refreshed. The class owns the
 * UdpClient, which Dispose closes.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;


namespace TelleVex.MiraRia
{
    public class SetTimeInfoPacket : MiraRiaRequest,IDisposable
    {
        private InformationPacket myInfoPkt;
        private UdpClient udpSock;

        public SetTimeInfoPacket(NodeInfo ni ) :
            base(ni, MiraRiaCommand.SetTimeInfoPacket) 
        {
            this.udpSock = new UdpClient();

            this.makeInfoPacketBase();
        }
        public void Dispose()
        {
            Dispose(true);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.udpSock.Close();
            }
        }
        private void makeInfoPacketBase()
        {
            //make InformationPacket

            this.myInfoPkt = new InformationPacket(0x00020000);
            myInfoPkt.Type = NodeType.Software;
            // The first sequence number is whole seconds of DateTime ticks, cut to 32 bits; SendTo
            // raises it by one before every packet.
            myInfoPkt.SequenceNumber = (UInt32)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond);
            myInfoPkt.PacketType = InformationPacketType.SoftwareAnnouce;
            myInfoPkt.MacAddr = new MacAddress(0x000000000001UL);
            myInfoPkt.NtpUpdateTimestamp = DateTime.UtcNow;
            myInfoPkt.NtpSourceRank = 0x1010;
            myInfoPkt.HostName = Dns.GetHostName();
            myInfoPkt.ModelName = "MiraRia.DLL";
            myInfoPkt.FirmwareVer = "1.1.0";
            myInfoPkt.ExpireTime = 120u;


            //Overwrite MacAddr
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

            // The placeholder MAC is replaced for each up interface that has a non-loopback
            // unicast address. The break leaves only the inner loop, so the last such interface in
            // the list wins.
            foreach (NetworkInterface netInterface in interfaces)
            {
                if (netInterface.OperationalStatus.Equals(OperationalStatus.Up))
                {

                    IPInterfaceProperties ipProps = netInterface.GetIPProperties();
                      
                    foreach (IPAddressInformation ip in ipProps.UnicastAddresses)
                    {
                        IPAddress address = ip.Address;
                        if (!IPAddress.IsLoopback(address))
                        {
                            PhysicalAddress physicalAddress = netInterface.GetPhysicalAddress();
                            this.myInfoPkt.MacAddr = new MacAddress(physicalAddress.ToString());
                            break;
                        }
                    }
                }
            }
            
            
        }
        private void updateInfoPacketTimestamp()
        {
            // Environment.TickCount is milliseconds and is cast to unsigned, so once it wraps to a
            // negative value it continues as a large number.
            myInfoPkt.SysUptime = (UInt32)Environment.TickCount;
            myInfoPkt.RtcDateTime = DateTime.UtcNow;
            // DateTime ticks are 100 ns each, so multiplying by 0.009 gives 90,000 counts per
            // second.
            myInfoPkt.FPGATime = (uint)(myInfoPkt.RtcDateTime.Ticks * 0.009);
        }
        protected void SendTo(string destination)
        {
            this.myInfoPkt.SequenceNumber++;
            this.updateInfoPacketTimestamp();

            Byte[] sendBody = this.myInfoPkt.BuildInformationPacket_v200();
            // A null packet, or a name that resolves to no address, makes this send do nothing,
            // and Request still returns OK.
            if (sendBody == null)
            {
                return;
            }

            IPAddress[] HostList = Dns.GetHostAddresses(destination);
            //decide target
            if ((HostList == null) || (HostList.Length == 0))
            {
                return;
            }

            IPEndPoint remote = new IPEndPoint(HostList[0], 50000);
            udpSock.Send(sendBody, sendBody.Length, remote);
        }
        public override MiraRiaResultCode Request()
        {
            for (int i = 0; i < 3; i++)
            {
                SendTo(this.targetHostname);
                Thread.Sleep(100);
            }
            return MiraRiaResultCode.OK;
        }
        public override String GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_SetTimeInfoPacket;
        }
    }
}
