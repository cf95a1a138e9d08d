/*
 * Holds a 48-bit hardware address in the low bits of a UInt64 and converts it to and from six
 * big-endian bytes, colon-separated or bare hex text, and XML text. Parsing first checks the text
 * against a pattern, then strips the separators and reads the rest as one hex number. Equality,
 * hashing and ordering all compare the numeric value.
 */
using System;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Schema;
using System.Globalization;

namespace TelleVex
{
	public class MacAddress : IXmlSerializable, IEquatable<MacAddress>, IComparable<MacAddress>, IComparable
	{
		public UInt64 i64;

		public MacAddress()
		{
			i64 = 0;
		}

		public MacAddress(UInt64 ni64)
		{
			i64 = ni64;
		}

		/// <summary>
		/// The result of ConvertFromString is dropped, so text that fails the format check leaves
		/// the value at 0.
		/// </summary>
		public MacAddress(string MacAddrString)
		{
			this.ConvertFromString(MacAddrString);
		}

		static protected Regex formatCheckRegex = null;

		public long GetLong()
		{
			// Clearing the top bit keeps the result non-negative, even for a value set through the
			// UInt64 constructor.
			return (long)i64 & 0x7FFFFFFFFFFFFFFF;
		}


		public void ConvertFromByteArray(byte[] Buffer, int Offset)
		{
			// Buffer[Offset] is the most significant byte: bytes 00 1A 2B 3C 4D 5E give
			// 0x001A2B3C4D5E, which ToString shows as 00:1A:2B:3C:4D:5E.
			i64 = ((UInt64)Buffer[Offset    ] << 40)
				+ ((UInt64)Buffer[Offset + 1] << 32)
				+ ((UInt64)Buffer[Offset + 2] << 24)
				+ ((UInt64)Buffer[Offset + 3] << 16)
				+ ((UInt64)Buffer[Offset + 4] << 8)
				+  (UInt64)Buffer[Offset + 5];
		}

		public void ConvertToByteArray(byte[] Buffer, int Offset)
		{
			Buffer [Offset    ] = (byte)((i64 >> 40) & 0xFF);
			Buffer [Offset + 1] = (byte)((i64 >> 32) & 0xFF);
			Buffer [Offset + 2] = (byte)((i64 >> 24) & 0xFF);
			Buffer [Offset + 3] = (byte)((i64 >> 16) & 0xFF);
			Buffer [Offset + 4] = (byte)((i64 >>  8) & 0xFF);
			Buffer [Offset + 5] = (byte)((i64      ) & 0xFF);
		}

		public override string ToString()
		{
			return string.Format(
				"{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
				(i64 >> 40) & 0xff,
				(i64 >> 32) & 0xff,
				(i64 >> 24) & 0xff,
				(i64 >> 16) & 0xff,
				(i64 >> 8 ) & 0xff,
				(i64      ) & 0xff
				);
		}

		public string ToStringWithoutSeparator()
		{
			return string.Format(
				"{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}",
				(i64 >> 40) & 0xff,
				(i64 >> 32) & 0xff,
				(i64 >> 24) & 0xff,
				(i64 >> 16) & 0xff,
				(i64 >> 8 ) & 0xff,
				(i64      ) & 0xff
				);
		}

		public static bool CheckStringFormat(string s)
		{
			if(formatCheckRegex == null)
			{
				// Matches six pairs of hex digits in either case, each optionally followed by one
				// ':', '-' or whitespace character, so both 001a2b3c4d5e and 00-1A-2B-3C-4D-5E
				// pass.
				formatCheckRegex = new Regex("^([0-9A-F]{2}[:\\-\\s]?){6}$", RegexOptions.IgnoreCase);
			}
			return formatCheckRegex.IsMatch(s);
		}

		public bool ConvertFromString(string MacAddrString)
		{
			// On a failed check the stored value is left as it was.
			if(CheckStringFormat(MacAddrString) == false)
			{
				return false;
			}
			char[] splitChars = new char[]{':', ' ', '-', '\t', '\r', '\n', '\v', '\f'};
			string joined = string.Join(string.Empty, MacAddrString.Split(splitChars));
			// Twelve hex digits fit in 48 bits, so a successful parse yields a value no larger
			// than 0xFFFFFFFFFFFF.
			return UInt64.TryParse(joined, NumberStyles.HexNumber ,null ,out i64);
		}

		public override int GetHashCode()
		{
			return i64.GetHashCode();
		}

		public static bool TryParse(string s, out MacAddress resultMac)
		{
			// Parses into a fresh instance, so resultMac is null rather than partly set on
			// failure.
			MacAddress tempMac = new MacAddress();
			if(tempMac.ConvertFromString(s))
			{
				resultMac = tempMac;
				return true;
			}
			resultMac = null;
			return false;
		}
		
		
		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(System.Xml.XmlReader reader)
		{
			this.ConvertFromString(reader.ReadString());
		}

		public void WriteXml(System.Xml.XmlWriter writer)
		{
			// The text is written without separators, a form that ConvertFromString accepts when
			// it is read back.
			writer.WriteString(this.ToStringWithoutSeparator() );
		}

		public override bool Equals(object obj)
		{
			MacAddress TargetMacAddress = obj as MacAddress;
			if(TargetMacAddress == null)
			{
				return false;
			}

			return this.Equals(TargetMacAddress);
		}

		public bool Equals(MacAddress other)
		{
			if(!ReferenceEquals(other, null) && i64 == other.i64)
			{
				return true;
			}
			return false;
		}

		public int CompareTo(MacAddress other)
		{
			return this.i64.CompareTo(other.i64);
		}

		public int CompareTo(object obj)
		{
			MacAddress TargetMacAddress = obj as MacAddress;
			if(TargetMacAddress == null)
			{
				// A null or non-MacAddress argument returns 1, which places this instance after
				// it.
				return 1;
			}
			return this.CompareTo(TargetMacAddress);
		}

	}
}
