/*
 * Defines the listener contract for information packets, with events for received packets, errors
 * and address changes, and a factory that prefers the service-based listener over a plain UDP one.
 * The factory first tries the service listener. If that fails, it starts the service through
 * UdpServiceLuncher and retries with a larger argument, and as a last resort falls back to
 * InformationPacketUdpListener. The listener last created is handed back through the out
 * parameter.
 */
using System;
using System.Net;

namespace TelleVex
{
	public abstract class InformationPacketListener
	{
		protected bool StopFlag;
		protected bool ListeningFlag;
		protected bool haveSenderToken;
		public abstract event EventHandler<InformationPacketEventArgs> informationPacketReceiveEvent;
		public abstract InformationPacketListenerResult StartListen();
		public abstract bool StopListen();
		protected abstract void OnReceiveInformationPacket(InformationPacketEventArgs e);
		public abstract event System.EventHandler<System.EventArgs> ListenerErrorEvent;
		public abstract event System.EventHandler<System.EventArgs> ListenerAddressChangeReportEvent;
		protected abstract void OnListenerError();
		protected abstract void OnListenerAddressChangeReport();
		public abstract bool SendPacket(InformationPacket info, IPEndPoint destination);

		public InformationPacketListener()
		{
			StopFlag = false;
			ListeningFlag = false;
		}

		public bool HasSenderToken
		{
			get { return haveSenderToken; }
		}

		/// <summary>
		/// The base token handling only sets or clears the flag and returns true.
		/// </summary>
		public virtual bool RequestSenderToken()
		{
			haveSenderToken = true;
			return true;
		}
		public virtual bool ReleaseSenderToken()
		{
			haveSenderToken = false;
			return true;
		}
	}

	public class InformationPacketEventArgs : System.EventArgs
	{
		private InformationPacket InformationPacketInternal;
		private IPEndPoint FromEndPointInternal;
		public InformationPacketEventArgs(InformationPacket newInformationPacket, IPEndPoint fromEndpoint)
			: base()
		{
			InformationPacketInternal = newInformationPacket;
			FromEndPointInternal = fromEndpoint;
		}
		public InformationPacket InformationPacketData
		{
			get { return InformationPacketInternal; }
		}
		public IPEndPoint fromEndPoint
		{
			get { return FromEndPointInternal; }
		}
	}

	public class InformationPacketListenerFactory
	{
		/// <summary>
		/// Private, so the class is used only through its static method.
		/// </summary>
		private InformationPacketListenerFactory()
		{
		}

		public static InformationPacketListenerResult CreateStartedListener(out InformationPacketListener myInfoPacketListener)
		{
			myInfoPacketListener = new InformationPacketServiceListener();
			InformationPacketListenerResult result =
				((InformationPacketServiceListener)myInfoPacketListener).StartListen(100);
			// FinderAgentBusy also ends the search here, so no fallback is attempted.
			if ((result == InformationPacketListenerResult.OK) || (result == InformationPacketListenerResult.FinderAgentBusy))
			{
				return result;
			}
			bool serviceStart = UdpServiceLuncher.Start();
			if (serviceStart)
			{
				if (((InformationPacketServiceListener)myInfoPacketListener).StartListen(2000) == InformationPacketListenerResult.OK)
				{
					return InformationPacketListenerResult.OK;
				}
			}

			// The service listener is replaced, so the caller receives the UDP listener and its
			// StartListen result whether or not that succeeds.
			myInfoPacketListener = new InformationPacketUdpListener();
			return myInfoPacketListener.StartListen();
		}
	}
}
