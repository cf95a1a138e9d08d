#define USE_FILE_EXPLORER
using System.Net.NetworkInformation;
#if USE_FILE_EXPLORER
using System.Management;
#endif

namespace TelleVex.Utilities
{
    public enum SxFileType : int
    {
        Normal,
        Directory,
    }
}
