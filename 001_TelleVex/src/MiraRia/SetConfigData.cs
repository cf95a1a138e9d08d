/*
 * Posts configuration text to the node as a text/plain body. SetConfigDataString must be called
 * with a non-empty string before Request, which otherwise throws instead of sending.
 */
using System;
using System.Text;

namespace TelleVex.MiraRia
{
    public class SetConfigData : MiraRiaRequest
    {
        protected byte[] configData;
        public SetConfigData(NodeInfo ni)
            : base(ni, MiraRiaCommand.SetConfigData)
        {
        }
        /// <summary>
        /// Set ASCII string
        /// </summary>
        /// <param name="str">ASCII string</param>
        public void SetConfigDataString(String str)
        {
            // Encoding.ASCII turns each character outside ASCII into '?', so only ASCII text is
            // sent unchanged.
            configData = Encoding.ASCII.GetBytes(str);
        }
        public override MiraRiaResultCode Request()
        {
            if (configData == null || configData.Length <= 0)
            {
                throw new InvalidOperationException("SetConfigDataString first!");
            }
            if (BuildRequestObject() == false)
            {
                return resultCode;
            }
            // WebReq is set up only after BuildRequestObject succeeds.
            WebReq.ContentType = "text/plain";
            return HttpPostRequest(configData);
        }
        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_SetConfigData;
        }
    }
}
