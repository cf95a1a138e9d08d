/*
 * Asks a node over GET for the hash of one named file and keeps the reply's second line,
 * uppercased, as HashString. Request builds and sends the call. The base class then runs
 * AfterReceiveResult, which validates that line and can turn a successful reply into AnalyzeError.
 */
using System;
using System.Linq;

namespace TelleVex.MiraRia
{
	public class GetFileHash : MiraRiaRequest
	{
		protected string filename;
		protected string hashString;
		public string HashString { get { return hashString; } }
		public string Filename { get { return filename; } }

		// コンストラクタ
		public GetFileHash(NodeInfo ni, string filename)
			: base(ni, MiraRiaCommand.GetFileHash)
		{
			this.filename = filename;
		} // public GetFileHash(NodeInfo, string)


		public override MiraRiaResultCode Request()
		{
			// The name is percent-escaped into F=, e.g. "a b.txt" becomes a%20b.txt.
			if (!BuildRequestObject("F=" + Uri.EscapeDataString(filename)))
				return resultCode;

			return HttpGetRequest();
		} // public override MiraRiaResultCode Request()


		protected override bool AfterReceiveResult()
		{
			try
			{
				char[] delimiter = { '\n', '\r' };
				string[] results = rawResultString.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);

				// The first non-empty line holds the result code. The hash must be the next line
				// and exactly 40 characters long; otherwise AnalyzeError is set, AfterRequestError
				// runs, and the base class returns that code to the caller.
				if (results.Count() < 2 || results[1].Length != 40)
				{
					resultCode = MiraRiaResultCode.AnalyzeError;
					AfterRequestError();
					return false;
				}

				hashString = results[1].ToUpper();

				return true;
			}
			catch (Exception e)
			{
				e.GetType();

				resultCode = MiraRiaResultCode.AnalyzeError;
				AfterRequestError();
				return false;
			}
		} // protected override bool AfterReceiveResult()


		public override string GetCommandDescription() { return Properties.Resources.MiraRiaCmd_GetFileHash; }


		public static bool IsSupport(NodeInfo node)
		{
			return node.MiraRiaVersion >= 0x020200;
		}
	} // class
} // namespace
