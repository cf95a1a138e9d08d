/*
 * Posts a list of file names to the node as a MoveFile command. Callers fill the public Files list
 * before calling Request. The names are joined with CR LF, a final CR LF is added, and the text is
 * sent as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TelleVex.MiraRia
{
    public class MoveFile : MiraRiaRequest
    {
        public List<String> Files;

        public MoveFile(NodeInfo ni)
            : base(ni, MiraRiaCommand.MoveFile)
        {
           this.Files = new List<string>();
        }
        public override MiraRiaResultCode Request()
        {
            // An empty list is rejected before any request object is built.
            if (this.Files.Count == 0)
            {
                return MiraRiaResultCode.DataBodyMissing;
            }

            if (BuildRequestObject() == false)
            {
                return resultCode;
            }

            // For example, ["a","b"] becomes "a\r\nb\r\n".
            string contentList = String.Join("\r\n", Files);
            contentList += "\r\n";

            byte[] requestBody = Encoding.UTF8.GetBytes(contentList);

            return HttpPostRequest(requestBody);
        }
        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_MoveFile;
        }
    }
}
