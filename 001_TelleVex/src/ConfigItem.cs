using System;
using System.Linq;
using System.Text;

namespace TelleVex
{
    /// <summary>
    /// A set of configurartion item data 
    /// </summary>
    public class  ConfigItem
    {
		/// <summary>
		/// Status variable ID
		/// </summary>
		protected uint varId;

		/// <summary>
		/// Get status variable id
		/// </summary>
		public uint VarId { get { return varId; } }

		/// <summary>
		/// User-readable label which describes status variable.
		/// </summary>
		protected string label;

		/// <summary>
		/// Get user-readable label which describes status variable.
		/// </summary>
		public string Label { get { return label; } }

		/// <summary>
		/// Data format
		/// </summary>
		protected ConfigItemValueType valueType;

		/// <summary>
		/// Get data format
		/// </summary>
		public ConfigItemValueType Type { get { return valueType; } }

		/// <summary>
		/// Applicable device model
		/// </summary>
		protected ConfigTargetModels targetModel;

		/// <summary>
		/// Get applicable device model
		/// </summary>
		public ConfigTargetModels TargetModel { get { return targetModel; } }

		protected ConfigItemPermission permission;

		public ConfigItemPermission Permission { get { return permission; } }

		/// <summary>
		/// ParseConfigRecord sets this from the type column. On an item that was never parsed it
		/// stays null, and ValidateValue then throws NullReferenceException.
		/// </summary>
		protected ConfigItemRange range;

		public ConfigItemRange Range { get { return range; } }

		/// <summary>
		/// Leaves every field at its default. ConfigValueCollection uses such an item for its VarId
		/// 0 entry.
		/// </summary>
		public ConfigItem()
		{
		}

		/// <summary>
		/// Check if the item is applicable to the specified target node model.
		/// </summary>
		/// <param name="nodeType"></param>
		/// <returns></returns>
		public bool IsApplicableModel(NodeType nodeType)
		{
			// Tests the model flag that matches nodeType. Any other NodeType gives false.
			switch (nodeType)
			{
				case NodeType.TX:
					if ((targetModel & ConfigTargetModels.TX) != 0)
						return true;
					break;
				case NodeType.RX:
					if ((targetModel & ConfigTargetModels.RX) != 0)
						return true;
					break;
				case NodeType.BR:
					if ((targetModel & ConfigTargetModels.BR) != 0)
						return true;
					break;
				default:
					break;
			}
			return false;
		}

		/// <summary>
		/// Parse a cell row of status variables (in csv file) 
		/// </summary>
		/// <param name="strs">A cell row of status variables (in csv file) </param>
		/// <returns>true: OK. false: Wrong record</returns>
		public bool ParseConfigRecord(string[] strs)
		{
			// Columns: 0 hex id (e.g. "504C", with no "0x" prefix), 1 label, 2 type, 3 models, 4
			// and 5 permissions, 6 onward range data. STR, INT and DWORD also read strs[6] and
			// strs[7], and ENUM reads strs[7 + n]; a shorter row throws IndexOutOfRangeException
			// instead of returning false.
			if (strs.Length < 6)
				return false;

			/// 変数ID を登録
			if (!UInt32.TryParse(strs[0], System.Globalization.NumberStyles.HexNumber, null, out varId))
				return false;

			/// ラベルを登録
			label = strs[1];

			/// データ型を登録
			switch (strs[2])
			{
				case "STR":
					// The WEP test runs before the string subtypes, so ids 0x3019 to 0x301C become
					// WepKey even though the type column says STR. Only strs[7] is used for them.
					if(ConfigWepkeyItemRange.IsWepkeyVarId(varId))
					{
						valueType = ConfigItemValueType.WepKey;
						range = new ConfigWepkeyItemRange(strs[7]);
					}
					else
					{
						valueType = ConfigItemValueType.String;
						// Order matters: hostname id, then number-string id, then plain ASCII for
						// every other id.
						if (ConfigHostnameStringItemRange.IsHostnameVarId(varId))
						{
							range = new ConfigHostnameStringItemRange(strs[6], strs[7]);
						}
						else if (ConfigNumbersStringItemRange.IsNumverStrVarId(varId))
						{
							range = new ConfigNumbersStringItemRange(strs[6], strs[7]);
						}
						else
						{
							range = new ConfigAsciiStringItemRange(strs[6], strs[7]);
						}
					}
					break;
				case "IPV4":
				// "IPAD" is accepted as a second spelling of "IPV4".
				case "IPAD":
					valueType = ConfigItemValueType.Ipv4;
					range = new ConfigIpv4ItemRange();
					break;

				case "INT":
					valueType = ConfigItemValueType.Integer;
					range = new ConfigIntegerItemRange(strs[6], strs[7]);
					break;

				case "ENUM":
					{
						ConfigEnumItemRange avRange;
						// Both video-mode ids use the same preset range and differ only in
						// valueType.
						if (varId == 0x504C)
						{
							avRange = new ConfigVideoModeEnumItemRange(strs[6]);
							valueType = ConfigItemValueType.VideoModeEnum;
						}
						else if(varId == 0x50EA)
						{
							avRange = new ConfigVideoModeEnumItemRange(strs[6]);
							valueType = ConfigItemValueType.VideoModeEnumX5;
						}
						else
						{
							avRange = new ConfigEnumItemRange(strs[6]);
							valueType = ConfigItemValueType.Enum;
						}
						// ItemCount is the strs[6] value, so the loop reads that many cells
						// starting at column 7. For a video-mode item, 6 reads columns 7 to 12,
						// which are three cells per preset, two presets. AddItem's result is
						// ignored here.
						for (int i = 0; i < avRange.ItemCount; i++)
						{
							avRange.AddItem(strs[7 + i]);
						}
						range = avRange;
					}
					break;

				case "DWORD":
					valueType = ConfigItemValueType.DwordHex;
					range = new ConfigDwordHexItemRange(strs[6], strs[7]);
					break;
				default:
					return false;
			}

			#region Applicable Device Model
			// Letters can appear in any order and the test is case-sensitive: "TR" gives TX | RX.
			targetModel = (ConfigTargetModels)0;
			if (strs[3].IndexOf('T') >= 0)
			{
				targetModel |= ConfigTargetModels.TX;
			}
			if (strs[3].IndexOf('R') >= 0)
			{
				targetModel |= ConfigTargetModels.RX;
			}
			if (strs[3].IndexOf('B') >= 0)
			{
				targetModel |= ConfigTargetModels.BR;
			}
			#endregion

			#region Permission
			// 'R' and 'W' mean Read and Write in column 4, but BulkRead and BulkWrite in column 5.
			permission = (ConfigItemPermission)0;
			if (strs[4].IndexOf('R') >= 0)
			{
				permission |= ConfigItemPermission.Read;
			}
			if (strs[4].IndexOf('W') >= 0)
			{
				permission |= ConfigItemPermission.Write;
			}
			if (strs[4].IndexOf('I') >= 0)
			{
				permission |= ConfigItemPermission.Index;
			}
			if (strs[4].IndexOf('T') >= 0)
			{
				permission |= ConfigItemPermission.Table;
			}
			if (strs[5].IndexOf('R') >= 0)
			{
				permission |= ConfigItemPermission.BulkRead;
			}
			if (strs[5].IndexOf('W') >= 0)
			{
				permission |= ConfigItemPermission.BulkWrite;
			}
			#endregion
			return true;
		}

		/// <summary>
		/// 指定した文字列が、値の範囲指定に適合するかどうか判定する
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public bool ValidateValue(string s)
		{
			return range.Validate(s);
		}

		
		/// <summary>
		/// For test
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return String.Format("[{0:X4}] {1} / T={2} / M={3} / P={4}", varId, label, valueType.ToString(), targetModel.ToString(), permission.ToString());
		}

		/// <summary>
		/// Turns an enum index into its label. Text that does not parse or is out of range comes
		/// back unchanged. For video-mode items, index 0 is "Custom".
		/// </summary>
		public string ValueToString(string value)
		{
			switch (valueType)
			{
				case ConfigItemValueType.Enum:
				case ConfigItemValueType.EnumRadioButton:
				case ConfigItemValueType.VideoModeEnum:
				case ConfigItemValueType.VideoModeEnumX5:
					{
						ConfigEnumItemRange e = range as ConfigEnumItemRange;
						int valueNum;
						if (int.TryParse(value, out valueNum) && e != null)
						{
							string[] ss = e.ItemList;
							if (ss != null && ss.Length > valueNum)
							{
								string s = ss[valueNum];
								if (s != null)
								{
									return s;
								}
							}
						}
					}
					break;
				case ConfigItemValueType.WepKey:
					// Plain text replace: @"\x12\x34" becomes "1234".
					return value.Replace(@"\x", "");

				default:
					break;
			}

			return value;
		}

		/// <summary>
		/// CSVファイルを読み込んで、ConfigItemクラスの配列を作成する。
		/// </summary>
		/// <param name="csv">CSVファイルが展開されたCsvReaderクラスインスタンス</param>
		/// <returns>ConfigItemクラスの配列。</returns>
		public static ConfigItem[] CreateConfigItemArrFromCsvr(CsvReader csv)
		{
			// Records[0] is the header. Rows that fail to parse are left as null entries, so the
			// array length is always Records.Count - 1 and callers must skip nulls.
			ConfigItem[] rslt;

			/// ヘッダ（項目名）のみで、データレコードが空の場合は、
			/// ConfigItemの配列を作成できないので、nullを返す。
			if (csv.Records.Count < 2)
			{
				return null;
			}

			/// データ行数分、ConfigItemクラスを用意
			rslt = new ConfigItem[csv.Records.Count - 1];

			/// ファイルから読み込んだ文字列の配列を渡して、各 ConfigItemクラスのパースを実行。
			for (int i = 0; i < (csv.Records.Count - 1); i++)
			{
				rslt[i] = new ConfigItem();
				if (!rslt[i].ParseConfigRecord(csv.Records[i + 1]))
				{
					rslt[i] = null;
				}
			}

			/// 出力クラスの配列を返す。
			return rslt;
		}
	}

	/// <summary>
	/// 設定値の検査用クラス（というより、むしろ下記範囲の基底クラス）
	/// </summary>
	public class ConfigItemRange
	{
		/// <summary>
		/// 指定した文字列が、指定したように値の範囲指定に適合するかどうか判定する
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public virtual bool Validate(string s)
		{
			// The base range accepts nothing.
			return false;
		}

		/// <summary>
		/// 指定された文字列がASCII範囲にあるかどうか
		/// </summary>
		/// <param name="s"></param>
		/// <returns>ASCII範囲に一致する場合true</returns>
		public static bool IsAsciiString(string s)
		{
			// Printable ASCII only, from space to tilde. The empty string matches.
			return System.Text.RegularExpressions.Regex.IsMatch(s, @"^[\x20-\x7e]*$");
		}

		/// <summary>
		/// 指定した文字列が16進文字列範囲にあるかどうか
		/// </summary>
		/// <param name="s"></param>
		/// <returns>一致する場合true</returns>
		public static bool IsHexString(string s)
		{
			// The empty string matches.
			return System.Text.RegularExpressions.Regex.IsMatch(s, @"^[0-9a-fA-F]*$");
		}

		/// <summary>
		/// 指定した文字列が識別子付きの16進文字列範囲（例：\x12\x34\x89\xab）にあるかどうか
		/// </summary>
		/// <param name="s"></param>
		/// <returns>一致する場合true</returns>
		public static bool IsIdentifiedHexString(string s)
		{
			// Needs at least one pair. "\x1" fails and "\x01\xab" passes.
			return System.Text.RegularExpressions.Regex.IsMatch(s, @"^(\\x[0-9a-fA-F]{2})+$");
		}
	}

	/// <summary>
	/// 整数値の許容範囲
	/// </summary>
	/// <remarks>
	/// WEB API 状態変数の型が"INT"の場合の値の検査に使用
	/// WEB API としては int 型=4byte の符号付き値
	/// </remarks>
	public class ConfigIntegerItemRange : ConfigItemRange
	{
		/// <summary>
		/// 最小値
		/// </summary>
		protected int min;
		public int Min { get { return min; } }
		/// <summary>
		/// 最大値
		/// </summary>
		protected int max;
		public int Max { get { return max; } }

		public ConfigIntegerItemRange(String smin, String smax)
		{
			SetRange(smin, smax);
		}

		public void SetRange(String smin, String smax)
		{
			SetRange(Int32.Parse(smin), Int32.Parse(smax));
		}

		public void SetRange(int min, int max)
		{
			if (max < min)
			{
				// min equal to max is allowed.
				throw new ArgumentException("min is grater than max!");
			}
			this.min = min;
			this.max = max;
		}

		public override bool Validate(string s)
		{
			int i;

			if (!Int32.TryParse(s, out i))
			{
				return false;
			}

			if (this.min <= i && i <= this.max)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// For test
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return String.Format(Properties.Resources.ConfigItem_Int, this.min, this.max);
		}
	}

	/// <summary>
	/// DWORD値の許容範囲
	/// </summary>
	/// <remarks>
	/// WEB API 状態変数の型が"DWORD"の場合の値の検査に使用
	/// WEB API としては Dword 型=4byte の符号無し値
	/// </remarks>
	public class ConfigDwordHexItemRange : ConfigItemRange
	{
		/// <summary>
		/// 最小値
		/// </summary>
		protected UInt32 min;
		public UInt32 Min { get { return min; } }
		/// <summary>
		/// 最大値
		/// </summary>
		protected UInt32 max;
		public UInt32 Max { get { return max; } }

		public ConfigDwordHexItemRange(String smin, String smax)
		{
			SetRange(smin, smax);
		}

		/// <summary>
		/// Only a lowercase "0x" prefix selects hex; anything else is read as decimal. "0x1F" and
		/// "31" both give 31. Text that fails to parse, including "0X1F", throws FormatException.
		/// </summary>
		protected UInt32 HexStringToUInt32(string s)
		{
			uint value32;
			if (s.StartsWith("0x"))
			{
				if (UInt32.TryParse(s.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out value32))
				{
					return value32;
				}
				else
				{
					throw new FormatException(s);
				}
			}
			else
			{
				if (UInt32.TryParse(s, out value32))
				{
					return value32;
				}
				else
				{
					throw new FormatException(s);
				}
			}
		}
		
		public void SetRange(String smin, String smax)
		{
			SetRange(HexStringToUInt32(smin), HexStringToUInt32(smax));
		}

		public void SetRange(UInt32 min, UInt32 max)
		{
			if (max < min)
			{
				throw new ArgumentException("min is grater than max!");
			}
			this.min = min;
			this.max = max;
		}

		public override bool Validate(string s)
		{
			UInt32 i;

			try
			{
				i = HexStringToUInt32(s);
			}
			catch (FormatException e)
			{
				e.GetType();		//do nothing
				return false;
			}
			catch (OverflowException e)
			{
				e.GetType();		//do nothing
				return false;
			}

			if (this.min <= i && i <= this.max)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// For test
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return String.Format(Properties.Resources.ConfigItem_Dword, this.min, this.max);
		}
	}
	
	/// <summary>
	/// 文字列値の許容範囲
	/// </summary>
	/// <remarks>
	/// WEB API 状態変数の型が"STR"の場合の値の検査に使用
	/// </remarks>
	public class ConfigStringItemRange : ConfigItemRange
	{
		/// <summary>
		/// 最小値
		/// </summary>
		protected int min;
		public int Min { get { return min; } }
		/// <summary>
		/// 最大値
		/// </summary>
		protected int max;
		public int Max { get { return max; } }

		public ConfigStringItemRange(String smin, String smax)
		{
			SetRange(smin, smax);
		}

		public void SetRange(String smin, String smax)
		{
			SetRange(Int32.Parse(smin), Int32.Parse(smax));
		}

		/// <summary>
		/// 指定された範囲を設定する。
		/// ※引数は受信した値がそのまま設定される。
		/// つまり、python等で\x00等の終端を使うために左側を1大きくしてあるので、
		/// 右側を減じて調整する。
		/// </summary>
		/// <param name="min"></param>
		/// <param name="max"></param>
		public void SetRange(int min, int max)
		{
			// The table's max counts one terminator byte, so "0","33" allows lengths 0 to 32. A
			// table max of "0" becomes -1 and throws.
			max--;
			if(max < min || min < 0 || max < 0)
			{
				throw new ArgumentException("min is grater than max or smaller than 0!");
			}
			this.min = min;
			this.max = max;
		}

		public override bool Validate(string s)
		{
			// Length counts UTF-16 code units.
			int i = s.Length;

			if (this.min <= i && i <= this.max)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// For test
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			if (this.min == 0)
			{
				return String.Format(Properties.Resources.ConfigItem_StringMax, this.max);
			}
			else
			{
				return String.Format(Properties.Resources.ConfigItem_String, this.min, this.max);
			}
		}
	}

	/// <summary>
	/// 文字列値（ASCII限定）の許容範囲
	/// </summary>
	/// <remarks>
	/// ConfigStringItemRangeを継承
	/// </remarks>
	public class ConfigAsciiStringItemRange : ConfigStringItemRange
	{
		public ConfigAsciiStringItemRange(String smin, String smax)
			: base(smin, smax)
		{
		}

		public override bool Validate(string s)
		{
			// The character check runs before the length check, and both must pass.
			if (!IsAsciiString(s))
			{
				return false;
			}

			return base.Validate(s);
		}
		/// <summary>
		/// For test
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			if (this.min == 0)
			{
				return String.Format(Properties.Resources.ConfigItem_ASCStringMax, this.max);
			}
			else
			{
				return String.Format(Properties.Resources.ConfigItem_ASCString, this.min, this.max);
			}
		}
	}

	/// <summary>
	/// 文字列値（数字限定）の許容範囲
	/// </summary>
	/// <remarks>
	/// ConfigStringItemRangeを継承
	/// </remarks>
	public class ConfigNumbersStringItemRange : ConfigStringItemRange
	{
		public ConfigNumbersStringItemRange(String smin, String smax)
			: base(smin, smax)
		{
		}

		public static bool IsNumverStrVarId(uint varid)
		{
			/// バージョン文字列
			if (varid == 0x5074)
			{
				return true;
			}
			return false;
		}

		public override bool Validate(string s)
		{
			// The empty string passes this pattern, so the length range alone decides it.
			if (!System.Text.RegularExpressions.Regex.IsMatch(s, @"^[0-9]*$"))
			{
				return false;
			}

			return base.Validate(s);
		}

		/// <summary>
		/// For test
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			if (this.min == 0)
			{
				return String.Format(Properties.Resources.ConfigItem_NumMax, this.max);
			}
			else if (this.min == this.max)
			{
				return String.Format(Properties.Resources.ConfigItem_NumEqual, this.max);
			}
			else
			{
				return String.Format(Properties.Resources.ConfigItem_Num, this.min, this.max);
			}
		}
	}

	/// <summary>
	/// 文字列値（ホスト名使用可能）の許容範囲
	/// </summary>
	/// <remarks>
	/// ConfigStringItemRangeを継承
	/// </remarks>
	public class ConfigHostnameStringItemRange : ConfigStringItemRange
	{
		public ConfigHostnameStringItemRange(String smin, String smax)
			: base(smin, smax)
		{
		}

		public static bool IsHostnameVarId(uint varid)
		{
			/// ネットワークホスト名
			if (varid == 0x403)
			{
				return true;
			}
			return false;
		}

		public override bool Validate(string s)
		{
			// Starts and ends with a letter or digit, with hyphens only inside: "a" and "a-1"
			// pass, "-a" fails. The empty string fails even when min is 0.
			if (!System.Text.RegularExpressions.Regex.IsMatch(s, @"^[a-zA-Z0-9]([a-zA-Z0-9-]*[a-zA-Z0-9])?$"))
			{
				return false;
			}

			return base.Validate(s);
		}

		/// <summary>
		/// For test
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			if (this.min == 0)
			{
				return String.Format(Properties.Resources.ConfigItem_HostNameMax, this.max);
			}
			else
			{
				return String.Format(Properties.Resources.ConfigItem_HostName, this.min, this.max);
			}
		}
	}

	/// <summary>
	/// 列挙型の許容範囲
	/// </summary>
	/// <remarks>
	/// WEB API 状態変数の型が"ENUM"の場合の値の検査に使用
	/// WEB API としては int 型=4byte 符号付き値
	/// </remarks>
	public class ConfigEnumItemRange : ConfigItemRange
	{
		/// <summary>
		/// 最大値
		/// 列挙定義個数
		/// </summary>
		protected int itemCount;
		/// <summary>
		/// 追加した列挙値個数
		/// </summary>
		protected int itemAdded;
		/// <summary>
		/// 列挙値の配列
		/// </summary>
		protected string[] itemList;

		/// <summary>
		/// 最大値
		/// </summary>
		public virtual int ItemCount { get { return itemCount; } }
		/// <summary>
		/// 列挙値の配列
		/// </summary>
		public virtual string[] ItemList { get { return itemList; } }

		/// <summary>
		/// 派生クラス用のコンストラクタ
		/// </summary>
		protected ConfigEnumItemRange()
		{
		}

		public ConfigEnumItemRange(String s)
		{
			ConfigEnumItemSetRange(s);
		}

		protected void ConfigEnumItemSetRange(String s)
		{
			ConfigEnumItemSetRange(Int32.Parse(s));
		}
		
		protected void ConfigEnumItemSetRange(int itemCount)
		{
			this.itemCount = itemCount;
			this.itemAdded = 0;
			this.itemList = new string[itemCount];
		}

		public void SetRange(String s)
		{
			ConfigEnumItemSetRange(s);
		}

		public virtual void SetRange(int itemCount)
		{
			ConfigEnumItemSetRange(itemCount);
		}

		/// <summary>
		/// Items past itemCount are refused and not stored.
		/// </summary>
		public virtual bool AddItem(String s)
		{
			if (this.itemAdded >= this.itemCount)
			{
				return false;
			}
			this.itemList[this.itemAdded] = s;
			this.itemAdded++;

			return true;
		}

		public override bool Validate(string s)
		{
			int i;

			if (!Int32.TryParse(s, out i))
			{
				return false;
			}

			// Valid indices run from 0 to itemCount - 1.
			if (0 <= i && i < this.itemCount)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// For test
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return Properties.Resources.ConfigItem_SelectOne;
		}
		
		/// <summary>
		/// Returns the label for a valid index, otherwise the input text unchanged.
		/// </summary>
		public string GetEnumString(string sIndex)
		{
			if (Validate(sIndex))
			{
				return this.ItemList[Int32.Parse(sIndex)];
			}
			else
			{
				return sIndex;
			}
		}
	}

	/// <summary>
	/// IPV4値の許容範囲
	/// </summary>
	/// <remarks>
	/// WEB API 状態変数の型が"IPV4"の場合の値の検査に使用
	/// </remarks>
	public class ConfigIpv4ItemRange : ConfigItemRange
	{
		public override bool Validate(string s)
		{
			return IPAddressV4.IsValidFormat(s);
		}

		/// <summary>
		/// For test
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return Properties.Resources.ConfigItem_IPV4;
		}
	}

	/// <summary>
	/// IPV6値の許容範囲
	/// </summary>
	/// <remarks>
	/// WEB API 状態変数の型が"IPV6"の場合の値の検査に使用
	/// </remarks>
	public class ConfigIpv6ItemRange : ConfigItemRange
	{
		public override bool Validate(string s)
		{
			System.Net.IPAddress ipAddress;

			if (System.Net.IPAddress.TryParse(s, out ipAddress))
			{
				if (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// For test
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return Properties.Resources.ConfigItem_IPV6;
		}
	}

	/// <summary>
	/// 無線キーの許容範囲
	/// </summary>
	/// <remarks>
	/// WEB API 状態変数の型が"WEPKEY"の場合の値の検査に使用
	/// これもまた文字列参照だが、WepHex32 でも入力可能にしてあるため、
	/// 別定義する
	/// </remarks>
	public class ConfigWepkeyItemRange : ConfigItemRange
	{
		/// <summary>
		/// WepHex32使用可能かどうか
		/// </summary>
		protected bool isHexKeyType;
		/// <summary>
		/// WepHex32使用可能かどうか
		/// </summary>
		public bool IsHexKeyType { get { return isHexKeyType; } }

		/// <summary>
		/// Only a value of exactly 27 clears isHexKeyType. Any other number or unparsable text sets
		/// it.
		/// </summary>
		public ConfigWepkeyItemRange(String maxLength)
		{
			int max;
			if (int.TryParse(maxLength, out max))
			{
				if(max == 27)
				{
					isHexKeyType = false;
					return;
				}
			}
			isHexKeyType = true;
		}

		public override bool Validate(string s)
		{
			// The length decides the form: 5 or 13 printable ASCII characters, 10 or 26 bare hex
			// digits, or 20 or 52 characters of \x-prefixed pairs. Each form holds 5 or 13 bytes.
			// Empty passes only when isHexKeyType is false.
			switch (s.Length)
			{
				case 0:
					return !isHexKeyType;
				case 5:
				case 13:
					return IsAsciiString(s);
				case 10:
				case 26:
					return IsHexString(s);
				case 20:
				case 52:
					return IsIdentifiedHexString(s);
				default:
					return false;
			}
		}
		
		/// <summary>
		/// For test.  エクスポートしたcsvに値の説明を入れるために使用
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return Properties.Resources.ConfigItem_Wep;
		}
		
		/// <summary>
		/// 検査用
		/// </summary>
		public int Max { get { return 26; } }

		public static bool IsWepkeyVarId(uint varid)
		{
			/// 無線キー1-4
			if(0x3019 <= varid && varid <= 0x301c)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// "\x"を消す
		/// </summary>
		/// <param name="src"></param>
		/// <returns></returns>
		public static string RemoveHexIdentifier(string src)
		{
			// The pattern \\x matches a literal backslash followed by x.
			return System.Text.RegularExpressions.Regex.Replace(src, @"\\x", "");
		}
		
		/// <summary>
		/// "\x"入れる
		/// </summary>
		/// <param name="src"></param>
		/// <returns></returns>
		public static string MakeHexIdentifiedString(string src)
		{
			string ss = "";

			// Pairs are taken left to right, non-hex characters are skipped, and an odd last digit
			// is dropped: "ABC" gives "\xAB".
			System.Text.RegularExpressions.MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(src, @"[0-9a-fA-F]{2}");
			foreach (var item in matches)
			{
				ss += @"\x";
				ss += item;
			}

			return ss;
		}

		/// <summary>
		/// ASCII文字列を\x込みの16進文字列に変換する
		/// </summary>
		/// <param name="src"></param>
		/// <returns></returns>
		public static string AsciiToHexstring(string src)
		{
			string rslt = "";
			// Encoding.ASCII turns characters outside ASCII into '?'. "abc" gives "\x61\x62\x63".
			byte[] bb = Encoding.ASCII.GetBytes(src);

			foreach(var item in bb)
			{
				rslt += string.Format(@"\x{0:X2}", item);
			}

			return rslt;
		}

		/// <summary>
		/// ASCII 5/13文字／HEX 10/26文字を識別子付きのHEX文字列に変換する。
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public static string ConvertToHexString(string s)
		{
			// Any other length gives "", including text already in the 20- or 52-character \x
			// form.
			switch (s.Length)
			{
				case 5:
				case 13:
					return AsciiToHexstring(s);
				case 10:
				case 26:
					return MakeHexIdentifiedString(s);

				default:
					return "";
			}
		}
	}
	/// <summary>
	/// ビデオモード（プリセット項目）のイコール項目
	/// </summary>
	/// <remarks>
	/// WEB API 状態変数の型が"ENUM"かつ変数IDが0x504Cまたは0x50EAの場合の値の検査に使用
	/// </remarks>
	public class ConfigVideoModeEnumItemRange : ConfigEnumItemRange
	{
		
		/// <summary>
		/// ビデオモードプリセット内容に基づき、追加したプリセット内容
		/// </summary>
		protected VideoModePresetRecord[] videoModeTable;

		public ConfigVideoModeEnumItemRange(String s)
		{
			SetRange(Int32.Parse(s));
		}
		
		public override void SetRange(int itemCount)
		{
			// itemCount is the raw cell count, three cells per preset. Slot 0 is Custom, so 6
			// cells give 3 slots. itemList is left unset here; ItemList reads videoModeTable
			// instead.
			itemAdded = 0;
			this.itemCount = itemCount;
			videoModeTable = new VideoModePresetRecord[itemCount/3 + 1];
			videoModeTable[0] = VideoModePresetRecord.CreateCustomSetRecord();
		}

		/// <summary>
		/// Valid indices are the slots: Custom and one for each preset.
		/// </summary>
		public override bool Validate(string s)
		{
			int i;
			return Int32.TryParse(s, out i) && 0 <= i && i < videoModeTable.Length;
		}

		public override string[] ItemList
		{
			get 
			{
				if (videoModeTable == null)
				{
					return null;
				}
				string[] itemListX3 = new string[videoModeTable.Length];
				for (int i = 0; i < videoModeTable.Length; i++)
				{
					// Assumes AddItem filled every slot. A slot that was never filled is null and
					// throws here.
					itemListX3[i] = videoModeTable[i].Title;
				}
				return itemListX3; 
			}
		}


		public override bool AddItem(String s)
		{
			if (videoModeTable == null || this.itemAdded >= this.itemCount)
			{
				return false;
			}
			try
			{
				// Cells arrive as title, fps, codec size. itemAdded 4 is slot 2, fps. When a
				// number fails to parse, itemAdded does not advance, so the next cell is read as
				// the same field.
				int i = this.itemAdded / 3 + 1;
				switch (this.itemAdded % 3)
				{
					case 0:
						videoModeTable[i] = new VideoModePresetRecord();
						videoModeTable[i].Index = i;
						videoModeTable[i].Title = s;
						break;
					case 1:
						videoModeTable[i].FpsEnum = Int32.Parse(s);
						break;
					case 2:
						videoModeTable[i].CodecSize = Int32.Parse(s);
						break;
				}
				this.itemAdded++;
			}
			catch
			{
				return false;
			}
			return true;
		}

		public int FindPresetIndex(int codecsize, int fpsEnum)
		{
			var q = from vm in videoModeTable
					where (vm.CodecSize == codecsize && vm.FpsEnum == fpsEnum)
					select vm;
			// Returns the first match. With no match it returns 0, which is the Custom index.
			var vmm = q.FirstOrDefault();
			if (vmm == null)
			{
				return 0;
			}
			else
			{
				return vmm.Index;
			}
		}

		public int FindPresetIndex(string codecsizeStr, string fpsEnumStr)
		{
			int codecsize;
			if (!int.TryParse(codecsizeStr, out codecsize))
			{
				return 0;
			}

			int fpsEnum;
			if (!int.TryParse(fpsEnumStr, out fpsEnum))
			{
				return 0;
			}

			return FindPresetIndex(codecsize, fpsEnum);
		}

		public VideoModePresetRecord GetPresetData(int index)
		{
			// Index 0 is the Custom record, and preset n is in slot n.
			return videoModeTable[index];
		}
	}

	/// <summary>
	/// ビデオモード（プリセット項目）の値の組
	/// </summary>
	public class VideoModePresetRecord
	{
		/// <summary>
		/// プリセットのインデックス（カスタムはpublic static VideoModePresetRecord CreateCustomSetRecord()で登録）
		/// </summary>
		public int Index;
		public string Title;
		/// <summary>
		/// コーデックバッファサイズ[KB]
		/// </summary>
		public int CodecSize;
		/// <summary>
		/// FpsEnum
		/// </summary>
		public int FpsEnum;
		
		/// <summary>
		/// static
		/// </summary>
		/// <returns></returns>
		public static VideoModePresetRecord CreateCustomSetRecord()
		{
			// CodecSize and FpsEnum of -1 mark the custom slot.
			return new VideoModePresetRecord() {
				Index = 0,
				Title = "Custom",
				CodecSize = -1,
				FpsEnum = -1
			};
		}

		/// <summary>
		/// For test
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return string.Format("[{0}] {1}: fps=#{2} cs={3}KB", Index, Title, FpsEnum, CodecSize);
		}
	}
}
