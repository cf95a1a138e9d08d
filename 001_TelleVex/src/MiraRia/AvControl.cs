/*
 * Sends an audio/video control command to one node, with the chosen subcommand's name passed as
 * the S parameter. Each constructor accepts only its own subcommands and throws
 * InvalidOperationException for any other: the constructor with a file name takes only the two
 * image uploads, and the other takes only capture adjustment and frame saving. Request chooses
 * between a file upload and a multi-target body post depending on whether a file name was given.
 */
using System;
using System.Management;

using TelleVex.Properties;

namespace TelleVex.MiraRia
{
	public class AvControl : MiraRiaDataPostRequest
	{
		public enum Subcommand { VideoCaptureAdjust = 0, VideoSaveFrame = 1, AudioSaveFrame = 2, UploadStartupImage = 3, UploadStandbyImage = 4 }

		private string cmdDescription;
		private Subcommand subCommand;
		private string filename;

		public AvControl(NodeInfo ni, Subcommand subCmd, string filename) : base(ni, MiraRiaCommand.AVControl)
		{
			this.filename = filename;
			this.subCommand = subCmd;

			string subCmd_str = this.subCommand.ToString();

			switch(this.subCommand)
			{
				case Subcommand.UploadStartupImage:
				case Subcommand.UploadStandbyImage:
					break;
				default:
					throw new InvalidOperationException("Invalid sub-command!");
			}

			// The description text embeds the enum name, for example "UploadStartupImage".
			this.cmdDescription = string.Format(Resources.MirariaCmd_AvControl, subCmd_str);
		}

		public AvControl(NodeInfo ni, Subcommand subCmd) : base(ni, MiraRiaCommand.AVControl)
		{
			this.filename = null;
			this.subCommand = subCmd;

			string subCmd_str = this.subCommand.ToString();

			switch (this.subCommand)
			{
				case Subcommand.VideoCaptureAdjust:
					// Only this subcommand uses a resource string in the description instead of
					// its enum name.
					subCmd_str = Resources.MirariaCmd_AvCtrlSub_VideoCaptureAdjust;
					break;

				case Subcommand.VideoSaveFrame:
				case Subcommand.AudioSaveFrame:
					break;
				default:
					throw new InvalidOperationException("Invalid sub-command!");
			}

			this.cmdDescription = string.Format(Resources.MirariaCmd_AvControl, subCmd_str);

		}

		public override MiraRiaResultCode Request()
		{
			if(!BuildRequestObject("S=" + this.subCommand.ToString()))
				return resultCode;
			
			// Only the file-name constructor sets filename, so image uploads take the file path
			// and every other subcommand posts the multi-target body.
			if(filename == null)
				return HttpPostRequest(BuildMultipleTargetRequestBody());
			else
				return HttpPostFileRequest(filename);
		}

		public override bool IsMultipleTargetSupport()
		{
			// Multi-target posting is enabled only when the node's version passes this comparison.
			if(MirariaVersionConverter.IsHigherVersion(Node.MiraRiaVersion, 0x020001))
				return true;

			return false;
		}

		public override string GetCommandDescription()
		{
			return this.cmdDescription;
		}
	}
}
