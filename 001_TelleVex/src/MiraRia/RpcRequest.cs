/*
 * Uploads data to a node over HTTP POST in blocks, writing each block asynchronously so that
 * cancellation and a write timeout can be checked while the network blocks.
 * MiraRiaDataTransferRequest holds the byte counters, the optional byte range and the bandwidth
 * limit, which the posting methods read and update, and it raises progress updates.
 * MiraRiaDataPostRequest has three entry points: a prebuilt byte buffer, a file wrapped as
 * multipart/form-data, and a raw file stream that honours the range and the bandwidth limit. Each
 * posting path sets up WebReq, gets the request stream, writes the blocks, reads the response and
 * then parses it. A range must be set before any transfer starts.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Text;
using TelleVex.Properties;

namespace TelleVex.MiraRia
{
    public class MiraRiaDataTransferRequest : MiraRiaRequest
    {
        /// <summary>
        /// Byte offsets into the source file, where 0 in both means no range. The end is exclusive:
        /// the streamed length is RangeEndPos minus RangeStartPos, read from RangeStartPos.
        /// </summary>
        protected long RangeStartPos, RangeEndPos; // for ContentRange feature
        /// <summary>
        /// TotalDataLength is the byte count the current transfer must send. ProceedDataLength
        /// counts bytes written so far and is reset to 0 just before each send loop.
        /// </summary>
        protected long TotalDataLength, ProceedDataLength;
        /// <summary>
        /// Bytes per second read by HttpPostFileStreamRequest, where 0 means no throttling.
        /// </summary>
        protected uint bandwidthLimitBytesPerSecond = 0; // unlimit

        /// <summary>
        /// Floor for SetTransferBlockLength: a proposed minimum of 1024 or less is rejected.
        /// </summary>
        private static readonly long MinimumLimitTransferBlockLength = 1024;
        /// <summary>
        /// These block-length bounds are static, so SetTransferBlockLength replaces them together
        /// for every instance in the process.
        /// </summary>
        protected static long MinimumTransferBlockLength = 64 * 1024;
        protected static long DefaultTransferBlockLength = 512 * 1024;
        protected static long MaximumTransferBlockLength = 512 * 1024 * 1024;

        public long GetTotalDataLength()
        {
            return TotalDataLength;
        }

        public long GetProceesDataLength()
        {
            return ProceedDataLength;
        }

        /// <summary>
        /// Transfer rate limit. 0 = unlimited
        /// </summary>
        public uint BandWidthLimitBytesPerSecond
        {
            get { return bandwidthLimitBytesPerSecond; }
            set { bandwidthLimitBytesPerSecond = value; }
        }

        /// <summary>
        /// For performance test ONLY!
        /// </summary>
        public static bool SetTransferBlockLength(long minLen, long defaultLen, long maxLen)
        {
            // Accepts only minLen <= defaultLen <= maxLen with minLen above 1024. For example,
            // (2048, 4096, 8192) is applied, while (1024, …) or (4096, 2048, …) returns false and
            // leaves all three values unchanged.
            if (minLen > defaultLen || defaultLen > maxLen || minLen <= MinimumLimitTransferBlockLength)
                return false;

            MinimumTransferBlockLength = minLen;
            DefaultTransferBlockLength = defaultLen;
            MaximumTransferBlockLength = maxLen;

            return true;
        }

        /// <summary>
        /// Starts with no range and zero counters; the node and command go to the base constructor.
        /// </summary>
        public MiraRiaDataTransferRequest(NodeInfo tn, MiraRiaCommand ci) : base(tn, ci)
        {
            TotalDataLength = 0;
            ProceedDataLength = 0;
            RangeStartPos = 0;
            RangeEndPos = 0;
        }

        /// <summary>
        /// Rejects a non-empty range whose start is not before its end: (500, 500) throws, while
        /// (500, 0) means from offset 500 to the file end. It also throws once ProceedDataLength is
        /// positive. That counter is only reset when a send loop starts, so after bytes have been
        /// counted on this object the range can no longer be changed.
        /// </summary>
        public void SetTransferRange(long startPos, long endPos)
        { // conditions: 0 = no range specified
            //             |  endPos
            // start pos=0 |  tail of file
            // start pos>0 |  endpos
            if (endPos > 0 && startPos >= endPos)
                throw new InvalidOperationException("Make sure: endPos > startPos");
            if (ProceedDataLength > 0 )
                throw new InvalidOperationException("Transfer in progress");

            RangeStartPos = startPos;
            RangeEndPos = endPos;
        }

        /// <summary>
        /// True when either bound is nonzero. HttpPostFileStreamRequest writes the file length into
        /// RangeEndPos when it was 0, so after one such call this reports true.
        /// </summary>
        public bool IsSetTransferRange
        {
            get { return (RangeStartPos > 0 || RangeEndPos > 0); }
        }

        /// <summary>
        /// Raised by TransferProgressUpdate, which the file-stream loop calls after every written
        /// block.
        /// </summary>
        public event EventHandler<MiraRiaDataTransferProgressEventArgs> OnTransferProgressUpdate;

        /// <summary>
        /// Takes a snapshot of both counters in event args and sends the ratio through
        /// OnUpdateProgressMessage as a whole-number percentage text ({0:P0}). It then invokes any
        /// subscribers. Subclasses may override it.
        /// </summary>
        public virtual void TransferProgressUpdate()
        {
            MiraRiaDataTransferProgressEventArgs evArg = new MiraRiaDataTransferProgressEventArgs(ProceedDataLength, TotalDataLength);

            // RPC受信者に通知する
            this.OnUpdateProgressMessage(String.Format("{0:P0}", evArg.ProceedRatio));
            // イベントハンドラを呼び出す
            if (OnTransferProgressUpdate != null)
                OnTransferProgressUpdate(this, evArg);
        }
    }

    /// <summary>
    /// Adds the posting routines. transferBlockSize is chosen on each call: 128 KiB, unless a
    /// bandwidth limit below that shrinks it.
    /// </summary>
    public class MiraRiaDataPostRequest : MiraRiaDataTransferRequest
    {
        protected uint transferBlockSize;
        static protected readonly uint DEFAULT_TRANSFER_BLOCK_SIZE = 128 * 1024; // 128KByte

        public MiraRiaDataPostRequest(NodeInfo tn, MiraRiaCommand ci) : base(tn, ci)
        {
        }

        /// <summary>
        /// Starts a BeginWrite of count bytes from offset, then polls the wait handle every
        /// ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC. After each expired poll it checks CancelPending
        /// and takes one span off a budget that starts at rwTimeout. When either check trips, it
        /// aborts WebReq and returns Canceled or Timeout without calling EndWrite. On success it
        /// returns None after EndWrite.
        /// </summary>
        protected MiraRiaResultCode WriteToWebReqStream(Stream stream, byte[] buffer, int offset, int count)
        {
            int timeout = rwTimeout;

            // Stream.Write() will be blocked when network congestion. Using asynchronous write for timeout supervision.
            IAsyncResult writeAr = stream.BeginWrite(buffer, offset, count, NullAsyncCallback, this);

            while (!writeAr.AsyncWaitHandle.WaitOne(ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC))
            { // 進捗表示を許容できるように短い間隔で中断チェック・タイムアウトチェックを行う
                if (CancelPending)
                { // このスレッドの実行を打ち切る。ブロッキング状態にあるため、EndWriteは無しで。
                    WebReq.Abort();
                    return MiraRiaResultCode.Canceled;
                }

                // The budget drops by one poll span per expired wait, so a write that stays
                // incomplete for about rwTimeout milliseconds gives up.
                timeout -= ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC;
                if (timeout <= 0)
                {
                    WebReq.Abort();
                    return MiraRiaResultCode.Timeout;
                }
            }
            // Reached only when the write completed. EndWrite finishes the operation and lets any
            // write error surface to the caller.
            stream.EndWrite(writeAr);

            return MiraRiaResultCode.None;
        }

        /// <summary>
        /// Wraps the whole file in one multipart part: the boundary line, Content-Disposition
        /// naming dataName, an octet-stream Content-Type and a blank line, then the raw file bytes,
        /// then CRLF and the closing boundary with two trailing dashes. The whole file is read into
        /// memory.
        /// </summary>
        protected byte[] BuildMultipartFormattedFileData(string fileName, string dataName, string boundary)
        {
            byte[] formData;
            byte[] formHeader;
            String postBodyFormat = String.Format("--{0}\r\n" +
                                "Content-Disposition: form-data; name=\"{1}\"\r\n" +
                                "Content-Type: application/octet-stream\r\n\r\n", boundary, dataName);

            byte[] formFooter;
            String postBodyFooter = String.Format("\r\n--{0}--\r\n", boundary);

            int dataLen;
            // Header and footer lengths are taken from the strings. They match the ASCII bytes
            // copied below when the boundary and dataName are ASCII text.
            dataLen = postBodyFormat.Length + postBodyFooter.Length;

            byte[] fileData = File.ReadAllBytes(fileName);
            int fileLen = fileData.Length;
            dataLen += fileLen;

            formData = new byte[dataLen];
            Encoding encoding = Encoding.ASCII;

            formHeader = encoding.GetBytes(postBodyFormat);
            formFooter = encoding.GetBytes(postBodyFooter);
            // Places the header at 0, the file right after it and the footer after both. For
            // example, a 60-byte header and a 1000-byte file put the footer at offset 1060.
            formHeader.CopyTo(formData, 0);
            fileData.CopyTo(formData, formHeader.Length);
            formFooter.CopyTo(formData, formHeader.Length + fileData.Length);

            return formData;
        }

        /// <summary>
        /// 対象機のデータ更新に伴うアップロード用リクエスト(multipart/form-data)
        /// 転送範囲指定には対応しない。
        /// </summary>
        protected MiraRiaResultCode HttpPostMultipartFormattedFileRequest(string fileName, string dataName)
        {
            if (IsSetTransferRange)
                throw new NotImplementedException("Range specific is not supported for HttpPostMultipartFormattedFileRequest() method");

            // Construct Http request
            string boundary = CreateBoundaryString();
            byte[] formHeader = BuildMultipartFormattedFileData(fileName, dataName, boundary);
            if (formHeader.Length <= 0) // zero byte file
                return MiraRiaResultCode.None;

            // Construct Http request
            WebReq.ContentType = "multipart/form-data; boundary=" + boundary;

            return HttpPostDataBufferRequest(formHeader);
        }

        /// <summary>
        /// Posts an in-memory body: sets POST and ContentLength to data.Length, writes the data in
        /// slices through WriteToWebReqStream and checks CancelPending after each slice. It then
        /// reads the response and parses it. If WebReq is null, it returns None without sending. A
        /// WebException becomes resultCode through WebExceptionHandler.
        /// </summary>
        protected MiraRiaResultCode HttpPostDataBufferRequest(byte[] data)
        {
            if (WebReq == null)
                return MiraRiaResultCode.None;

            WebReq.Method = "POST";
            // 進捗表示を行うため、WebRequestのバッファリングを無効化する
            WebReq.AllowWriteStreamBuffering = false;

            // This path uses fixed 128 KiB slices and ignores the bandwidth limit.
            transferBlockSize = DEFAULT_TRANSFER_BLOCK_SIZE;
            Stream stream = null;
            System.Net.WebResponse webRes = null;
            try
            {
                TotalDataLength = data.Length;
                WebReq.ContentLength = TotalDataLength;

                // リクエスト送信用ストリームオブジェクトを取得
                MiraRiaResultCode ret = WebReqGetRequestStream(out stream);
                if (ret != MiraRiaResultCode.None)
                {
                    resultCode = ret;
                    AfterRequest();
                    return ret;
                }

                ProceedDataLength = 0;
                long sendBytesLen;

                // Example: 300 KiB of data goes out as writes of 128, 128 and 44 KiB. The int
                // casts hold because the source is a single byte array.
                while (ProceedDataLength < TotalDataLength)
                {
                    sendBytesLen = TotalDataLength - ProceedDataLength;
                    if (sendBytesLen > transferBlockSize)
                        sendBytesLen = transferBlockSize;

                    // Write
                    ret = WriteToWebReqStream(stream, data, (int)ProceedDataLength, (int)sendBytesLen);
                    if (ret != MiraRiaResultCode.None)
                    {
                        resultCode = ret;
                        AfterRequest();
                        return ret;
                    }

                    ProceedDataLength += sendBytesLen;
                    // Checked again between slices, because WriteToWebReqStream only sees
                    // cancellation while a write is still pending.
                    if (CancelPending)
                    {
                        WebReq.Abort();
                        resultCode = MiraRiaResultCode.Canceled;
                        AfterRequest();
                        return resultCode;
                    }
                }

                // Close
                stream.Close();
                // Closing ends the request body before the response is requested. Nulling the
                // reference keeps the finally block from closing it a second time.
                stream = null;

                // リクエスト送信と結果受信
                ret = WebReqGetResponse(out webRes);
                if (ret != MiraRiaResultCode.None)
                {
                    resultCode = ret;
                    AfterRequest();
                    return ret;
                }

                Stream resStream = webRes.GetResponseStream();
                try
                {
                    ret = ReadFromWebReqStreamToRawString(resStream, (int)webRes.ContentLength);
                    if (ret != MiraRiaResultCode.None)
                    {
                        resultCode = ret;
                        AfterRequest();
                        return ret;
                    }
                }
                finally
                {
                    if (resStream != null)
                        resStream.Dispose();
                }
            }
            catch (System.Net.WebException webex)
            {
                WebExceptionHandler(webex);
                AfterRequest();
                return resultCode;
            }
            finally
            { // リソース開放（詳細エラー情報などがあっても呼び出しもとに戻るべき。問題があるならresultCode & Strで判断を促す）
                if (stream != null)
                    stream.Close();

                if (webRes != null)
                    webRes.Close();
            }

            // Only a complete exchange reaches this point. A reply that ParseResultCode rejects
            // becomes AnalyzeError with the localized message.
            if (!ParseResultCode())
            {   // 応答内容がSxRPCの応答書式に従っていない
                resultString = Resources.MirariaCodeMsg_AnalyzeError;
                resultCode = MiraRiaResultCode.AnalyzeError;
            }

            AfterRequest();
            return resultCode;
        }

        /// <summary>
        /// Appends the hex of DateTime.Now.ToBinary() to a fixed prefix, so boundaries made at
        /// different clock ticks differ.
        /// </summary>
        protected static string CreateBoundaryString()
        {
            return String.Format("--------------------SXRPCDLL.{0:X}", DateTime.Now.ToBinary());
        }

        /// <summary>
        /// Opens the file read-only, letting others read but not write it during the post, and
        /// delegates to HttpPostFileStreamRequest. Any exception that escapes becomes
        /// LocalFileIOError with its message, for example a missing file or the too-large check.
        /// The file is closed in finally either way.
        /// </summary>
        protected MiraRiaResultCode HttpPostFileRequest(string fileName)
        {
            FileStream fs = null;
            try
            {
                // ファイルのオープンは強めのオプションで行う
                fs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                return HttpPostFileStreamRequest(fs);
            }
            catch (Exception fex)
            {
                resultString = fex.Message;
                resultCode = MiraRiaResultCode.LocalFileIOError;
                return resultCode;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// Streams srcFs, or its set range, to WebReq in transferBlockSize blocks, optionally
        /// preceded by a T= target line. It raises progress after each block and sleeps between
        /// blocks to keep to the bandwidth limit. If WebReq is null, it returns None without
        /// sending.
        /// </summary>
        protected MiraRiaResultCode HttpPostFileStreamRequest(FileStream srcFs)
        {
            if (WebReq == null)
                return MiraRiaResultCode.None;

            WebReq.Method = "POST";
            // 転送速度表示を行うため、WebRequestのバッファリングを無効化する
            WebReq.AllowWriteStreamBuffering = false;
            // 帯域制限されている場合は1秒毎の帯域制限を厳密に適用するためウエイトを挿入する。
            int sleepMsecForEachBlock;

            // 転送サイズ=128KByte (=131072)
            if (bandwidthLimitBytesPerSecond > 0)
            {
                // Below one default block per second, each block becomes the whole per-second
                // allowance and one block is sent per second. For example, 65536 B/s gives 64 KiB
                // blocks every 1000 ms.
                if (bandwidthLimitBytesPerSecond < DEFAULT_TRANSFER_BLOCK_SIZE)
                {
                    sleepMsecForEachBlock = 1000;
                    transferBlockSize = bandwidthLimitBytesPerSecond;
                }
                else
                {
                    // Otherwise the interval is 1000 ms divided by blocks per second, truncated.
                    // For example, 262144 B/s is 2 blocks per second, giving 500 ms per 128 KiB
                    // block, and 200000 B/s gives 655 ms.
                    sleepMsecForEachBlock = (int)(1000.0 / ((double)bandwidthLimitBytesPerSecond / DEFAULT_TRANSFER_BLOCK_SIZE));
                    transferBlockSize = DEFAULT_TRANSFER_BLOCK_SIZE;
                }
            }
            else
            {
                sleepMsecForEachBlock = 0;
                transferBlockSize = DEFAULT_TRANSFER_BLOCK_SIZE;
            }

            // アップロード対象がマルチキャストの対象のみだった場合
            // マルチキャスト群に渡すPOSTデータをここで準備する
            // Set not only <N>, set <T> for backward compatible.
            int extraHeaderMessageLen = 0;
            byte[] extraHeaderMsg = null;
            // Only for a request with multiple targets and a non-empty target list. The body then
            // starts with T=, then each MAC without separators followed by a space, then a
            // newline. These bytes count toward ContentLength but not TotalDataLength, so progress
            // covers the file data only.
            if (targetType == TargetType.Multiple && MTargets.Count > 0)
            {
                StringBuilder strb = new StringBuilder(448);
                strb.Append("T=");
                foreach (MacAddress mac in MTargets)
                {
                    strb.Append(mac.ToStringWithoutSeparator());
                    strb.Append(' ');
                }
                strb.AppendLine();
                extraHeaderMsg = Encoding.ASCII.GetBytes(strb.ToString());
                extraHeaderMessageLen = extraHeaderMsg.Length;
            }

            Stream stream = null;
            System.Net.WebResponse webRes = null;
            try
            {
                if (RangeStartPos > 0)
                {   // Specific offset is designated
                    srcFs.Seek(RangeStartPos, SeekOrigin.Begin);
                }

                if (RangeEndPos == 0)
                {   // Transfer from File tail if start & end position is not specified
                    // The 4 GiB cap is checked only when no end was given. Its exception is not an
                    // IOException, so it escapes this method, and HttpPostFileRequest reports it
                    // as LocalFileIOError.
                    if (srcFs.Length > 0xffffffffL) // 4 GByte size limit
                        throw new System.IO.InvalidDataException("File is too large");
                    RangeEndPos = srcFs.Length;
                }
                // Example: start 1000 with no end on a 5000-byte file sets RangeEndPos to 5000 and
                // sends 4000 bytes from offset 1000.
                TotalDataLength = RangeEndPos - RangeStartPos;
                WebReq.ContentLength = TotalDataLength + extraHeaderMessageLen;

                // リクエスト送信用ストリームオブジェクトを取得
                MiraRiaResultCode ret = WebReqGetRequestStream(out stream);
                if (ret != MiraRiaResultCode.None)
                {
                    resultCode = ret;
                    AfterRequest();
                    return ret;
                }

                // 送り出すデータのバッファ
                byte[] sendData = new byte[transferBlockSize];

                if (extraHeaderMessageLen > 0)
                {   // Add custom additional HTTP header body
                    ret = WriteToWebReqStream(stream, extraHeaderMsg);
                    if (ret != MiraRiaResultCode.None)
                    {
                        resultCode = ret;
                        AfterRequest();
                        return ret;
                    }
                }

                // スリープ時間を算定するためのストップウォッチを用意
                Stopwatch sw = new Stopwatch();

                ProceedDataLength = 0;
                long sendBytesLen;

                while (ProceedDataLength < TotalDataLength)
                {
                    // Restarted for every block, so the elapsed time covers only that block's
                    // read, write and progress report.
                    sw.Restart();

                    sendBytesLen = TotalDataLength - ProceedDataLength;
                    if (sendBytesLen > transferBlockSize)
                        sendBytesLen = transferBlockSize;

                    // File Read. The file ending before the range does is a file IO failure.
                    sendBytesLen = srcFs.Read(sendData, 0, (int)sendBytesLen);
                    // A zero-byte read before TotalDataLength is reached throws
                    // EndOfStreamException, an IOException, which the catch below turns into
                    // SendFailure. A short nonzero read just advances by the bytes actually read.
                    if (sendBytesLen == 0)
                        throw new System.IO.EndOfStreamException();

                    // Write
                    ret = WriteToWebReqStream(stream, sendData, 0, (int)sendBytesLen);
                    if (ret != MiraRiaResultCode.None)
                    {
                        resultCode = ret;
                        AfterRequest();
                        return ret;
                    }

                    ProceedDataLength += sendBytesLen;
                    // Progress is reported before the cancel check, so subscribers see the last
                    // block even when the transfer is then cancelled.
                    TransferProgressUpdate();

                    sw.Stop();

                    if (CancelPending)
                    {
                        WebReq.Abort();
                        resultCode = MiraRiaResultCode.Canceled;
                        AfterRequest();
                        return resultCode;
                    }

                    // 帯域制限が有る場合は、スリープロジックを適用する
                    if (sleepMsecForEachBlock > 0 && sw.ElapsedMilliseconds < sleepMsecForEachBlock)
                        Thread.Sleep(sleepMsecForEachBlock - (int)sw.ElapsedMilliseconds);
                }

                // Close
                stream.Dispose();
                // Disposing ends the request body before the response is requested. Nulling the
                // reference prevents a second dispose in finally.
                stream = null;

                // リクエスト送信
                ret = WebReqGetResponse(out webRes);
                if (ret != MiraRiaResultCode.None)
                {
                    resultCode = ret;
                    AfterRequest();
                    return ret;
                }

                // 結果受信
                Stream resStream = webRes.GetResponseStream();
                try
                {
                    ret = ReadFromWebReqStreamToRawString(resStream, (int)webRes.ContentLength);
                    if (ret != MiraRiaResultCode.None)
                    {
                        resultCode = ret;
                        AfterRequest();
                        return ret;
                    }
                }
                finally
                {
                    if (resStream != null)
                        resStream.Dispose();
                }
            }
            catch (System.Net.WebException webEx)
            {
                WebExceptionHandler(webEx);
                AfterRequest();
                return resultCode;
            }
            catch (System.IO.IOException ioex) // Browser aborted 
            {
                resultString = ioex.Message;
                rawResultString = resultString;
                resultCode = MiraRiaResultCode.SendFailure;
                AfterRequest();
                return resultCode;
            }
            finally
            { // リソース開放（詳細エラー情報などがあっても呼び出しもとに戻るべき。問題があるならresultCode & Strで判断を促す）
                if (stream != null)
                    stream.Dispose();

                if (webRes != null)
                    webRes.Close();
            }

            if (!ParseResultCode())
            {   // 応答内容がSxRPCの応答書式に従っていない
                resultString = Resources.MirariaCodeMsg_AnalyzeError;
                resultCode = MiraRiaResultCode.AnalyzeError;
            }

            AfterRequest();
            return resultCode;
        }
    }
}
