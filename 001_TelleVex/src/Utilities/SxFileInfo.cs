/*
 * Describes a file by name, full path, size, type, timestamp and optional SHA-1 hash. Instances
 * come from explicit values, from one local path read through FileInfo, or in bulk from every file
 * in a local directory. CalcHash later fills Hash and HashCalculateTime from the file at Fullpath.
 * SxFileInfoNameOnlyComparer compares instances by Name alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace TelleVex.Utilities
{
    /// <summary>
    /// ローカルファイルの名称とサイズを保存する用途を想定したデータ型。
    /// 高頻度更新のため、ロックは行わない。
    /// 自由に操作して良い。
    /// </summary>
    public class SxFileInfo
    {
        /// <summary>
        /// 省略形から与えられた場合は省略形になるので鑑みて注意すること。
        /// as a symbol of file with no-directory.
        /// </summary>
        public string Name;

        /// <summary>
        /// 何も入っていない場合は空文字にするフルパス（ローカル）
        /// </summary>
        public string Fullpath;

        /// <summary>
        /// ファイルサイズ
        /// </summary>
        public Int64 Size;

        /// <summary>
        /// ファイル種別
        /// </summary>
        public SxFileType Type;

        /// <summary>
        /// ファイルがローカルにある場合の最終更新日時
        /// ただし時刻同期されている保証はない
        /// </summary>
        public DateTime Timestamp;

        /// <summary>
        /// SHA-1ハッシュ値。大文字英字で取得される
        /// </summary>
        public string Hash;

        /// <summary>
        /// ハッシュを最後に計算した日時（応答側）。
        /// </summary>
        public DateTime HashCalculateTime;

        public SxFileInfo()
        {
            // Empty strings and DateTime.MinValue mark absent values, so Name, Fullpath and Hash
            // are never null after this constructor.
            Fullpath = string.Empty;
            Name = string.Empty;
            Size = 0;
            Timestamp = DateTime.MinValue;
            Type = SxFileType.Normal;
            Hash = string.Empty;
            HashCalculateTime = DateTime.MinValue;
        }

        public SxFileInfo(string name, long size, SxFileType type, DateTime timestamp, string hash, DateTime hashCalcTime)
        {
            //これはフルパス
            Fullpath = name;
            // Name is taken from the given path. A bare name yields itself, and a path ending in a
            // separator yields an empty name.
            Name = Path.GetFileName(name);
            Size = size;
            Type = type;
            Timestamp = timestamp;
            Hash = hash;
            HashCalculateTime = hashCalcTime;
        }

        public SxFileInfo(string name, long size, SxFileType type, DateTime timestamp)
        {
            //これはフルパス
            Fullpath = name;
            Name = Path.GetFileName(name);
            Size = size;
            Type = type;
            Timestamp = timestamp;
            Hash = string.Empty;
            HashCalculateTime = DateTime.MinValue;
        }

        public SxFileInfo(string localFileFullPath)
        {
            // FileInfo reads the size and last-write time from disk; Length throws if the path is
            // missing or is a directory.
            FileInfo fi = new FileInfo(localFileFullPath);

            //これはフルパス
            this.Fullpath = localFileFullPath;
            this.Name = fi.Name;
            this.Size = fi.Length;
            this.Timestamp = fi.LastWriteTime;
            this.Type = SxFileType.Normal;
            this.Hash = string.Empty;
            HashCalculateTime = DateTime.MinValue;
        }

        /// <summary>
        /// （ローカルだけど）ハッシュ値を計算する。
        /// </summary>
        public void CalcHash()
        {
            // Hashing opens Fullpath, so an empty or missing path throws. HashCalculateTime is
            // set, in local time, only after the hash succeeds.
            this.Hash = Sha1hashUtil.CalcLocalFileHash(this.Fullpath);
            HashCalculateTime = DateTime.Now;
        }

        /// <summary>
        /// ローカルのあるディレクトリ指定して、その中にあるファイルのSxFileInfo配列は欲しい。というときに
        /// </summary>
        /// <param name="localDirectory"></param>
        /// <returns></returns>
        public static SxFileInfo[] CreateFromLocalDirectory(string localDirectory)
        {
            List<SxFileInfo> flist = new List<SxFileInfo>();

            DirectoryInfo di = new DirectoryInfo(localDirectory);
            // Only files directly inside the directory are listed, not subdirectories. Each
            // Fullpath joins the given directory with the file name.
            FileInfo[] fis = di.GetFiles();

            foreach (FileInfo fi in fis)
            {
                flist.Add(new SxFileInfo(Path.Combine(localDirectory, fi.Name), fi.Length, SxFileType.Normal, fi.LastWriteTime));
            }

            return flist.ToArray();
        }

        public override string ToString()
        {
            if(Type == SxFileType.Normal)
            {
                // N0 groups digits, so a Size of 1234567 prints as 1,234,567 under an English
                // culture.
                return string.Format("{0} Size={1:N0} Timestamp={2}", Name, Size, Timestamp);
            }
            else if (Type == SxFileType.Directory)
            {
                // Size is passed, but the format skips index 1, so directories print without a
                // size.
                return string.Format("{0} <Directory> Timestamp={2}", Name, Size, Timestamp);
            }
            else
            {
                return "Unknown Type";
            }
        }
    }

    public class SxFileInfoNameOnlyComparer : EqualityComparer<SxFileInfo>
    {
        /// <summary>
        /// Hash and equality both use Name only, compared ordinally and case-sensitively, so
        /// same-named files in different folders count as equal.
        /// </summary>
        public override int GetHashCode(SxFileInfo obj)
        {
            return obj.Name.GetHashCode();
        }

        public override bool Equals(SxFileInfo x, SxFileInfo y)
        {
            return x.Name.Equals(y.Name);
        }
    }
}
