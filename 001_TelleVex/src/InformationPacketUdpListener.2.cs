/*
 * Receives and sends information packets directly over UDP on local port 50000. StartListen binds
 * a new UdpClient and starts a chain of asynchronous receives: each completion parses one
 * datagram, raises informationPacketReceiveEvent, and queues the next receive. StopListen ends the
 * chain by closing the socket. The stop and the end of each completion both run under a lock on
 * the listener, and myAR marks the current receive so that a completion left over from a replaced
 * socket is ignored. Address changes on the machine's network interfaces are passed on as
 * ListenerAddressChangeReportEvent.
 */
namespace TelleVex
{
    using System;
    using System.IO.Pipes;
    using System.Net.Sockets;
    using System.Net;
    using System.Net.NetworkInformation;

    public  class InformationPacketUdpListener : InformationPacketListener
    {
        protected static int infopacketUdpLocalPortNumber = 50000;
        private UdpClient client;
        /// <summary>
        /// The receive started most recently. ReceivePacket compares against it to tell failures of
        /// the current socket from those of an older one.
        /// </summary>
        private IAsyncResult myAR;

        public InformationPacketUdpListener()
        {

        }
        ~InformationPacketUdpListener()
        {
            // The finalizer closes the socket if it is still listening.
            this.StopListen();
        }

        public override event EventHandler<InformationPacketEventArgs> informationPacketReceiveEvent;

        public override InformationPacketListenerResult StartListen()
        {
            if (this.ListeningFlag)
            {
                return InformationPacketListenerResult.OK;
            }
            // client is null only before the first start; a stopped client stays assigned.
            bool firstStart = (this.client == null);
            try
            {
                // Binding fails when the port cannot be taken, for example when another socket
                // already holds it, and this is reported as UdpSocketOpenFailed.
                this.client = new UdpClient(infopacketUdpLocalPortNumber);
            }
            catch (Exception e)
            {
                Type eType = e.GetType();
                return InformationPacketListenerResult.UdpSocketOpenFailed;
            }
            // A StopFlag left from an earlier stop must be cleared here, or the first completed
            // receive would close the new socket.
            this.StopFlag = false;
            this.ListeningFlag = true;
            this.BeginReceive();
            // Subscribed at the first start only: the subscription stays through a stop.
            if (firstStart) NetworkChange.NetworkAddressChanged +=new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
        
            return InformationPacketListenerResult.OK;
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            OnListenerAddressChangeReport();
        }

        public override bool StopListen()
        {
            lock (this)
            {
                if (this.ListeningFlag)
                {
                    // Closing the client ends the pending receive, whose callback then returns.
                    this.StopFlag = true;
                    this.client.Close();
                    this.ListeningFlag = false;
                }
            }
            return true;
        }
        
        private bool BeginReceive()
        {
            this.myAR = this.client.BeginReceive(new AsyncCallback(ReceiveCallbackHandler), this);
            return true;
        }

        protected override void OnReceiveInformationPacket(InformationPacketEventArgs e)
        {
            // invokers
            EventHandler<InformationPacketEventArgs> handler = this.informationPacketReceiveEvent;
	        if (handler != null) 
	        {
		        handler(this, e);
	        }
        }

        public void ReceivePacket(IAsyncResult intrAR)
        {
            // EndReceive overwrites ep with the sender's address and port.
            int port = 50000;
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, port);
            byte[] buf;
            try
            {
                buf = this.client.EndReceive(intrAR, ref ep);
            }
            catch
            {
                // A receive ended by StopListen, or left from a client since replaced, just ends.
                // Otherwise the client is closed, so that StartListen can listen anew.
                if (this.StopFlag || intrAR != this.myAR)
                {
                    return;
                }
                this.client.Close();
                this.ListeningFlag = false;
                OnListenerError();
                return;
            }

            // A datagram that fails to parse is dropped, and receiving goes on.
            InformationPacket ip = new InformationPacket();
            ip.IpAddress = ep.Address;
            if(ip.Parse(buf))
            { 
                InformationPacketEventArgs args = new InformationPacketEventArgs(ip, ep);
                this.OnReceiveInformationPacket(args);
            }

            // A stop requested while the datagram was handled has closed the client already.
            lock (this)
            {
                // This check runs under the same lock as StopListen. A stop therefore either comes
                // before it, and the client is closed here, or after the next receive has started,
                // and closing the client ends that receive.
                if (this.StopFlag)
                {
                    this.client.Close();
                    this.ListeningFlag = false;
                }
                else
                {
                    this.BeginReceive();
                }
            }
        }

        public static void ReceiveCallbackHandler(IAsyncResult callbackAr)
        {
            InformationPacketUdpListener myc = (InformationPacketUdpListener)callbackAr.AsyncState;
            myc.ReceivePacket(callbackAr);
        }

        /// <summary>
        /// Sends from the listening socket, so the datagram's source port is 50000. The client
        /// exists only after StartListen.
        /// </summary>
        public override bool SendPacket(InformationPacket info, IPEndPoint destination)
        {
            byte[] ba = info.BuildInformationPacket();
            if (ba == null) return false;
            this.client.Send(ba,  ba.Length, destination);
            return true;
        }

        // ListenerAddressChangeReportEvent
        public override event EventHandler<EventArgs> ListenerAddressChangeReportEvent;

        // ListenerErrorEvent
        public override event EventHandler<EventArgs> ListenerErrorEvent;

        // Address Change Report
        protected override void OnListenerAddressChangeReport()
        {
            // invokers
            if (ListenerAddressChangeReportEvent != null)
            {
                ListenerAddressChangeReportEvent(this, new EventArgs());
            }
        }

        protected override void OnListenerError()
        {
            // invokers
            if (ListenerErrorEvent != null)
            {
                ListenerErrorEvent(this, new EventArgs());
            }
        }
    }

}
