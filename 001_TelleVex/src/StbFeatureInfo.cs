/*
 * Turns two STB format flags into a small bit value: Format1 adds 1 and Format2 adds 2, so both
 * give 3 and neither gives 0.
 */
using System;

namespace TelleVex
{
	/// <summary>
	/// StbFeatureフラグのユーティリティクラス
	/// </summary>
	public class StbFeatureInfo
	{
		/// <summary>
		/// StbFeatureフラグからフォーマット対応レベルを求める。
		/// </summary>
		/// <param name="flags">StbFeature情報パケット</param>
		/// <returns>フォーマット対応レベル (ビットフィールド)</returns>
		public static UInt32 GetSupportFormatLevel(StbFeatureFlags flags)
		{
			UInt32 level = 0;
			if ( (flags & StbFeatureFlags.SupportFormat1) != 0 ){ level++; }
			if ( (flags & StbFeatureFlags.SupportFormat2) != 0 ){ level += 2; }
			return level;
		}
	}
}
