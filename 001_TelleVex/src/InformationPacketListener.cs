using System;
using System.Net;

namespace TelleVex
{
	/// <summary>
	/// RPC情報送受信を実装するクラスのベース
	/// </summary>
	public abstract class InformationPacketListener
	{
		/// <summary>
		/// StopFlag asks the receive loop to stop. ListeningFlag tracks whether reception is
		/// active.
		/// </summary>
		protected bool StopFlag;
		protected bool ListeningFlag;

		/// <summary>
		/// 情報パケット受信時に発行される
		/// </summary>
		public abstract event EventHandler<InformationPacketEventArgs> informationPacketReceiveEvent;

		/// <summary>
		/// 情報パケット受信を開始する
		/// </summary>
		/// <returns>戻り値</returns>
		public abstract InformationPacketListenerResult StartListen();

		/// <summary>
		/// 情報パケット受信を停止する
		/// </summary>
		/// <returns>戻り値</returns>
		public abstract bool StopListen();

		protected abstract void OnReceiveInformationPacket(InformationPacketEventArgs e);

		/// <summary>
		/// パケット受信中にエラーが起きた際に発生します
		/// </summary>
		public abstract event EventHandler<EventArgs> ListenerErrorEvent;

		/// <summary>
		/// ネットワークアドレスの変動が発生した場合に発生します
		/// </summary>
		public abstract event EventHandler<EventArgs> ListenerAddressChangeReportEvent;

		protected abstract void OnListenerError();

		protected abstract void OnListenerAddressChangeReport();


		/// <summary>
		/// 指定した相手に情報パケットを送信する
		/// </summary>
		/// <param name="info">送信する情報</param>
		/// <param name="destination">送信先アドレス</param>
		/// <returns>戻り値</returns>
		public abstract bool SendPacket(InformationPacket info , IPEndPoint destination);

		public InformationPacketListener()
		{
			StopFlag = false;
			ListeningFlag = false;
		}

		/// <summary>
		/// RequestSenderToken()
		/// を呼びだしてSenderTokenを掴んでいるかどうかを返します。
		/// </summary>
		public bool HasSenderToken
		{
			get
			{
				// In this base class the token is only a per-instance flag and gives no exclusion
				// between instances.
				return haveSenderToken;
			}
		}

		/// <summary>
		/// RequestSenderToken()
		/// を呼びだして SenderTokenを掴んでいるかどうか
		/// RequestSenderToken()によってHasSenderTokenがTrueにセット
		/// ReleaseSenderToken()によってHasSenderTokenがFalseにセット
		/// </summary>
		protected bool haveSenderToken = false;

		/// <summary>
		/// SenderTokenの取得
		/// </summary>
		public virtual bool RequestSenderToken()
		{
			// Always succeeds here; repeated requests leave the flag true.
			this.haveSenderToken = true;
			return true;
		}
		/// <summary>
		/// SenderTokenの破棄
		/// </summary>
		public virtual bool ReleaseSenderToken()
		{
			this.haveSenderToken = false;
			return true;
		}


	}

}
