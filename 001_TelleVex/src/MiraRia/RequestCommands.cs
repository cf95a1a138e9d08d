using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using TelleVex.Utilities;
using TelleVex.Properties;

namespace TelleVex.MiraRia
{
    /// <summary>
    /// Implements UploadFile command
    /// </summary>
    public class UploadFile : MiraRiaDataPostRequest
    {
        protected string filename;
        protected string dataname;

        protected string description;

        /// <summary>
        /// Constructor for UploadFile command
        /// </summary>
        /// <param name="ni">Target node information (include IP address and MiraRia API port)</param>
        /// <param name="type">Upload file type</param>
        /// <param name="filename">Path for file to be uploaded</param>
        public UploadFile(NodeInfo ni, UploadFileType type, string filename)
            : base(ni, MiraRiaCommand.UploadFile)
        {
            this.filename = filename;
            // The type decides the data name sent with the multipart upload. Unlisted values,
            // including out-of-range casts, throw ArgumentException.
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
                    throw new System.ArgumentException("Upload file type is wrong.");
            }
        }

        /// <summary>
        /// Send request for UploadFile
        /// </summary>
        /// <returns>MiraRiaResultCode</returns>
        public override MiraRiaResultCode Request()
        {
            // A null filename is rejected before a request object is built.
            if (filename == null)
            {
                this.resultString = "Data is empty. File not loaded.";
                return MiraRiaResultCode.DataBodyMissing;
            }

            try
            {
                if (!BuildRequestObject())
                {
                    return resultCode;
                }

                return HttpPostMultipartFormattedFileRequest(this.filename, this.dataname);
            }
            catch (System.Exception ex)
            {
                // Any exception from building or posting, not only local file errors, is reported
                // as LocalFileIOError. Its message goes into resultString.
                resultString = ex.Message;
                return MiraRiaResultCode.LocalFileIOError;
            }

        }

        /// <summary>
        /// Get description of command
        /// </summary>
        /// <returns>Description of command</returns>
        public override string GetCommandDescription()
        {
            return this.description;
        }
    }

    /// <summary>
    /// Implements VideoControl command
    /// </summary>
    public class VideoControl : MiraRiaRequest
    {
        protected byte[] controlCmd = null;

        private string cmdDescription = "VideoControlCommand";

        /// <summary>
        /// Constructor for VideoControl command
        /// </summary>
        /// <param name="ni">Target node information (include IP address and MiraRia API port)</param>
        /// <param name="subCmd">IO control mode after execution</param>
        public VideoControl(NodeInfo ni, VideoControlSubcommand subCmd) : base(ni, MiraRiaCommand.VideoControl)
        {
            // Any subcommand not listed here, including an out-of-range cast value, throws in the
            // constructor. No instance is created without a command.
            switch (subCmd)
            {
                case VideoControlSubcommand.StartAutoAdjust:
                    this.cmdDescription = Resources.MirariaCmd_VideoControl_VideoConfiguration;
                    // Each subcommand is sent as a single ASCII line ending in CRLF.
                    controlCmd = System.Text.Encoding.ASCII.GetBytes("STARTAUTOADJUST\r\n");
                    break;
                case VideoControlSubcommand.StartMaintenanceMode:
                    this.cmdDescription = Resources.MirariaCmd_VideoControl_MaintenanceModeStart;
                    controlCmd = System.Text.Encoding.ASCII.GetBytes("STARTMAINTENANCEMODE\r\n");
                    break;
                case VideoControlSubcommand.StopMaintenanceMode:
                    this.cmdDescription = Resources.MirariaCmd_VideoControl_MaintenanceModeStop;
                    controlCmd = System.Text.Encoding.ASCII.GetBytes("STOPMAINTENANCEMODE\r\n");
                    break;
                default:
                    throw new System.ArgumentException("Wrong SubCommand");
            }
        }

        /// <summary>
        /// Send request for VideoControl
        /// </summary>
        /// <returns>MiraRiaResultCode</returns>
        public override MiraRiaResultCode Request()
        {
            if (controlCmd == null || controlCmd.Length <= 0)
            {
                throw new System.InvalidOperationException("SetSubCommand first!");
            }

            if (!BuildRequestObject())
            {
                return resultCode;
            }

            // The content type is set after BuildRequestObject, because WebReq is only available
            // once that call succeeds.
            this.WebReq.ContentType = "text/plain";

            return HttpPostRequest(this.controlCmd);
        }

        /// <summary>
        /// Get description of command
        /// </summary>
        /// <returns>Description of command</returns>
        public override string GetCommandDescription()
        {
            return this.cmdDescription;
        }
    }

    /// <summary>
    /// Implements WriteFile command
    /// </summary>
    public class WriteFile : MiraRiaDataPostRequest
    {
        protected string localSrcFilename;
        protected string remoteDstPathname;

        /// <summary>
        /// Constructor for WriteFile command
        /// </summary>
        /// <param name="ni">Target node information (include IP address and MiraRia API port)</param>
        /// <param name="localSourceFilename">Path for file on local storage to send data</param>
        /// <param name="remoteDestinationPathname">Path for file on remote storage to receive data</param>
        public WriteFile(NodeInfo ni, string localSourceFilename, string remoteDestinationPathname)
            : base(ni, MiraRiaCommand.WriteFile)
        {
            this.localSrcFilename = localSourceFilename;
            this.remoteDstPathname = remoteDestinationPathname;
        }

        /// <summary>
        /// Send request for WriteFile
        /// </summary>
        /// <returns>MiraRiaResultCode</returns>
        public override MiraRiaResultCode Request()
        {
            try
            {
                string param;
                // The range is added only when both ends are positive. Otherwise only the path is
                // sent.
                if (base.RangeStartPos > 0 && base.RangeEndPos > 0)
                {
                    //指定されたオフセットのデータを書き込み
                    param = string.Format("F={0}&R={1}-{2}",
                        Uri.EscapeDataString(this.remoteDstPathname),
                        base.RangeStartPos,
                        base.RangeEndPos);
                }
                else
                {
                    //ファイルの書き込みは既存データを削除して書き込み
                    //要求仕様上でオフセットの指定はできるが、クライアントからの送信を一度にすべて送ってしまうため使用できない
                    param = "F=" + Uri.EscapeDataString(this.remoteDstPathname);
                }
                if (!BuildRequestObject(param))
                {
                    return resultCode;
                }

                return HttpPostFileRequest(this.localSrcFilename);
            }
            catch (System.Exception ex)
            {
                // Every exception is reported as LocalFileIOError, with its message in
                // resultString.
                resultString = ex.Message;
                return MiraRiaResultCode.LocalFileIOError;
            }

        }

        /// <summary>
        /// Get description of command
        /// </summary>
        /// <returns>Description of command</returns>
        public override string GetCommandDescription()
        {
            return String.Format(Resources.MirariaCmd_WriteFile, this.localSrcFilename, this.remoteDstPathname);
        }
    }


    /// <summary>
    /// Implements GetFileList command
    /// </summary>
    public class GetFileList : MiraRiaRequest
    {
        protected string pathName;

        /// <summary>
        /// Returned data. Array of SxFileInfo.
        /// </summary>
        public SxFileInfo[] Files;

        /// <summary>
        /// Constructor for GetFileList command
        /// </summary>
        /// <param name="ni">Target node information (include IP address and MiraRia API port)</param>
        public GetFileList(NodeInfo ni) : base(ni, MiraRiaCommand.GetFileList)
        {
            this.Files = new SxFileInfo[0];
        }

        /// <summary>
        /// Send request for GetFileList
        /// </summary>
        /// <returns>MiraRiaResultCode</returns>
        public override MiraRiaResultCode Request()
        {
            // Files is reset before each request, so a failed request never leaves the previous
            // listing visible. It is an empty array, never null.
            Files = new SxFileInfo[0];

            // Without a path, the request carries no F parameter.
            if (pathName == null)
            {
                if (!BuildRequestObject())
                {
                    return resultCode;
                }
            }
            else
            {
                string param = "F=" + Uri.EscapeDataString(this.pathName);

                if (!BuildRequestObject(param))
                {
                    return resultCode;
                }
            }

            return HttpGetRequest();
        }

        /// <summary>
        /// Set a path which command should get filelist. 
        /// </summary>
        /// <param name="path">A path which command should get filelist.</param>
        public void SetPathName(string path)
        {
            this.pathName = path;
        }

        private SxFileInfo ParseLine(string line)
        {
            char[] splitChars = { '\t' };
            string[] tabSeparatedValues = line.Split(splitChars);

            // Blank lines and short lines split into fewer than five fields and are dropped here.
            if (tabSeparatedValues.Length < 5)
            {
                return null;
            }

            SxFileInfo fileInfo = new SxFileInfo();

            // Each line is tab-separated. Field 0 gives the type ('F' for a file, 'D' for a
            // directory), field 1 the name, field 2 the size and field 4 the timestamp. Field 3 is
            // not read, and fields 5 and 6 are optional. Lines with any other type letter are
            // skipped.
            if (tabSeparatedValues[0][0] == 'F')
            {
                fileInfo.Type = SxFileType.Normal;
            }
            else if (tabSeparatedValues[0][0] == 'D')
            {
                fileInfo.Type = SxFileType.Directory;
            }
            else
            {
                return null;
            }

            fileInfo.Name = tabSeparatedValues[1];
            long fileSize = 0;
            // An unparsable size leaves 0, because TryParse writes zero on failure.
            Int64.TryParse(tabSeparatedValues[2], out fileSize);
            fileInfo.Size = fileSize;

            DateTime timestamp;
            if (DateTime.TryParse(tabSeparatedValues[4], out timestamp))
            {
                fileInfo.Timestamp = timestamp;
            }
            else
            {
                // DateTime.MinValue marks a timestamp that could not be parsed.
                fileInfo.Timestamp = DateTime.MinValue;
            }

            //Process SHA-1 Hash
            if (tabSeparatedValues.Length >= 6 &&
                Sha1hashUtil.IsValidFormat(tabSeparatedValues[5]))
            {
                // The hash is upper-cased so that comparisons with other hashes do not depend on
                // the device's letter case.
                fileInfo.Hash = tabSeparatedValues[5].ToUpper();

                //Process HashCalculate Time
                if (tabSeparatedValues.Length >= 7)
                {
                    if (DateTime.TryParse(tabSeparatedValues[6], out timestamp))
                    {
                        fileInfo.HashCalculateTime = timestamp;
                    }
                    else
                    {
                        // An unparsable hash time falls back to the local clock at the moment of
                        // parsing.
                        fileInfo.HashCalculateTime = DateTime.Now;
                    }
                }
            }

            return fileInfo;
        }

        /// <summary>
        /// Method called when receive result from client object.
        /// This method parse rawResultString and set values to 
        /// properties shared by inherited class.
        /// </summary>
        /// <returns>Status for parse</returns>
        protected override bool AfterReceiveResult()
        {
            char[] newlineChar = { '\n' };
            // Only '\n' splits lines here. A '\r' before it stays at the end of the last field on
            // that line.
            string[] lines = this.rawResultString.Split(newlineChar);

            List<SxFileInfo> list = new List<SxFileInfo>();

            foreach (string line in lines)
            {
                SxFileInfo fileInfo = ParseLine(line);
                if (fileInfo != null)
                {
                    list.Add(fileInfo);
                }
            }

            // When no line parses, Files stays the empty array. The method still reports success.
            if (list.Count > 0)
            {
                Files = list.ToArray();
            }

            return true;
        }

        /// <summary>
        /// Get description of command
        /// </summary>
        /// <returns>Description of command</returns>
        public override string GetCommandDescription()
        {
            return Resources.MirariaCmd_GetFileList;
        }
    }


    //Start 2016/02/01 MiraRia API v.2.0.2 Update Process Support
    /// <summary>
    /// Implements UploadFirmware command
    /// </summary>
    public class UploadFirmware : MiraRiaDataPostRequest
    {
        protected string filename;

        /// <summary>
        /// Constructor for UploadFirmware command
        /// </summary>
        /// <param name="ni">Target node information (include IP address and MiraRia API port)</param>
        /// <param name="filename">Firmware filename to be uploaded</param>
        public UploadFirmware(NodeInfo ni, string filename) : base(ni, MiraRiaCommand.UploadFirmware)
        {
            this.filename = filename;
        }

        /// <summary>
        /// Send request for UploadFirmware
        /// </summary>
        /// <returns>MiraRiaResultCode</returns>
        public override MiraRiaResultCode Request()
        {
            try
            {
                if (!BuildRequestObject())
                {
                    return resultCode;
                }

                return HttpPostFileRequest(this.filename);
            }
            catch (System.Exception ex)
            {
                // Every exception is reported as LocalFileIOError, with its message in
                // resultString.
                resultString = ex.Message;
                return MiraRiaResultCode.LocalFileIOError;
            }

        }

        /// <summary>
        /// Get if can send with multiple target node.
        /// </summary>
        /// <returns>True if can be sent with multiple target nodes.</returns>
        public override bool IsMultipleTargetSupport()
        {
            // Multi-target support depends only on the node's reported MiraRia version, checked
            // against this fixed value.
            if (MirariaVersionConverter.IsHigherVersion(this.Node.MiraRiaVersion, 0x00020001))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Get description of command
        /// </summary>
        /// <returns>Description of command</returns>
        public override string GetCommandDescription()
        {
            return String.Format(Resources.MirariaCmd_UploadFirmware, this.filename);
        }
    }

    /// <summary>
    /// Implements CommitFirmware command
    /// </summary>
    public class CommitFirmware : MiraRiaDataPostRequest
    {
        /// <summary>
        /// Constructor for CommitFirmware command
        /// </summary>
        /// <param name="ni">Target node information (include IP address and MiraRia API port)</param>
        public CommitFirmware(NodeInfo ni) : base(ni, MiraRiaCommand.CommitFirmware)
        {
        }

        /// <summary>
        /// Send request for CommitFirmware
        /// </summary>
        /// <returns>MiraRiaResultCode</returns>
        public override MiraRiaResultCode Request()
        {
            if (!BuildRequestObject())
            {
                return resultCode;
            }

            //POSTBODYには複数ターゲットへの送信指定が必須になるため
            return HttpPostRequest(BuildMultipleTargetRequestBody());
        }

        /// <summary>
        /// Get if can send with multiple target node.
        /// </summary>
        /// <returns>True if can be sent with multiple target nodes.</returns>
        public override bool IsMultipleTargetSupport()
        {
            //常にサポートされる。
            return true;
        }

        /// <summary>
        /// Get description of command
        /// </summary>
        /// <returns>Description of command</returns>
        public override string GetCommandDescription()
        {
            return Resources.MirariaCmd_CommitFirmware;
        }
    }
    //End 2016/02/01 MiraRia API v.2.0.2 Update Process Support


    #region MiraRiaDataTransferRequest

    /// <summary>
    /// Implements WriteAllFile command. This command is 
    /// wrapper for WriteFile with hanling multiple request.
    /// </summary>
    public class WriteAllFile : MiraRiaDataTransferRequest
    {
        protected string filename;
        protected string dstPath;
        protected long blockLength;

        private long proceedDataBase;

        private object subRequestLockobj;
        private WriteFile writeFileReq;

        public string GetLocalFilename()
        {
            return this.filename;
        }

        public string GetRemoteFilename()
        {
            return this.dstPath;
        }

        /// <summary>
        /// Constructor for WriteAllFile command.
        /// </summary>
        /// <param name="ni">Target node information (include IP address and MiraRia API port)</param>
        /// <param name="filename">Path for local file to send</param>
        /// <param name="dstPath">Path for remote file to be written to</param>
        public WriteAllFile(NodeInfo ni, string filename, string dstPath) : base(ni, MiraRiaCommand.WriteAllFile)
        {
            this.filename = filename;
            this.dstPath = dstPath;

            this.subRequestLockobj = new object();
        }

        /// <summary>
        /// Override this method to set target transfer block length.
        /// By default, this method set transfer block length to value 
        /// from rwTimeout(milliseconds).
        /// </summary>
        protected virtual void ResetTransferBlockLength()
        {
            // The block length is sized so that one block, at the configured bandwidth limit,
            // needs about 60% of the read/write timeout. The timeout is truncated to whole seconds
            // first. Example: rwTimeout 30000 ms gives 18 s, and at 100000 bytes/s that is
            // 1,800,000 bytes. That figure is used only if the limit is positive and the result is
            // below DefaultTransferBlockLength; otherwise the default applies.
            int readWriteTimeoutSec = (int)(rwTimeout * 0.6 / 1000.0);

            if (0 < bandwidthLimitBytesPerSecond &&
                bandwidthLimitBytesPerSecond * readWriteTimeoutSec < DefaultTransferBlockLength)
            {
                blockLength = bandwidthLimitBytesPerSecond * readWriteTimeoutSec;
            }
            else
            {
                this.blockLength = DefaultTransferBlockLength;
            }
        }

        /// <summary>
        /// Send request for WriteAllFile
        /// </summary>
        /// <returns>MiraRiaResultCode</returns>
        public override MiraRiaResultCode Request()
        {
            // FileInfo.Length throws if the local file does not exist. This happens before any
            // request is sent and is not caught in this method.
            FileInfo fi = new FileInfo(filename);
            this.TotalDataLength = fi.Length;

            this.proceedDataBase = 0;
            
            // Clearing the flag here means a cancel issued before Request started has no effect on
            // this run.
            CancelPending = false;

            ResetTransferBlockLength();

            Stopwatch sw = new Stopwatch();

            while (ProceedDataLength < TotalDataLength)
            {
                long endpos;
                // The last block is clipped to the file end. Example: with total 10000, 8000 done
                // and block 4096, endpos is 10000 rather than 12096.
                if (TotalDataLength - ProceedDataLength > this.blockLength)
                {
                    endpos = ProceedDataLength + this.blockLength;
                }
                else
                {
                    endpos = TotalDataLength;
                }

                sw.Restart();


                // writeFileReq is only created, configured and cleared under this lock.
                // CancelRequest takes the same lock, so it sees either null or a fully set-up
                // sub-request. The Request call itself runs outside the lock, so a cancel can
                // reach it mid-transfer.
                lock (this.subRequestLockobj)
                {
                    this.writeFileReq = new WriteFile(Node, filename, dstPath);
                    this.writeFileReq.BandWidthLimitBytesPerSecond = this.bandwidthLimitBytesPerSecond;

                    // proceedDataBase holds the file offset where the current block starts. The
                    // progress handler adds it to the sub-request's byte count, so the reported
                    // progress covers the whole file.
                    proceedDataBase = ProceedDataLength;
                    this.writeFileReq.SetTransferRange(proceedDataBase, endpos);
                    this.writeFileReq.OnTransferProgressUpdate += new EventHandler<MiraRiaDataTransferProgressEventArgs>(writeFileReq_OnTransferProgressUpdate);
                }

                resultCode = this.writeFileReq.Request();

                sw.Stop();

                this.writeFileReq.OnTransferProgressUpdate -= new EventHandler<MiraRiaDataTransferProgressEventArgs>(writeFileReq_OnTransferProgressUpdate);

                long proceedLenInThisReq = this.writeFileReq.GetProceesDataLength();
                if (resultCode == MiraRiaResultCode.OK)
                {
                    ProceedDataLength = (proceedLenInThisReq + proceedDataBase);
                }
                else
                {
                    // On failure, progress rolls back to the start of the block, discarding
                    // partial counts from the handler. Request never zeroes ProceedDataLength, so
                    // a later call resumes here, resending the failed block in full. That block is
                    // resized from the bandwidth limit rather than from the last adapted length.
                    ProceedDataLength = proceedDataBase;
                    ResetTransferBlockLength();
                }

                // Only the raw result of the most recent block is kept.
                this.rawResultString = this.writeFileReq.RawResultString;

                lock (this.subRequestLockobj)
                {
                    this.writeFileReq = null;
                }

                //1回分(1block)の処理で通信エラーと判断した場合は後の処理を中断する
                if (resultCode != MiraRiaResultCode.OK)
                {
                    return resultCode;
                }

                //Check request canceled
                if (CancelPending)
                {
                    return MiraRiaResultCode.Canceled;
                }

                //通信時間調整
                double elapsedMilliseconds = sw.Elapsed.TotalMilliseconds;
                // The block length adapts after each successful block. With rwTimeout 20000, a
                // block done in under 5000 ms doubles the length, unless it is already at
                // MaximumTransferBlockLength. One taking over 10000 ms halves it, unless it is at
                // MinimumTransferBlockLength. Anything in between leaves it unchanged.
                if (elapsedMilliseconds < (this.rwTimeout >> 2) &&
                    this.blockLength < MiraRiaDataTransferRequest.MaximumTransferBlockLength)
                {
                    this.blockLength = this.blockLength << 1;
                }
                else if (elapsedMilliseconds > (this.rwTimeout >> 1) &&
                    this.blockLength > MiraRiaDataTransferRequest.MinimumTransferBlockLength)
                {
                    this.blockLength = this.blockLength >> 1;
                }
            }

            return resultCode;
        }


        private void writeFileReq_OnTransferProgressUpdate(object sender, MiraRiaDataTransferProgressEventArgs e)
        {
            // Converts progress within the block into progress within the file. Example: a block
            // starting at 8192 that has sent 1000 bytes reports 9192.
            this.ProceedDataLength = (e.ProceedBytes + proceedDataBase);

            TransferProgressUpdate();
        }

        /// <summary>
        /// Get description of command
        /// </summary>
        /// <returns>Description of command</returns>
        public override string GetCommandDescription()
        {
            return String.Format(Resources.MirariaCmd_WriteAllFile, filename, dstPath);
        }

        /// <summary>
        /// Can be called from another thread while Request is looping.
        /// </summary>
        public override bool CancelRequest()
        {
            // The running sub-request is cancelled first, so its transfer stops. Then the base
            // call marks this request, and the loop returns Canceled after the current block.
            lock (this.subRequestLockobj)
            {
                if (this.writeFileReq != null)
                {
                    this.writeFileReq.CancelRequest();
                }
            }

            return base.CancelRequest();
        }
    }

    /// <summary>
    /// Implements ReadFile command
    /// </summary>
    public class ReadFile : MiraRiaDataGetRequest
    {
        protected string localDstFilename;
        protected string remoteSrcPath;

        /// <summary>
        /// Constructor for ReadFile command
        /// </summary>
        /// <param name="ni">Target node information (include IP address and MiraRia API port)</param>
        /// <param name="localDestinationFilename">Path for destination file at local storage</param>
        /// <param name="remoteSourcePathname">Path for source file at remote storage</param>
        public ReadFile(NodeInfo ni, string localDestinationFilename, string remoteSourcePathname)
            : base(ni, MiraRiaCommand.ReadFile)
        {
            localDstFilename = localDestinationFilename;
            remoteSrcPath = remoteSourcePathname;
        }

        /// <summary>
        /// Send request for ReadFile
        /// </summary>
        /// <returns>MiraRiaResultCode</returns>
        public override MiraRiaResultCode Request()
        {
            try
            {
                string param;
                // The range is added when either end is positive, so a range starting at 0 with a
                // positive end is still sent. WriteFile, by contrast, requires both ends to be
                // positive.
                if (base.RangeStartPos > 0 || base.RangeEndPos > 0)
                {
                    //指定されたオフセットのデータを読み込み
                    param = string.Format("F={0}&R={1}-{2}",
                        Uri.EscapeDataString(this.remoteSrcPath), 
                        base.RangeStartPos, 
                        base.RangeEndPos);
                }
                else
                {
                    //要求仕様上でオフセットの指定はできるが、クライアントへのダウンロードを一度にすべて送ってしまうため使用できない
                    param = "F=" + Uri.EscapeDataString(this.remoteSrcPath);
                }

                if (!BuildRequestObject(param))
                {
                    return resultCode;
                }

                return HttpGetRequestAndSaveToLocalfile(localDstFilename);
            }
            catch (System.Exception ex)
            {
                // Every exception is reported as LocalFileIOError, with its message in
                // resultString.
                resultString = ex.Message;
                return MiraRiaResultCode.LocalFileIOError;
            }

        }

        /// <summary>
        /// Get description of command
        /// </summary>
        /// <returns>Description of command</returns>
        public override string GetCommandDescription()
        {
            return String.Format(Resources.MirariaCmd_ReadFile, this.remoteSrcPath, this.localDstFilename);
        }
    }

    /// <summary>
    /// Implements ReadAllFile command
    /// </summary>
    public class ReadAllFile : MiraRiaDataTransferRequest
    {
        protected string filename;
        protected string srcPath;
        protected long blockLength;

        private long proceedDataBase;

        private object subRequestLockobj;
        private ReadFile readFileReq;

        public string GetLocalFilename()
        {
            return this.filename;
        }

        public string GetRemoteFilename()
        {
            return this.srcPath;
        }

        public ReadAllFile(NodeInfo ni, string filename, string srcPath)
            : base(ni, MiraRiaCommand.ReadAllFile)
        {
            this.filename = filename;
            this.srcPath = srcPath;
            this.subRequestLockobj = new object();
            this.readFileReq = null;
        }

        /// <summary>
        /// Send request for ReadAllFile
        /// </summary>
        /// <returns>MiraRiaResultCode</returns>
        public override MiraRiaResultCode Request()
        {
            // The read always restarts at DefaultTransferBlockLength. Unlike the write path, the
            // bandwidth limit plays no part in sizing here.
            this.proceedDataBase = 0;
            
            CancelPending = false;

            blockLength = DefaultTransferBlockLength;

            // The size probe and the deletion of the local file run only when nothing has been
            // read yet. When ProceedDataLength is already non-zero, the existing local file is
            // kept and reading resumes at that offset.
            if (ProceedDataLength == 0)
            {
                //初回はのみ、ファイルサイズ取得のためにサーバから先頭のデータを1byte（等の少量）のデータを取得する
                //ダウンロードは末尾向けに追記していくため、先に向こうでデータがあると障害になるので取得前にローカルファイルを削除する

                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }

                lock (this.subRequestLockobj)
                {
                    this.readFileReq = new ReadFile(Node, filename, srcPath);
                    // The first block serves as the probe. Its response supplies the remote file
                    // size, and its data is already part of the download.
                    this.readFileReq.SetTransferRange(0, this.blockLength);

                    this.readFileReq.OnTransferProgressUpdate += new EventHandler<MiraRiaDataTransferProgressEventArgs>(readFileReq_OnTransferProgressUpdate);
                }

                resultCode = this.readFileReq.Request();

                // TotalDataLength comes from the probe response. The loop below ends as soon as
                // ProceedDataLength reaches it, so a remote size of zero ends the transfer here.
                TotalDataLength = this.readFileReq.GetRemoteFileSize();
                this.ProceedDataLength = readFileReq.GetProceesDataLength();
                TransferProgressUpdate();
            }

            //Check request canceled
            if (CancelPending)
            {
                return MiraRiaResultCode.Canceled;
            }

            Stopwatch sw = new Stopwatch();

            while (ProceedDataLength < TotalDataLength)
            {
                long endpos;

                if (TotalDataLength - ProceedDataLength > this.blockLength)
                {
                    endpos = ProceedDataLength + this.blockLength;
                }
                else
                {
                    endpos = TotalDataLength;
                }

                sw.Restart();

                // Same locking rule as the write path: the sub-request is published only once
                // fully configured. This lets CancelRequest reach it safely from another thread.
                lock (this.subRequestLockobj)
                {
                    this.readFileReq = new ReadFile(Node, filename, srcPath);

                    proceedDataBase = ProceedDataLength;
                    this.readFileReq.SetTransferRange(proceedDataBase, endpos);

                    this.readFileReq.OnTransferProgressUpdate += new EventHandler<MiraRiaDataTransferProgressEventArgs>(readFileReq_OnTransferProgressUpdate);
                }
                
                resultCode = this.readFileReq.Request();

                sw.Stop();

                if (resultCode == MiraRiaResultCode.OK)
                {
                    ProceedDataLength = (this.readFileReq.GetProceesDataLength() + proceedDataBase);
                }

                this.rawResultString = this.readFileReq.RawResultString;

                lock (this.subRequestLockobj)
                {
                    this.readFileReq = null;
                }

                //1回分(1block)の処理で通信エラーと判断した場合は後の処理を中断する
                if (resultCode != MiraRiaResultCode.OK)
                {
                    return resultCode;
                }

                //Check request canceled
                if (CancelPending)
                {
                    return MiraRiaResultCode.Canceled;
                }

                //通信時間調整
                double elapsedMilliseconds = sw.Elapsed.TotalMilliseconds;
                // Same adaptation as WriteAllFile. The length doubles when a block takes under a
                // quarter of rwTimeout and halves when it takes over half, within the minimum and
                // maximum block lengths.
                if (elapsedMilliseconds < (this.rwTimeout >> 2) && 
                    this.blockLength < MiraRiaDataTransferRequest.MaximumTransferBlockLength)
                {
                    this.blockLength = this.blockLength << 1;
                }
                else if (elapsedMilliseconds > (this.rwTimeout >> 1) &&
                    this.blockLength > MiraRiaDataTransferRequest.MinimumTransferBlockLength)
                {
                    this.blockLength = this.blockLength >> 1;
                }
            }

            return resultCode;
        }

        private void readFileReq_OnTransferProgressUpdate(object sender, MiraRiaDataTransferProgressEventArgs e)
        {
            this.ProceedDataLength = (e.ProceedBytes + proceedDataBase);

            TransferProgressUpdate();
        }

        /// <summary>
        /// Get description of command
        /// </summary>
        /// <returns>Description of command</returns>
        public override string GetCommandDescription()
        {
            return String.Format(Resources.MirariaCmd_ReadAllFile, this.srcPath, this.filename);
        }

        public override bool CancelRequest()
        {
            lock (this.subRequestLockobj)
            {

                if (this.readFileReq != null)
                {
                    this.readFileReq.CancelRequest();
                }
            }

            return base.CancelRequest();
        }
    }

    #endregion MiraRiaDataTransferRequest


    /// <summary>
    /// Implements DeleteFile command
    /// </summary>
    public class DeleteFile : MiraRiaRequest
    {
        /// <summary>
        /// File path list to be deleted
        /// </summary>
        public List<string> Files;

        /// <summary>
        /// Constructor for DeleteFile command
        /// </summary>
        /// <param name="ni">Target node information (include IP address and MiraRia API port)</param>
        public DeleteFile(NodeInfo ni)
            : base(ni, MiraRiaCommand.DeleteFile)
        {
            this.Files = new List<string>();
        }

        /// <summary>
        /// Send request for DeleteFile
        /// </summary>
        /// <returns>MiraRiaResultCode</returns>
        public override MiraRiaResultCode Request()
        {
            // An empty list returns DataBodyMissing before any request object is built, so nothing
            // is sent.
            if (this.Files.Count == 0)
            {
                return MiraRiaResultCode.DataBodyMissing;
            }

            if (!BuildRequestObject())
            {
                return resultCode;
            }

            // Each path goes on its own CRLF-terminated line, the last one included. Example:
            // ["a","b"] is sent as "a\r\nb\r\n" in UTF-8.
            string filelist = String.Join("\r\n", this.Files);
            filelist += "\r\n";

            byte[] filelist_bytedata = System.Text.Encoding.UTF8.GetBytes(filelist);

            return HttpPostRequest(filelist_bytedata);
        }

        /// <summary>
        /// Get description of command
        /// </summary>
        /// <returns>Description of command</returns>
        public override string GetCommandDescription()
        {
            return TelleVex.Properties.Resources.MirariaCmd_DeleteFile;
        }
    }

    /// <summary>
    /// Implements CreateDirectory command
    /// </summary>
    public class CreateDirectory : MiraRiaRequest
    {
        /// <summary>
        /// Directory list to be created
        /// </summary>
        public List<string> Directories;

        /// <summary>
        /// Constructor for CreateDirectory command
        /// </summary>
        /// <param name="ni">Target node information (include IP address and MiraRia API port)</param>
        public CreateDirectory(NodeInfo ni)
            : base(ni, MiraRiaCommand.CreateDirectory)
        {
            this.Directories = new List<string>();
        }

        /// <summary>
        /// Send request for CreateDirectory
        /// </summary>
        /// <returns>MiraRiaResultCode</returns>
        public override MiraRiaResultCode Request()
        {
            // An empty list returns DataBodyMissing before any request object is built, so nothing
            // is sent.
            if (this.Directories.Count == 0)
            {
                return MiraRiaResultCode.DataBodyMissing;
            }

            if (!BuildRequestObject())
            {
                return resultCode;
            }

            // Same line format as DeleteFile: one CRLF-terminated directory per line.
            string dirlist = String.Join("\r\n", this.Directories);
            dirlist += "\r\n";

            // UTF-8, as DeleteFile sends it.
            byte[] dirlist_bytedata = System.Text.Encoding.UTF8.GetBytes(dirlist);

            return HttpPostRequest(dirlist_bytedata);
        }

        /// <summary>
        /// Get description of command
        /// </summary>
        /// <returns>Description of command</returns>
        public override string GetCommandDescription()
        {
            return TelleVex.Properties.Resources.MirariaCmd_CreateDirectory;
        }
    }


    /// <summary>
    /// Implements GetStorageInfo command
    /// </summary>
    public class GetStorageInfo : MiraRiaRequest
    {
        /// <summary>
        /// A null or blank value requests the device's default mount path, because no F parameter
        /// is sent.
        /// </summary>
        private string targetMountPath;

        private string mountPath;
        private ulong blockSize;
        private ulong fragmentSize;
        private ulong fileSystemBlocks;
        private ulong freeBlocks;
        private ulong availableBlocks;
        private ulong inodeCount;
        private ulong freeInodeCount;
        private ulong availableInodeCount;
        private ulong fileSystemId;
        private ulong mountFlags;
        private ulong maxFilenameLength;

        public string MountPath { get { return mountPath; } }
        public ulong BlockSize { get { return blockSize; } }
        public ulong FragmentSize { get { return fragmentSize; } }
        public ulong FileSystemBlocks { get { return fileSystemBlocks; } }
        public ulong FreeBlocks { get { return freeBlocks; } }
        public ulong AvailableBlocks { get { return availableBlocks; } }
        public ulong InodeCount { get { return inodeCount; } }
        public ulong FreeInodeCount { get { return freeInodeCount; } }
        public ulong AvailableInodeCount { get { return availableInodeCount; } }
        public ulong FileSystemId { get { return fileSystemId; } }
        public ulong MountFlags { get { return mountFlags; } }
        public ulong MaxFilenameLength { get { return maxFilenameLength; } }



        /// <summary>
        /// Constructor for GetStorageInfo command
        /// </summary>
        /// <param name="ni">Target node information (include IP address and MiraRia API port)</param>
        public GetStorageInfo(NodeInfo ni)
            : base(ni, MiraRiaCommand.GetStorageInfo)
        {
            this.targetMountPath = null;

            this.mountPath = string.Empty;
            this.blockSize = 0;
            this.fragmentSize = 0;
            this.fileSystemBlocks = 0;
            this.freeBlocks = 0;
            this.availableBlocks = 0;
            this.inodeCount = 0;
            this.freeInodeCount = 0;
            this.availableInodeCount = 0;
            this.fileSystemId = 0;
            this.mountFlags = 0;
            this.maxFilenameLength = 0;
        }

        /// <summary>
        /// Set a mountpath for targeting
        /// </summary>
        /// <param name="pathname">Path to be targeted.</param>
        public void SetTargetPath(string pathname)
        {
            this.targetMountPath = pathname;
        }

        /// <summary>
        /// Send request for GetStorageInfo
        /// </summary>
        /// <returns>MiraRiaResultCode</returns>
        public override MiraRiaResultCode Request()
        {
            // A null, empty or whitespace-only target path sends the request without an F
            // parameter.
            if (string.IsNullOrWhiteSpace( targetMountPath))
            {
                if (!BuildRequestObject())
                {
                    return resultCode;
                }
            }
            else
            {
                string param = "F=" + Uri.EscapeDataString(this.targetMountPath);

                if (!BuildRequestObject(param))
                {
                    return resultCode;
                }
            }

            return HttpGetRequest();
        }

        private ulong VerifyGetUInt64Value(string line, string key)
        {

            string valueString = VerifyGetStringValue(line, key);
            // An empty or missing value maps to 0. Text that does not parse as UInt64 also ends up
            // 0, because TryParse leaves the out value at zero on failure.
            if (valueString == "")
            {
                return 0;
            }

            ulong value = 0;
            UInt64.TryParse(valueString, out value);

            return value;
        }

        private string VerifyGetStringValue(string line, string key)
        {
            // The key is matched as a case-insensitive prefix of the line, and the value is
            // everything after the first '='. A line for a different key, or one without '=',
            // yields an empty string.
            if (line.StartsWith(key, StringComparison.InvariantCultureIgnoreCase))
            {
                int index = line.IndexOf('=');
                if (index == -1)
                {
                    return "";
                }
                else
                {
                    return line.Substring(index + 1);
                }
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Method called when receive result from client object.
        /// This method parse rawResultString and set values to 
        /// properties shared by inherited class.
        /// </summary>
        /// <returns>Status for parse</returns>
        protected override bool AfterReceiveResult()
        {
            try
            {
                char[] newlineChar = { '\n', '\r' };
                string[] lines = this.rawResultString.Split(newlineChar, StringSplitOptions.RemoveEmptyEntries);

                // The reply must contain at least 13 non-empty lines. \r and \n both split lines
                // and blank lines are dropped. Each field is read from a fixed line index, and the
                // first line is never read. Any exception during parsing returns false.
                if (lines.Length < 13)
                {
                    return false;
                }

                //MountPath
                mountPath = VerifyGetStringValue(lines[1], "MountPath");

                blockSize = VerifyGetUInt64Value(lines[2], "BlockSize");
                fragmentSize = VerifyGetUInt64Value(lines[3], "FragmentSize");
                fileSystemBlocks = VerifyGetUInt64Value(lines[4], "FileSystemBlocks");
                freeBlocks = VerifyGetUInt64Value(lines[5], "FreeBlocks");
                availableBlocks = VerifyGetUInt64Value(lines[6], "AvailableBlocks");
                inodeCount = VerifyGetUInt64Value(lines[7], "InodeCount");
                freeInodeCount = VerifyGetUInt64Value(lines[8], "FreeInodeCount");
                availableInodeCount = VerifyGetUInt64Value(lines[9], "AvailableInodeCount");
                fileSystemId = VerifyGetUInt64Value(lines[10], "FileSystemId");
                mountFlags = VerifyGetUInt64Value(lines[11], "MountFlags");
                maxFilenameLength = VerifyGetUInt64Value(lines[12], "MaxFilenameLength");

                return true;
            }
            catch (System.Exception ex)
            {
                ex.GetType();
                return false;
            }
        }

        /// <summary>
        /// Get description of command
        /// </summary>
        /// <returns>Description of command</returns>
        public override string GetCommandDescription()
        {
            return TelleVex.Properties.Resources.MirariaCmd_GetStorageInfo;
        }
    }


    /// <summary>
    /// Implements LedControl command
    /// </summary>
    public class LedControl : MiraRiaRequest
    {
        private uint ledPattern;

        /// <summary>
        /// Constructor for LedControl command
        /// </summary>
        /// <param name="ni">Target node information (include IP address and MiraRia API port)</param>
        /// <param name="pattern">Control parameter</param>
        public LedControl(NodeInfo ni, uint pattern) : base(ni, MiraRiaCommand.LEDControl)
        {
            this.ledPattern = pattern;
        }

        /// <summary>
        /// Send request for LedControl
        /// </summary>
        /// <returns>MiraRiaResultCode</returns>
        public override MiraRiaResultCode Request()
        {
            if (!BuildRequestObject())
            {
                return resultCode;
            }

            // WebReq exists only after BuildRequestObject succeeds, so the content type must be
            // set afterwards.
            this.WebReq.ContentType = "text/plain";


            // "D4" pads with zeros to at least four digits. Example: 5 is sent as "0005", while
            // 12345 is sent as "12345". No line terminator is appended.
            String ctrlCommand = ledPattern.ToString("D4");

            byte[] ctrlCommandData = System.Text.Encoding.ASCII.GetBytes(ctrlCommand);

            return HttpPostRequest(ctrlCommandData);
        }

        /// <summary>
        /// Get description of command
        /// </summary>
        /// <returns>Description of command</returns>
        public override string GetCommandDescription()
        {
            // Uses the same four-digit form as the body that is sent.
            return "LED Control " + ledPattern.ToString("D4");
        }
    }
}
