/*
 * Sends data to the server with HTTP POST, either from an in-memory buffer, optionally wrapped as
 * multipart form data, or from a range of a local file. When there are multiple targets, the file
 * path prefixes the body with a "T=" target list, and it can throttle to a bandwidth limit. Both
 * senders cut the body into blocks. Each block goes through WriteToWebReqStream, which polls an
 * asynchronous write so that a cancel or rwTimeout can abort the request. After the body, each
 * sender reads the reply into rawResultString, parses the result code and calls AfterRequest. Most
 * failure returns also set resultCode and call AfterRequest.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace TelleVex.MiraRia
{
    public class MiraRiaDataPostRequest : MiraRiaDataTransferRequest
    {
        /// <summary>
        /// Block size for unthrottled sends, and the reference size for working out throttle
        /// timing.
        /// </summary>
        protected static readonly uint DEFAULT_TRANSFER_BLOCK_SIZE = 128 * 1024; // 128KBytes
        /// <summary>
        /// Set again at the start of each send, by HttpPostDataBufferRequest or
        /// HttpPostFileStreamRequest.
        /// </summary>
        protected uint transferBlockSize;

        public MiraRiaDataPostRequest(NodeInfo tn, MiraRiaCommand ci) : base(tn, ci)
        {
        }

        /// <summary>
        /// Returns None once the write completes. It returns Canceled or Timeout after aborting
        /// WebReq.
        /// </summary>
        protected MiraRiaResultCode WriteToWebReqStream(System.IO.Stream stream, byte[] buffer, int offset, int count)
        {
            int remainTimeout = rwTimeout;

            // Write buffer to webrequest stream asynchronously
            IAsyncResult w = stream.BeginWrite(buffer, offset, count, MiraRiaRequest.NullAsyncCallback, (Object)this);
            // Each wait lasts ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC, and that span is subtracted
            // after every failed wait. If rwTimeout is five spans, the request is aborted after
            // the fifth failed wait.
            while (w.AsyncWaitHandle.WaitOne(ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC) == false)
            {
                if (this.CancelPending)
                {
                    this.WebReq.Abort();
                    return MiraRiaResultCode.Canceled;
                }

                remainTimeout -= ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC;
                if (remainTimeout <= 0)
                {
                    this.WebReq.Abort();
                    return MiraRiaResultCode.Timeout;
                }
            }
            // EndWrite completes the asynchronous write, and any error from the write surfaces
            // here.
            stream.EndWrite(w);

            return MiraRiaResultCode.None;
        }

        /// <summary>
        /// Loads the whole file into memory and returns one array: boundary header, file bytes,
        /// then the closing boundary.
        /// </summary>
        protected byte[] BuildMultipartFormattedFileData(string fileName, string dataName, string boundary)
        {
            // Build the header to multipart form 
            string headerText = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n", boundary, dataName);
            string footerText = string.Format("\r\n--{0}--\r\n", boundary);

            // The array is sized from the character counts of header and footer, which are then
            // encoded as ASCII.
            int multipartTextLength = headerText.Length + footerText.Length;

            // Copy file into a single message body array
            Byte[] fileData = File.ReadAllBytes(fileName);
            int fileDataLength = fileData.Length;

            // allocate header, body data and footer at once
            Byte[] data = new byte[multipartTextLength + fileDataLength];

            // Convert Http Header to Bytes
            Encoding enc = Encoding.ASCII;
            Byte[] headerItemBytes = enc.GetBytes(headerText);
            Byte[] footerBytes = enc.GetBytes(footerText);

            headerItemBytes.CopyTo(data, 0);
            fileData.CopyTo(data, headerItemBytes.Length);
            footerBytes.CopyTo(data, headerItemBytes.Length + fileData.Length);

            return data;
        }

        /// <summary>
        /// Sends the whole file as one multipart part. It throws NotImplementedException if a
        /// transfer range is set.
        /// </summary>
        protected MiraRiaResultCode HttpPostMultipartFormattedFileRequest(String fileName, string dataName)
        {
            if (this.IsSetTransferRange)
            {
                throw new NotImplementedException("Range specific is not supported for HttpPostMultipartFormattedFileRequest() method");
            }

            string boundary = CreateBoundaryString();
            Byte[] data = BuildMultipartFormattedFileData(fileName, dataName, boundary);
            if (data.Length == 0)
            {
                return MiraRiaResultCode.None;
            }

            // Set the content type of the data being posted.
            this.WebReq.ContentType = "multipart/form-data; boundary=" + boundary;

            return HttpPostDataBufferRequest(data);
        }

        /// <summary>
        /// Sends the buffer in 128 KB blocks with no throttling, and it makes no progress update
        /// calls.
        /// </summary>
        protected MiraRiaResultCode HttpPostDataBufferRequest(byte[] data)
        {
            if (this.WebReq == null)
            {
                return MiraRiaResultCode.None;
            }

            this.WebReq.Method = "POST";
            // With write buffering off, ContentLength must be set before the request stream is
            // obtained, which the next lines do.
            this.WebReq.AllowWriteStreamBuffering = false;

            this.transferBlockSize = MiraRiaDataPostRequest.DEFAULT_TRANSFER_BLOCK_SIZE;

            Stream reqStream = null;
            System.Net.WebResponse wr = null;
            try
            {
                this.TotalDataLength = (uint)data.Length;
                this.WebReq.ContentLength = this.TotalDataLength;

                MiraRiaResultCode r = WebReqGetRequestStream(out reqStream);
                if (r != MiraRiaResultCode.None)
                {
                    this.resultCode = r;
                    this.AfterRequest();
                    return r;
                }

                this.ProceedDataLength = 0;
                while (ProceedDataLength < TotalDataLength)
                {
                    // For a 300 KB buffer the blocks are 128 KB, 128 KB, then 44 KB.
                    long nextStep = this.TotalDataLength - this.ProceedDataLength;
                    if (nextStep > transferBlockSize)
                    {
                        nextStep = transferBlockSize;
                    }

                    r = this.WriteToWebReqStream(reqStream, data, (int)this.ProceedDataLength, (int)nextStep);
                    if (r != MiraRiaResultCode.None)
                    {
                        this.resultCode = r;
                        this.AfterRequest();
                        return r;
                    }

                    this.ProceedDataLength += nextStep;

                    // Cancel is also checked here between blocks, not only while a write is
                    // pending.
                    if (this.CancelPending)
                    {
                        this.WebReq.Abort();
                        this.resultCode = MiraRiaResultCode.Canceled;
                        this.AfterRequest();
                        return this.resultCode;
                    }
                }
                // Closing the request stream ends the body before the response is requested.
                reqStream.Close();
                reqStream = null;

                r = WebReqGetResponse(out wr);
                if (r != MiraRiaResultCode.None)
                {
                    this.resultCode = r;
                    this.AfterRequest();
                    return r;
                }

                using (Stream resStream = wr.GetResponseStream())
                {
                    r = ReadFromWebReqStreamToRawString(resStream, (int)wr.ContentLength);
                    if (r != MiraRiaResultCode.None)
                    {
                        this.resultCode = r;
                        this.AfterRequest();
                        return r;
                    }
                }
            }
            catch (System.Net.WebException we)
            {
                WebExceptionHandler(we);
                this.AfterRequest();
                return this.resultCode;
            }
            finally
            {
                if (reqStream != null)
                {
                    reqStream.Close();
                }
                if (wr != null)
                {
                    wr.Close();
                }
            }

            // Parses the reply text that ReadFromWebReqStreamToRawString stored.
            if (ParseResultCode() == false)
            {
                this.resultString = Properties.Resources.MirariaCodeMsg_AnalyzeError;
                this.resultCode = MiraRiaResultCode.AnalyzeError;
            }

            this.AfterRequest();

            return this.resultCode;
        }

        /// <summary>
        /// Create Random Boundary String
        /// </summary>
        /// <returns>String Pattern: "--------------------SXRPCDLL.1234567890ABCDEF"</returns>
        static protected string CreateBoundaryString()
        {
            // The boundary is the hex form of the current local time's binary value, so it follows
            // the clock rather than being random.
            string result = string.Format("--------------------SXRPCDLL.{0:X}", DateTime.Now.ToBinary());
            return result;
        }

        /// <summary>
        /// Any exception not handled inside HttpPostFileStreamRequest is reported as
        /// LocalFileIOError with its message. Such exceptions include a failed open and the
        /// InvalidDataException for files too large.
        /// </summary>
        protected MiraRiaResultCode HttpPostFileRequest(string fileName)
        {
            FileStream srcFs = null;
            try
            {
                srcFs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                return (HttpPostFileStreamRequest(srcFs));
            }
            catch (Exception e)
            {
                this.resultString = e.Message;
                this.resultCode = MiraRiaResultCode.LocalFileIOError;
                return this.resultCode;
            }
            finally
            {
                if (srcFs != null)
                {
                    srcFs.Close();
                }
            }
        }

        // Send only requested range
        protected MiraRiaResultCode HttpPostFileStreamRequest(System.IO.FileStream srcFs)
        {
            if (WebReq == null)
            {
                return MiraRiaResultCode.None;
            }

            WebReq.Method = "POST";
            WebReq.AllowWriteStreamBuffering = false;

            // Throttle example: a 64 KB/s limit is below the block size, so one 65536-byte block
            // is sent per 1000 ms. A 512 KB/s limit gives 1000 / (524288 / 131072) = 250 ms per
            // 128 KB block.
            int flowControlInterval;
            if (bandwidthLimitBytesPerSecond > 0)
            {
                if (bandwidthLimitBytesPerSecond < MiraRiaDataPostRequest.DEFAULT_TRANSFER_BLOCK_SIZE)
                {
                    flowControlInterval = 1000;
                    transferBlockSize = bandwidthLimitBytesPerSecond;
                }
                else
                {
                    flowControlInterval = (int)(1000.0 / ((double)bandwidthLimitBytesPerSecond / MiraRiaDataPostRequest.DEFAULT_TRANSFER_BLOCK_SIZE));
                    transferBlockSize = MiraRiaDataPostRequest.DEFAULT_TRANSFER_BLOCK_SIZE;
                }
            }
            else
            {
                flowControlInterval = 0;
                transferBlockSize = MiraRiaDataPostRequest.DEFAULT_TRANSFER_BLOCK_SIZE;
            }

            int additionalHeadLength = 0;
            byte[] additionalHeadData = null;
            // The prefix is "T=", then each MAC without separators and a trailing space, then a
            // line break. It counts toward ContentLength but not TotalDataLength or progress.
            if (this.targetType == TargetType.Multiple && this.MTargets.Count > 0)
            {
                StringBuilder buff = new StringBuilder(448);
                buff.Append("T=");
                foreach (MacAddress MAC in MTargets)
                {
                    buff.Append(MAC.ToStringWithoutSeparator());
                    buff.Append(' ');
                }
                buff.AppendLine();
                additionalHeadData = Encoding.ASCII.GetBytes(buff.ToString());
                additionalHeadLength = additionalHeadData.Length;
            }

            Stream reqStream = null;
            System.Net.WebResponse wr = null;
            try
            {
                if (this.RangeStartPos > 0)
                {
                    srcFs.Seek(RangeStartPos, SeekOrigin.Begin);
                }

                // A RangeEndPos of 0 means up to the end of the file. With start 1000 and a
                // 5000-byte file, 4000 bytes are sent from offset 1000.
                if (this.RangeEndPos == 0)  // whole file
                {
                    if (srcFs.Length > UInt32.MaxValue)
                    {
                        throw new System.IO.InvalidDataException("File is too large");
                    }
                    this.RangeEndPos = (uint)(srcFs.Length);
                }
                this.TotalDataLength = this.RangeEndPos - this.RangeStartPos;
                this.WebReq.ContentLength = this.TotalDataLength + additionalHeadLength;

                MiraRiaResultCode r = WebReqGetRequestStream(out reqStream);
                if (r != MiraRiaResultCode.None)
                {
                    this.resultCode = r;
                    this.AfterRequest();
                    return r;
                }

                byte[] buf = new Byte[transferBlockSize];

                if (additionalHeadLength > 0)
                {
                    r = WriteToWebReqStream(reqStream, additionalHeadData);
                    if (r != MiraRiaResultCode.None)
                    {
                        this.resultCode = r;
                        this.AfterRequest();
                        return r;
                    }
                }

                // Times each read and write, so the sleep below only fills what is left of the
                // interval.
                Stopwatch fwSpeedCheck = new Stopwatch();
                this.ProceedDataLength = 0;
                while (ProceedDataLength < TotalDataLength)
                {
                    fwSpeedCheck.Restart();

                    long nextStep = this.TotalDataLength - this.ProceedDataLength;
                    if (nextStep > transferBlockSize)
                    {
                        nextStep = transferBlockSize;
                    }
                    // Read may return fewer bytes than asked; only those are sent and counted. The
                    // file ending before the range does is a file IO failure.
                    nextStep = (uint)srcFs.Read(buf, 0, (int)nextStep);
                    if (nextStep == 0)
                    {
                        // EndOfStreamException is an IOException, so the catch below reports it as
                        // SendFailure.
                        throw new System.IO.EndOfStreamException();
                    }

                    r = this.WriteToWebReqStream(reqStream, buf, 0, (int)nextStep);
                    if (r != MiraRiaResultCode.None)
                    {
                        this.resultCode = r;
                        this.AfterRequest();
                        return r;
                    }
                    this.ProceedDataLength += nextStep;
                    this.TransferProgressUpdate();

                    fwSpeedCheck.Stop();

                    if (this.CancelPending)
                    {
                        this.WebReq.Abort();
                        this.resultCode = MiraRiaResultCode.Canceled;
                        this.AfterRequest();
                        return this.resultCode;
                    }

                    // With a 250 ms interval and a block that took 90 ms, the thread sleeps 160
                    // ms.
                    if (flowControlInterval > 0 && fwSpeedCheck.ElapsedMilliseconds < flowControlInterval)
                    {
                        System.Threading.Thread.Sleep(flowControlInterval - (int)fwSpeedCheck.ElapsedMilliseconds);
                    }
                }
                // Disposing the request stream ends the body before the response is requested.
                reqStream.Dispose();
                reqStream = null;

                r = WebReqGetResponse(out wr);
                if (r != MiraRiaResultCode.None)
                {
                    this.resultCode = r;
                    this.AfterRequest();
                    return r;
                }

                using (Stream resStream = wr.GetResponseStream())
                {
                    r = ReadFromWebReqStreamToRawString(resStream, (int)wr.ContentLength);
                    if (r != MiraRiaResultCode.None)
                    {
                        this.resultCode = r;
                        this.AfterRequest();
                        return r;
                    }
                }
            }
            catch (System.Net.WebException we)
            {
                WebExceptionHandler(we);
                this.AfterRequest();
                return this.resultCode;
            }
            catch (System.IO.IOException ie)
            {
                this.resultString = ie.Message;
                this.rawResultString = this.resultString;
                this.resultCode = MiraRiaResultCode.SendFailure;
                this.AfterRequest();
                return this.resultCode;
            }
            finally
            {
                if (reqStream != null)
                {
                    reqStream.Dispose();
                }
                if (wr != null)
                {
                    wr.Close();
                }
            }

            // Parses the reply text that ReadFromWebReqStreamToRawString stored.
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
