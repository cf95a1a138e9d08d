/*
 * Posts raw configuration text to a node as a text/plain HTTP body. SetConfigDataString must be
 * called with a non-empty string before Request.
 */
using TelleVex.Properties;
using System;
using System.Text;

namespace TelleVex.MiraRia
{
    public class SetConfigData : MiraRiaRequest
    {
        protected byte[] configData;

        public SetConfigData(NodeInfo ni) : base(ni, MiraRiaCommand.SetConfigData)
        {
        }

        public void SetConfigDataString(string str)
        {
            // The text is ASCII-encoded, so any non-ASCII character is sent as '?'.
            configData = Encoding.ASCII.GetBytes(str);
        }

        public override MiraRiaResultCode Request()
        {
            // Without data the call throws instead of returning a result code.
            if (configData == null || configData.Length == 0)
            {
                throw new InvalidOperationException("SetConfigDataString first!");
            }
            else
            {
                if (!BuildRequestObject()) return resultCode;
                // The content type is set between building the request and posting it.
                WebReq.ContentType = "text/plain";
                return HttpPostRequest(configData);
            }
        }

        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_SetConfigData;
        }
    }
}
