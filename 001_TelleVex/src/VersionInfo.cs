/*
 * Fixed library identity strings; UserAgentString is built from the other two.
 */
namespace TelleVex
{
    public class VersionInfo
    {
        /// <summary>
        /// Changing this also changes UserAgentString.
        /// </summary>
        public static string VersionString
        {
            get { return "1.4.1"; }
        }

        public static string LibraryName
        {
            get { return "MIRARIA.DLL"; }
        }

        public static string UserAgentString
        {
            // Gives "MIRARIA.DLL/1.4.1" in name/version form.
            get { return LibraryName + "/" + VersionString; }
        }
    }
}
