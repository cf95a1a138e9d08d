/*
 * Asks a node to check the HTTP Basic credentials, then records the outcome in Node.AuthStatus.
 * The check is refused when the node is reached only over the remote route.
 */
using TelleVex.Properties;

namespace TelleVex.MiraRia
{
    public class BasicAuthorization : MiraRiaRequest
    {
        public BasicAuthorization(NodeInfo ni) : base(ni, MiraRiaCommand.BasicAuthorization)
        {
        }

        public override MiraRiaResultCode Request()
        {
            // A remote preferred route gets CmdNotSupport straight away, before any request object
            // is built.
            if (Node.Routing.GetPreferredRoute() == ConnectionRoute.Remote)
            return MiraRiaResultCode.CmdNotSupport;

            if (!BuildRequestObject()) return resultCode;
            return HttpGetRequest();
        }

        protected override bool AfterReceiveResult()
        {
            // Only an empty AuthPassword gives NoPassword; any other value, null included, gives
            // Successed.
            if (AuthPassword == "")
            {
                Node.AuthStatus = AuthStatus.NoPassword;
            }
            else
            {
                Node.AuthStatus = AuthStatus.Successed;
            }

            return true;
        }

        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_BasicAuthorization;
        }
    }
}
