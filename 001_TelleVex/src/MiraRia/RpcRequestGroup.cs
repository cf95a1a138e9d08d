/*
 * Defines concrete node commands, each pairing a MiraRiaCommand with request building and one HTTP
 * call. Their Request() overrides run BuildRequestObject and return resultCode when it fails, then
 * issue a GET or a POST. Commands that need the reply override AfterReceiveResult to parse
 * rawResultString into public fields or to update node state. Some commands gate features on the
 * node's MiraRia version through their Is…Support overrides.
 */
using System;
using TelleVex.Properties;

namespace TelleVex.MiraRia
{
    /// <summary>
    /// Remote control of AV devices
    /// </summary>
    public class AvControl : MiraRiaDataPostRequest
    {
        /// <summary>
        /// The two constructors split these values: upload kinds need a file and the others must
        /// have none. The enum name is also sent as the S= value.
        /// </summary>
        public enum Subcommand
        {
            VideoCaptureAdjust,
            VideoSaveFrame,
            AudioSaveFrame,
            UploadStartupImage,
            UploadStandbyImage,
        }

        private string cmdDescription;
        private Subcommand subCommand;
        private string filename;

        /// <summary>
        /// File constructor: accepts only UploadStartupImage and UploadStandbyImage, and any other
        /// value throws InvalidOperationException. The description embeds the enum name.
        /// </summary>
        public AvControl(NodeInfo ni, Subcommand subCmd, string filename) : base(ni, MiraRiaCommand.AVControl)
        {
            this.filename = filename;
            this.subCommand = subCmd;
            string subCmdString = subCommand.ToString();

            switch (subCommand)
            {
                case Subcommand.UploadStartupImage:
                case Subcommand.UploadStandbyImage:
                    cmdDescription = String.Format(Resources.MirariaCmd_AvControl, subCmdString);
                    break;
                default:
                    throw new InvalidOperationException("Invalid sub-command!");
            }

        }

        /// <summary>
        /// No-file constructor: accepts only VideoCaptureAdjust, VideoSaveFrame and AudioSaveFrame.
        /// VideoCaptureAdjust gets a localized name in its description; the other two use the enum
        /// name.
        /// </summary>
        public AvControl(NodeInfo ni, Subcommand subCmd) : base(ni, MiraRiaCommand.AVControl)
        {
            this.filename = null;
            this.subCommand = subCmd;
            string subCmdString = subCommand.ToString();

            switch (subCommand)
            {
                case Subcommand.VideoCaptureAdjust:
                    subCmdString = Resources.MirariaCmd_AvCtrlSub_VideoCaptureAdjust;
                    cmdDescription = String.Format(Resources.MirariaCmd_AvControl, subCmdString);
                    break;
                case Subcommand.VideoSaveFrame:
                case Subcommand.AudioSaveFrame:
                    cmdDescription = String.Format(Resources.MirariaCmd_AvControl, subCmdString);
                    break;
                default:
                    throw new InvalidOperationException("Invalid sub-command!");
            }
        }

        public override MiraRiaResultCode Request()
        {
            // Builds the request with S= and the sub-command name, for example
            // S=UploadStartupImage. Without a file it posts the multiple-target body. With a file
            // it streams the file, which adds the T= target line when the request targets several
            // nodes.
            if (!BuildRequestObject("S=" + subCommand.ToString()))
                return resultCode;

            if (this.filename==null )
                return HttpPostRequest(BuildMultipleTargetRequestBody());

            return HttpPostFileRequest(filename);
        }

        /// <summary>
        /// Multiple targets are allowed only when the node's MiraRia version is higher than the
        /// threshold given here.
        /// </summary>
        public override bool IsMultipleTargetSupport() {
            // Old models do not support 「N=」parameter. More than HW SX3.1 are supported
            if (MirariaVersionConverter.IsHigherVersion(Node.MiraRiaVersion, 0x00020001)) {
                return true;
            }
            return false;
        }

        public override string GetCommandDescription()
        {
            return cmdDescription;
        }
    }

    public class BasicAuthorization : MiraRiaRequest
    {
        public BasicAuthorization(NodeInfo ni) : base(ni, MiraRiaCommand.BasicAuthorization)
        {
        }

        public override MiraRiaResultCode Request()
        {
            // Remote routes are refused with CmdNotSupport before any request object is built.
            if (Node.Routing.GetPreferredRoute() == ConnectionRoute.Remote)
                return MiraRiaResultCode.CmdNotSupport;

            if (!BuildRequestObject())
                return resultCode;

            return HttpGetRequest();
        }

        /// <summary>
        /// After a successful exchange, an empty AuthPassword marks the node NoPassword and any
        /// other value marks it Successed. This step always reports success.
        /// </summary>
        protected override bool AfterReceiveResult()
        {
            // 認証情報の更新
            if (AuthPassword == "")
                Node.AuthStatus = AuthStatus.NoPassword;
            else
                Node.AuthStatus = AuthStatus.Successed;

            return true;
        }

        public override string GetCommandDescription()
        {
            return Resources.MirariaCmd_BasicAuthorization;
        }
    }

    public class FactoryDefault : MiraRiaRequest
    {
        public FactoryDefault(NodeInfo ni) : base(ni, MiraRiaCommand.FactoryDefault)
        {
        }

        public override MiraRiaResultCode Request()
        {
            if (!BuildRequestObject())
                return resultCode;

            return HttpPostRequest(BuildMultipleTargetRequestBody());
        }

        public override string GetCommandDescription()
        {
            return Resources.MirariaCmd_FactoryDefault;
        }

        /// <summary>
        /// Xall is supported only for major version 1, and IsXrtpSupport mirrors it.
        /// IsMultipleTargetSupport needs major 2 or above, so no version gets both.
        /// </summary>
        public override bool IsXallSupport() {
            // SX2以降では、not support.
            if (MirariaVersionConverter.GetMajorVersion(Node.MiraRiaVersion) == 1u) {
                return true;
            }

            return false;
        }

        public override bool IsXrtpSupport() {
            return IsXallSupport();
        }

        public override bool IsMultipleTargetSupport() {
            // Old models do not support 「N=」parameter. More than SX2 are supported
            if (MirariaVersionConverter.GetMajorVersion(Node.MiraRiaVersion) >= 2u) {
                return true;
            }

            return false;
        }
    }

    public class GetConfigData : MiraRiaRequest
    {
        public GetConfigData(NodeInfo ni) : base(ni, MiraRiaCommand.GetConfigData)
        {
        }

        public override MiraRiaResultCode Request()
        {
            if (!BuildRequestObject())
                return resultCode;

            return HttpGetRequest();
        }

        public override string GetCommandDescription()
        {
            return Resources.MirariaCmd_GetConfigData;
        }
    }

    public class GetConfigList : MiraRiaRequest
    {
        /// <summary>
        /// Filled by AfterReceiveResult from the CSV reply. Csvr holds the reader for the latest
        /// reply, even when loading that reply failed.
        /// </summary>
        public ConfigItem[] Items;
        public CsvReader Csvr;

        public GetConfigList(NodeInfo ni) : base(ni, MiraRiaCommand.GetConfigList)
        {
        }

        public override MiraRiaResultCode Request()
        {
            if (!BuildRequestObject())
                return resultCode;

            return HttpGetRequest();
        }

        protected override bool AfterReceiveResult()
        {
            Csvr = new CsvReader();
            // If the CSV text fails to load, Items keeps its earlier value and this step reports
            // failure.
            if (!Csvr.LoadString(rawResultString))
                return false;
            Items = ConfigItem.CreateConfigItemArrFromCsvr(Csvr);
            return true;
        }

        public override string GetCommandDescription()
        {
            return Resources.MirariaCmd_GetConfigList;
        }
    }

    public class GetNodeStatus : MiraRiaRequest
    {
        public IniReader NodeStatus;

        public GetNodeStatus(NodeInfo ni) : base(ni, MiraRiaCommand.GetNodeStatus)
        {
        }

        /// <summary>
        /// For subclasses that reuse the status parsing under another command.
        /// </summary>
        protected GetNodeStatus(NodeInfo ni, MiraRiaCommand cmd) : base(ni, cmd)
        {
        }

        public override MiraRiaResultCode Request()
        {
            if (!BuildRequestObject())
                return resultCode;

            return HttpGetRequest();
        }

        protected override bool AfterReceiveResult()
        {
            // Replaces NodeStatus with a fresh reader for each reply and returns whether the INI
            // text loaded. GetLatestNodeStatus inherits this, so both fill NodeStatus.
            NodeStatus = new IniReader();
            return NodeStatus.LoadString(rawResultString);
        }

        public override string GetCommandDescription()
        {
            return Resources.MirariaCmd_GetNodeStatus;
        }
    }

    /// <summary>
    /// Same GET and parsing as GetNodeStatus, sent under the GetLatestNodeStatus command with its
    /// own description.
    /// </summary>
    public class GetLatestNodeStatus : GetNodeStatus
    {
        public GetLatestNodeStatus(NodeInfo ni) : base(ni, MiraRiaCommand.GetLatestNodeStatus)
        {
        }

        public override MiraRiaResultCode Request()
        {
            if (!BuildRequestObject())
                return resultCode;

            return HttpGetRequest();
        }

        public override string GetCommandDescription()
        {
            return Resources.MirariaCmd_GetLatestNodeStatus;
        }
    }
}
