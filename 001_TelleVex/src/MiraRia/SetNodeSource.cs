using System.Security.Cryptography.X509Certificates;

namespace TelleVex.MiraRia
{
    /// <summary>
    /// Sets source of given node to given target. Provided NodeInfo needs to have only its MAC address.
    /// </summary>
    public class SetNodeSource : MiraRiaRequest
    {
        private string _cmdDescription;
        private MacAddress _targetAddress;

        public SetNodeSource(NodeInfo ni, MacAddress targetAddress) : base(ni, MiraRiaCommand.SetNodeSource)
        {
            this._targetAddress = targetAddress;
            // The description shows the same separator-free address.
            this._cmdDescription = string.Format(Properties.Resources.MirariaCmd_SetNodeSource, targetAddress.ToStringWithoutSeparator());
        }

        /// <summary>
        /// Performs the MIRARIA set source command.
        /// </summary>
        /// <returns>A MiraRiaResultCode code specifying the result.</returns>
        public override MiraRiaResultCode Request()
        {
            // The target travels as a "T=" parameter with its MAC written without separators; if
            // building fails, nothing is posted and the current result code is returned.
            if(!this.BuildRequestObject("T=" + this._targetAddress.ToStringWithoutSeparator()))
                return this.resultCode;

            return HttpPostRequest(this.BuildMultipleTargetRequestBody());
        }

        public override string GetCommandDescription() { return this._cmdDescription; }
    }
}
