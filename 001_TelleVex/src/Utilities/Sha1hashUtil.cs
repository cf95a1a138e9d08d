/*
 * Static helpers for SHA-1 hashes in text form: a check for 40 hex digits, byte-to-hex conversion,
 * and hashing of a local file. CalcLocalFileHash and TryByteToString both produce their text
 * through ByteToString.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace TelleVex.Utilities
{
    public class Sha1hashUtil
    {
        private Sha1hashUtil() { }

        private static Regex checkRegex;

        public static bool IsValidFormat(string s)
        {
            //空文字確認
            if (String.IsNullOrWhiteSpace(s))
            {
                return false;
            }

            //初期化
            if (checkRegex == null)
            {
                // Upper or lower case is accepted, with exactly 40 digits for a 20-byte hash.
                checkRegex = new Regex("^[0-9A-Fa-f]{40}$");
            }

            return checkRegex.IsMatch(s);
        }

        /// <summary>
        /// バイト列を、ハイフンなしの16進文字列に。
        /// </summary>
        /// <param name="hash"></param>
        /// <returns></returns>
        public static string ByteToString(byte[] hash)
        {
            // BitConverter gives upper-case pairs joined by hyphens, such as 0A-FF, and removing
            // the hyphens leaves 0AFF.
            return BitConverter.ToString(hash).Replace("-", String.Empty);
        }

        public static bool TryByteToString(byte[] hash, out string result)
        {
            // Only a 20-byte array, the SHA-1 size, is converted. Any other length returns false
            // with a null result.
            if(hash.Length == 20)
            {
                result = ByteToString(hash);
                return true;
            }
            else
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// ファイルを与えたら、SHA-1ハッシュ値を計算して16進文字列で返す
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string CalcLocalFileHash(string filename)
        {
            // The file opens read-only with shared reads allowed, and both the stream and the hash
            // provider are disposed when the block ends.
            using (FileStream fs = new FileStream(
                filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
            {
                // ハッシュ値を求める。
                byte[] hash = sha1.ComputeHash(fs);

                // 文字列に変換する。
                return ByteToString(hash);
            }
        }
    }
}
