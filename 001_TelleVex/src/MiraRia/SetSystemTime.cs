/*
 * Posts the PC's current UTC time to a node as a plain-text body, then blocks the calling thread
 * for two seconds before returning the result.
 */
using System;
using System.Text;
using System.Threading;

namespace TelleVex.MiraRia
{
	public class SetSystemTime : MiraRiaRequest
	{
		// コンストラクタ
		public SetSystemTime(NodeInfo ni)
		: base(ni, MiraRiaCommand.SetSystemTime)
		{
			// Unlike the sibling commands, which only offer a static IsSupport check, construction
			// itself throws for a node below the version threshold.
			if (!IsSupport(ni))
				throw new InvalidOperationException("This command requires MIRARIA version 2.1.0 or higher only.");
		}


		public override MiraRiaResultCode Request()
		{
			if (!BuildRequestObject())
				return resultCode;

			WebReq.ContentType = "text/plain";

			// Format "s" gives yyyy-MM-ddTHH:mm:ss; the Z marks the time as UTC.
			string now = DateTime.UtcNow.ToString("s") + "Z";
			byte[] dst = Encoding.ASCII.GetBytes(now);
			MiraRiaResultCode result = HttpPostRequest(dst);

			Thread.Sleep(2000);

			return result;
		}


		public override string GetCommandDescription() { return Properties.Resources.MiraRiaCmd_SetSystemTime; }


		public static bool IsSupport(NodeInfo node)
		{
			return node.MiraRiaVersion >= 0x020100;
		}
	}
}
