/*
 * Reads the first 64 bytes of a firmware file and pulls a model name and a version string out of a
 * fixed header layout. LoadFile opens and reads the file, then hands the buffer to
 * ParseHeaderData, which fills the fields that the read-only properties expose. IsValidData
 * becomes true only after a parse succeeds.
 */
using System;
using System.Text;
using System.Net.NetworkInformation;

using System.IO;
using System.Net.Sockets;

namespace TelleVex
{
    /// <summary>
    /// ファームウェア内部のメタ情報をパースします
    /// </summary>
    public class FirmwareBinaryParser
    {
        protected string modelName;
        protected string versionString;

        protected bool isValidData;

        public string ModelName { get { return modelName; } }
        public string VersionString { get { return versionString; } }

        /// <summary>
        /// 読みとったファイルのデータが不正である場合に False
        /// </summary>
        public bool IsValidData { get { return isValidData; } }

        
        public FirmwareBinaryParser()
        {
            modelName = "";
            versionString = "";
            isValidData = false;
        }

        /// <summary>
        /// ファイル冒頭64バイトのメタデータを解釈する
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public bool LoadFile(string filename)
        {
            // The flag is cleared before any I/O, so a failed read or a rejected header leaves
            // IsValidData false even after an earlier successful load; modelName and versionString
            // keep their old values.
            isValidData = false;
            try
            {
                using (FileStream ifs = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] buff = new byte[64];
                    // Only a read of zero bytes is rejected; if fewer than 64 bytes arrive, the
                    // rest of the buffer stays zero.
                    if (ifs.Read(buff, 0, 64) <= 0)
                        return false;
                    return ParseHeaderData(buff);
                }
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// ファームウェアバイナリのメタ情報をパースします
        /// </summary>
        /// <param name="buff"></param>
        /// <returns></returns>
        protected bool ParseHeaderData(byte[] buff)
        {
            string magicString = Encoding.ASCII.GetString(buff, 0, 4);
            if (!magicString.Equals(".VUP"))
                return false;

            // 4, 5 バイト目は使用しない
            int ofs = 6;

            // Header layout: bytes 0-3 are the tag, 6-7 a big-endian name length, then the name,
            // then a two-byte big-endian version length and the version. Example: bytes 6-7 = 00
            // 05 give a 5-byte name at 8-12, the version length at 13-14 and the version from 15;
            // ofs is 8 after this line.
            int targetNameSize = (buff[ofs++] << 8) + buff[ofs++];
            int versionStringSize = buff[ofs + targetNameSize] * 256 + buff[ofs + targetNameSize + 1];

            modelName = Encoding.ASCII.GetString(buff, ofs, targetNameSize);
            versionString = Encoding.ASCII.GetString(buff, ofs + targetNameSize + 2, versionStringSize);
            isValidData = true;
            return true;
        }
    }
}
