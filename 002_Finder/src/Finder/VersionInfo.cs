/*
 * Supplies the application's fixed version string and its title, which is worked out once and then
 * cached. The title comes from the executing assembly's AssemblyTitleAttribute. If that attribute
 * is absent or empty, the assembly's file name without its extension is used instead.
 */
using System.Reflection;
using System.IO;

namespace Finder
{
    public class VersionInfo
    {
        public static readonly string ApplicationVersion = "2.0.3";

        public static string ApplicationTitle
        {
            get
            {
                // The title is computed on first access and stored; every later call returns the
                // stored string.
                if (myApplicationTitle == null)
                {
                    myApplicationTitle = GetAssemblyTitle();
                }
                return myApplicationTitle;
            }
        }
        private static string GetAssemblyTitle()
        {
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
            if (attributes.Length > 0)
            {
                AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                // An empty title is treated the same as no attribute, so the code falls through to
                // the file name.
                if (titleAttribute.Title != "")
                {
                    return titleAttribute.Title;
                }
            }
            // CodeBase is a URI-style path; only the last segment is kept, so a path ending in
            // App.exe yields App.
            return System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
        }
        private static string myApplicationTitle = null;
    }
}
