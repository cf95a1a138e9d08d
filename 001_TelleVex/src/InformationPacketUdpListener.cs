using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;

namespace TelleVex
{
    /// <summary>
    /// InformationPacketのUDPを使った送受信を実装する
    /// </summary>
    public class InformationPacketUdpListener : InformationPacketListener
    {
       	/// <summary>
       	/// Fixed local port, so a second listener on the same port gets UdpSocketOpenFailed.
       	/// </summary>
       	static protected int infopacketUdpLocalPortNumber = 50000;
        private UdpClient client;
        private IAsyncResult myAR;

        public InformationPacketUdpListener()
        {

        }

        ~InformationPacketUdpListener()
        {
            
            // Closes the socket if it is still listening.
            this.StopListen();
            
        }

        public override event EventHandler<InformationPacketEventArgs> informationPacketReceiveEvent;

		public override InformationPacketListenerResult StartListen()
		{
			// Calling StartListen while already listening does nothing and reports OK.
			if (this.ListeningFlag)
			{
				return InformationPacketListenerResult.OK;
			}
			bool firstStart = (this.client == null);
			try
			{
				this.client = new UdpClient(infopacketUdpLocalPortNumber);
			}
			catch(Exception)
			{
				return InformationPacketListenerResult.UdpSocketOpenFailed;
			}
			this.StopFlag = false;
			this.ListeningFlag = true;
			this.BeginReceive();

			// Address changes are forwarded as ListenerAddressChangeReportEvent. The subscription,
			// made at the first start, stays through a stop and a start again.
			if (firstStart)
				System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged +=
					new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
			return InformationPacketListenerResult.OK;
		}

		/// <summary>
		/// Windowsのネットワークアドレス変動の通知を受けて、OnListenerAddressChangeReport をコールする
		/// </summary>
		void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
		{
			OnListenerAddressChangeReport();
		}

        public override bool StopListen()
        {
            lock (this)
            {
                if (this.ListeningFlag)
                {
                    // Closing the socket ends the pending receive, whose callback then returns.
                    this.StopFlag = true;
                    this.client.Close();
                    this.ListeningFlag = false;
                }
            }
            return true;
        }
        
        /// <summary>
        ///  BeginReceiveのコールバック に バインドされているハンドラ
        /// </summary>
        public static void ReceiveCallbackHandler(IAsyncResult callbackAr)
        {
			// AsyncState is the listener passed as state in BeginReceive.
			InformationPacketUdpListener thisObject = (InformationPacketUdpListener)(callbackAr.AsyncState);
			thisObject.ReceivePacket(callbackAr);
        }

        private bool BeginReceive()
        {
            myAR = this.client.BeginReceive(ReceiveCallbackHandler,this);
            return true;
        }

        protected override void OnReceiveInformationPacket(InformationPacketEventArgs e)
        {
            EventHandler<InformationPacketEventArgs> handler = this.informationPacketReceiveEvent;
            if (handler != null)
            {
                handler( this, e);
            }
        }

		public void ReceivePacket(IAsyncResult intrAR)
		{
            // EndReceive overwrites ep with the sender's endpoint; the initial value is not used.
            IPEndPoint ep = new IPEndPoint( IPAddress.Any, infopacketUdpLocalPortNumber );
            Byte[] received;
	    try
	    {
		    received = this.client.EndReceive(intrAR, ref ep);
	    }
	    catch
	    {
		    // A receive ended by StopListen, or left from a socket since replaced, just ends.
		    // Otherwise the socket is closed, so that StartListen can listen anew.
		    if (this.StopFlag || intrAR != this.myAR)
		    {
			    return;
		    }
		    this.client.Close();
		    this.ListeningFlag = false;
		    OnListenerError();
		    return;
	    }
            
			InformationPacket info = new InformationPacket();
			info.IpAddress = ep.Address;
			// A packet that fails to parse is dropped, and reception continues.
			if(info.Parse(received))
			{
				InformationPacketEventArgs InfoEvent = new InformationPacketEventArgs(info, ep);
				// Handlers run on the thread that completed the receive, before the next receive
				// is started, so a slow handler delays reception.
				OnReceiveInformationPacket(InfoEvent);
			}


            // A stop requested while the datagram was handled has closed the socket already.
            lock (this)
            {
                if(this.StopFlag == true)
                {
                    // ここで Udpパケット受信停止
                    this.client.Close();
                    this.ListeningFlag = false;
                    return;
                }
                //  明示的なStopListen命令もしくは、アプリケーションが死ぬまで
                // BeginReceiveが呼ばれ続ける
                this.BeginReceive();
            }
        }


        /// <summary>
        /// 情報パケットを送信する
        /// </summary>
        /// <param name="info">送信する内容</param>
        /// <param name="destination">送信先</param>
        /// <returns>送信が成功した場合にtrue</returns>
        public override bool SendPacket(InformationPacket info, IPEndPoint destination)
        {
            byte[] sendByteArray = info.BuildInformationPacket();
			// A null buffer means there is nothing to send.
			if(sendByteArray == null)
			{
				return false;
			}
			// Sends through the listening socket, so StartListen must have succeeded first. The
			// datagram leaves from the listening port.
			this.client.Send(sendByteArray, sendByteArray.Length, destination);
			return true;
        }

		public override event EventHandler<EventArgs> ListenerAddressChangeReportEvent;

		public override event EventHandler<EventArgs> ListenerErrorEvent;

		protected override void OnListenerAddressChangeReport()
		{
			EventHandler<EventArgs> handler = this.ListenerAddressChangeReportEvent;
			if (handler != null)
			{
				handler(this, new EventArgs());
			}
		}

		protected override void OnListenerError()
		{
			EventHandler<EventArgs> handler = this.ListenerErrorEvent;
			if (handler != null)
			{
				handler(this, new EventArgs());
			}
		}

	}
}
