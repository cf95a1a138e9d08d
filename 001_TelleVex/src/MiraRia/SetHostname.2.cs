/*
 * Changes a node's host name by posting one configuration line through the SetConfigData command.
 */
using TelleVex.Properties;
using System.Text;

namespace TelleVex.MiraRia
{
    public class SetHostname : MiraRiaRequest
    {
        protected byte[] configData;
        protected string newHostName;

        public SetHostname(NodeInfo ni, string newHostName) : base(ni, MiraRiaCommand.SetConfigData)
        {
            this.newHostName = newHostName;
        }

        public override MiraRiaResultCode Request()
        {
            // The body is rebuilt on every call, so the host name "cam1" is sent as
            // "0403=cam1\r\n". The name is not validated.
            configData = Encoding.ASCII.GetBytes("0403=" + newHostName + "\r\n");

            if (!BuildRequestObject()) return resultCode;
            WebReq.ContentType = "text/plain";
            return HttpPostRequest(configData);
        }

        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_SetHostname;
        }
    }
}
