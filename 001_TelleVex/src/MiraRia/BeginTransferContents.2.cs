/*
 * Defines small node requests that share one pattern: BuildRequestObject prepares the call, and a
 * failure there returns the stored resultCode before any HTTP GET or POST is sent. The static
 * IsSupport methods compare the node's version against a fixed value, and callers can use them to
 * avoid sending a command the node cannot handle. SetSystemTime runs the same check in its
 * constructor and throws when it fails. GetFileHash sends the escaped file name as its query, then
 * reads the hash out of the raw reply in AfterReceiveResult.
 */
using System;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;

using TelleVex.Properties;

namespace TelleVex.MiraRia
{
	public class BeginTransferContents : MiraRiaRequest
	{
		// constructor
		public BeginTransferContents(NodeInfo ni) : base(ni, MiraRiaCommand.BeginTransferContents)
		{
		}

		// methods
		public override MiraRiaResultCode Request()
		{
			if(!BuildRequestObject())
				return resultCode;

			return HttpGetRequest();
		}

		public override string GetCommandDescription()
		{
			return Resources.MiraRiaCmd_BeginTransferContents;
		}

		public static bool IsSupport(NodeInfo node)
		{
			// The comparison is inclusive, so a node at exactly this version counts as supported.
			return (node.MiraRiaVersion >= 0x020200);
		}
	}


	public class CECControl : MiraRiaRequest
	{
		private string cmdDescription;
		private Subcommand subCommand;

		public enum Subcommand { ViewOn = 0, Standby = 1 }

		// constructor
		public CECControl(NodeInfo ni, Subcommand subCmd) : base(ni, MiraRiaCommand.CECControl)
		{
			this.subCommand = subCmd;
			string subCmd_str = this.subCommand.ToString();
			
			this.cmdDescription = string.Format(Resources.MirariaCmd_CecControl, subCmd_str);
		}

		// methods
		public override MiraRiaResultCode Request()
		{
			if(!BuildRequestObject("S=" + this.subCommand.ToString()))
				return resultCode;

			// The body is still built through the multi-target helper, even though this class
			// reports no multi-target support.
			return HttpPostRequest(BuildMultipleTargetRequestBody());
		}

		public override bool IsMultipleTargetSupport()
		{
			return false;
		}

		public override string GetCommandDescription()
		{
			return this.cmdDescription;
		}
	}

	public class EndTransferContents : MiraRiaRequest
	{
		// constructor
		public EndTransferContents(NodeInfo ni) : base(ni, MiraRiaCommand.EndTransferContents)
		{
		}

		// methods
		public override MiraRiaResultCode Request()
		{
			if(!BuildRequestObject())
				return resultCode;

			return HttpGetRequest();
		}

		public override string GetCommandDescription()
		{
			return Resources.MiraRiaCmd_EndTransferContents;
		}

		public static bool IsSupport(NodeInfo node)
		{
			return (node.MiraRiaVersion >= 0x020200);
		}
	}

	public class GetFileHash : MiraRiaRequest
	{
		protected string filename;
		protected string hashString;

		// properties
		public string HashString
		{
			get { return this.hashString; }
		}

		public string Filename
		{
			get { return this.filename; }
		}

		// constructor
		public GetFileHash(NodeInfo ni, string filename) : base(ni, MiraRiaCommand.GetFileHash)
		{
			this.filename = filename;
		}

		// methods
		public override MiraRiaResultCode Request()
		{
			// Escaping keeps characters such as spaces or '&' in the file name from breaking the F
			// parameter.
			if(!BuildRequestObject("F=" + System.Uri.EscapeDataString(filename)))
				return resultCode;

			return HttpGetRequest();
		}

		protected override bool AfterReceiveResult()
		{
			try
			{
				char[] sep = {'\n', '\r'};
				// Splitting on both CR and LF and dropping empty entries means a CRLF reply
				// produces no blank lines, so the hash is always the second non-empty line.
				string[] lines = rawResultString.Split(sep, StringSplitOptions.RemoveEmptyEntries);

				// A reply with only one line, or a second line that is not exactly 40 characters,
				// is reported as AnalyzeError.
				if((lines.Count() < 2) || (lines[1].Length != 40))
				{
					resultCode = MiraRiaResultCode.AnalyzeError;
					AfterRequestError();

					return false;
				}

				// Upper-casing gives every stored hash the same letter case, so callers can
				// compare hash strings directly.
				this.hashString = lines[1].ToUpper();

				return true;
			}
			catch(Exception ex) {
				// Any exception during parsing is turned into AnalyzeError rather than being
				// passed on to the caller.
				Type type = ex.GetType();

				resultCode = MiraRiaResultCode.AnalyzeError;
				AfterRequestError();

				return false;
			}
		}

		public override string GetCommandDescription()
		{
			return Resources.MiraRiaCmd_GetFileHash;
		}


		public static bool IsSupport(NodeInfo node)
		{
			return (node.MiraRiaVersion >= 0x020200);
		}
	}



	public class SetSystemTime : MiraRiaRequest
	{
		// constructor
		public SetSystemTime(NodeInfo ni) : base(ni, MiraRiaCommand.SetSystemTime)
		{
			// Construction fails on nodes below the required version, so callers should check
			// IsSupport before creating this request.
			if(!IsSupport(ni))
				throw new InvalidOperationException("This command requires MIRARIA version 2.1.0 or higher only.");
		}

		// methods
		public override MiraRiaResultCode Request()
		{
			if(!BuildRequestObject())
				return resultCode;

			WebReq.ContentType = "text/plain";

			// time without time-zone (ex) 2016-01-09T08:15:13
			string timeIso8601 = DateTime.UtcNow.ToString("s") + "Z";
			// The ISO timestamp contains only ASCII characters, so ASCII encoding sends it as
			// plain text bytes.
			byte[] timeString = Encoding.ASCII.GetBytes(timeIso8601);

			MiraRiaResultCode ret = HttpPostRequest(timeString);
			// The calling thread always waits two seconds after the post, whatever the result.
			Thread.Sleep(2000);

			return ret;
		}

		public override string GetCommandDescription()
		{
			return Resources.MiraRiaCmd_SetSystemTime;
		}


		public static bool IsSupport(NodeInfo node)
		{
			return (node.MiraRiaVersion >= 0x020100);
		}
	}
}
