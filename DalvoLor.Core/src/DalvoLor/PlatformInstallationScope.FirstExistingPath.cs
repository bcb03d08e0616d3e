using System;
using System.IO;

namespace DalvoLor
{
    public static partial class PlatformInstallationScope
    {
        /// <summary>
        /// Returns the full path of the location if it exists, else of its nearest existing
        /// ancestor; an invalid path, or one with no existing ancestor, gives an empty string.
        /// </summary>
        private static string FirstExistingPath(string location)
        {
            try
            {
                for (string path = Path.GetFullPath(location); !string.IsNullOrEmpty(path); path = Path.GetDirectoryName(path))
                    if (Directory.Exists(path) || File.Exists(path)) return path;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException) { }
            return "";
        }
    }
}
