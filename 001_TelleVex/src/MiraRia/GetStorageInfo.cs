/*
 * Queries file-system statistics for a mount on a node and exposes them as read-only properties.
 * Request sends a GET and adds an escaped F= path parameter only when SetTargetPath was given a
 * non-blank path. AfterReceiveResult splits the reply text into lines and reads twelve Key=value
 * fields from the fixed positions one through twelve. Until a reply has been parsed, the
 * properties hold the constructor's zeros and an empty MountPath.
 */
using System;

namespace TelleVex.MiraRia {
    public class GetStorageInfo : MiraRiaRequest {

        /// <summary>
        /// Optional path to query. Null or whitespace means the request carries no path parameter.
        /// </summary>
        private string targetMountPath;
        private string mountPath;
        private UInt64 blockSize;
        private UInt64 fragmentSize;
        private UInt64 fileSystemBlocks;
        private UInt64 freeBlocks;
        private UInt64 availableBlocks;
        private UInt64 inodeCount;
        private UInt64 freeInodeCount;
        private UInt64 availableInodeCount;
        private UInt64 fileSystemId;
        private UInt64 mountFlags;
        private UInt64 maxFilenameLength;

        public String MountPath {
            get { return mountPath; }
        }
        public UInt64 BlockSize {
            get { return blockSize; }
        }
        public UInt64 FragmentSize {
            get { return fragmentSize; }
        }
        public UInt64 FileSystemBlocks {
            get { return fileSystemBlocks; }
        }
        public UInt64 FreeBlocks {
            get { return freeBlocks; }
        }
        public UInt64 AvailableBlocks {
            get { return availableBlocks; }
        }
        public UInt64 InodeCount {
            get { return inodeCount; }
        }
        public UInt64 FreeInodeCount {
            get { return freeInodeCount; }
        }
        public UInt64 AvailableInodeCount {
            get { return availableInodeCount; }
        }
        public UInt64 FileSystemId {
            get { return fileSystemId; }
        }
        public UInt64 MountFlags {
            get { return mountFlags; }
        }
        public UInt64 MaxFilenameLength {
            get { return maxFilenameLength; }
        }

        public GetStorageInfo(NodeInfo ni)
            : base(ni, MiraRiaCommand.GetStorageInfo) {
            targetMountPath = null;
            mountPath = String.Empty;
            blockSize = 0;
            fragmentSize = 0;
            fileSystemBlocks = 0;
            freeBlocks = 0;
            availableBlocks = 0;
            inodeCount = 0;
            freeInodeCount = 0;
            availableInodeCount = 0;
            fileSystemId = 0;
            mountFlags = 0;
            maxFilenameLength = 0;
        }

        public void SetTargetPath(string pathname)
        {
            targetMountPath = pathname;
        }

        public override MiraRiaResultCode Request() {
            if (string.IsNullOrWhiteSpace(targetMountPath))
            {
                if (!BuildRequestObject())
                {
                    return resultCode;
                }
            }
            else
            {
                // EscapeDataString percent-encodes the path so that slashes and spaces stay inside
                // the single F value. For example, "/mnt/sd 1" is sent as "F=%2Fmnt%2Fsd%201".
                string str = "F=" + Uri.EscapeDataString(targetMountPath);
                if (!BuildRequestObject(str))
                {
                    return resultCode;
                }
            }
            return HttpGetRequest();
        }

        /// <summary>
        /// A missing key, a missing '=' or unparsable text all give 0, because TryParse leaves ret
        /// at 0 when it fails. "BlockSize=4096" gives 4096, and "BlockSize=abc" gives 0.
        /// </summary>
        private UInt64 VerifyGetUInt64Value(string line, string key) {
            string str = VerifyGetStringValue(line, key);
            if(str == "") {
                return 0;
            }
            UInt64 ret = 0;
            UInt64.TryParse(str, out ret);

            return ret;
        }

        /// <summary>
        /// The key is matched by a case-insensitive prefix test on the whole line, and the value is
        /// everything after the first '='. With key "MountPath", the line "mountpath=/data" yields
        /// "/data", while a line that starts with another key yields "".
        /// </summary>
        private string VerifyGetStringValue(string line, string key) {
            if(line.StartsWith(key, StringComparison.InvariantCultureIgnoreCase)) {
                int index = line.IndexOf('=');
                if(index == -1) {
                    return "";
                }
                else {
                    return line.Substring(index + 1);
                }
            }
            return "";
        }

        protected override bool AfterReceiveResult() {
            try {
                char[] charSeparators = new char[] { '\n', '\r' };
                // Both CR and LF act as separators and empty entries are dropped, so replies with
                // CRLF or LF line endings give the same array.
                string[] ra = rawResultString.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);

                // At least thirteen lines are needed because index 0 is never read and the fields
                // sit at indices 1 to 12. A shorter reply fails before any field changes.
                if(ra.Length < 13) {
                    return false;
                }

                // Each field is tied to its line position. A reply with the same keys in a
                // different order therefore yields empty strings or zeros rather than values read
                // from other lines.
                mountPath = VerifyGetStringValue(ra[1], "MountPath");
                blockSize = VerifyGetUInt64Value(ra[2], "BlockSize");
                fragmentSize = VerifyGetUInt64Value(ra[3], "FragmentSize");
                fileSystemBlocks = VerifyGetUInt64Value(ra[4], "FileSystemBlocks");
                freeBlocks = VerifyGetUInt64Value(ra[5], "FreeBlocks");
                availableBlocks = VerifyGetUInt64Value(ra[6], "AvailableBlocks");
                inodeCount = VerifyGetUInt64Value(ra[7], "InodeCount");
                freeInodeCount = VerifyGetUInt64Value(ra[8], "FreeInodeCount");
                availableInodeCount = VerifyGetUInt64Value(ra[9], "AvailableInodeCount");
                fileSystemId = VerifyGetUInt64Value(ra[10], "FileSystemId");
                mountFlags = VerifyGetUInt64Value(ra[11], "MountFlags");
                maxFilenameLength = VerifyGetUInt64Value(ra[12], "MaxFilenameLength");
            }
            catch(Exception ex) {
                ex.GetType();
                return false;
            }

            return true;
        }

        public override string GetCommandDescription() {
            return Properties.Resources.MirariaCmd_GetStorageInfo;
        }
    }
}
