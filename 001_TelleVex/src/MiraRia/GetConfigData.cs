/*
 * Fetches a node's configuration data with an HTTP GET. If building the request fails, that
 * failure code is returned without sending anything.
 */
using TelleVex.Properties;

namespace TelleVex.MiraRia
{
    public class GetConfigData : MiraRiaRequest
    {
        public GetConfigData(NodeInfo ni) : base(ni, MiraRiaCommand.GetConfigData)
        {
        }

        public override MiraRiaResultCode Request()
        {
            if (!BuildRequestObject()) return resultCode;
            return HttpGetRequest();
        }

        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_GetConfigData;
        }
    }
}
