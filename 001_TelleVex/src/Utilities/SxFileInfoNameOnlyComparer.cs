using System;
using System.Collections.Generic;

namespace TelleVex.Utilities
{
    /// <summary>
    /// ファイル名のみ比較する比較クラス
    /// </summary>
    public class SxFileInfoNameOnlyComparer : EqualityComparer<SxFileInfo>
    {
        /// <summary>
        /// ハッシュの取得
        /// </summary>
        /// <param name="obj">SxFileInfo</param>
        /// <returns>ハッシュ</returns>
        /// <remarks>
        /// ファイル名のハッシュのみを取得する
        /// </remarks>
        public override int GetHashCode(SxFileInfo obj)
        {
            // A null Name throws here. Uses culture-independent, case-sensitive string hashing,
            // consistent with Equals below.
            return obj.Name.GetHashCode();
        }

        /// <summary>
        /// 等一性の調査
        /// </summary>
        /// <param name="x">比較する SxFileInfo</param>
        /// <param name="y">比較する SxFileInfo</param>
        /// <returns>
        /// 等しい場合、True を返す
        /// </returns>
        /// <remarks>
        /// ファイル名の等一性のみを検査する
        /// </remarks>
        public override bool Equals(SxFileInfo x, SxFileInfo y)
        {
            // Case-sensitive ordinal comparison, so "a.txt" and "A.TXT" count as different files;
            // Size, Hash and path are ignored.
            return x.Name.Equals(y.Name);
        }
    }
}
