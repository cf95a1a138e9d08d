/*
 * Sends a restart command as an HTTP POST whose body comes from BuildMultipleTargetRequestBody.
 * Which addressing the node accepts is decided by its MiraRia major version.
 */
using TelleVex.Properties;

namespace TelleVex.MiraRia
{
    public class RestartSystem : MiraRiaRequest
    {
        public RestartSystem(NodeInfo ni)
            : base(ni, MiraRiaCommand.RestartSystem)
        {
        }

        public override MiraRiaResultCode Request()
        {
            if (!BuildRequestObject()) return resultCode;
            return HttpPostRequest(BuildMultipleTargetRequestBody());
        }

        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_RestartSystem;
        }

        /// <summary>
        /// Xall and Xrtp are reported only for major version 1, and multiple targets only for major
        /// 2 or above. A node at major 0 gets neither.
        /// </summary>
        public override bool IsXallSupport() { return (MirariaVersionConverter.GetMajorVersion(Node.MiraRiaVersion) == 1) ? true : false; }
        public override bool IsXrtpSupport() { return IsXallSupport(); }
        public override bool IsMultipleTargetSupport() { return (MirariaVersionConverter.GetMajorVersion(Node.MiraRiaVersion) >= 2) ? true : false; }
    }
}
