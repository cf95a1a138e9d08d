/*
 * Packs a dotted version string into one 32-bit value, with major in bits 16–23, minor in bits
 * 8–15 and bugfix in bits 0–7, and reads those fields back. Because the fields run from high to
 * low bits, comparing packed values numerically compares versions, and IsHigherVersion relies on
 * this.
 */
using System;
namespace TelleVex
{
    /// <summary>
    /// SXRPCのバージョンと整数値の変換を行う
    /// </summary>
    public class MirariaVersionConverter
    {
        /// <summary>
        /// 数値変換に失敗した場合は、そこまでの値を返す
        /// </summary>
        /// <param name="VersionString">A.B.C を解釈して変換する</param>
        /// <returns></returns>
        public static UInt32 FromString(string VersionString)
        {
            UInt32 iVal = 0x00;
            int iNumVal;
            // Spaces also split, so "1.4.1 beta" yields the parts 1, 4, 1 and beta. Parsing stops
            // at the first empty or non-numeric part, so "1.x.3" gives 0x010000.
            string[] VerStrArr = VersionString.Split(new char[] { '.', ' ' });//区切り文字として . とスペースを使用
            //メジャーバージョンがある
            if (VerStrArr[0].Length > 0 && int.TryParse(VerStrArr[0], out iNumVal))
            {
                // Each part is masked to 8 bits, so a part above 255 wraps: 300 becomes 44.
                iVal |= (uint)((iNumVal & 0xff) << 16);
            }
            else
            {
                return iVal;
            }

            //マイナーバージョンがある
            if (VerStrArr.Length > 1 && VerStrArr[1].Length > 0 && int.TryParse(VerStrArr[1], out iNumVal))
            {
                iVal |= (uint)((iNumVal & 0xff) << 8);
            }
            else
            {
                return iVal;
            }

            //バグフィックスバージョンがある
            if (VerStrArr.Length > 2 && VerStrArr[2].Length > 0 && int.TryParse(VerStrArr[2], out iNumVal))
            {
                iVal |= (uint)((iNumVal & 0xff));
            }
            return iVal;
        }

        public static UInt32 GetMajorVersion(UInt32 versionId)
        {
            return (versionId >> 16) & 0xFF;
        }
        public static UInt32 GetMinorVersion(UInt32 versionId)
        {
            return (versionId >> 8) & 0xFF;
        }
        public static UInt32 GetBugfixVersion(UInt32 versionId)
        {
            return (versionId) & 0xFF;
        }

        public static bool IsHigherVersion(UInt32 versionId, UInt32 major, UInt32 minor, UInt32 bugfix)
        {
            return IsHigherVersion(versionId, (((major & 0xFF) << 16) | ((minor & 0xFF) << 8) | (bugfix & 0xFF)));
        }

        public static bool IsHigherVersion(UInt32 versionId, UInt32 baseId)
        {
            // The test is greater-or-equal, so equal versions return true; 0x010401 against
            // 0x010401 gives true.
            return (versionId >= baseId);
        }
        public static string ToString(UInt32 versionId)
        {
            return string.Format("{0}.{1}.{2}", GetMajorVersion(versionId),
                GetMinorVersion(versionId), GetBugfixVersion(versionId));
        }
    }
}
