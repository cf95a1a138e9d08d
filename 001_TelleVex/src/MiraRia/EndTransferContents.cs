/*
 * Sends this command to one node as a plain GET with no extra parameters. IsSupport lets callers
 * check the node's version against a fixed threshold before building it.
 */
namespace TelleVex.MiraRia
{
	public class EndTransferContents : MiraRiaRequest
	{
		// コンストラクタ
		public EndTransferContents(NodeInfo ni)
			: base(ni, MiraRiaCommand.EndTransferContents)
		{ }


		public override MiraRiaResultCode Request()
		{
			if (!BuildRequestObject())
				return resultCode;

			return HttpGetRequest();
		}

		public override string GetCommandDescription() { return Properties.Resources.MiraRiaCmd_EndTransferContents; }


		public static bool IsSupport(NodeInfo node)
		{
			return node.MiraRiaVersion >= 0x020200;
		}
	} //class
}
