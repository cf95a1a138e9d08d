/*
 * Sends a list of file names to a node as a UTF-8 HTTP POST body, one name per CRLF-terminated
 * line.
 */
using TelleVex.Properties;
using System.Collections.Generic;
using System.Text;

namespace TelleVex.MiraRia
{
    public class MoveFile : MiraRiaRequest
    {
        public List<string> Files;

        public MoveFile(NodeInfo ni) : base(ni, MiraRiaCommand.MoveFile)
        {
            this.Files = new List<string>();
        }

        public override MiraRiaResultCode Request()
        {
            // An empty list returns DataBodyMissing before any request object is built.
            if (Files.Count == 0)
                return MiraRiaResultCode.DataBodyMissing;
            
            if (!BuildRequestObject()) return resultCode;
            string FilesStr = string.Join("\r\n", Files);
            // Every line ends in CRLF, so the list a and b becomes "a\r\nb\r\n".
            FilesStr += "\r\n";
            byte[] RequestByteData = Encoding.UTF8.GetBytes(FilesStr);
            return HttpPostRequest(RequestByteData);
        }

        public override string GetCommandDescription()
        {
            return Properties.Resources.MirariaCmd_MoveFile;
        }
    }
}
