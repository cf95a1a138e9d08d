/*
 * Sends a factory-default command as an HTTP POST whose body comes from
 * BuildMultipleTargetRequestBody. Which addressing the node accepts depends on the major version
 * of its MiraRia protocol.
 */
using TelleVex.Properties;

namespace TelleVex.MiraRia
{
    public class FactoryDefault : MiraRiaRequest
    {
        public FactoryDefault(NodeInfo ni) : base(ni, MiraRiaCommand.FactoryDefault)
        {
        }

        public override MiraRiaResultCode Request()
        {
            if (!BuildRequestObject()) return this.resultCode;
            return this.HttpPostRequest(BuildMultipleTargetRequestBody());
        }

        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_FactoryDefault;
        }

        /// <summary>
        /// Xall and Xrtp are reported only for major version 1, and multiple targets only for major
        /// 2 or above. So a node at major 2 gets multiple targets and no Xall, and one at major 0
        /// gets neither.
        /// </summary>
        public override bool IsXallSupport() { return (MirariaVersionConverter.GetMajorVersion(Node.MiraRiaVersion) == 1) ? true : false; }
        public override bool IsXrtpSupport() { return IsXallSupport(); }
        public override bool IsMultipleTargetSupport() { return (MirariaVersionConverter.GetMajorVersion(Node.MiraRiaVersion) >= 2) ? true : false; }
    }
}
