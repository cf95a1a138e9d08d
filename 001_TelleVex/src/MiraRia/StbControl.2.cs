/*
 * Sends a playback command to a node as plain ASCII text in an HTTP POST. Each Commands value maps
 * to a fixed dot-prefixed keyword. Seek and PlayFile append CustomCommand after a space, and
 * Custom sends CustomCommand as it is, so set it before Request for those three.
 */
using TelleVex.Properties;
using System.Text;

namespace TelleVex.MiraRia
{
    public class StbControl : MiraRiaRequest
    {
        public enum Commands
        {
            Custom = 0,
            ReloadSchedule,
            Stop,
            Pause,
            Resume,
            Seek,
            NextContents,
            NextFrame,
            PlayFile
        }

        protected Commands command;
        protected string cmdStr;
        /// <summary>
        /// Starts empty, so a Seek with nothing set sends ".seek " with a trailing space.
        /// </summary>
        public string CustomCommand;

        public StbControl(NodeInfo ni, Commands command) : base(ni, MiraRiaCommand.STBControl)
        {
            CustomCommand = "";
            this.command = command;
        }

        public override MiraRiaResultCode Request()
        {
            if (!BuildRequestObject()) return resultCode;

            switch (command)
            {
                case Commands.ReloadSchedule:
                    cmdStr = ".reloadschedule";
                    break;
                case Commands.Stop:
                    cmdStr = ".stop";
                    break;
                case Commands.Pause:
                    cmdStr = ".pause";
                    break;
                case Commands.Resume:
                    cmdStr = ".resume";
                    break;
                case Commands.Seek:
                    cmdStr = ".seek " + CustomCommand;
                    break;
                case Commands.PlayFile:
                    // For example, CustomCommand "a.mp4" gives ".playfile a.mp4".
                    cmdStr = ".playfile " + CustomCommand;
                    break;
                case Commands.NextContents:
                    cmdStr = ".nextcontents";
                    break;
                case Commands.NextFrame:
                    cmdStr = ".nextframe";
                    break;
                // Covers Custom and any value cast outside the enum.
                default:
                    cmdStr = CustomCommand;
                    break;
            }

            // ASCII encoding sends any non-ASCII character as '?'.
            return HttpPostRequest(Encoding.ASCII.GetBytes(cmdStr));
        }

        public override string GetCommandDescription()
        {
            // The command name is appended in parentheses, for example "(Pause)".
            return $"{Properties.Resources.MirariaCmd_StbControl} ({command.ToString()})";
        }
    }
}
