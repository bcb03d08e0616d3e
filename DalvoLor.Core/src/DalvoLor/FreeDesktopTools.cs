/*
 * Decides which standalone product keys may run without login, and where the font manager keeps
 * its local data.
 */
using System;
using System.IO;

namespace DalvoLor
{
    public static class FreeDesktopTools
    {
        /// <summary>
        /// With the standalone context on and the key "erp-font-manager", the context's own data
        /// root is used; otherwise a fixed folder under the user's LocalApplicationData.
        /// </summary>
        public static string FontDataRoot { get { return StandaloneProductContext.IsEnabled&&StandaloneProductContext.ProductKey=="erp-font-manager"?StandaloneProductContext.LocalDataRoot:Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"com.dalvolor.font-manager.local"); } }

        public static bool AllowsWithoutLogin(string key)
        {
            return key=="erp-font-manager"
                || key=="cdr-version-converter"
                || key=="cdr-export-plugin";
        }

        public static bool IsStandaloneFreeTool { get { return StandaloneProductContext.IsEnabled&&AllowsWithoutLogin(StandaloneProductContext.ProductKey); } }
    }
}
