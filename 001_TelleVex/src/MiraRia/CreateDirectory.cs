/*
 * Asks a node to create one or more directories. The names in Directories are joined into a single
 * UTF-8 POST body, with each name ended by CRLF. An empty list returns DataBodyMissing before any
 * request object is built or sent.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace TelleVex.MiraRia {
    public class CreateDirectory : MiraRiaRequest {
        public List<string> Directories;

        public CreateDirectory(NodeInfo ni) : base(ni, MiraRiaCommand.CreateDirectory) {
            Directories = new List<string>();
        }

        public override MiraRiaResultCode Request() {

            if(Directories.Count == 0) {
                return MiraRiaResultCode.DataBodyMissing;
            }

            if(!BuildRequestObject()) {
                return resultCode;
            }

            // The trailing CRLF ends the last name too, so ["logs", "data/a"] becomes
            // "logs\r\ndata/a\r\n".
            String reqstr = String.Join("\r\n", Directories);
            reqstr += "\r\n";
            // UTF-8, as DeleteFile sends it.
            byte[] ba = Encoding.UTF8.GetBytes(reqstr);

            return HttpPostRequest(ba);
        }

        public override string GetCommandDescription() {
            return Properties.Resources.MirariaCmd_CreateDirectory;
        }
    }
}
