/*
 * Sends a text control command to a node as an STBControl POST, encoded as ASCII. Request maps the
 * enum value chosen at construction to a dot-prefixed keyword. Seek and PlayFile add CustomCommand
 * after a space, and Custom or any unlisted value sends CustomCommand as it is.
 */
using System.Text;

namespace TelleVex.MiraRia
{
    public class StbControl : MiraRiaRequest
    {
        public enum Commands
        {
            Custom = 0,
            ReloadSchedule = 1,
            Stop = 2,
            Pause = 3,
            Resume = 4,
            Seek = 5,
            NextContents=6,
            NextFrame = 7,
            PlayFile = 8,
        }
        protected Commands command;
        protected string cmdStr;
        public string CustomCommand;
        public StbControl(NodeInfo ni, Commands command)
            : base(ni, MiraRiaCommand.STBControl)
        {
            // CustomCommand starts empty, so Seek or PlayFile with no argument sends ".seek " or
            // ".playfile " with a trailing space.
            this.CustomCommand = "";
            this.command = command;
        }
        public override MiraRiaResultCode Request()
        {
            if (BuildRequestObject() == false)
            {
                return resultCode;
            }
            // The keyword is chosen only after BuildRequestObject succeeds; if that fails nothing
            // is sent and cmdStr keeps any earlier value.
            switch (this.command)
            {
                case Commands.ReloadSchedule:
                    this.cmdStr = ".reloadschedule";
                    break;
                case Commands.Stop:
                    this.cmdStr = ".stop";
                    break;
                case Commands.Pause:
                    this.cmdStr = ".pause";
                    break;
                case Commands.Resume:
                    this.cmdStr = ".resume";
                    break;
                case Commands.Seek:
                    this.cmdStr = ".seek " + CustomCommand;
                    break;
                case Commands.PlayFile:
                    this.cmdStr = ".playfile " + CustomCommand;
                    break;
                case Commands.NextContents:
                    this.cmdStr = ".nextcontents";
                    break;
                case Commands.NextFrame:
                    this.cmdStr = ".nextframe";
                    break;
                default:
                    this.cmdStr = CustomCommand;
                    break;
            }
            return HttpPostRequest(Encoding.ASCII.GetBytes(this.cmdStr));
        }
        public override string GetCommandDescription()
        {
            // The enum name is added in parentheses, so a Pause request shows its resource text
            // followed by " (Pause)".
            return string.Format("{0} ({1})", Properties.Resources.MirariaCmd_StbControl, this.command.ToString());
        }
    }
}
