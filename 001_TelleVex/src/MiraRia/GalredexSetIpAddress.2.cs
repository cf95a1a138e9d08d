/*
 * Changes a device's IPv4 address over UDP broadcast instead of HTTP. An 88-byte packet naming the
 * node's MAC and the new address goes to port 19541 on the limited broadcast address and on each
 * local adapter's subnet broadcast. The calling thread then sleeps for three seconds and drains
 * whatever datagrams arrived. Any non-empty reply counts as success; with none, the result stays
 * AsyncResultTimeout with the no-reply message.
 */
using TelleVex.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Management;

namespace TelleVex.MiraRia
{
    public class GalredexSetIpAddress : MiraRiaRequest
    {
        /// <summary>
        /// The address the device is told to take, written at bytes 24 to 27 of the packet.
        /// </summary>
        protected IPAddressV4 NewIpAddress;

        const int GALREDEX_PORT_NUMBER = 19541;
        const int GALREDEX_WAITACK_TIME = 3000; //Wait ack in milliseconds

        public GalredexSetIpAddress(NodeInfo node, IPAddressV4 newIpAddress)
            : base(node, MiraRiaCommand.GalredexSetIpAddress)
        {
            NewIpAddress = newIpAddress;
        }

        public override MiraRiaResultCode Request()
        {
            //変更要求を作る
            byte[] sendData = BuildGalredexSetIpAddressRequestPacket();

            //送信
            using (UdpClient sender = new UdpClient())
            {
                // Without the broadcast option the socket cannot send to the broadcast addresses
                // below.
                sender.EnableBroadcast = true;

                // The same packet is sent once per entry, so an address that appears twice in the
                // list is sent to twice.
                foreach (IPAddressV4 BroadcastAddress in GetBroadcastAddresses())
                {
                    IPEndPoint ep = new IPEndPoint(BroadcastAddress.ToIPAddress(), GALREDEX_PORT_NUMBER);
                    sender.Send(sendData, sendData.Length, ep);
                }

                // Any address and port 0 accept a reply from any sender; Receive overwrites this
                // endpoint with the real source.
                IPEndPoint rcvep = new IPEndPoint(IPAddress.Any, 0);
                // These failure values stand unless at least one non-empty datagram is read below.
                resultCode = MiraRiaResultCode.AsyncResultTimeout;
                resultString = Properties.Resources.MirariaResult_GalredexNoReply;
                // The wait is fixed and does not end early when a reply comes in.
                Thread.Sleep(GALREDEX_WAITACK_TIME);

                // Checking Available first keeps Receive from blocking, and the loop empties every
                // queued datagram. A reply's content is not inspected beyond being non-empty.
                while (sender.Available > 0)
                {
                    byte[] rcvdData = sender.Receive(ref rcvep);
                    if (rcvdData.Length == 0)
                        continue;

                    resultString = "";
                    resultCode = MiraRiaResultCode.OK;
                }

                return resultCode;
            }
        }

        /// <summary>
        /// Starts the list with 0xffffffff, the limited broadcast address. It then adds one entry
        /// per address on every IP-enabled adapter that WMI's Win32_NetworkAdapterConfiguration
        /// reports. Each IPAddress[i] is paired with IPSubnet[i] up to the shorter array, and pairs
        /// that IPAddressV4.TryParse rejects are skipped.
        /// </summary>
        private IPAddressV4[] GetBroadcastAddresses()
        {
            List<IPAddressV4> IpAddrList = new List<IPAddressV4>();
            IpAddrList.Add(new IPAddressV4(0xffffffffU));

            using (ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = True"))
            {
                using (ManagementObjectCollection moc = mos.Get())
                {
                    foreach (ManagementObject mo in moc)
                    {
                        String[] IPAddresses = (String[])mo["IPAddress"];
                        String[] IPSubnets = (String[])mo["IPSubnet"];
                        int NumOfAddrs = Math.Min(IPAddresses.GetLength(0), IPSubnets.GetLength(0));

                        for (int i = 0; i < NumOfAddrs; i++)
                        {
                            IPAddressV4 IpAddr;
                            IPAddressV4 IpSubnet;

                            if (!IPAddressV4.TryParse(IPAddresses[i], out IpAddr)) continue;
                            if (!IPAddressV4.TryParse(IPSubnets[i], out IpSubnet)) continue;

                            IpAddrList.Add(IpAddr.GetBroadcastAddress(IpSubnet));
                        }
                    }
                }
            }

            return IpAddrList.ToArray();
        }

        protected byte[] BuildGalredexSetIpAddressRequestPacket()
        {
            // The buffer is 88 bytes long; bytes not written below stay zero.
            byte[] MsgBuff = new byte[88];

            MsgBuff[0] = 0; // [0] ~ [1] : MessageType
            MsgBuff[1] = 0x01;

            MsgBuff[2] = 0; // [2] ~ [3] : MessageVersion
            MsgBuff[3] = 0x01;

            byte[] tempCmdHead = Encoding.ASCII.GetBytes("SET IP_ADDR:");
            // The 12 ASCII characters fill bytes 4 through 15.
            tempCmdHead.CopyTo(MsgBuff, 4);

            MsgBuff[16] = 1; // [16] : TLV Count

            MsgBuff[17] = 6; // [17] : TLV Type

            // The low 48 bits of i64 go out most significant byte first. For example,
            // 0x001122334455 becomes bytes 18 to 23 = 00 11 22 33 44 55.
            ulong MacAddr64 = Node.MacAddr.i64; // [18] ~ [23] : MAC
            MsgBuff[23] = (byte) (MacAddr64 & 0xFF);
            MacAddr64 >>= 8;
            MsgBuff[22] = (byte) (MacAddr64 & 0xFF);
            MacAddr64 >>= 8;
            MsgBuff[21] = (byte) (MacAddr64 & 0xFF);
            MacAddr64 >>= 8;
            MsgBuff[20] = (byte) (MacAddr64 & 0xFF);
            MacAddr64 >>= 8;
            MsgBuff[19] = (byte) (MacAddr64 & 0xFF);
            MacAddr64 >>= 8;
            MsgBuff[18] = (byte) (MacAddr64 & 0xFF);

            // [24] ~ [27] : IP Address
            uint IpAddr = NewIpAddress.Address;
            // The address is written most significant byte first too, so 0xC0A8010A becomes bytes
            // 24 to 27 = C0 A8 01 0A.
            MsgBuff[27] = (byte) (IpAddr & 0xFF);
            IpAddr >>= 8;
            MsgBuff[26] = (byte) (IpAddr & 0xFF);
            IpAddr >>= 8;
            MsgBuff[25] = (byte) (IpAddr & 0xFF);
            IpAddr >>= 8;
            MsgBuff[24] = (byte) (IpAddr & 0xFF);

            return MsgBuff;
        }

        /// <summary>
        /// Request already produces the result itself, so this answers AsyncPidError without
        /// contacting the node.
        /// </summary>
        public override MiraRiaResultCode GetAsyncResult()
        {
            return MiraRiaResultCode.AsyncPidError;
        }

        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_GalredexSetIpAddress;
        }
    }
}
