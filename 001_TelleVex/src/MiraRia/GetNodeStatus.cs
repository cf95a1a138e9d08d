/*
 * Fetches a node's status by HTTP GET and parses the raw response text as INI data into
 * NodeStatus, which is replaced on each parse.
 */
using TelleVex.Properties;

namespace TelleVex.MiraRia
{
    public class GetNodeStatus : MiraRiaRequest
    {
        public IniReader NodeStatus;

        public GetNodeStatus(NodeInfo ni) : base(ni, MiraRiaCommand.GetNodeStatus)
        {
        }

        /// <summary>
        /// Lets a subclass reuse this request and parsing flow under another command.
        /// </summary>
        protected GetNodeStatus(NodeInfo ni, MiraRiaCommand cmd) : base(ni, cmd)
        {
        }

        public override MiraRiaResultCode Request()
        {
            // If building fails, nothing is sent and the stored result code is returned.
            if (!BuildRequestObject())
                return this.resultCode;

            return HttpGetRequest();
        }

        protected override bool AfterReceiveResult()
        {
            // Analyse des Ergebnisses
            this.NodeStatus = new IniReader();
            // Parse success depends only on LoadString's result.
            return this.NodeStatus.LoadString(this.rawResultString);
        }

        public override string GetCommandDescription()
        {
            return Resources.MirariaCmd_GetNodeStatus;
        }
    }
}
