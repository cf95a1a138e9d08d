/*
 * Holds metadata for one file: full path, bare name, size, type, last-write time and an optional
 * SHA-1 hash. The hash starts empty, with HashCalculateTime at DateTime.MinValue. Only CalcHash
 * fills it, by rereading the file at Fullpath through Sha1hashUtil, so Fullpath must name a
 * readable local file before that call. CreateFromLocalDirectory builds one instance per file in a
 * directory, and ToString formats an instance according to its type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TelleVex.Utilities
{
    /// <summary>
    /// ファイル情報を表現する
    /// </summary>
    public class SxFileInfo
    {
        public String Name;
        public String Fullpath;
        public Int64 Size;
        public SxFileType Type;
        public DateTime Timestamp;
        public String Hash;
        /// <summary>
        /// DateTime.MinValue here means no hash has been computed for this instance.
        /// </summary>
        public DateTime HashCalculateTime;

        /// <summary>
        /// ファイル情報クラスのコンストラクタ
        /// </summary>
        public SxFileInfo()
        {
            this.Fullpath = string.Empty;
            this.Name = string.Empty;
            this.Size = 0;
            this.Timestamp = DateTime.MinValue;
            this.Type = SxFileType.Normal;
            this.Hash = string.Empty;
            this.HashCalculateTime = DateTime.MinValue;
        }

        /// <summary>
        /// ファイル情報クラスのコンストラクタ（ハッシュ初期化つき）
        /// </summary>
        public SxFileInfo(string name, Int64 size, SxFileType type,
                          DateTime timestamp, string hash, DateTime hashCalcTime)
        {
            this.Fullpath = name;
            // The name argument is stored as the full path, and Name keeps only its last segment,
            // e.g. a path ending in "logs/a.txt" yields Name "a.txt".
            this.Name = Path.GetFileName(name);
            this.Size = size;
            this.Type = type;
            this.Timestamp = timestamp;
            this.Hash = hash;
            this.HashCalculateTime = hashCalcTime;
        }

        /// <summary>
        /// ファイル情報クラスのコンストラクタ
        /// </summary>
        public SxFileInfo(string name, Int64 size, SxFileType type,
                          DateTime timestamp)
        {
            this.Fullpath = name;
            this.Name = Path.GetFileName(name);
            this.Size = size;
            this.Type = type;
            this.Timestamp = timestamp;
            this.Hash = string.Empty;
            this.HashCalculateTime = DateTime.MinValue;
        }

        /// <summary>
        /// ローカルファイルから構築する
        /// </summary>
        /// <param name="localFileFullPath"></param>
        public SxFileInfo(string localFileFullPath)
        {
            FileInfo fInfo = new FileInfo(localFileFullPath);
            this.Fullpath = localFileFullPath;
            this.Name = fInfo.Name;
            // FileInfo reads size and timestamp from disk at this point, so a path that does not
            // exist throws here rather than later.
            this.Size = fInfo.Length;
            this.Timestamp = fInfo.LastWriteTime;
            this.Type = SxFileType.Normal;
            this.Hash = string.Empty;
            this.HashCalculateTime = DateTime.MinValue;
        }

        public void CalcHash()
        {
            this.Hash = Sha1hashUtil.CalcLocalFileHash(this.Fullpath);
            // The time is taken after hashing finishes, so it records when the hash became
            // current, not when the read began.
            this.HashCalculateTime = DateTime.Now;
        }

        /// <summary>
        /// ローカルディレクトリ情報から、SxFileInfo 配列を生成する
        /// </summary>
        /// <param name="localDirectory">ディレクトリ情報</param>
        /// <returns>ファイル情報の配列</returns>
        public static SxFileInfo[] CreateFromLocalDirectory(string localDirectory)
        {
            List<SxFileInfo> all = new List<SxFileInfo>();
            DirectoryInfo d = new DirectoryInfo(localDirectory);

            // GetFiles lists only files that sit directly in the directory, so subdirectories and
            // their contents are skipped and every entry is typed Normal.
            foreach (var f in d.GetFiles())
            {
                // Fullpath is built from the caller's directory string, so it stays relative when
                // a relative directory is passed.
                all.Add(new SxFileInfo(
                            Path.Combine(localDirectory, f.Name),
                                f.Length, SxFileType.Normal, f.LastWriteTime));
            }

            return all.ToArray();
        }

        public override string ToString()
        {
            switch (this.Type)
            {
            case SxFileType.Normal:
                // N0 adds group separators and no decimals, so a size of 1234567 prints as
                // 1,234,567 under an English culture.
                return String.Format(
                    "{0} Size={1:N0} Timestamp={2}",
                    this.Name, this.Size, this.Timestamp);

            // Directory entries show no size.
            case SxFileType.Directory:
                return String.Format(
                    "{0} <Directory> Timestamp={2}",
                    this.Name, this.Size, this.Timestamp);

            default:
                break;
            }

            return @"Unknown Type";
        }
    }
}
