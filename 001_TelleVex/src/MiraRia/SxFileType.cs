/*
 * Marks an entry as an ordinary file or a directory; Normal is the default value zero.
 */
namespace TelleVex.MiraRia
{
    public enum SxFileType
    {
        Normal,
        Directory
    }
}
