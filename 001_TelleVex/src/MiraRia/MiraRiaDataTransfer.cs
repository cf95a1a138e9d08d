/*
 * Downloads a byte range of a remote file and writes it into a local file or stream at the
 * matching offset. HttpGetRequestAndSaveToStream first reads up to 128 bytes. ParseGetFileHeader
 * then finds the blank line that ends the header, checks the result code and the start-end/total
 * line, and returns where the body begins. The body bytes from that first block are written at
 * RangeStartPos, and the rest is copied in 256 KiB blocks with a progress update and a cancel
 * check after each. MiraRiaDataTransferProgressEventArgs turns processed and total byte counts
 * into a ratio.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;

namespace TelleVex.MiraRia
{
    public class MiraRiaDataGetRequest : MiraRiaDataTransferRequest
    {
        /// <summary>
        /// The first read is limited to firstTransferBlockSize. The whole header, up to and
        /// including its blank line, must fit in those 128 bytes, or no body is written.
        /// </summary>
        static protected int transferBlockSize = 256 * 1024;
        static protected int firstTransferBlockSize = 128;


        /// <summary>
        /// Set from the number after '/' in the range line, and stays 0 until a header with a
        /// parsable total is read.
        /// </summary>
        protected long remoteFileSize;
        public long GetRemoteFileSize()
        {
            return this.remoteFileSize;
        }


        public MiraRiaDataGetRequest(NodeInfo tn, MiraRiaCommand ci)
            : base(tn, ci)
        {
        }
        protected MiraRiaResultCode HttpGetRequestAndSaveToLocalfile(string dstFileName)
        {
            // OpenOrCreate keeps the existing file content, so writing a range at RangeStartPos
            // leaves the bytes before and after it in place.
            using (FileStream fileStr = new FileStream(dstFileName, FileMode.OpenOrCreate, FileAccess.Write))
            {
                return this.HttpGetRequestAndSaveToStream(fileStr);
            }
        }
        protected int ParseGetFileHeader(byte[] headData, int actLength)
        {
            int i;
            int bodyOfs = 0;
            // Scans for the first CR LF CR LF. The bound actLength-4 keeps i+3 inside the data,
            // and with fewer than 4 bytes no match is possible.
            for (i = 0; i <= actLength - 4; i++)
            {
                if (headData[i] == '\r' && headData[i + 1] == '\n' &&
                    headData[i + 2] == '\r' && headData[i + 3] == '\n')
                {
                    bodyOfs = i + 4;
                    break;
                }
            }
            // A found offset is always at least 4, so 0 clearly means no blank line was found. The
            // whole block is kept as text and the caller writes nothing.
            if (bodyOfs == 0)
            {
                this.rawResultString = Encoding.ASCII.GetString(headData, 0, actLength);
                return 0;
            }
            this.rawResultString = Encoding.ASCII.GetString(headData, 0, bodyOfs);
            // ParseResultCode is run on the header text just stored. A parse failure or any code
            // other than OK also returns 0.
            if (ParseResultCode() == false)
            {
                return 0;
            }
            if (this.resultCode != MiraRiaResultCode.OK)
            {
                return 0;
            }
            // The second header line is read as start-end/total. For "...\r\n100-355/1000\r\n\r\n"
            // this gives start 100, RangeEndPos 355 and remoteFileSize 1000.
            int valueStart = this.rawResultString.IndexOf('\n') + 1;
            int valueEnd = this.rawResultString.IndexOf('-', valueStart);
            string valueStr = this.rawResultString.Substring(valueStart, valueEnd - valueStart);
            long longValue;
            if (long.TryParse(valueStr, out longValue))
            {
                // A start other than the requested RangeStartPos throws instead of writing the
                // body at the wrong offset. A start that cannot be parsed is not checked.
                if (longValue != this.RangeStartPos)
                {
                    throw new InvalidDataException();
                }
            }
            valueStart = valueEnd + 1;
            valueEnd = this.rawResultString.IndexOf('/', valueStart);
            valueStr = this.rawResultString.Substring(valueStart, valueEnd - valueStart);
            if (long.TryParse(valueStr, out longValue))
            {
                this.RangeEndPos = longValue;
            }
            valueStart = valueEnd + 1;
            valueEnd = this.rawResultString.IndexOf('\r', valueStart);
            valueStr = this.rawResultString.Substring(valueStart, valueEnd - valueStart);
            if (long.TryParse(valueStr, out longValue))
            {
                this.remoteFileSize = longValue;
            }
            return bodyOfs;
        }
        protected MiraRiaResultCode HttpGetRequestAndSaveToStream(Stream fs)
        {
            if (this.WebReq == null)
            {
                return MiraRiaResultCode.None;
            }

            WebResponse res = null;
            Stream resStr = null;
            try
            {
                res = WebReq.GetResponse();
                resStr = res.GetResponseStream();

                int nGetBytes;
                int gotBytes = 0;
                Byte[] headData = new Byte[firstTransferBlockSize ];
                // A stream read may return fewer bytes than asked, so this repeats until 128 bytes
                // are in or the stream ends.
                while (gotBytes < firstTransferBlockSize &&
                    (nGetBytes = resStr.Read(headData, gotBytes, firstTransferBlockSize - gotBytes)) > 0)
                {
                    gotBytes += nGetBytes;
                }
                int bodyOfs = this.ParseGetFileHeader(headData, gotBytes);
                if (bodyOfs > 0)
                {
                    // Bytes after the header in the first block already belong to the body and are
                    // written first, at RangeStartPos. ProceedDataLength counts body bytes only.
                    fs.Seek(this.RangeStartPos, SeekOrigin.Begin);
                    fs.Write(headData,bodyOfs,gotBytes-bodyOfs);
                    this.ProceedDataLength = gotBytes - bodyOfs;
                    Byte[] rcvBuff = new Byte[transferBlockSize];
                    while ((nGetBytes = resStr.Read(rcvBuff, 0, transferBlockSize)) > 0)
                    {
                        fs.Write(rcvBuff, 0, nGetBytes);
                        this.ProceedDataLength += nGetBytes;
                        this.TransferProgressUpdate();
                        // Cancellation is checked after each block and returns Canceled at once.
                        // The finally block still closes both streams, and the data written so far
                        // stays in fs.
                        if (CancelPending)
                        {
                            return MiraRiaResultCode.Canceled;
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // A WebException skips the result parsing below; the resultCode left by
                // WebExceptionHandler and AfterRequest is returned.
                this.WebExceptionHandler(ex);
                this.AfterRequest();
                return this.resultCode;
            }
            finally
            {
                if (resStr != null)
                {
                    resStr.Close();
                }
                if (res != null)
                {
                    res.Close();
                }
            }

            // After a normal finish, rawResultString holds the header, or the whole first block
            // when no blank line was found. A parse failure there is reported as AnalyzeError.
            if (this.ParseResultCode() == false)
            {
                this.resultString = Properties.Resources.MirariaCodeMsg_AnalyzeError;
                this.resultCode = MiraRiaResultCode.AnalyzeError;
            }
            this.AfterRequest();
            return this.resultCode;
        }
    }

    public class MiraRiaDataTransferProgressEventArgs : EventArgs
    {
        public Int64 TotalBytes;
        public Int64 ProceedBytes;
        public MiraRiaDataTransferProgressEventArgs(Int64 proceedBytes, Int64 totalBytes)
        {
            this.ProceedBytes = proceedBytes;
            this.TotalBytes = totalBytes;
        }
        public Double ProceedRatio
        {
            get
            {
                // A zero total or zero progress gives 0.0 and avoids division by zero; otherwise
                // 64 of 256 bytes gives 0.25.
                if (this.TotalBytes == 0 || this.ProceedBytes == 0)
                {
                    return 0.0;
                }
                return (Double)this.ProceedBytes/this.TotalBytes;
            }
        }
    }
}
