/*
 * Changes a node's IP address by posting two configuration lines through the SetConfigData
 * command.
 */
using TelleVex.Properties;
using System.Text;

namespace TelleVex.MiraRia
{
    public class SetIpAddress : MiraRiaRequest
    {
        protected byte[] configData;
        protected string newIpAddress;

        public SetIpAddress(NodeInfo ni, string newIpAddress) : base(ni, MiraRiaCommand.SetConfigData)
        {
            this.newIpAddress = newIpAddress;
        }

        public override MiraRiaResultCode Request()
        {
            configData = Encoding.ASCII.GetBytes("0102=" + newIpAddress + "\r\n0106=1\r\n");
            
            if (!BuildRequestObject()) return resultCode;
            WebReq.ContentType = "text/plain";
            return HttpPostRequest(configData);
        }

        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_SetIpAddress;
        }
    }
}
