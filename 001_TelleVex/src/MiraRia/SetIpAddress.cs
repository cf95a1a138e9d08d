/*
 * Sends a SetConfigData command with a two-line plain-text body, 0102=<address> and 0106=1, each
 * line ending in CR LF.
 */
using System.Text;

namespace TelleVex.MiraRia
{
    public class SetIpAddress : MiraRiaRequest
    {
        protected byte[] configData;
        protected string newIpAddress;
        public SetIpAddress(NodeInfo ni, string newIpAddress)
            : base(ni, MiraRiaCommand.SetConfigData)
        {
            this.newIpAddress = newIpAddress;
        }
        public override MiraRiaResultCode Request()
        {
            configData = Encoding.ASCII.GetBytes("0102=" + this.newIpAddress + "\r\n0106=1\r\n");
            if (BuildRequestObject() == false)
            {
                return resultCode;
            }
            WebReq.ContentType = "text/plain";
            return HttpPostRequest(configData);
        }
        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_SetIpAddress;
        }
    }
}
