/*
 * Reports the running process's and the operating system's processor architecture as short
 * lowercase names and decides whether a package architecture string fits them. The OS value comes
 * from the native system-info call rather than the process bitness, so a 32-bit process on 64-bit
 * Windows still sees the real OS. Package strings are normalised first, and update checks combine
 * all three values before a download or install is allowed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DalvoLor
{
    public static class PlatformArchitecture
    {
        [DllImport("kernel32.dll")]
        private static extern void GetNativeSystemInfo(out SystemInfo systemInfo);

        /// <summary>
        /// Sequential layout mirrors the native structure field for field, so the marshaller fills
        /// Architecture from the first two bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SystemInfo
        {
            public ushort Architecture;
            public ushort Reserved;
            public uint PageSize;
            public IntPtr MinimumAddress;
            public IntPtr MaximumAddress;
            public UIntPtr ActiveProcessorMask;
            public uint ProcessorCount;
            public uint ProcessorType;
            public uint AllocationGranularity;
            public ushort ProcessorLevel;
            public ushort ProcessorRevision;
        }

        /// <summary>
        /// Only reports x86 or x64, so an arm64 process would read as x64 here.
        /// </summary>
        public static string ProcessArchitecture { get { return Environment.Is64BitProcess ? "x64" : "x86"; } }
        public static string OperatingSystemArchitecture
        {
            get
            {
                SystemInfo info;
                GetNativeSystemInfo(out info);
                const ushort X64 = 9, Arm64 = 12;
                // Any architecture code other than the three handled yields "unknown", which then
                // matches no package.
                return info.Architecture == X64 ? "x64" : info.Architecture == Arm64 ? "arm64" : info.Architecture == 0 ? "x86" : "unknown";
            }
        }
        /// <summary>
        /// A blank value defaults to "x64"; otherwise " X86 " becomes "x86".
        /// </summary>
        public static string PackageArchitecture(string architecture) { return string.IsNullOrWhiteSpace(architecture) ? "x64" : architecture.Trim().ToLowerInvariant(); }
        public static bool MatchesSystemPackage(string packageArchitecture, string systemArchitecture)
        {
            // Only x86 and x64 packages can match, so an arm64 system never matches any package
            // here.
            return (PackageArchitecture(packageArchitecture) == "x86" || PackageArchitecture(packageArchitecture) == "x64") &&
                string.Equals(PackageArchitecture(packageArchitecture), systemArchitecture, StringComparison.OrdinalIgnoreCase);
        }

        // x86 may only run x86.  x64 may run x64 and Windows 11 ARM x64 emulation.  ARM64 native code is not selected.
        public static bool MatchesPlatformUpdate(string packageArchitecture, string processArchitecture, string systemArchitecture)
        {
            string normalized = PackageArchitecture(packageArchitecture);
            // The package must equal the process architecture first; for example package "x86",
            // process "x86", system "arm64" passes, while package "x64" on system "x86" fails.
            if (!string.Equals(normalized, processArchitecture, StringComparison.OrdinalIgnoreCase)) return false;
            return normalized == "x86" && (systemArchitecture == "x86" || systemArchitecture == "x64" || systemArchitecture == "arm64") ||
                normalized == "x64" && (systemArchitecture == "x64" || systemArchitecture == "arm64");
        }

        public static void RequireCompatibleUpdate(DalvoLor.PlatformUpdateRelease update)
        {
            // Throws InvalidDataException, so callers abort before fetching or installing the
            // package.
            if (!MatchesPlatformUpdate(update.Architecture, ProcessArchitecture, OperatingSystemArchitecture))
                throw new InvalidDataException("平台更新包架构与当前平台不匹配，已拒绝下载或安装。");
        }
    }
}
