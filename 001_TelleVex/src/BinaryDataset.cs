using System;
using System.Linq;

namespace TelleVex
{
	/// <summary>
	/// Binary byte array manipulation class
	/// </summary>
	public class BinaryDataset
	{
		/// <summary>
		/// Contains a block of binary data.
		/// </summary>
		public byte[] ByteArray;

		/// <summary>
		/// Current Offset pointer.
		/// </summary>
		protected int Pointer;

		/// <summary>
		/// Initialize the object with binary buffer
		/// </summary>
		/// <param name="sourceData">Binary datablock to used.</param>
		public	BinaryDataset(byte[] sourceData)
		{
			// The caller's array is kept by reference, so writes through this object and through
			// the caller's array see the same bytes.
			ByteArray = sourceData;
		}

		/// <summary>
		/// Allocate binary datablock with specified size.
		/// </summary>
		/// <param name="newLength">Block size in bytes.</param>
		public	BinaryDataset(int newLength)
		{
			// The runtime zero-fills the new block.
			ByteArray = new byte[newLength];
		}

		/// <summary>
		/// Changes the declared size of binary block.
		/// If the size is larger than present, the added region is filled with zero.  
		/// </summary>
		/// <param name="newLength">New size in bytes.</param>
		/// <returns>New size in bytes.</returns>
		public int SetLength(int newLength)
		{
			/// allocate new area
			byte[] newArray = new byte[newLength];

			/// determine length of the bock to be preserved. shorter than new length. 
			int newSize = newLength;
			// Copies min(old length, new length) bytes. Growing 8 to 12 keeps 8 bytes and leaves 4
			// zero bytes; shrinking 8 to 4 keeps the first 4 and drops the rest.
			int srcLength = ByteArray.Length;
			if (srcLength < newLength)
			{
				newSize = srcLength;
			}

			/// copy present block to new area.
			System.Array.ConstrainedCopy(ByteArray, 0, newArray, 0, newSize);

			/// update pointer
			ByteArray = newArray;

			return newLength;
		}

		/// <summary>
		/// Gets a binary-encoded UInt32 value from specified poition of the datablock.
		/// </summary>
		/// <param name="offset">Position</param>
		/// <returns>Decoded value</returns>
		public uint GetDwordBE(int offset)
		{
			// The offset must leave 4 bytes in the block, or array indexing throws
			// IndexOutOfRangeException.
			return Byte2DwordBE(ByteArray, offset);
		}

		/// <summary>
		/// Gets a binary-encoded UInt32 value from specified poition of the datablock.
		/// </summary>
		/// <param name="Buffer">Datablock that contains big-endian encoded Int32 value.</param>
		/// <param name="Offset">Position</param>
		/// <returns>Decoded value</returns>
		public static uint Byte2DwordBE(byte[] Buffer, int Offset)
		{
			uint ret;

			// Big-endian, first byte most significant: 12 34 56 78 gives 0x12345678. A first byte
			// of 0x80 or more makes the int shift negative, and the uint cast keeps the same bit
			// pattern.
			ret = (uint)(
				Buffer[Offset + 0] << 24 |
				Buffer[Offset + 1] << 16 |
				Buffer[Offset + 2] << 8 |
				Buffer[Offset + 3]);
			return ret;
		}

		/// <summary>
		/// Sets a binary-encoded UInt32 value from specified poition of the datablock.
		/// </summary>
		/// <param name="offset">Position</param>
		/// <param name="i">Encoded value</param>
		public void SetDwordBE(int offset, uint i)
		{
			DwordBE2Byte(ByteArray, offset, i);
		}

		/// <summary>
		/// Sets a binary-encoded UInt32 value from specified poition of the datablock.
		/// </summary>
		/// <param name="buffer">Datablock that contains big-endian encoded Int32 value.</param>
		/// <param name="offset">Position</param>
		/// <param name="i">Encoded value</param>
		public static void DwordBE2Byte(byte[] buffer, int offset, uint i)
		{
			// Most significant byte first: 0x12345678 is written as 12 34 56 78.
			buffer[offset + 0] = (byte)((i >> 24) & 0xff);
			buffer[offset + 1] = (byte)((i >> 16) & 0xff);
			buffer[offset + 2] = (byte)((i >> 8) & 0xff);
			buffer[offset + 3] = (byte)(i & 0xff);
		}

		/// <summary>
		/// Gets a binary-encoded UInt32 value from specified poition of the datablock.
		/// </summary>
		/// <param name="offset">Position</param>
		/// <returns>Decoded value</returns>
		public uint GetDword(int offset)
		{
			return Byte2Dword(ByteArray, offset);
		}

		/// <summary>
		/// Gets a binary-encoded UInt32 value from specified poition of the datablock.
		/// </summary>
		/// <param name="Buffer">Datablock that contains little-endian encoded Int32 value.</param>
		/// <param name="Offset">Position</param>
		/// <returns>Decoded value</returns>
		public static uint Byte2Dword(byte[] Buffer, int Offset)
		{
			uint ret;

			// Little-endian, first byte least significant: 78 56 34 12 gives 0x12345678.
			ret = (uint)(
				Buffer[Offset + 3] << 24 |
				Buffer[Offset + 2] << 16 |
				Buffer[Offset + 1] << 8 |
				Buffer[Offset + 0]);
			return ret;
		}

		/// <summary>
		/// Sets a binary-encoded UInt32 value from specified poition of the datablock.
		/// </summary>
		/// <param name="offset">Position</param>
		/// <param name="i">Encoded value</param>
		public void SetDword(int offset, uint i)
		{
			Dword2Byte(ByteArray, offset, i);
		}

		/// <summary>
		/// Sets a binary-encoded UInt32 value from specified poition of the datablock.
		/// </summary>
		/// <param name="buffer">Datablock that contains little-endian encoded Int32 value.</param>
		/// <param name="offset">Position</param>
		/// <param name="i">Encoded value</param>
		public static void Dword2Byte(byte[] buffer, int offset, uint i)
		{
			// Least significant byte at the offset: 0x12345678 is written as 78 56 34 12.
			buffer[offset + 3] = (byte)((i >> 24) & 0xff);
			buffer[offset + 2] = (byte)((i >> 16) & 0xff);
			buffer[offset + 1] = (byte)((i >> 8) & 0xff);
			buffer[offset + 0] = (byte)(i & 0xff);
		}

		/// <summary>
		/// Gets a binary-encoded Int32 value from specified poition of the datablock.
		/// </summary>
		/// <param name="offset">Position</param>
		/// <returns>Decoded value</returns>
		public int GetSDWordBE(int offset)
		{
			return Byte2SDwordBE(ByteArray, offset);
		}

		/// <summary>
		/// Gets a binary-encoded Int32 value from specified poition of the datablock.
		/// </summary>
		/// <param name="Buffer">Datablock that contains big-endian encoded Int32 value.</param>
		/// <param name="Offset">Position</param>
		/// <returns>Decoded value</returns>
		public static int Byte2SDwordBE(byte[] Buffer, int Offset)
		{
			int ret;

			// The sign comes from the top bit of the first byte: FF FF FF FE gives -2.
			ret = (int)(
				Buffer[Offset + 0] << 24 |
				Buffer[Offset + 1] << 16 |
				Buffer[Offset + 2] << 8 |
				Buffer[Offset + 3]);
			return ret;
		}

		/// <summary>
		/// Sets a binary-encoded Int32 value from specified poition of the datablock.
		/// </summary>
		/// <param name="offset">Position</param>
		/// <param name="i">Encoded value</param>
		public void SetSDwordBE(int offset, int i)
		{
			SDwordBE2Byte(ByteArray, offset, i);
		}

		/// <summary>
		/// Sets a binary-encoded Int32 value from specified poition of the datablock.
		/// </summary>
		/// <param name="buffer">Datablock that contains big-endian encoded Int32 value.</param>
		/// <param name="offset">Position</param>
		/// <param name="i">Encoded value</param>
		public static void SDwordBE2Byte(byte[] buffer, int offset, int i)
		{
			// >> on int keeps the sign, but each mask keeps only 8 bits, so -2 is written as FF FF
			// FF FE.
			buffer[offset + 0] = (byte)((i >> 24) & 0xff);
			buffer[offset + 1] = (byte)((i >> 16) & 0xff);
			buffer[offset + 2] = (byte)((i >> 8) & 0xff);
			buffer[offset + 3] = (byte)(i & 0xff);
		}

		/// <summary>
		/// Gets a binary-encoded UInt16 value from specified poition of the datablock.
		/// </summary>
		/// <param name="offset">Position</param>
		/// <returns>Decoded value</returns>
		public UInt16 GetWordBE(int offset)
		{
			return Byte2WordBE(ByteArray, offset);
		}

		/// <summary>
		/// Gets a binary-encoded UInt16 value from specified poition of the datablock.
		/// </summary>
		/// <param name="Buffer">Datablock that contains big-endian encoded value.</param>
		/// <param name="Offset">Position</param>
		/// <returns>Decoded value</returns>
		public static UInt16 Byte2WordBE(byte[] Buffer, int Offset)
		{
			UInt16 ret;

			// 12 34 gives 0x1234.
			ret = (UInt16)(Buffer[Offset + 0] << 8);
			ret |= (UInt16)Buffer[Offset + 1];

			return ret;
		}

		/// <summary>
		/// Sets a binary-encoded UInt16 value to specified poition of the datablock.
		/// </summary>
		/// <param name="buffer">The datablock</param>
		/// <param name="offset">Position</param>
		/// <param name="i">Value</param>
		public static void WordBE2Byte(byte[] buffer, int offset, UInt16 i)
		{
			// 0x1234 is written as 12 34.
			buffer[offset + 0] = (byte)((i >> 8) & 0xff);
			buffer[offset + 1] = (byte)(i & 0xff);
		}

		/// <summary>
		/// Sets a binary-encoded UInt16 value to specified poition of the datablock.
		/// </summary>
		/// <param name="offset">Position</param>
		/// <param name="i">Value</param>
		public void SetWordBE(int offset, UInt16 i)
		{
			WordBE2Byte(ByteArray, offset, i);
		}

		/// <summary>
		/// Gets a binary-encoded UInt16 value from specified poition of the datablock.
		/// </summary>
		/// <param name="offset">Position</param>
		/// <returns>Decoded value</returns>
		public UInt16 GetWord(int offset)
		{
			return Byte2Word(ByteArray, offset);
		}

		/// <summary>
		/// Gets a binary-encoded UInt16 value from specified poition of the datablock.
		/// </summary>
		/// <param name="Buffer">Datablock that contains little-endian encoded value.</param>
		/// <param name="Offset">Position</param>
		/// <returns>Decoded value</returns>
		public static UInt16 Byte2Word(byte[] Buffer, int Offset)
		{
			UInt16 ret;

			// Little-endian: 34 12 gives 0x1234.
			ret = (UInt16)(Buffer[Offset + 1] << 8);
			ret |= (UInt16)Buffer[Offset + 0];

			return ret;
		}

		/// <summary>
		/// Sets a binary-encoded UInt16 value to specified poition of the datablock.
		/// </summary>
		/// <param name="buffer">The datablock</param>
		/// <param name="offset">Position</param>
		/// <param name="i">Value</param>
		public static void Word2Byte(byte[] buffer, int offset, UInt16 i)
		{
			// 0x1234 is written as 34 12.
			buffer[offset + 1] = (byte)((i >> 8) & 0xff);
			buffer[offset + 0] = (byte)(i & 0xff);
		}

		/// <summary>
		/// Sets a binary-encoded UInt16 value to specified poition of the datablock.
		/// </summary>
		/// <param name="offset">Position</param>
		/// <param name="i">Value</param>
		public void SetWord(int offset, UInt16 i)
		{
			Word2Byte(ByteArray, offset, i);
		}

		/// <summary>
		/// Gets a big-endian encoded Int16 value from specified poition of the datablock.
		/// </summary>
		/// <param name="offset">Position</param>
		/// <returns>Decoded value</returns>
		public Int16 GetSWordBE(int offset)
		{
			return Byte2SWordBE(ByteArray, offset);
		}

		/// <summary>
		/// Gets a binary-encoded Int16 value from specified poition of the datablock.
		/// </summary>
		/// <param name="Buffer">Datablock that contains big-endian encoded value.</param>
		/// <param name="Offset">Position</param>
		/// <returns>Decoded value</returns>
		public static Int16 Byte2SWordBE(byte[] Buffer, int Offset)
		{
			Int16 ret;

			// In an unchecked context the Int16 cast wraps, so FF FE gives -2.
			ret = (Int16)(Buffer[Offset + 0] << 8);
			ret |= (Int16)Buffer[Offset + 1];

			return ret;
		}

		/// <summary>
		/// Sets a little-endian Int16 value to specified poition of the datablock.
		/// </summary>
		/// <param name="buffer">The datablock</param>
		/// <param name="offset">Position</param>
		/// <param name="i">Value</param>
		public static void SWord2Byte(byte[] buffer, int offset, Int16 i)
		{
			// This writes little-endian, while the only Int16 reader in this class is big-endian.
			// -2 is written as FE FF.
			buffer[offset + 1] = (byte)((i >> 8) & 0xff);
			buffer[offset + 0] = (byte)(i & 0xff);
		}

		/// <summary>
		/// Sets a little-endian Int16 value to specified poition of the datablock.
		/// </summary>
		/// <param name="offset">Position</param>
		/// <param name="i">Value</param>
		public void SetSWord(int offset, Int16 i)
		{
			SWord2Byte(ByteArray, offset, i);
		}

		/// <summary>
		/// Gets a binary-encoded UInt64 value from specified poition of the datablock.
		/// </summary>
		/// <param name="offset">Position</param>
		/// <returns>Decoded value</returns>
		public UInt64 GetQwordBE(int offset)
		{
			return Byte2QwordBE(ByteArray, offset);
		}

		/// <summary>
		/// Gets a binary-encoded UInt64 value from specified poition of the datablock.
		/// </summary>
		/// <param name="Buffer">Datablock that contains big-endian encoded value.</param>
		/// <param name="Offset">Position</param>
		/// <returns>Decoded value</returns>
		public static UInt64 Byte2QwordBE(byte[] Buffer, int Offset)
		{
			UInt64 ret;

			// Each byte is widened to UInt64 before shifting. An int shift uses only the low 5
			// bits of the count, so << 56 on an int would not reach the upper bytes.
			ret = (UInt64)Buffer[Offset + 0] << 56;
			ret |= (UInt64)Buffer[Offset + 1] << 48;
			ret |= (UInt64)Buffer[Offset + 2] << 40;
			ret |= (UInt64)Buffer[Offset + 3] << 32;
			ret |= (UInt64)Buffer[Offset + 4] << 24;
			ret |= (UInt64)Buffer[Offset + 5] << 16;
			ret |= (UInt64)Buffer[Offset + 6] << 8;
			ret |= (UInt64)Buffer[Offset + 7];

			return ret;
		}

		/// <summary>
		/// Sets a binary-encoded UInt64 value from specified poition of the datablock.
		/// </summary>
		/// <param name="buffer">The datablock</param>
		/// <param name="offset">Position</param>
		/// <param name="i">Value</param>
		public static void QwordBE2Byte(byte[] buffer, int offset, UInt64 i)
		{
			// Eight bytes, most significant first.
			buffer[offset + 0] = (byte)((i >> 56) & 0xff);
			buffer[offset + 1] = (byte)((i >> 48) & 0xff);
			buffer[offset + 2] = (byte)((i >> 40) & 0xff);
			buffer[offset + 3] = (byte)((i >> 32) & 0xff);
			buffer[offset + 4] = (byte)((i >> 24) & 0xff);
			buffer[offset + 5] = (byte)((i >> 16) & 0xff);
			buffer[offset + 6] = (byte)((i >> 8) & 0xff);
			buffer[offset + 7] = (byte)(i & 0xff);
		}

		/// <summary>
		/// Sets a binary-encoded UInt64 value from specified poition of the datablock.
		/// </summary>
		/// <param name="offset">Position</param>
		/// <param name="i">Value</param>
		public void SetQwordBE(int offset, UInt64 i)
		{
			QwordBE2Byte(ByteArray, offset, i);
		}

		/// <summary>
		/// Gets a value from specified poition of the datablock.
		/// </summary>
		/// <param name="Offset">Position</param>
		/// <returns>Decoded value</returns>
		public byte GetByte(int Offset)
		{
			// The only range check is the array's own bounds check.
			return ByteArray[Offset];
		}

		/// <summary>
		///  Sets a value to specified poition of the datablock.
		/// </summary>
		/// <param name="Offset">Position</param>
		/// <param name="i">Value</param>
		public void SetByte(int Offset, byte i)
		{
			ByteArray[Offset] = i;
		}
	}
}
