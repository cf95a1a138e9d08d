/*
 * Reads the first 64 bytes of a file and pulls a model name and a version string from its header.
 * IsValidData is reset at the start of each load and set true only after a header parses.
 */
using System;
using System.IO;
using System.Text;

namespace TelleVex
{
	public class FirmwareBinaryParser
	{
		protected string modelName;
		protected string versionString;
		protected bool isValidData;
		public string ModelName
		{
			get { return modelName; }
		}
		public string VersionString
		{
			get { return versionString; }
		}
		public bool IsValidData
		{
			get { return isValidData; }
		}
		public FirmwareBinaryParser()
		{
			modelName = "";
			versionString = "";
			isValidData = false;
		}
		public bool LoadFile(string filename)
		{
			isValidData = false;
			try
			{
				using (FileStream fs = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					var readBuff = new byte[8 + 40 + 16];
					// A read shorter than 64 bytes leaves the rest of the buffer zero; lengths
					// that run past the buffer throw, and the catch below turns that into false.
					if (fs.Read(readBuff, 0, 8 + 40 + 16) <= 0)
					{
						return false;
					}
					return (ParseHeaderData(readBuff));
				}
			}
			catch (Exception)
			{
				return false;
			}
		}
		protected bool ParseHeaderData(byte[] buff)
		{
			if (!(Encoding.ASCII.GetString(buff, 0, 4).Equals(".VUP")))
			{
				return false;
			}
			// Bytes 4 and 5 are skipped.
			var index = 6;
			// Bytes 6 and 7 hold the big-endian name length; the name follows, then a two-byte
			// big-endian version length and the version. With length bytes 0x00 0x05, the name
			// spans bytes 8 to 12 and the version length sits at 13 and 14.
			var modelNameLength = (buff[index++] << 8) + (buff[index++]);
			var nextIndex = index + modelNameLength;
			var versionStringLength = (buff[nextIndex++] << 8) + (buff[nextIndex++]);
			modelName = Encoding.ASCII.GetString(buff, index, modelNameLength);
			versionString = Encoding.ASCII.GetString(buff, nextIndex, versionStringLength);
			isValidData = true;
			return true;
		}
	}
}
