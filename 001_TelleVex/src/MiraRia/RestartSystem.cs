/*
 * Sends a RestartSystem POST whose body comes from BuildMultipleTargetRequestBody. It also tells
 * the base request which protocol features apply, judged from the node's MiraRia major version.
 */
using System;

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
            if (BuildRequestObject() == false)
            {
                return resultCode;
            }

            return HttpPostRequest(BuildMultipleTargetRequestBody());
        }
        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_RestartSystem;
        }

        public override Boolean IsXallSupport()
        {
            // Only major version 1 reports Xall support, and Xrtp uses the same test; major
            // version 0 gets neither.
            UInt32 major = MirariaVersionConverter.GetMajorVersion(Node.MiraRiaVersion);
            if (major == 1u)
            {
                return true;
            }

            return false;
        }

        public override Boolean IsXrtpSupport()
        {
            return IsXallSupport();
        }

        public override Boolean IsMultipleTargetSupport()
        {

            UInt32 major = MirariaVersionConverter.GetMajorVersion(Node.MiraRiaVersion);
            // Multiple targets count as supported from major version 2 upward, so version 1 and
            // later versions have disjoint feature answers here.
            if (major >= 2)
            {
                return true;
            }

            return false;
        }
    }
}
