/*
 * Builds a delete-node request for one node and sends it as an HTTP POST with a multiple-target
 * body.
 */
namespace TelleVex.MiraRia
{
    /// <summary>
    /// Deletes a node. Provided NodeInfo needs its MAC address only.
    /// </summary>
    public class DeleteNode : MiraRiaRequest
    {
        private string _cmdDescription;

        public DeleteNode(NodeInfo ni) : base(ni, MiraRiaCommand.DeleteNode)
        {
            this._cmdDescription = string.Format(Properties.Resources.MirariaCmd_DeleteNode);
        }

        public override MiraRiaResultCode Request()
        {
            // When the request object cannot be built, the current resultCode is returned and
            // nothing is posted.
            if(!BuildRequestObject())
                return this.resultCode;
            
            return HttpPostRequest(this.BuildMultipleTargetRequestBody());
        }

        public override string GetCommandDescription() { return this._cmdDescription; }
    }
}
