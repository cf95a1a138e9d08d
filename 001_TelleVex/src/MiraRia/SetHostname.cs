using System.Text;

namespace TelleVex.MiraRia
{
    public class SetHostname : MiraRiaRequest
    {
        protected byte[] configData;
        protected string newHostName;
        public SetHostname(NodeInfo ni, string newHostName)
            : base(ni, MiraRiaCommand.SetConfigData)
        {
            this.newHostName = newHostName;
        }
        public override MiraRiaResultCode Request()
        {
            // The body is rebuilt on every Request from the name given to the constructor; "cam1"
            // gives "0403=cam1\r\n".
            configData = Encoding.ASCII.GetBytes("0403=" + this.newHostName + "\r\n");
            if (BuildRequestObject() == false)
            {
                return resultCode;
            }
            WebReq.ContentType = "text/plain";
            return HttpPostRequest(configData);
        }
        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_SetHostname;
        }
    }
}
