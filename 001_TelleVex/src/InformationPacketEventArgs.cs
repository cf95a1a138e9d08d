/*
 * Carries a received InformationPacket and the sender's IP endpoint to event handlers, both set
 * once at construction.
 */
using System;
using System.Net;

namespace TelleVex
{
	public class InformationPacketEventArgs : EventArgs
	{
		private InformationPacket InformationPacketInternal;
		/// <summary>
		/// パケットの送信者の情報
		/// </summary>
		private System.Net.IPEndPoint FromEndPointInternal;

		/// <summary>
		/// Stores both references as given, exposed through read-only properties.
		/// </summary>
		public InformationPacketEventArgs(InformationPacket newInformationPacket, System.Net.IPEndPoint fromEndpoint)
		{
			InformationPacketInternal = newInformationPacket;
			FromEndPointInternal = fromEndpoint;
		}

		public InformationPacket InformationPacketData
		{
			get { return InformationPacketInternal; }
		}

		public System.Net.IPEndPoint fromEndPoint
		{
			get { return FromEndPointInternal; }
		}
	}

}
