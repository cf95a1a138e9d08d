/*
 * Downloads a server reply into a local file or stream, placing the body at RangeStartPos.
 * HttpGetRequestAndSaveToStream reads at most the first 128 bytes of the response.
 * ParseGetFileHeader then finds the blank line that ends the reply header, checks the result code,
 * and takes the range end and remote file size from the header. Any body bytes already read are
 * written first, and the rest is copied in 256 KB blocks with progress updates and cancel checks.
 * The result text is then parsed again and AfterRequest is called.
 */
using System;
using System.IO;
using System.Text;

namespace TelleVex.MiraRia
{
    public class MiraRiaDataGetRequest : MiraRiaDataTransferRequest
    {
        protected static int transferBlockSize = 256 * 1024; // 256KBytes
        /// <summary>
        /// The whole reply header must fit in this first read: if the CRLF CRLF separator is not
        /// within it, no body is written.
        /// </summary>
        protected static int firstTransferBlockSize = 128; // Minimum header size with 'OK'

        protected long remoteFileSize;
        public  long GetRemoteFileSize() { return this.remoteFileSize; }

        public MiraRiaDataGetRequest(NodeInfo tn, MiraRiaCommand ci) : base(tn, ci)
        {
        }

        protected MiraRiaResultCode HttpGetRequestAndSaveToLocalfile(string dstFileName)
        {
            // OpenOrCreate does not truncate, so bytes outside the written range stay in the file,
            // and a range can be filled into an existing file.
            using (FileStream fs = new FileStream(dstFileName, FileMode.OpenOrCreate, FileAccess.Write))
            {
                return (HttpGetRequestAndSaveToStream(fs));
            }
        }

        /// <summary>
        /// Returns the index of the first body byte in headData, or 0 when there is no separator,
        /// the result code cannot be parsed, or it is not OK; rawResultString is set in every case.
        /// </summary>
        protected int ParseGetFileHeader(byte[] headData, int actLength )
        {
            int idx = 0;

            int contentIdx = 0;
            // Stopping at actLength - 4 keeps idx + 3 inside the read bytes.
            for (; idx <= actLength - 4; idx++)
            {
                if ((headData[idx] == 0x0D) && (headData[idx + 1] == 0x0A) && (headData[idx + 2] == 0x0D) && (headData[idx + 3] == 0x0A))
                {
                    contentIdx = idx + 4;
                    break;
                }
            }
            // A match gives at least 4, so 0 can only mean no separator was found.
            if (contentIdx == 0)
            {
                rawResultString = Encoding.ASCII.GetString(headData, 0, actLength);
                return 0;
            }

            rawResultString = Encoding.ASCII.GetString(headData, 0, contentIdx);
            if (ParseResultCode() == false)
            {
                return 0;
            }
            if (resultCode != MiraRiaResultCode.OK)
            {
                return 0;
            }

            // The line after the first newline is read as "start-end/size\r"; for
            // "...\n0-1023/4096\r\n\r\n", start 0 must equal RangeStartPos, RangeEndPos becomes
            // 1023 and remoteFileSize 4096.
            int fromPos = rawResultString.IndexOf('\n') + 1;
            int dashPos = rawResultString.IndexOf('-', fromPos);
            long value;
            if (long.TryParse(rawResultString.Substring(fromPos, dashPos - fromPos), out value))
            {
                if (value != this.RangeStartPos)
                {
                    // This is not a WebException, so it leaves HttpGetRequestAndSaveToStream
                    // uncaught; its finally block still closes both streams.
                    throw new System.IO.InvalidDataException();
                }
            }
            fromPos = dashPos + 1;
            int devPos = rawResultString.IndexOf('/', fromPos);
            if (long.TryParse(rawResultString.Substring(fromPos, devPos - fromPos), out value))
            {
                this.RangeEndPos = value;
            }
            fromPos = devPos + 1;
            int carrPos = rawResultString.IndexOf('\r', fromPos);
            if (long.TryParse(rawResultString.Substring(fromPos, carrPos - fromPos), out value))
            {
                this.remoteFileSize = value;
            }

            return contentIdx;
        }

        protected MiraRiaResultCode HttpGetRequestAndSaveToStream(Stream fs)
        {
            if (this.WebReq == null)
            {
                return MiraRiaResultCode.None;
            }
            System.Net.WebResponse wr = null;
            Stream rdStream = null;
            try
            {
                wr = this.WebReq.GetResponse();
                rdStream = wr.GetResponseStream();

                byte[] buf = new Byte[firstTransferBlockSize];
                int readBytes;
                int readSoFar = 0;
                // Read may return fewer bytes than asked, so this loop keeps reading until the
                // buffer is full or the stream ends.
                while (readSoFar < firstTransferBlockSize)
                {
                    readBytes = rdStream.Read(buf, readSoFar, firstTransferBlockSize - readSoFar);
                    if (readBytes <= 0)
                        break;	// end of stream
                    readSoFar += readBytes;
                }

                int realBodyIdx = this.ParseGetFileHeader(buf, readSoFar);
                if (realBodyIdx > 0)
                {
                    // Seeking puts a partial range at its own offset in the destination.
                    fs.Seek(this.RangeStartPos, SeekOrigin.Begin);
                    fs.Write(buf, realBodyIdx, readSoFar - realBodyIdx);
                    // Counts body bytes only, never header bytes.
                    this.ProceedDataLength = readSoFar - realBodyIdx;
                    buf = new Byte[transferBlockSize];
                    while ((readBytes = rdStream.Read(buf, 0, transferBlockSize)) > 0)
                    {
                        fs.Write(buf, 0, readBytes);
                        this.ProceedDataLength += readBytes;
                        TransferProgressUpdate();
                        if (this.CancelPending)
                        {
                            // The finally block below still closes the response and its stream on
                            // this early return.
                            return MiraRiaResultCode.Canceled;
                        }
                    }
                }
            }
            catch (System.Net.WebException we)
            {
                this.WebExceptionHandler(we);
                this.AfterRequest();
                return this.resultCode;
            }
            finally
            {
                if (rdStream != null)
                {
                    rdStream.Close();
                }
                if (wr != null)
                {
                    wr.Close();
                }
            }

            // When no body was written, rawResultString holds the header or the whole first chunk,
            // so this reports the server's own code.
            if (ParseResultCode() == false)
            {
                this.resultString = Properties.Resources.MirariaCodeMsg_AnalyzeError;
                this.resultCode = MiraRiaResultCode.AnalyzeError;
            }
            this.AfterRequest();

            return this.resultCode;
        }
    }
}
