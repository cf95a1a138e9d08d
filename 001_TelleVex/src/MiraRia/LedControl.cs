/*
 * Posts an LED pattern to a node as plain ASCII text. The pattern is written in decimal,
 * zero-padded to at least four digits, so 7 is sent as "0007" and 12345 as "12345". The same text
 * appears in the command description.
 */
using System.Text;

namespace TelleVex.MiraRia {
    public class LedControl : MiraRiaRequest {
        private uint ledPattern;

        public LedControl(NodeInfo ni, uint pattern) : base(ni, MiraRiaCommand.LEDControl) {
            ledPattern = pattern;
        }

        public override MiraRiaResultCode Request() {

            if(!BuildRequestObject()) {
                return resultCode;
            }

            WebReq.ContentType = "text/plain";

            string pattern = ledPattern.ToString("D4");
            byte[] ba = Encoding.ASCII.GetBytes(pattern);

            return HttpPostRequest(ba);
        }

        public override string GetCommandDescription() {
            return "LED Control " + ledPattern.ToString("D4");
        }
    }
}
