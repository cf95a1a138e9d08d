using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Management;
using System.Threading;
namespace TelleVex.MiraRia
{
    public class GalredexSetIpAddress : MiraRiaRequest
    {
        private const Int32 GALREDEX_PORT_NUMBER = 19541;
        /// <summary>
        /// Replies are read only once this fixed 3000 ms sleep is over, so every reply must arrive
        /// within it.
        /// </summary>
        private const Int32 GALREDEX_WAITACK_TIME = 3 * 1000;

        protected IPAddressV4 NewIpAddress;
        public GalredexSetIpAddress(NodeInfo node, IPAddressV4 newIpAddress) : base(node, MiraRiaCommand.GalredexSetIpAddress)
        {
            this.NewIpAddress = newIpAddress;
        }
        public override MiraRiaResultCode Request()
        {
            Byte[] galredexPacket = this.BuildGalredexSetIpAddressRequestPacket();
            using (UdpClient udpSock = new UdpClient())
            {
                udpSock.EnableBroadcast = true;
                // The same packet goes to every address in the list, so one call can send several
                // datagrams, including repeats when two adapters share a broadcast address.
                IPAddressV4[] broadcastAddresses = GetBroadcastAddresses();
                foreach(IPAddressV4 ip in broadcastAddresses)
                {
                    IPEndPoint bcIpEp = new IPEndPoint(ip.ToIPAddress(), GALREDEX_PORT_NUMBER);
                    udpSock.Send(galredexPacket, galredexPacket.Length, bcIpEp);
                }
                IPEndPoint rcvIpEp = new IPEndPoint(0, 0);
                // The timeout result is set before waiting so that it stands when no datagram is
                // queued.
                resultCode = MiraRiaResultCode.AsyncResultTimeout;
                resultString = Properties.Resources.MirariaResult_GalredexNoReply;
                Thread.Sleep(GALREDEX_WAITACK_TIME);
                // Available counts bytes already queued on the socket, so the loop drains what
                // arrived during the sleep without blocking for more.
                while (udpSock.Available > 0)
                {
                    Byte[] receiveBytes = udpSock.Receive(ref rcvIpEp);
                    // A non-empty datagram from any sender, on any port, is enough to report OK;
                    // the content is not inspected.
                    if(receiveBytes.Length > 0)
                    {
                        resultString = "";
                        resultCode = MiraRiaResultCode.OK;
                    }
                }
                return resultCode;
            }
        }
        private IPAddressV4[] GetBroadcastAddresses()
        {
            List<IPAddressV4> bcAddrs = new List<IPAddressV4>();
            // The limited broadcast address always comes first, so the list is never empty even
            // when WMI returns no adapters.
            IPAddressV4 BCALL = new IPAddressV4(0xFFFFFFFF);
            bcAddrs.Add(BCALL);
            using (ManagementObjectSearcher MOSearch = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = True"))
            using (ManagementObjectCollection results = MOSearch.Get())
            {
                foreach (ManagementObject obj in results)
                {
                    string[] ipAddress = (string[])(obj["IPAddress"]);
                    string[] ipSubnet = (string[])(obj["IPSubnet"]);
                    // IPAddress and IPSubnet are paired by index up to the shorter array. A pair
                    // is used only when IPAddressV4.TryParse accepts both strings.
                    int limit = Math.Min(ipAddress.GetLength(0), ipSubnet.GetLength(0));
                    for (int i = 0; i < limit; i++)
                    {
                        IPAddressV4 ia;
                        IPAddressV4 isub;
                        if (IPAddressV4.TryParse(ipAddress[i], out ia) && IPAddressV4.TryParse(ipSubnet[i], out isub))
                        {
                            bcAddrs.Add(ia.GetBroadcastAddress(isub));
                        }
                    }
                }
            }
            return bcAddrs.ToArray();
        }

        protected Byte[] BuildGalredexSetIpAddressRequestPacket()
        {
            const int GALREDEX_SET_IPADDR_MAX_LEN = 88;
            const int JCPSETIPADDR__TRANSID = 0x01;

            Byte[] sendBuff = new Byte[GALREDEX_SET_IPADDR_MAX_LEN];
            ulong wk64;
            uint wk32;
            // Layout: bytes 0-1 hold the transaction id 0x0001 and bytes 2-3 the value 1, both
            // high byte first. Bytes 4-15 hold the 12 ASCII characters, bytes 16-17 hold 0x01 and
            // 0x06, bytes 18-23 hold the MAC and bytes 24-27 hold the IP. The rest stays zero up
            // to 88 bytes.
            sendBuff[0] = (byte)((JCPSETIPADDR__TRANSID >> 8) & 0x00FF);
            sendBuff[1] = (byte)((JCPSETIPADDR__TRANSID >> 0) & 0x00FF);
            sendBuff[2] = (byte)((0x00000001 >> 8) & 0x00FF);
            sendBuff[3] = (byte)((0x00000001 >> 0) & 0x00FF);
            int index = 4;
            Byte[] message1 = new Byte[12];
            message1 = Encoding.ASCII.GetBytes("SET IP_ADDR:");
            message1.CopyTo(sendBuff, index);
            index += message1.Length;
            sendBuff[index++] = 0x01;
            sendBuff[index++] = 0x06;
            // Only the low 48 bits of the MAC value are used, most significant byte first. For
            // example, 0x001122334455 is written as 00 11 22 33 44 55.
            wk64 = this.Node.MacAddr.i64;
            sendBuff[index + 5] = (byte)((wk64 >> 0) & 0x00FF);
            wk64 = wk64 >> 8;
            sendBuff[index + 4] = (byte)((wk64 >> 0) & 0x00FF);
            wk64 = wk64 >> 8;
            sendBuff[index + 3] = (byte)((wk64 >> 0) & 0x00FF);
            wk64 = wk64 >> 8;
            sendBuff[index + 2] = (byte)((wk64 >> 0) & 0x00FF);
            wk64 = wk64 >> 8;
            sendBuff[index + 1] = (byte)((wk64 >> 0) & 0x00FF);
            wk64 = wk64 >> 8;
            sendBuff[index + 0] = (byte)((wk64 >> 0) & 0x00FF);
            index += 6;
            // The address is written most significant byte first; an Address of 0x0A000001 becomes
            // 0A 00 00 01.
            wk32 = this.NewIpAddress.Address;
            sendBuff[index + 3] = (byte)((wk32 >> 0) & 0x00FF);
            wk32 >>= 8;
            sendBuff[index + 2] = (byte)((wk32 >> 0) & 0x00FF);
            wk32 >>= 8;
            sendBuff[index + 1] = (byte)((wk32 >> 0) & 0x00FF);
            wk32 >>= 8;
            sendBuff[index + 0] = (byte)((wk32 >> 0) & 0x00FF);
            return sendBuff;
        }
        public override MiraRiaResultCode GetAsyncResult()
        {
            // This request has no asynchronous result to poll, so this always returns
            // AsyncPidError.
            return MiraRiaResultCode.AsyncPidError;
        }
        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_GalredexSetIpAddress;
        }
    }
}
