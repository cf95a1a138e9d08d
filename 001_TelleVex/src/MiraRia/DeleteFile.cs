/*
 * Asks a node to delete files by sending the paths in Files as one UTF-8 POST body, with every
 * path ended by CRLF. An empty list returns DataBodyMissing without building or sending anything.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TelleVex.MiraRia {
    public class DeleteFile : MiraRiaRequest {
        public List<string> Files;

        public DeleteFile(NodeInfo ni) : base(ni, MiraRiaCommand.DeleteFile) {
            Files = new List<string>();
        }

        public override MiraRiaResultCode Request() {

            if(Files.Count == 0) {
                return MiraRiaResultCode.DataBodyMissing;
            }

            if(!BuildRequestObject()) {
                return resultCode;
            }

            // For ["a.txt", "b.txt"] the body is "a.txt\r\nb.txt\r\n".
            String reqstr = String.Join("\r\n", Files);
            reqstr += "\r\n";
            byte[] ba = Encoding.UTF8.GetBytes(reqstr);

            return HttpPostRequest(ba);
        }

        public override string GetCommandDescription() {
            return Properties.Resources.MirariaCmd_DeleteFile;
        }
    }
}
