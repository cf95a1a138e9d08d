/*
 * Sends a CEC subcommand to one node as a POST. The subcommand's enum name goes into the URL as
 * S=, e.g. S=ViewOn, and also fills the formatted description text.
 */
namespace TelleVex.MiraRia
{
	public class CECControl : MiraRiaRequest
	{
		// 定数宣言
		public enum Subcommand
		{
			ViewOn,		//!< テレビの電源ONとアクティブ入力設定
			Standby,	//!< テレビの電源OFF
		} //enum


		private string cmdDescription;
		private Subcommand subCommand;


		// コンストラクタ
		public CECControl(NodeInfo ni, Subcommand subCmd)
			: base(ni, MiraRiaCommand.CECControl)
		{
			subCommand = subCmd;
			string subCmdStr = subCommand.ToString();

			cmdDescription = string.Format(Properties.Resources.MirariaCmd_CecControl, subCmdStr);
		} //constructor


		public override MiraRiaResultCode Request()
		{
			if (!BuildRequestObject("S=" + subCommand.ToString()))
				return resultCode;

			// This class reports no support for Xall, Xrtp or Multiple targets, so a build for
			// those throws. A successful build is therefore Normal or Self, and the body sent here
			// is always the bare CR LF.
			return HttpPostRequest(BuildMultipleTargetRequestBody());
		} //Request()


		public override bool IsMultipleTargetSupport() { return false; }
		public override string GetCommandDescription() { return cmdDescription; }
	} //class
}
