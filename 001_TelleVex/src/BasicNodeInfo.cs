using System;

namespace TelleVex
{
	/// <summary>
	/// ベーシック情報クラス (MVDSノードの個別情報)
	/// </summary>
	public class BasicNodeInfo
	{
		/// <summary>
		/// MACアドレス
		/// </summary>
		public MacAddress MacAddr { get; set; }

		/// <summary>
		/// 機種名 (ex. VDS-000T101, DK-103UED4K)
		/// </summary>
		public string Model { get; set; }

		/// <summary>
		/// ホスト名
		/// 最大16文字+NULLの長さを持つ。
		/// 範囲: A-Z, a-z, 0-9。(大文字と小文字は区別しない)
		/// </summary>
		public string HostName { get; set; }

		/// <summary>
		/// ユーザ設定のエイリアス
		/// </summary>
		public string Alias { get; set; }

		/// <summary>
		/// IPアドレス
		/// </summary>
		public IPAddressV4 IpAddress { get; set; }

		/// <summary>
		/// 最後に更新を受けた日時
		/// </summary>
		public DateTime TimeStamp { get; set; }

		/// <summary>
		/// ユーザが設定したパスワード
		/// </summary>
		public string AuthPassword { get; set; }

		/// <summary>
		/// ユーザ定義オブジェクト
		/// </summary>
		public object Tag { get; set; }

		/// <summary>
		/// デフォルトコンストラクタ
		/// </summary>
		public BasicNodeInfo()
		{
			// Empty strings and zero-valued address objects are set so ToString and
			// IsMatchQuickFilter can run on a fresh instance without null checks on these members.
			AuthPassword = string.Empty;
			Model = string.Empty;
			MacAddr = new MacAddress();
			IpAddress = new IPAddressV4();
		}

		/// <summary>
		/// TimestampフィールドをDateTime.Nowして更新
		/// </summary>
		public void UpdateTimestamp()
		{
			// Local time, not UTC, so comparisons with this stamp must also use local time.
			TimeStamp = DateTime.Now;
		}
		/// <summary>
		/// クイックフィルタをパスするかどうかを検証する。
		/// </summary>
		/// <returns></returns>
		public bool IsMatchQuickFilter(string searchText)
		{
			// Matches are case-insensitive substrings across MAC, host name, IP and alias, so
			// "0a:1b" finds a MAC in any case. A null searchText makes IndexOf throw; an empty one
			// matches the first non-null field.
			if (MacAddr != null && MacAddr.ToString().IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
			if (!string.IsNullOrWhiteSpace(HostName) && HostName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
			if (IpAddress != null && IpAddress.ToString().IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
			if (!string.IsNullOrWhiteSpace(Alias) && Alias.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
			return false;
		}

		/// <summary>
		/// このインスタンスが持つ情報の一行説明文を返す。
		/// 確認・デバッグ用のものであり、フォーマット書式は変更になる可能性がある。
		/// </summary>
		/// <returns>文字列</returns>
		public override string ToString()
		{
			// Each fallback drops only what is missing, so a null IP still prints the MAC alone.
			if (this.MacAddr == null)
			{
				return base.ToString();
			}
			if (this.IpAddress == null)
			{
				return string.Format("{0}", this.MacAddr.ToString());
			}
			return string.Format("{0} IP={1}", this.MacAddr.ToString(), this.IpAddress.ToString());
		}
	}
}
