/*
 * Checks, builds and computes SHA-1 hash text. IsValidFormat accepts exactly 40 hexadecimal
 * characters. ByteToString and TryByteToString turn digest bytes into hex text. CalcLocalFileHash
 * streams a local file through SHA-1 and returns that text, so its output always passes
 * IsValidFormat.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace TelleVex.Utilities
{
    public class Sha1hashUtil
    {
        /// <summary>
        /// 40Bytes 以内の 半角16進数文字列かをチェックする
        /// </summary>
        private static Regex checkRegex;

        /// <summary>
        /// SHAユーティリティ
        /// </summary>
        private Sha1hashUtil() { }

#pragma warning disable 465
        /// <summary>
        /// SHA-1 ハッシュの形式チェック
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool IsValidFormat(String s)
        {
            // Null, empty and whitespace-only input is rejected before the pattern is consulted.
            if (string.IsNullOrWhiteSpace(s))
            {
                return false;
            }

            if (checkRegex == null)
            {
                // The pattern is built on first use and kept in the static field for later calls,
                // and it accepts upper-case and lower-case hex digits alike.
                checkRegex = new Regex(@"^[0-9A-Fa-f]{40}$");
            }

            return checkRegex.IsMatch(s);
        }

        /// <summary>
        /// byteからSHA1ハッシュの戸価値テキストに変換する
        /// </summary>
        /// <param name="hash">SHA1ハッシュのbyte値</param>
        /// <returns>SHA1ハッシュのテキストad</returns>
        public static string ByteToString(byte[] hash)
        {
            // BitConverter yields upper-case pairs joined by hyphens, e.g. bytes 0x0A, 0xFF give
            // "0A-FF"; removing the hyphens leaves "0AFF", two characters per byte.
            return BitConverter.ToString(hash).Replace("-", String.Empty);
        }

        /// <summary>
        /// byteからSHA1ハッシュの戸価値テキストに変換を試みる
        /// </summary>
        /// <param name="hash">SHA1ハッシュのbyte値</param>
        /// <param name="resulut">SHA1ハッシュのテキストad</param>
        /// <returns></returns>
        /// true => 変換成功
        /// false => 変換失敗
        public static bool TryByteToString(byte[] hash, out String result)
        {
            // Only a 20-byte array, the SHA-1 digest size, is converted, which gives 40
            // characters; any other length sets result to null and returns false.
            if (20 == hash.Length)
            {
                result = Sha1hashUtil.ByteToString(hash);
                return true;
            }
            else
            {
                result = null;
                return false;
            }
        }

        public static string CalcLocalFileHash(string filename)
        {
            // The file is opened read-only and other readers may still open it. The whole stream
            // is hashed, and a missing file raises the FileStream exception to the caller.
            using (FileStream fs = new FileStream(
                                        filename, FileMode.Open,
                                        FileAccess.Read, FileShare.Read))
            {
                using (SHA1CryptoServiceProvider sha1 =
                                            new SHA1CryptoServiceProvider())
                {
                    return ByteToString(sha1.ComputeHash(fs));
                }
            }
        }
    }
}
