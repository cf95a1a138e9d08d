/*
 * Downloads a remote file into a local file through a sequence of ReadFile sub-requests, each
 * covering one byte range. The first range also learns the remote file size, and each later range
 * continues from the byte count reached so far. The range length is doubled or halved depending on
 * how long the previous range took. Progress events from each sub-request are shifted by that
 * range's start offset, so listeners see progress across the whole file. A lock guards the current
 * sub-request so that CancelRequest, called from another thread, can forward cancellation to it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;

namespace TelleVex.MiraRia {
    public class ReadAllFile : MiraRiaDataTransferRequest {
        protected string filename;
        protected string srcPath;
        protected long blockLength;
        /// <summary>
        /// Start offset of the range being read. It is added to the sub-request's byte counts to
        /// give progress across the whole file.
        /// </summary>
        private long proceedDataBase;

        private Object subRequestLockobj;
        private ReadFile readFileReq;

        public string GetLocalFilename() {
            return filename;
        }

        public string GetRemoteFilename() {
            return srcPath;
        }

        public ReadAllFile(NodeInfo ni, string filename, string srcPath) :
            base(ni, MiraRiaCommand.ReadAllFile) {
            this.filename = filename;
            this.srcPath = srcPath;
            subRequestLockobj = new Object();
            readFileReq = null;
        }

        public override MiraRiaResultCode Request() {
            proceedDataBase = 0;

            CancelPending = false;
            blockLength = DefaultTransferBlockLength;

            // A zero count means a fresh download: any existing local file is removed, and the
            // first range, from 0 to blockLength, also reports the remote size. A nonzero count
            // skips this step and resumes from that offset, using the TotalDataLength already
            // held.
            if(ProceedDataLength == 0) {
                if(File.Exists(filename)) {
                    File.Delete(filename);
                }
                lock(subRequestLockobj) {
                    readFileReq = new ReadFile(Node, filename, srcPath);
                    readFileReq.SetTransferRange(0, blockLength);
                    readFileReq.OnTransferProgressUpdate += readFileReq_OnTransferProgressUpdate;
                }
                resultCode = readFileReq.Request();
                TotalDataLength = readFileReq.GetRemoteFileSize();
                ProceedDataLength = readFileReq.GetProceesDataLength();
                TransferProgressUpdate();
            }

            if(CancelPending) {
                return MiraRiaResultCode.Canceled;
            }
            Stopwatch sw = new Stopwatch();
            while(ProceedDataLength < TotalDataLength) {
                long proceedTo;
                // The range ends one block further on or at the end of the file, whichever comes
                // first. With a total of 100000, 90000 bytes already read and a block of 32768,
                // proceedTo is 100000.
                if(TotalDataLength - ProceedDataLength > blockLength) {
                    proceedTo = ProceedDataLength + blockLength;
                } else {
                    proceedTo = TotalDataLength;
                }

                sw.Restart();
                lock(subRequestLockobj) {
                    readFileReq = new ReadFile(Node, filename, srcPath);
                    proceedDataBase = ProceedDataLength;
                    readFileReq.SetTransferRange(proceedDataBase, proceedTo);
                    readFileReq.OnTransferProgressUpdate += readFileReq_OnTransferProgressUpdate;
                }

                resultCode = readFileReq.Request();
                sw.Stop();
                if(resultCode == MiraRiaResultCode.OK) {
                    // The count advances only after an OK result, so a range that failed is not
                    // counted as read.
                    ProceedDataLength = readFileReq.GetProceesDataLength() + proceedDataBase;
                }
                rawResultString = readFileReq.RawResultString;
                lock(subRequestLockobj) {
                    readFileReq = null;
                }
                if(resultCode != MiraRiaResultCode.OK) {
                    return resultCode;
                }
                if(CancelPending) {
                    return MiraRiaResultCode.Canceled;
                }
                double elapsed = sw.Elapsed.TotalMilliseconds;

                // The shifts give a quarter and a half of rwTimeout, and the elapsed milliseconds
                // are compared with those numbers. With rwTimeout 20000, a range that took under
                // 5000 doubles blockLength, one over 10000 halves it, and anything in between
                // leaves it unchanged. Doubling happens only while below the maximum and halving
                // only while above the minimum.
                if(elapsed < (rwTimeout >> 2) && blockLength < MaximumTransferBlockLength) {
                    blockLength <<= 1;
                } else if(elapsed > (rwTimeout >> 1) && blockLength > MinimumTransferBlockLength) {
                    blockLength >>= 1;
                }
            }

            return resultCode;
        }

        void readFileReq_OnTransferProgressUpdate(object sender, MiraRiaDataTransferProgressEventArgs e) {
            // For example, a range starting at 65536 whose sub-request reports 1000 bytes sets
            // ProceedDataLength to 66536.
            ProceedDataLength = e.ProceedBytes + proceedDataBase;
            TransferProgressUpdate();
        }

        public override string GetCommandDescription() {
            return String.Format(Properties.Resources.MirariaCmd_ReadAllFile, srcPath, filename);
        }

        public override bool CancelRequest() {
            // The lock stops the sub-request from being replaced or cleared between the null check
            // and the cancel call.
            lock(subRequestLockobj) {
                if(readFileReq != null) {
                    readFileReq.CancelRequest();
                }
            }
            return base.CancelRequest();
        }
    }
}
