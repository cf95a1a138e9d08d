/*
 * Builds the HTTP requests sent to a MiraRia node: uploading files and firmware, committing
 * firmware, sending video control commands, writing, reading and listing remote files.
 * MiraRiaDataTransferRequest adds a byte range and progress counters on top of MiraRiaRequest, and
 * raises a progress event with MiraRiaDataTransferProgressEventArgs. Each concrete request's
 * Request calls BuildRequestObject first and returns its resultCode if that fails; only then does
 * it call an HTTP helper of the base class. WriteAllFile sends a local file as a series of ranged
 * WriteFile requests, forwarding their progress and cancellation, and sizes each block from the
 * previous block's elapsed time. The block length limits are static, so SetTransferBlockLength
 * changes them for every instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using TelleVex.Utilities;
using System.Diagnostics;
using TelleVex.Properties;

namespace TelleVex.MiraRia
{
    /// <summary>
    /// Base for requests that move a byte range and report progress; ProceedDataLength counts bytes
    /// done against TotalDataLength, and subclasses update both and call TransferProgressUpdate.
    /// </summary>
    public class MiraRiaDataTransferRequest : MiraRiaRequest
    {
        /// <summary>
        /// Hard floor for the configurable limits below; SetTransferBlockLength rejects any minimum
        /// at or below this 1 KiB value.
        /// </summary>
        static private readonly long MinimumLimitTransferBlockLength = 1 * 1024;
        /// <summary>
        /// Static, so these three limits are shared by all transfer requests; WriteAllFile starts
        /// at the default and keeps each doubling or halving step within the minimum and maximum.
        /// </summary>
        static protected long MinimumTransferBlockLength = 64 * 1024;
        static protected long DefaultTransferBlockLength = 512 * 1024;
        static protected long MaximumTransferBlockLength = 512 * 1024 * 1024;

        /// <summary>
        /// A range of 0 to 0 means no range was set; see IsSetTransferRange.
        /// </summary>
        protected long RangeStartPos;
        protected long RangeEndPos;
        protected long TotalDataLength;
        protected long ProceedDataLength;
        /// <summary>
        /// Zero means no limit: ResetTransferBlockLength in WriteAllFile only caps the block length
        /// when this is above zero.
        /// </summary>
        protected uint bandwidthLimitBytesPerSecond;

        public long GetTotalDataLength() { return TotalDataLength; }
        public long GetProceesDataLength() { return ProceedDataLength; }
        public uint BandWidthLimitBytesPerSecond
        {
            get { return bandwidthLimitBytesPerSecond; }
            set { bandwidthLimitBytesPerSecond = value; }
        }
        static public bool SetTransferBlockLength(long minLen, long defaultLen, long maxLen)
        {
            // minLen must be strictly greater than 1024, and the three values must not decrease.
            // For example, (65536, 524288, 1048576) is accepted, while (1024, 524288, 1048576) or
            // (65536, 1048576, 524288) returns false and leaves the current limits as they were.
            if (minLen > defaultLen || defaultLen > maxLen || minLen <= MinimumLimitTransferBlockLength)
            {
                return false;
            }
            MinimumTransferBlockLength = minLen;
            DefaultTransferBlockLength = defaultLen;
            MaximumTransferBlockLength = maxLen;
            return true;
        }

        public MiraRiaDataTransferRequest(NodeInfo tn, MiraRiaCommand ci) : base(tn, ci) 
        {
            TotalDataLength = 0;
            ProceedDataLength = 0;
            RangeStartPos = 0;
            RangeEndPos = 0;
        }

        public void SetTransferRange(long startPos, long endPos)
        {
            // The ordering check only applies when endPos is positive, so an endPos of 0 or less
            // is accepted with any startPos.
            if (endPos > 0 && startPos >= endPos)
            {
                throw new InvalidOperationException("Make sure: endPos > startPos");
            }
            // The range can only change before any bytes are counted; once ProceedDataLength is
            // above zero the call throws.
            if (ProceedDataLength > 0)
            {
                throw new InvalidOperationException("Transfer in progress");
            }
            RangeStartPos = startPos;
            RangeEndPos = endPos;
        }

        public bool IsSetTransferRange
        {
            get { return (RangeStartPos > 0) || (RangeEndPos > 0); }
        }

        public event EventHandler<MiraRiaDataTransferProgressEventArgs> OnTransferProgressUpdate;
        /// <summary>
        /// Builds the event args from the current counters, sends the ratio as a whole-number
        /// percentage string through OnUpdateProgressMessage, then raises OnTransferProgressUpdate
        /// if anyone subscribed. With 250 of 1000 bytes done the message is 25 percent, formatted
        /// for the current culture.
        /// </summary>
        public virtual void TransferProgressUpdate()
        {
            MiraRiaDataTransferProgressEventArgs prgArg = new MiraRiaDataTransferProgressEventArgs(ProceedDataLength, TotalDataLength);
            this.OnUpdateProgressMessage(string.Format("{0:P0}", prgArg.ProceedRatio));
            if (OnTransferProgressUpdate != null)
            {
                OnTransferProgressUpdate(this, prgArg);
            }
        }

    }

    public class MiraRiaDataTransferProgressEventArgs : EventArgs
    {
        public long TotalBytes;
        public long ProceedBytes;
        public double ProceedRatio
        {
            // Returns 0.0 when either count is zero, which also avoids dividing by a zero total;
            // otherwise it is done/total, for example 250/1000 gives 0.25.
            get { return (TotalBytes == 0 || ProceedBytes == 0) ? 0.0 : (double)ProceedBytes / TotalBytes; }
        }
        public MiraRiaDataTransferProgressEventArgs(long proceedBytes, long totalBytes)
        {
            ProceedBytes = proceedBytes;
            TotalBytes = totalBytes;
        }
    }

    /// <summary>
    /// Post(upload) local existing file.
    /// </summary>
    public class UploadFile : MiraRiaDataPostRequest
    {
        protected string filename;
        protected string dataname;
        protected string description;

        /// <summary>
        /// The type picks the form part name sent with the file and a localized description built
        /// from a file-type resource and the file name; any type not listed throws
        /// ArgumentException.
        /// </summary>
        public UploadFile(NodeInfo ni, UploadFileType type, string filename)
            : base(ni, MiraRiaCommand.UploadFile)
        {
            this.filename = filename;
            switch (type)
            {
                case UploadFileType.SystemFirmware:
                    this.dataname = "SYSTEM/FIRMWARE";
                    this.description = string.Format(Resources.MirariaCmd_UploadFile, Resources.Filetype_Firmware, filename);
                    break;
                case UploadFileType.ImageStartup:
                    this.dataname = "IMAGE/STARTUP";
                    this.description = string.Format(Resources.MirariaCmd_UploadFile, Resources.Filetype_StartupImage, filename);
                    break;
                case UploadFileType.ImageNoSignal:
                    this.dataname = "IMAGE/NOSIGNAL";
                    this.description = string.Format(Resources.MirariaCmd_UploadFile, Resources.Filetype_NosignalImage, filename);
                    break;
                case UploadFileType.ImageMaintenance:
                    this.dataname = "IMAGE/MAINTE";
                    this.description = string.Format(Resources.MirariaCmd_UploadFile, Resources.Filetype_MaintenanceModeImage, filename);
                    break;
                default:
                    throw new ArgumentException("Upload file type is wrong.");
            }
        }

        public override MiraRiaResultCode Request()
        {
            // A null filename is reported as DataBodyMissing before any request object is built.
            if (filename == null)
            {
                resultString = "Data is empty. File not loaded.";
                return MiraRiaResultCode.DataBodyMissing;
            }
            try
            {
                if (BuildRequestObject() == false)
                {
                    return resultCode;
                }
                // The file is sent as multipart form data under the part name chosen in the
                // constructor.
                return HttpPostMultipartFormattedFileRequest(filename, dataname);
            }
            catch (Exception ex)
            {
                resultString = ex.Message;
                return MiraRiaResultCode.LocalFileIOError;
            }
        }

        public override String GetCommandDescription()
        {
            return description;
        }
    }

    public class VideoControl : MiraRiaRequest
    {
        /// <summary>
        /// ASCII command text ending in CR LF; the constructor sets it according to the subcommand.
        /// </summary>
        protected byte[] controlCmd;

        private string cmdDescription = "VideoControlCommand";

        /// <summary>
        /// An unknown subcommand throws ArgumentException, so a constructed instance always has a
        /// command body and a description.
        /// </summary>
        public VideoControl(NodeInfo ni, VideoControlSubcommand subCmd)
            : base(ni, MiraRiaCommand.VideoControl)
        {
            switch (subCmd)
            {
                case VideoControlSubcommand.StartAutoAdjust:
                    this.cmdDescription = Resources.MirariaCmd_VideoControl_VideoConfiguration;
                    this.controlCmd = Encoding.ASCII.GetBytes("STARTAUTOADJUST\r\n");
                    break;
                case VideoControlSubcommand.StartMaintenanceMode:
                    this.cmdDescription = Resources.MirariaCmd_VideoControl_MaintenanceModeStart;
                    this.controlCmd = Encoding.ASCII.GetBytes("STARTMAINTENANCEMODE\r\n");
                    break;
                case VideoControlSubcommand.StopMaintenanceMode:
                    this.cmdDescription = Resources.MirariaCmd_VideoControl_MaintenanceModeStop;
                    this.controlCmd = Encoding.ASCII.GetBytes("STOPMAINTENANCEMODE\r\n");
                    break;
                default:
                    throw new ArgumentException("Wrong SubCommand");
            }
        }

        public override MiraRiaResultCode Request()
        {
            if (controlCmd == null || controlCmd.Length == 0)
            {
                throw new InvalidOperationException("SetSubCommand first!");
            }

            if (BuildRequestObject() == false)
            {
                return resultCode;
            }
            // The content type is set on WebReq after BuildRequestObject has returned true, and
            // then the command bytes are posted.
            WebReq.ContentType = "text/plain";
            return HttpPostRequest(controlCmd);
        }

        public override String GetCommandDescription()
        {
            return cmdDescription;
        }
    }

    public class WriteFile : MiraRiaDataPostRequest
    {
        protected string localSrcFilename;
        protected string remoteDstPathname;

        public WriteFile(NodeInfo ni, string localSourceFilename, string remoteDestinationPathname)
            : base(ni, MiraRiaCommand.WriteFile)
        {
            this.localSrcFilename = localSourceFilename;
            this.remoteDstPathname = remoteDestinationPathname;
        }

        /// <summary>
        /// Sends the local file to remoteDstPathname. The form-style body header names the escaped
        /// destination path and, when both range ends are above zero, the byte range. A destination
        /// of "a b/c" with range 100 to 200 gives F=a%20b%2Fc&amp;R=100-200.
        /// </summary>
        public override MiraRiaResultCode Request()
        {
            try
            {
                String httpBodyHeader;
                // Both ends must be positive for the range to be sent; a range that starts at 0 is
                // sent without the R part.
                if (RangeStartPos > 0 && RangeEndPos > 0)
                {
                    httpBodyHeader = String.Format("F={0}&R={1}-{2}", Uri.EscapeDataString(remoteDstPathname), RangeStartPos, RangeEndPos);
                }
                else
                {
                    httpBodyHeader = "F=" + Uri.EscapeDataString(remoteDstPathname);
                }

                if (BuildRequestObject(httpBodyHeader) == false)
                {
                    return resultCode;
                }
                return HttpPostFileRequest(localSrcFilename);
            }
            catch (Exception ex)
            {
                resultString = ex.Message;
                return MiraRiaResultCode.LocalFileIOError;
            }
        }

        public override String GetCommandDescription()
        {
            return string.Format(Resources.MirariaCmd_WriteFile, localSrcFilename, remoteDstPathname);
        }
    }

    public class GetFileList : MiraRiaRequest
    {
        protected string pathName;

        /// <summary>
        /// Holds the result of the last Request call; it is reset to an empty array at the start of
        /// each call, so callers never see entries from an earlier listing.
        /// </summary>
        public SxFileInfo[] Files;

        public GetFileList(NodeInfo ni)
            : base(ni, MiraRiaCommand.GetFileList)
        {
            Files = new SxFileInfo[0];
        }

        public override MiraRiaResultCode Request()
        {
            Files = new SxFileInfo[0];
            // Without a path set through SetPathName, the request is built with no body header;
            // with a path, it sends F= and the escaped path.
            if (pathName == null)
            {
                if (BuildRequestObject() == false)
                {
                    return resultCode;
                }
            }
            else
            {
                string httpBodyHeader = "F=" + Uri.EscapeDataString(pathName);
                if (BuildRequestObject(httpBodyHeader) == false)
                {
                    return resultCode;
                }
            }
            return HttpGetRequest();
        }

        public void SetPathName(string path)
        {
            pathName = path;
        }

        /// <summary>
        /// Parses one tab-separated listing line. Field 0 starts with F for a file or D for a
        /// directory, field 1 is the name, field 2 the size, and field 4 the timestamp. An optional
        /// field 5 is a SHA-1 hash and an optional field 6 is the hash time. Field 3 is not read.
        /// Lines with fewer than five fields, or any other type letter, yield null and are skipped.
        /// </summary>
        private SxFileInfo ParseLine(string line)
        {

            char[] seperator = { '\t' };

            String[] word = line.Split(seperator);

            if (word.Length < 5)
            {
                return null;
            }

            var item = new SxFileInfo();
            if (word[0][0] == 'F')
            {
                item.Type = SxFileType.Normal;
            }
            else if (word[0][0] == 'D')
            {
                item.Type = SxFileType.Directory;
            }
            else
            {
                return null;
            }
            item.Name = word[1];
            long l = 0;
            // A size that does not parse leaves l at 0, so the item is still listed with size 0.
            long.TryParse(word[2], out l);
            item.Size = l;
            DateTime createDate;
            if (DateTime.TryParse(word[4], out createDate))
            {
                item.Timestamp = createDate;
            }
            else
            {
                item.Timestamp = DateTime.MinValue;
            }
            // The hash is stored in upper case only if Sha1hashUtil accepts its format; the hash
            // time is read only when such a hash is present.
            if (word.Length >= 6 && Utilities.Sha1hashUtil.IsValidFormat(word[5]))
            {
                item.Hash = word[5].ToUpper();
                if (word.Length >= 7)
                {
                    if (DateTime.TryParse(word[6], out createDate))
                    {
                        item.HashCalculateTime = createDate;
                    }
                    else
                    {
                        // A hash time that does not parse is replaced with the current local time,
                        // not with MinValue as the timestamp is.
                        item.HashCalculateTime = DateTime.Now;
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// Splits the raw response on line feeds and keeps each line ParseLine accepts. For
        /// example, a response with a file line, a directory line and an empty trailing line gives
        /// two entries. If no line parses, Files stays the empty array set in Request, and the
        /// method still returns true.
        /// </summary>
        protected override bool AfterReceiveResult()
        {
            char[] seperator = { '\n' };

            String[] lines = rawResultString.Split(seperator);

            List<SxFileInfo> items = new List<SxFileInfo>();

            foreach (var line in lines)
            {
                var item = ParseLine(line);
                if (item != null)
                {
                    items.Add(item);
                }
            }
            if (items.Count > 0)
            {
                Files = items.ToArray();
            }
            return true;
        }

        public override String GetCommandDescription()
        {
            return Resources.MirariaCmd_GetFileList;
        }
    }

    public class UploadFirmware : MiraRiaDataPostRequest
    {
        protected string filename;

        public UploadFirmware(NodeInfo ni, string filename)
            : base(ni, MiraRiaCommand.UploadFirmware)
        {
            this.filename = filename;
        }

        public override MiraRiaResultCode Request()
        {
            try
            {
                if (BuildRequestObject() == false)
                {
                    return resultCode;
                }
                return HttpPostFileRequest(filename);
            }
            catch (Exception ex)
            {
                resultString = ex.Message;
                return MiraRiaResultCode.LocalFileIOError;
            }
        }

        public override bool IsMultipleTargetSupport()
        {
            // Multiple targets are supported only when the node's version is higher than this
            // threshold, as judged by MirariaVersionConverter.
            if (MirariaVersionConverter.IsHigherVersion(this.Node.MiraRiaVersion, 0x00020001))
            {
                return true;
            }
            return false;
        }

        public override String GetCommandDescription()
        {
            return string.Format(Resources.MirariaCmd_UploadFirmware, filename);
        }
    }

    public class CommitFirmware : MiraRiaDataPostRequest
    {
        public CommitFirmware(NodeInfo ni)
            : base(ni, MiraRiaCommand.CommitFirmware)
        {
        }

        /// <summary>
        /// The body comes from BuildMultipleTargetRequestBody, and IsMultipleTargetSupport returns
        /// true for every node.
        /// </summary>
        public override MiraRiaResultCode Request()
        {
            if (BuildRequestObject() == false)
            {
                return resultCode;
            }
            return HttpPostRequest(BuildMultipleTargetRequestBody());
        }

        public override bool IsMultipleTargetSupport()
        {
            return true;
        }

        public override string GetCommandDescription()
        {
            return Resources.MirariaCmd_CommitFirmware;
        }
    }
    /// <summary>
    /// Writes a whole local file to a remote path by sending it in consecutive ranged WriteFile
    /// requests. Progress is tracked across blocks, and the size of the next block follows how long
    /// the last one took.
    /// </summary>
    public class WriteAllFile : MiraRiaDataTransferRequest
    {
        protected string filename;
        protected string dstPath;
        protected long blockLength;
        /// <summary>
        /// Offset of the block being sent; added to the sub-request's own byte count to give
        /// file-wide progress.
        /// </summary>
        private long proceedDataBase;

        /// <summary>
        /// Guards writeFileReq, so CancelRequest, which may run on another thread, never cancels a
        /// sub-request that is being created or cleared.
        /// </summary>
        private Object subRequestLockobj;
        private WriteFile writeFileReq;

        public String GetLocalFilename()
        {
            return filename;
        }
        public String GetRemoteFilename()
        {
            return dstPath;
        }

        public WriteAllFile(NodeInfo ni, string filename, string dstPath)
            : base(ni, MiraRiaCommand.WriteAllFile)
        {
            this.filename = filename;
            this.dstPath = dstPath;
            subRequestLockobj = new Object();
        }

        /// <summary>
        /// Starts from the default block length, but caps it at the bytes the bandwidth limit
        /// allows in 60 percent of rwTimeout, divided by 1000 and truncated to whole units. With
        /// rwTimeout 30000, 30000 * 0.6 / 1000 gives 18; a limit of 10000 bytes per second then
        /// makes the block 180000, which is below the default 524288.
        /// </summary>
        protected virtual void ResetTransferBlockLength()
        {
            int blockShrinkTimeout = (int)(rwTimeout * 0.6 / 1000);
            if (BandWidthLimitBytesPerSecond > 0 && BandWidthLimitBytesPerSecond * blockShrinkTimeout < DefaultTransferBlockLength)
            {
                this.blockLength = BandWidthLimitBytesPerSecond * blockShrinkTimeout;
            }
            else
            {
                this.blockLength = DefaultTransferBlockLength;
            }
        }

        public override MiraRiaResultCode Request()
        {
            var finfo = new FileInfo(filename);
            // The total comes from the local file's length when Request starts; the loop runs
            // until ProceedDataLength reaches it.
            TotalDataLength = finfo.Length;

            proceedDataBase = 0;

            CancelPending = false;

            ResetTransferBlockLength();

            Stopwatch sw = new Stopwatch();
            while (ProceedDataLength < TotalDataLength)
            {
                long newRangeEndPos;
                // Each block ends blockLength past the current position, or at the end of the
                // file. With a total of 1200000 and blocks of 524288, the ranges are 0 to 524288,
                // 524288 to 1048576, and 1048576 to 1200000.
                if ((TotalDataLength - ProceedDataLength) > blockLength)
                {
                    newRangeEndPos = ProceedDataLength + blockLength;
                }
                else
                {
                    newRangeEndPos = TotalDataLength;
                }
                sw.Restart();

                lock (subRequestLockobj)
                {
                    // A new WriteFile is made for each block with the same bandwidth limit. Its
                    // progress event is hooked while the lock is held, so a concurrent cancel sees
                    // either no sub-request or a fully set-up one.
                    writeFileReq = new WriteFile(Node, filename, dstPath);
                    writeFileReq.BandWidthLimitBytesPerSecond = bandwidthLimitBytesPerSecond;
                    proceedDataBase = ProceedDataLength;
                    writeFileReq.SetTransferRange(proceedDataBase, newRangeEndPos);
                    writeFileReq.OnTransferProgressUpdate += writeFileReq_OnTransferProgressUpdate;
                }
                // Runs outside the lock, so CancelRequest can take the lock and cancel this
                // sub-request while it is still sending.
                this.resultCode = writeFileReq.Request();

                sw.Stop();

                // Unhooked right after the call, so progress from this sub-request never counts
                // toward a later block.
                writeFileReq.OnTransferProgressUpdate -= writeFileReq_OnTransferProgressUpdate;

                long proceedBytes = writeFileReq.GetProceesDataLength();

                // Only a successful block moves the position forward by the bytes the sub-request
                // reports. On failure the position goes back to the block's start and the block
                // length is reset before the failure code is returned.
                if (resultCode == MiraRiaResultCode.OK)
                {
                    ProceedDataLength = proceedBytes + proceedDataBase;
                }
                else
                {
                    // retry from least bytes
                    ProceedDataLength = proceedDataBase;

                    this.ResetTransferBlockLength();
                }

                this.rawResultString = writeFileReq.RawResultString;

                lock (subRequestLockobj)
                {
                    writeFileReq = null;
                }

                if (this.resultCode != MiraRiaResultCode.OK)
                {
                    // stop copying.
                    return this.resultCode;
                }
                // Cancellation is checked only between blocks, after a block has finished
                // successfully.
                if (CancelPending == true)
                {
                    return MiraRiaResultCode.Canceled;
                }
                // set next copying block length
                double ms = sw.Elapsed.TotalMilliseconds;
                if (ms < rwTimeout / 4 && blockLength < MaximumTransferBlockLength)
                {
                    blockLength = blockLength * 2;
                }
                else if (ms > rwTimeout / 2 && blockLength > MinimumTransferBlockLength)
                {
                    blockLength = blockLength / 2;
                }
            }
            return this.resultCode;
        }

        /// <summary>
        /// The sub-request reports bytes within its own block; adding the block's offset turns that
        /// into file-wide progress before this request raises its own event.
        /// </summary>
        private void writeFileReq_OnTransferProgressUpdate(object sender, MiraRiaDataTransferProgressEventArgs e)
        {
            ProceedDataLength = e.ProceedBytes + proceedDataBase;
            TransferProgressUpdate();
        }

        public override String GetCommandDescription()
        {
            return string.Format(Resources.MirariaCmd_WriteAllFile, filename, dstPath);
        }

        /// <summary>
        /// Cancels the running sub-request under the lock so writeFileReq cannot be replaced or
        /// cleared during the call, then runs the base cancel as well.
        /// </summary>
        public override bool CancelRequest()
        {
            lock (subRequestLockobj)
            {
                if (writeFileReq != null)
                {
                    writeFileReq.CancelRequest();
                }
            }
            return base.CancelRequest();
        }
    }

    public class ReadFile : MiraRiaDataGetRequest
    {
        protected string localDstFilename;
        protected string remoteSrcPath;

        public ReadFile(NodeInfo ni, string localDestinationFilename, string remoteSourcePathname)
            : base(ni, MiraRiaCommand.ReadFile)
        {
            localDstFilename = localDestinationFilename;
            remoteSrcPath = remoteSourcePathname;
        }

        public override MiraRiaResultCode Request()
        {
            try
            {
                string httpBodyHeader;
                // Unlike WriteFile, a range is sent when either end is above zero, so start 0 and
                // end 4096 sends F=escaped path&R=0-4096.
                if (RangeStartPos > 0 || RangeEndPos > 0)
                {
                    httpBodyHeader = String.Format("F={0}&R={1}-{2}", Uri.EscapeDataString(remoteSrcPath), RangeStartPos, RangeEndPos);
                }
                else
                {
                    httpBodyHeader = "F=" + Uri.EscapeDataString(remoteSrcPath);
                }

                if (BuildRequestObject(httpBodyHeader) == false)
                {
                    return resultCode;
                }
                // The response body is saved to localDstFilename; exceptions while building,
                // sending or saving are reported as LocalFileIOError with their message.
                return HttpGetRequestAndSaveToLocalfile(localDstFilename);
            }
            catch (Exception ex)
            {
                resultString = ex.Message;
                return MiraRiaResultCode.LocalFileIOError;
            }
        }

        public override String GetCommandDescription()
        {
            return string.Format(Resources.MirariaCmd_ReadFile, remoteSrcPath, localDstFilename);
        }
    }
}
