/*
 * Requests the latest node status with an HTTP GET. It reuses GetNodeStatus and passes a different
 * command code to its constructor.
 */
using TelleVex.Properties;

namespace TelleVex.MiraRia
{
    public class GetLatestNodeStatus : GetNodeStatus
    {
        public GetLatestNodeStatus(NodeInfo ni)
            : base(ni, MiraRiaCommand.GetLatestNodeStatus)
        {
        }

        public override MiraRiaResultCode Request()
        {
            if (!BuildRequestObject()) return resultCode;
            return HttpGetRequest();
        }

        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_GetLatestNodeStatus;
        }
    }
}
