using System;
using System.Collections.Generic;
using System.Linq;

namespace DalvoLor
{
    public interface ISystemPrerequisiteProbe
    {
        string GetWebView2Version();
        int? GetNetFrameworkRelease();
        IReadOnlyList<string> GetDotNetSharedFrameworkVersions(string frameworkName, string architecture);
        string GetVisualCppRuntimeVersion(string architecture);
    }

    public static class WindowsCompatibility
    {
        public static Version CurrentWindowsVersion { get { return PlatformSystemProfile.ReadWindowsVersion(); } }

        public static string HostProfile(Version windows)
        {
            // Windows 7 needs SP1, build 7601 or later; earlier builds get "needs-win7-sp1" rather
            // than "unsupported".
            if (windows.Major == 6 && windows.Minor == 1)
                return windows.Build >= 7601 ? "net48-webview109" : "needs-win7-sp1";
            if (windows.Major == 6 && windows.Minor == 2) return "net461-webview109";
            if (windows.Major == 6 && windows.Minor == 3) return "net48-webview109";
            if (windows.Major == 10 && windows.Minor == 0)
            {
                if (windows.Build < 10240) return "unsupported";
                // Windows 10 from build 10240 up to 14392 gets the net461 profile; 14393 and later
                // get "net48".
                return windows.Build >= 14393 ? "net48" : "net461-webview109";
            }
            return "unsupported";
        }

        /// <summary>
        /// Orders by major, then minor, then build, returning negative, zero or positive; a
        /// negative build, as with an unset Version component, counts as 0.
        /// </summary>
        public static int Compare(Version windows, int major, int minor, int build)
        {
            var result = windows.Major.CompareTo(major);
            if (result == 0) result = windows.Minor.CompareTo(minor);
            if (result == 0) result = Math.Max(0, windows.Build).CompareTo(build);
            return result;
        }
    }
}
