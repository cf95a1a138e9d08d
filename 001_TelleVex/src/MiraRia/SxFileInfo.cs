/*
 * Plain mutable record of a file entry's name, unsigned size, kind and timestamp.
 */
using System;

namespace TelleVex.MiraRia
{
    public class SxFileInfo
    {
        public string Name;
        public ulong Size;
        public SxFileType Type;
        public DateTime Timestamp;
    }
}
