/*
 * Validators for configuration values, each derived from ConfigItemRange and each checking one
 * kind of text: a signed integer range, an unsigned 32-bit range written in decimal or 0x hex, a
 * string length range, an enum index, an IPv4 or IPv6 address, or a key string in ASCII or hex
 * form. Each class formats its own description from the Properties.Resources templates. Bounds are
 * set through SetRange, which rejects a max below min, and Validate then tests a candidate string
 * against them. The video mode enum builds a table from items added three at a time, keeps a
 * Custom record at index 0, and maps a codec size and frame rate back to a preset index.
 */
using System;
using System.Linq;
using System.Text;

namespace TelleVex
{
	/// <summary>
	/// Bounds are inclusive at both ends; the string constructor parses them with int.Parse, so
	/// non-numeric text throws instead of producing a range.
	/// </summary>
	public class ConfigIntegerItemRange : ConfigItemRange
	{
		protected int min;
		protected int max;
		public int Min
		{
			get { return min; }
		}
		public int Max
		{
			get { return max; }
		}
		public ConfigIntegerItemRange(string smin, string smax)
		{
			SetRange(smin, smax);
		}
		public void SetRange(string smin, string smax)
		{
			SetRange(int.Parse(smin), int.Parse(smax));
		}
		/// <summary>
		/// Equal bounds are allowed and give a one-value range; when the check throws, the fields
		/// keep their previous values.
		/// </summary>
		public void SetRange(int min, int max)
		{
			if (max < min)
			{
				throw new System.ArgumentException("min is grater than max!");
			}
			this.min = min;
			this.max = max;
		}

		public override string ToString()
		{
			return string.Format(Properties.Resources.ConfigItem_Int, min, max);
		}

		/// <summary>
		/// Text that int.TryParse rejects fails before the range check; with min 1 and max 10, "10"
		/// passes while "11" and "abc" fail.
		/// </summary>
		public override bool Validate(string s)
		{
			int x;
			if (!(int.TryParse(s, out x)))
			{
				return false;
			}
			if ((min <= x) && (x <= max))
			{
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Same inclusive range check as the integer version but on uint, with bounds and candidates
	/// all read by HexStringToUInt32.
	/// </summary>
	public class ConfigDwordHexItemRange : ConfigItemRange
	{
		protected uint min;
		protected uint max;
		public uint Min
		{
			get { return min; }
		}
		public uint Max
		{
			get { return max; }
		}
		public ConfigDwordHexItemRange(string smin, string smax)
		{
			SetRange(smin, smax);
		}
		/// <summary>
		/// Text with a lowercase "0x" prefix is read as hex and other text as decimal. Text that
		/// fails to parse throws FormatException.
		/// </summary>
		protected UInt32 HexStringToUInt32(string s)
		{
			uint ui32;
			// The prefix check is case-sensitive, so "0X1F" goes to the decimal branch and fails
			// there, while "0x1F" parses the remaining "1F" as hex and gives 31.
			if (s.StartsWith("0x"))
			{ 
				if (UInt32.TryParse(s.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out ui32))
				{
					return ui32;
				}else
				{
					throw new FormatException(s);
				}
			}
			else
			{
				if (UInt32.TryParse(s, out ui32))
				{
					return ui32;
				}
				else
				{
					throw new FormatException(s);
				}
			}
		}
		public void SetRange(string smin, string smax)
		{
			SetRange(HexStringToUInt32(smin), HexStringToUInt32(smax));
		}
		public void SetRange(uint min, uint max)
		{
			if (max < min)
			{
				throw new System.ArgumentException("min is grater than max!");
			}
			this.min = min;
			this.max = max;
		}

		public override string ToString()
		{
			return string.Format(Properties.Resources.ConfigItem_Dword, min, max);
		}

		public override bool Validate(string s)
		{
			UInt32 ui32;
			try
			{
				// Parse failures arrive as exceptions from HexStringToUInt32 and become a false
				// result here.
				ui32 = HexStringToUInt32(s);
			}
			catch (System.FormatException)
			{
				return false;
			}
			catch (System.OverflowException)
			{
				return false;
			}
			if ((min <= ui32) && (ui32 <= max))
			{
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Constrains the length of a string, not its content.
	/// </summary>
	public class ConfigStringItemRange : ConfigItemRange
	{
		protected int min;
		protected int max;
		public int Min
		{
			get { return min; }
		}
		public int Max
		{
			get { return max; }
		}
		public ConfigStringItemRange(string smin, string smax)
		{
			SetRange(smin, smax);
		}
		public void SetRange(string smin, string smax)
		{
			SetRange(int.Parse(smin), int.Parse(smax));
		}
		public void SetRange(int min, int max)
		{
			// The stored max is one less than the value given, so SetRange(0, 16) accepts lengths
			// 0 through 15, and a given max of 0 becomes -1 and is rejected below.
			max--;	//end of null
			if ((max < min) || (min < 0) || (max < 0))
			{
				throw new System.ArgumentException("min is grater than max or smaller than 0!");
			}
			this.min = min;
			this.max = max;
		}

		public override string ToString()
		{
			// A zero minimum selects the template that shows only the maximum.
			if (min == 0)
			{
				return string.Format(Properties.Resources.ConfigItem_StringMax, max);
			}
			else
			{
				return string.Format(Properties.Resources.ConfigItem_String, min, max);
			}
		}

		public override bool Validate(string s)
		{
			// Length counts UTF-16 characters and places no limit on which characters appear.
			int count = s.Length;
			if ((min <= count) && (count <= max))
			{
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Holds a fixed number of item names filled in order by AddItem; a valid value is the decimal
	/// index of an item, from 0 to itemCount - 1.
	/// </summary>
	public class ConfigEnumItemRange : ConfigItemRange
	{
		protected int itemCount;
		protected int itemAdded;
		protected string[] itemList;

		public virtual int ItemCount
		{
			get { return itemCount; }
		}

		public virtual string[] ItemList
		{
			get { return itemList; }
		}

		/// <summary>
		/// Lets a subclass construct without allocating itemList and leaves setup to its own
		/// SetRange.
		/// </summary>
		protected ConfigEnumItemRange()
		{
		}

		public ConfigEnumItemRange(string s)
		{
			ConfigEnumItemSetRange(s);
		}

		protected void ConfigEnumItemSetRange(string s)
		{
			ConfigEnumItemSetRange(int.Parse(s));
		}

		/// <summary>
		/// Each call discards items already added and allocates a fresh array of the new size.
		/// </summary>
		protected void ConfigEnumItemSetRange(int itemCount)
		{
			this.itemCount = itemCount;
			this.itemAdded = 0;
			this.itemList = new string[itemCount];
		}

		public void SetRange(string s)
		{
			ConfigEnumItemSetRange(s);
		}

		public virtual void SetRange(int itemCount)
		{
			ConfigEnumItemSetRange(itemCount);
		}

		/// <summary>
		/// Slots fill in call order; once itemCount items are stored, further calls return false
		/// and change nothing.
		/// </summary>
		public virtual bool AddItem(string s)
		{
			if (itemAdded >= itemCount)
			{
				return false;
			}
			itemList[itemAdded] = s;
			itemAdded++;
			return true;
		}

		public override string ToString()
		{
			return Properties.Resources.ConfigItem_SelectOne;
		}

		public override bool Validate(string s)
		{
			int x;
			if (!(int.TryParse(s, out x)))
			{
				return false;
			}
			// The index is checked against itemCount, regardless of how many items have been added
			// so far.
			if ((0 <= x) && (x < itemCount))
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Returns the item name for a valid index and echoes any other input unchanged; it reads
		/// through the virtual ItemList, so an override supplies the names.
		/// </summary>
		public string GetEnumString(string sIndex)
		{
			if (Validate(sIndex))
			{
				return ItemList[int.Parse(sIndex)];
			}
			return sIndex;
		}
	}

	public class ConfigIpv4ItemRange : ConfigItemRange
	{
		public override string ToString()
		{
			return Properties.Resources.ConfigItem_IPV4;
		}

		public override bool Validate(string s)
		{
			if (IPAddressV4.IsValidFormat(s))
			{
				return true;
			}
			return false;
		}
	}

	public class ConfigIpv6ItemRange : ConfigItemRange
	{
		public override string ToString()
		{
			return Properties.Resources.ConfigItem_IPV6;
		}

		/// <summary>
		/// Text that IPAddress.TryParse reads as an IPv4 address is rejected, because only the IPv6
		/// address family passes.
		/// </summary>
		public override bool Validate(string s)
		{
			System.Net.IPAddress ipAddr;
			if (System.Net.IPAddress.TryParse(s, out ipAddr))
			{
				if (ipAddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
				{
					return true;
				}
			}
			return false;
		}
	}

	public class ConfigWepkeyItemRange : ConfigItemRange
	{
		protected bool isHexKeyType;
		public bool IsHexKeyType
		{
			get { return isHexKeyType; }
		}
		/// <summary>
		/// Only a maxLength of exactly 27 selects the non-hex key type; any other number, or text
		/// that does not parse, selects the hex type.
		/// </summary>
		public ConfigWepkeyItemRange(string maxLength)
		{
			int x;
			if ((int.TryParse(maxLength, out x)) && (x == 27))
			{
				isHexKeyType = false;
			}else
			{
				isHexKeyType = true;
			}
		}

		public override string ToString()
		{
			return Properties.Resources.ConfigItem_Wep;
		}

		public override bool Validate(string s)
		{
			// Length alone picks the format: 5 or 13 characters must be printable ASCII, 10 or 26
			// must be bare hex digits, and 20 or 52 must be \xHH groups (5 or 13 of them). An
			// empty string passes only for the non-hex key type.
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
					break;
			}
			return false;
		}
		/// <summary>
		/// Fixed at 26, whatever maxLength the constructor was given.
		/// </summary>
		public int Max
		{
			get { return 26; }
		}
		public static bool IsWepkeyVarId(UInt32 varid)
		{
			if (((uint)VarIdMap.DOT11_WEP_KEY0 <= varid) && (varid <= (uint)VarIdMap.DOT11_WEP_KEY3))
			{
				return true;
			}
			return false;
		}
		public static string RemoveHexIdentifier(string src)
		{
			// Removes every literal backslash-x pair, so "\x41\x42" becomes "4142".
			return System.Text.RegularExpressions.Regex.Replace(src, @"\\x", "");
		}
		public static string MakeHexIdentifiedString(string src)
		{
			string dest = "";
			// Takes successive pairs of hex digits, skips other characters and prefixes each pair
			// with \x, so "0a1B" becomes "\x0a\x1B"; an odd trailing digit is dropped.
			System.Text.RegularExpressions.MatchCollection mc = System.Text.RegularExpressions.Regex.Matches(src, "[0-9a-fA-F]{2}");
			foreach (System.Text.RegularExpressions.Match m in mc)
			{
				dest += @"\x";
				dest += m.ToString();
			}
			return dest;
		}
		public static string AsciiToHexstring(string src)
		{
			string dest = "";
			System.Text.ASCIIEncoding asciiEncoding = new ASCIIEncoding();
			byte[] byteArray = asciiEncoding.GetBytes(src);
			foreach (byte bch in byteArray)
			{
				// Each byte becomes \x and two uppercase hex digits, so "AB" gives "\x41\x42".
				dest += String.Format(@"\x{0:X2}", bch);
			}
			return dest;
		}
		/// <summary>
		/// Converts the ASCII and bare hex lengths that Validate accepts into \xHH form; any other
		/// length, including input already in \xHH form, yields an empty string.
		/// </summary>
		public static string ConvertToHexString(string s)
		{
			switch (s.Length)
			{
				case 5:
				case 13:
					return AsciiToHexstring(s);
				case 10:
				case 26:
					return MakeHexIdentifiedString(s);
				default:
					break;
			}
			return "";
		}
	}

	/// <summary>
	/// Items arrive as a flat run of triples (title, frame-rate enum, codec size) and are packed
	/// into videoModeTable after the Custom record at index 0; the base itemList is not allocated
	/// here.
	/// </summary>
	public class ConfigVideoModeEnumItemRange : ConfigEnumItemRange
	{
		protected VideoModePresetRecord[] videoModeTable;

		public ConfigVideoModeEnumItemRange(string s)
		{
			SetRange(int.Parse(s));
		}
		public override void SetRange(int itemCount)
		{
			this.itemAdded = 0;
			this.itemCount = itemCount;

			// One slot for each complete triple plus the Custom slot, so an itemCount of 9 gives 4
			// records, indices 0 to 3.
			int recordCount = ((itemCount / 3) + 1);
			this.videoModeTable = new VideoModePresetRecord[recordCount];
			this.videoModeTable[0] = VideoModePresetRecord.CreateCustomSetRecord();
		}
		/// <summary>
		/// Valid indices are the records: Custom and one for each preset.
		/// </summary>
		public override bool Validate(string s)
		{
			int x;
			return int.TryParse(s, out x) && (0 <= x) && (x < videoModeTable.Length);
		}

		public override string[] ItemList
		{
			get
			{
				if (videoModeTable == null)
				{
					return null;
				}
				var ret = new string[videoModeTable.Length];
				for (var i = 0; i < videoModeTable.Length; i++)
				{
					ret[i] = videoModeTable[i].Title;
				}
				return ret;
			}
		}
		public override bool AddItem(string s)
		{
			if ((videoModeTable == null) || (itemAdded >= itemCount))
			{
				return false;
			}

			try
			{
				// itemAdded 0 to 2 fill record 1, 3 to 5 fill record 2, and so on; the title step
				// must come first because it creates the record that the next two steps write to.
				var ri = (itemAdded / 3) + 1;
				switch (itemAdded % 3)
				{
					case 0:
						videoModeTable[ri] = new VideoModePresetRecord();
						videoModeTable[ri].Index = ri;
						videoModeTable[ri].Title = s;
						break;
					case 1:
						videoModeTable[ri].FpsEnum = int.Parse(s);
						break;
					case 2:
						videoModeTable[ri].CodecSize = int.Parse(s);
						break;
				}

				itemAdded++;
				return true;
			}
			catch
			{
				return false;
			}
		}
		public int FindPresetIndex(int codecsize, int fpsEnum)
		{
			// Returns the first record whose two values both match. The Custom record holds -1 for
			// both, so a search for -1 and -1 gives 0, which is also the result when nothing
			// matches.
			var hitRecord = videoModeTable.Where(vm => ((vm.CodecSize == codecsize) && (vm.FpsEnum == fpsEnum))).FirstOrDefault();
			if (hitRecord == null)
			{
				return 0;
			}
			return hitRecord.Index;
		}
		/// <summary>
		/// Text that does not parse gives 0, the Custom index, just as no match does.
		/// </summary>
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
			return (videoModeTable[index]);
		}
	}

	/// <summary>
	/// Index is the record's slot in the table; CreateCustomSetRecord builds the slot 0 entry, with
	/// -1 for codec size and frame rate.
	/// </summary>
	public class VideoModePresetRecord
	{
		public int Index;
		public string Title;
		public int CodecSize;
		public int FpsEnum;
		public static VideoModePresetRecord CreateCustomSetRecord()
		{
			return (new VideoModePresetRecord() { Index = 0, Title = "Custom", CodecSize = -1, FpsEnum = -1 });
		}
		public override string ToString()
		{
			return String.Format("[{0}] {1}: fps=#{2} cs={3}KB", Index, Title, FpsEnum, CodecSize);
		}
	}
}
