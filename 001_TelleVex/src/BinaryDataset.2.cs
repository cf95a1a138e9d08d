/*
 * Wraps a byte array and reads and writes fixed-width integers at byte offsets in it, either
 * big-endian (most significant byte first) or little-endian. Each instance method hands ByteArray
 * to a static counterpart, so the same conversions also work on any array a caller passes in.
 * Bounds are checked only by array indexing: an offset with fewer bytes after it than the value's
 * width throws IndexOutOfRangeException. Apart from direct assignment to the public field,
 * SetLength is the only way the array is replaced.
 */
namespace TelleVex
{
    using System;

    public class BinaryDataset
    {

        /// <summary>
        /// Keeps the caller's array itself, not a copy, so Set calls change that array and outside
        /// changes to it show up in later Get calls.
        /// </summary>
        public BinaryDataset(byte[] sourceData)
        {
            this.ByteArray = sourceData;
        }

        public BinaryDataset(int newLength)
        {
            this.ByteArray = new byte[newLength];
        }

        /// <summary>
        /// Resizes by copying into a fresh array. Growing keeps every old byte and zero-fills the
        /// rest; shrinking drops the tail. Returns the count copied, the smaller of the two
        /// lengths: 10 bytes to 4 returns 4, and 4 bytes to 10 also returns 4. References to the
        /// old array held elsewhere do not see later writes.
        /// </summary>
        public int SetLength(int newLength)
        {
            byte[] newArr = new byte[newLength];

            int newCopyLen = newLength;
            int byteArrayLen = this.ByteArray.Length;
            if (byteArrayLen < newLength)
            {
                newCopyLen = byteArrayLen;
            }

            Array.ConstrainedCopy(this.ByteArray, 0, newArr, 0, newCopyLen);

            this.ByteArray = newArr;

            return newCopyLen;
        }

        #region Dword (big endian)
        /// <summary>
        /// Big-endian: the byte at offset is the most significant, so bytes 12 34 56 78 read as
        /// 0x12345678.
        /// </summary>
        public uint GetDwordBE(int offset)
        {
            return Byte2DwordBE(this.ByteArray, offset);
        }

        public static uint Byte2DwordBE(byte[] Buffer, int Offset)
        {
            return
                 (uint)(((uint)(Buffer[Offset]) << 24) +
                ((uint)(Buffer[Offset + 1]) << 16) +
                ((uint)(Buffer[Offset + 2]) << 8) +
                  (Buffer[Offset + 3]));
        }

        public void SetDwordBE(int offset, uint i)
        {
            DwordBE2Byte(this.ByteArray, offset, i);
        }

        /// <summary>
        /// The inverse of Byte2DwordBE: writing 0x12345678 stores 12 34 56 78 at offset through
        /// offset + 3.
        /// </summary>
        public static void DwordBE2Byte(byte[] buffer, int offset, uint i)
        {
            buffer[offset + 0] = (byte)((i >> 24) & 0xFF);
            buffer[offset + 1] = (byte)((i >> 16) & 0xFF);
            buffer[offset + 2] = (byte)((i >> 8) & 0xFF);
            buffer[offset + 3] = (byte)((i) & 0xFF);
       }

        #endregion

        #region Dword (little endian)

        public uint GetDword(int offset)
        {
            return Byte2Dword(this.ByteArray, offset);
        }

        /// <summary>
        /// Little-endian: the byte at offset is the least significant, so bytes 12 34 56 78 read as
        /// 0x78563412.
        /// </summary>
        public static uint Byte2Dword(byte[] Buffer, int Offset)
        {
            return
                 (uint)(((uint)(Buffer[Offset + 3]) << 24) +
                ((uint)(Buffer[Offset + 2]) << 16) +
                ((uint)(Buffer[Offset + 1]) << 8) +
                  (Buffer[Offset]));
        }

        public void SetDword(int offset, uint i)
        {
            Dword2Byte(this.ByteArray, offset, i);
        }

        /// <summary>
        /// Writes from the highest offset down; the order of the stores has no effect on the
        /// result.
        /// </summary>
        public static void Dword2Byte(byte[] buffer, int offset, uint i)
        {
            buffer[offset + 3] = (byte)((i >> 24) & 0xFF);
            buffer[offset + 2] = (byte)((i >> 16) & 0xFF);
            buffer[offset + 1] = (byte)((i >> 8) & 0xFF);
            buffer[offset] = (byte)((i) & 0xFF);
        }

        #endregion

        #region SDWord

        public int GetSDWordBE(int offset)
        {
            return Byte2SDwordBE(this.ByteArray, offset);
        }

        /// <summary>
        /// Shifting a byte left by 24 yields an int, so a first byte of 0x80 or more sets the sign
        /// bit. Bytes FF FF FF FE read as -2, because the sum wraps in the default unchecked
        /// context.
        /// </summary>
        public static int Byte2SDwordBE(byte[] Buffer, int Offset)
        {
            return
                 ((Buffer[Offset]) << 24) +
                ((Buffer[Offset + 1]) << 16) +
                ((Buffer[Offset + 2]) << 8) +
                  (Buffer[Offset + 3]);
        }

        public void SetSDwordBE(int offset, int i)
        {
            SDwordBE2Byte(this.ByteArray, offset, i);
        }

        /// <summary>
        /// Shifting a negative int still gives the right bytes after masking: -2 stores FF FF FF
        /// FE.
        /// </summary>
        public static void SDwordBE2Byte(byte[] buffer, int offset, int i)
        {
            buffer[offset] = (byte)((i >> 24) & 0xFF);
            buffer[offset + 1] = (byte)((i >> 16) & 0xFF);
            buffer[offset + 2] = (byte)((i >> 8) & 0xFF);
            buffer[offset + 3] = (byte)((i) & 0xFF);
        }

        #endregion

        #region Word

        public UInt16 GetWordBE(int offset)
        {
            return Byte2WordBE(this.ByteArray, offset);
        }

        /// <summary>
        /// Big-endian 16-bit: bytes 12 34 read as 0x1234.
        /// </summary>
        public static UInt16 Byte2WordBE(byte[] Buffer, int Offset)
        {
            return  (ushort)(
                   (ushort)(Buffer[Offset] << 8) +
                   (Buffer[Offset + 1]));
        }

        public static void WordBE2Byte(byte[] buffer, int offset, UInt16 i)
        {
            buffer[offset + 0] = (byte)((i >> 8) & 0xFF);
            buffer[offset + 1] = (byte)((i) & 0xFF);

        }

        public void SetWordBE(int offset, UInt16 i)
        {
            WordBE2Byte(this.ByteArray, offset, i);
        }

        #endregion

        #region Word (little endian)

        public UInt16 GetWord(int offset)
        {
            return Byte2Word(this.ByteArray, offset);
        }

        /// <summary>
        /// Little-endian 16-bit: bytes 12 34 read as 0x3412.
        /// </summary>
        public static UInt16 Byte2Word(byte[] Buffer, int Offset)
        {
            return  (UInt16)(
                    (UInt16)(Buffer[Offset + 1] << 8) +
                   (Buffer[Offset]));
        }

        public static void Word2Byte(byte[] buffer, int offset, UInt16 i)
        {
            buffer[offset + 1] = (byte)((i >> 8) & 0xFF);
            buffer[offset + 0] = (byte)((i) & 0xFF);
        }

        public void SetWord(int offset, UInt16 i)
        {
            Word2Byte(this.ByteArray, offset, i);
        }

        #endregion

        #region SWord

        public short GetSWordBE(int offset)
        {
            return Byte2SWordBE(this.ByteArray, offset);
        }

        /// <summary>
        /// The Int16 cast keeps only 16 bits, so a first byte of 0x80 or more gives a negative
        /// value: FF FE reads as -2.
        /// </summary>
        public static Int16 Byte2SWordBE(byte[] Buffer, int Offset)
        {
            return  (Int16)(
                    (Int16)(Buffer[Offset] << 8) +
                   (Buffer[Offset + 1]));
        }

        /// <summary>
        /// Stores the low byte at offset and the high byte after it, so -2 is stored as FE FF.
        /// </summary>
        public static void SWord2Byte(byte[] buffer, int offset, Int16 i)
        {
            buffer[offset + 1] = (byte)((i >> 8) & 0xFF);
            buffer[offset + 0] = (byte)((i) & 0xFF);
        }

        public void SetSWord(int offset, Int16 i)
        {
            SWord2Byte(this.ByteArray, offset, i);
        }

        #endregion

        #region Qword

        public UInt64 GetQwordBE(int offset)
        {
            return Byte2QwordBE(this.ByteArray, offset);
        }

        /// <summary>
        /// Each byte is widened to UInt64 before it is shifted, because on a narrower type a shift
        /// count of 32 or more is taken modulo the width. Bytes 01 02 03 04 05 06 07 08 read as
        /// 0x0102030405060708.
        /// </summary>
        public static UInt64 Byte2QwordBE(byte[] Buffer, int Offset)
        {
            return  (UInt64)(
                (((UInt64)Buffer[Offset]) << 56) +
                (((UInt64)Buffer[Offset + 1]) << 48) +
                (((UInt64)Buffer[Offset + 2]) << 40) +
                (((UInt64)Buffer[Offset + 3]) << 32) +
                (((UInt64)Buffer[Offset + 4]) << 24) +
                (((UInt64)Buffer[Offset + 5]) << 16) +
                (((UInt64)Buffer[Offset + 6]) << 8) +
                (((UInt64)Buffer[Offset + 7])));
        }

        public void SetQwordBE(int offset, UInt64 i)
        {
            QwordBE2Byte(this.ByteArray, offset, i);
        }

        public static void QwordBE2Byte(byte[] buffer, int offset, UInt64 i)
        {
            buffer[offset + 0] = (byte)((i >> 56) & 0xFF);
            buffer[offset + 1] = (byte)((i >> 48) & 0xFF);
            buffer[offset + 2] = (byte)((i >> 40) & 0xFF);
            buffer[offset + 3] = (byte)((i >> 32) & 0xFF);
            buffer[offset + 4] = (byte)((i >> 24) & 0xFF);
            buffer[offset + 5] = (byte)((i >> 16) & 0xFF);
            buffer[offset + 6] = (byte)((i >> 8) & 0xFF);
            buffer[offset + 7] = (byte)((i) & 0xFF);
        }
        #endregion

        public byte GetByte(int Offset)
        {
            return this.ByteArray[Offset];
        }

        public void SetByte(int Offset, byte i)
        {
            this.ByteArray[Offset] = i;
        }


        /// <summary>
        /// Public and replaceable. Every accessor reads whatever array is held here at the moment
        /// of the call.
        /// </summary>
        public byte[] ByteArray;

        protected int Pointer;
    }
}
