using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;


namespace TelleVex
{
	/// <summary>
	/// MACアドレス型 (6bytes:48bits)
	/// </summary>
	public class MacAddress : IXmlSerializable, IEquatable<MacAddress>, IComparable<MacAddress>, IComparable
	{
		/// <summary>
		/// 内部保持MAC情報: アクセスには\ref GetLong 関数を使用する。
		/// </summary>
		public UInt64 i64;

		/// <summary>
		/// MAC文字列のフォーマットチェックのためのRegex
		/// </summary>
		protected static System.Text.RegularExpressions.Regex formatCheckRegex;

		/// <summary>
		/// 既定のコンストラクタ (値:0でインスタンスを作る)
		/// </summary>
		public MacAddress()
		{
			i64 = 0;
		}

		/// <summary>
		/// UInt64値を指定して初期化するコンストラクタ
		/// </summary>
		/// <param name="ni64">UInt64値</param>
		public MacAddress(UInt64 ni64)
		{
			i64 = ni64;
		}
		
		/// <summary>
		/// MAC文字列を指定して初期化するコンストラクタ
		/// </summary>
		/// <param name="MacAddrString">MAC文字列</param>
		public MacAddress(string MacAddrString)
		{
			ConvertFromString(MacAddrString);
		}
		
		/// <summary>
		/// 内部のMAC保持変数 (Uint64) を long で返す
		/// </summary>
		/// <returns>MAC(long)</returns>
		public Int64 GetLong()
		{
			// The top bit is masked so the value is never negative. A 48-bit MAC never uses it.
			return unchecked((long)this.i64) & 0x7fffffffffffffff;
		}

		/// <summary>
		/// バイト配列からMACアドレスを構築する。
		/// </summary>
		/// <param name="Buffer">バイト配列</param>
		/// <param name="Offset">バイト配列の読出し開始オフセット</param>
		public void ConvertFromByteArray(Byte[] Buffer, int Offset)
		{
			// Six bytes, big-endian, into the low 48 bits; e.g. 00 11 22 33 44 55 gives
			// 0x001122334455.
			i64 = ((UInt64)Buffer[Offset] << 40) + ((UInt64)Buffer[Offset + 1] << 32) + ((UInt64)Buffer[Offset + 2] << 24) + ((UInt64)Buffer[Offset + 3] << 16) + ((UInt64)Buffer[Offset + 4] << 8) + ((UInt64)Buffer[Offset + 5]);
		}

		/// <summary>
		/// MACアドレスをバイト配列に書き込む。
		/// </summary>
		/// <param name="Buffer">バイト配列</param>
		/// <param name="Offset">バイト配列の読出し開始オフセット</param>
		public void ConvertToByteArray(Byte[] Buffer, int Offset)
		{
			Buffer[Offset] = (byte)((this.i64 >> 40) & 0xff);
			Buffer[Offset + 1] = (byte)((this.i64 >> 32) & 0xff);
			Buffer[Offset + 2] = (byte)((this.i64 >> 24) & 0xff);
			Buffer[Offset + 3] = (byte)((this.i64 >> 16) & 0xff);
			Buffer[Offset + 4] = (byte)((this.i64 >> 8) & 0xff);
			Buffer[Offset + 5] = (byte)((this.i64) & 0xff);
		}

		/// <summary>
		/// このオブジェクトの文字列表現を返す。(XML:シリアライズ仕様あり）
		/// </summary>
		/// <returns>MAC番号</returns>
		public override string ToString()
		{
			return string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", ((this.i64 >> 40) & 0xff), ((this.i64 >> 32) & 0xff), ((this.i64 >> 24) & 0xff), ((this.i64 >> 16) & 0xff), ((this.i64 >> 8) & 0xff), ((this.i64) & 0xff));
		}

		/// <summary>
		/// このオブジェクトの文字列表現を返す。(XML:シリアライズ仕様なし）
		/// </summary>
		/// <returns></returns>
		public string ToStringWithoutSeparator()
		{
			return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}", ((this.i64 >> 40) & 0xff), ((this.i64 >> 32) & 0xff), ((this.i64 >> 24) & 0xff), ((this.i64 >> 16) & 0xff), ((this.i64 >> 8) & 0xff), ((this.i64) & 0xff));
		}

		/// <summary>
		/// 文字列 s が MACアドレス文字列として適切であるかどうかを検査する。
		/// </summary>
		/// <param name="s">テスト文字列</param>
		/// <returns>MACアドレス文字列として適切であればtrue</returns>
		public static bool CheckStringFormat(string s)
		{
			// Lazy creation is not synchronized, but a race only builds the Regex twice.
			if (formatCheckRegex == null)
			{
				// Six hex pairs, each optionally followed by ':', '-' or whitespace, so a trailing
				// separator and mixed separators also pass.
				formatCheckRegex = new Regex("^([0-9A-F]{2}[:\\-\\s]?){6}$", RegexOptions.IgnoreCase);
			}
			return formatCheckRegex.IsMatch(s);
		}

		/// <summary>
		/// MAC文字列 (16進) からインスタンスを構築する。
		/// </summary>
		/// <param name="MacAddrString">MAC文字列</param>
		/// <returns>変換が成功すればtrue, 失敗すればfalse</returns>
		public Boolean ConvertFromString(string MacAddrString)
		{
			if (!CheckStringFormat(MacAddrString)) { return false; }
			// After removing every separator the format check allows (':', '-' and white space), the
			// twelve hex digits are parsed as one number.
			return UInt64.TryParse(string.Join(string.Empty, MacAddrString.Split(new char[] { ':', ' ', '-', '\t', '\r', '\n', '\v', '\f' })), System.Globalization.NumberStyles.HexNumber, null, out this.i64);
		}

		/// <summary>
		/// ハッシュコード取得メソッド
		/// </summary>
		/// <returns>ハッシュコード (整数)</returns>
		public override int GetHashCode()
		{
			return i64.GetHashCode();
		}

		/// <summary>
		/// MAC文字列を解析してインスタンスを生成する。
		/// </summary>
		/// <param name="s">MAC文字列</param>
		/// <param name="resultMac">生成したインスタンス (失敗時はnull)</param>
		/// <returns>変換が成功すればtrue</returns>
		public static bool TryParse(string s, out MacAddress resultMac)
		{
			MacAddress m = new MacAddress();
			if (m.ConvertFromString(s))
			{
				resultMac = m;
				return true;
			}
			else
			{
				resultMac = null;
				return false;
			}
		}
		#region IXmlSerializable members

		/// <summary>
		/// XMLシリアライズ用
		/// </summary>
		/// <returns>null</returns>
		public XmlSchema GetSchema() { return null; }

		/// <summary>
		/// デシリアライズ用XML読み込み関数
		/// </summary>
		/// <param name="reader">XMLリーダ</param>
		public void ReadXml(XmlReader reader)
		{
			// A string that fails parsing leaves the previous value unchanged.
			ConvertFromString(reader.ReadString());
		}

		/// <summary>
		/// シリアライズ用XMLデータ出力。 ToStringWithoutSeparator() を使用すること。
		/// </summary>
		/// <param name="writer">XMLライタ</param>
		public void WriteXml(XmlWriter writer)
		{
			writer.WriteString(ToStringWithoutSeparator());
		}
		#endregion

		#region IEquatable<MacAddress> Members

		/// <summary>
		/// 同値確認
		/// </summary>
		/// <param name="obj">比較対象</param>
		/// <returns>一致すればtrue</returns>
		public override bool Equals(object obj)
		{
			MacAddress m = obj as MacAddress;
			if (m == null) { return false; }
			return Equals(m);
		}
		/// <summary>
		/// 同値確認
		/// </summary>
		/// <param name="other">比較対象オブジェクト</param>
		/// <returns></returns>
		public bool Equals(MacAddress other)
		{
			return !ReferenceEquals(other, null) && i64 == other.i64;
		}
		#endregion

		#region IComparable<MacAddress> Members

		/// <summary>
		/// 比較し、大/小を判別する。
		/// </summary>
		/// <param name="other">比較対象オブジェクト</param>
		/// <returns></returns>
		public int CompareTo(MacAddress other)
		{
			return i64.CompareTo(other.i64);
		}

		#endregion

		#region IComparable Members

		/// <summary>
		/// 比較し、大/小を判別する。
		/// </summary>
		/// <param name="obj">比較対象オブジェクト</param>
		/// <returns></returns>
		public int CompareTo(object obj)
		{
			MacAddress m = obj as MacAddress;
			// Any instance sorts after null or a non-MAC object.
			if (m == null) { return 1; }
			return CompareTo(m);
		}

		#endregion

	}
}
