/*
 * Describes the host system, decides whether a product route fits it, and prepares the environment
 * for launching a product. PlatformSystemProfile.Current collects the real Windows version, the
 * architecture and the mounted runtime packs. ProductRoutePolicy checks a route's runtime-pack
 * contract, tests a route against a profile and lists packs that are not mounted.
 * ProductSessionEnvironment.Configure writes platform, standalone and runtime-binding variables
 * into a ProcessStartInfo and rejects broken bindings before anything starts.
 * ProductRollback.Restore builds a profile, widens its mounted packs, and uses IsSystemCompatible
 * and MissingRuntimePacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DalvoLor
{
    public sealed class PlatformSystemProfile
    {
        /// <summary>
        /// Mirrors RTL_OSVERSIONINFOW. With Unicode marshalling the 128-character buffer takes 256
        /// bytes, so Size comes to 5 × 4 + 256 = 276 bytes, and it must be set before the call.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(
            System.Runtime.InteropServices.LayoutKind.Sequential,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct RtlOsVersionInfo
        {
            public uint Size;
            public uint Major;
            public uint Minor;
            public uint Build;
            public uint PlatformId;
            [System.Runtime.InteropServices.MarshalAs(
                System.Runtime.InteropServices.UnmanagedType.ByValTStr,
                SizeConst = 128)]
            public string ServicePack;
        }

        /// <summary>
        /// Returns an NTSTATUS, where 0 means success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(
            "ntdll.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int RtlGetVersion(
            ref RtlOsVersionInfo versionInfo);

        /// <summary>
        /// A failure to read mounted packs because of IO or access errors gives an empty list
        /// instead of an exception. Other exceptions propagate.
        /// </summary>
        public static PlatformSystemProfile Current()
        {
            var architecture = PlatformArchitecture.OperatingSystemArchitecture;
            IReadOnlyCollection<string> mounted;
            try
            {
                mounted = new RuntimePackStore().MountedPackIds();
            }
            catch (IOException)
            {
                mounted = Array.Empty<string>();
            }
            catch (UnauthorizedAccessException)
            {
                mounted = Array.Empty<string>();
            }
            return new PlatformSystemProfile
            {
                WindowsVersion = ReadWindowsVersion(),
                Architecture = architecture,
                MountedRuntimePacks = mounted
            };
        }

        /// <summary>
        /// RtlGetVersion reports the real version, unlike Environment.OSVersion, which can be
        /// shimmed by application compatibility. The fallback is also used when the call returns a
        /// nonzero status. The revision is not reported.
        /// </summary>
        internal static Version ReadWindowsVersion()
        {
            try
            {
                var info = new RtlOsVersionInfo
                {
                    Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(RtlOsVersionInfo))
                };
                if (RtlGetVersion(ref info) == 0)
                {
                    return new Version((int)info.Major, (int)info.Minor, (int)info.Build);
                }
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }

            // Fallback for hosts where ntdll is unavailable.
            return Environment.OSVersion.Version;
        }

        /// <summary>
        /// With the default 0.0, Build is -1, which Compare treats as 0.
        /// </summary>
        public Version WindowsVersion { get; set; } = new Version(0, 0);
        public string Architecture { get; set; } = "unknown";
        public IReadOnlyCollection<string> MountedRuntimePacks { get; set; } = Array.Empty<string>();
    }

    public static class ProductRoutePolicy
    {
        /// <summary>
        /// Pack ids must be unique and lowercase, 3 to 80 characters long (one leading character
        /// plus 2 to 79 more). A blank mount mode means "reference"; otherwise the mode is trimmed
        /// and lowercased. Every binding must name a required pack, and every required pack needs
        /// at least one binding. For example, "p011-office-v2" passes the core-profile pattern and
        /// "p011-Office-v2" fails.
        /// </summary>
        public static void ValidateRuntimePackContract(ProductRoute route)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(
                    route.CoreProfile ?? "", @"^p011-[a-z0-9-]+-v[0-9]+$"))
            {
                throw new InvalidDataException("产品路线共享内核档案无效。");
            }
            var required = route.RequiredRuntimePacks ?? new List<string>();
            if (required.Count != required.Distinct(StringComparer.OrdinalIgnoreCase).Count() ||
                required.Any(item => !System.Text.RegularExpressions.Regex.IsMatch(
                    item ?? "", @"^[a-z0-9][a-z0-9.-]{2,79}$")))
            {
                throw new InvalidDataException("产品路线运行包依赖无效。");
            }
            var variables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var boundPacks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var binding in route.RuntimePackBindings ?? new List<RuntimePackBinding>())
            {
                var mode = string.IsNullOrWhiteSpace(binding.MountMode)
                    ? "reference" : binding.MountMode.Trim().ToLowerInvariant();
                var name = binding.EnvironmentVariable ?? "";
                // Several bindings may name the same pack; only the variable names must be unique.
                if (!required.Contains(binding.PackId, StringComparer.OrdinalIgnoreCase) ||
                    (mode != "reference" && mode != "copy"))
                {
                    throw new InvalidDataException("产品路线运行包绑定无效。");
                }
                boundPacks.Add(binding.PackId);
                // The returned path is discarded. Only what SafePath rejects matters here, with
                // the temp directory serving as a base.
                VerifiedComponentReuse.SafePath(Path.GetTempPath(), binding.RelativePath, true);
                if (mode == "reference")
                {
                    // A reference pack exports one unique OBLETIX_* variable and has no target
                    // path; a copy pack has a target path and no variable.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(
                            name, @"^OBLETIX_[A-Z0-9_]{3,80}$") || !variables.Add(name) ||
                        !string.IsNullOrWhiteSpace(binding.TargetRelativePath))
                    {
                        throw new InvalidDataException("引用型运行包绑定无效。");
                    }
                }
                else if (!string.IsNullOrWhiteSpace(name) ||
                    string.IsNullOrWhiteSpace(binding.TargetRelativePath))
                {
                    throw new InvalidDataException("复制型运行包绑定无效。");
                }
                else
                {
                    VerifiedComponentReuse.SafePath(Path.GetTempPath(), binding.TargetRelativePath, true);
                }
            }
            if (required.Any(item => !boundPacks.Contains(item)))
            {
                throw new InvalidDataException("产品路线存在未绑定的运行包依赖。");
            }
        }

        /// <summary>
        /// Returns the first compatible route in the given order, or null. Runtime packs are not
        /// considered here.
        /// </summary>
        public static ProductRoute Select(IEnumerable<ProductRoute> routes, PlatformSystemProfile profile)
        {
            return routes
                .FirstOrDefault(route => IsSystemCompatible(route, profile));
        }

        public static bool IsSystemCompatible(ProductRoute route, PlatformSystemProfile profile)
        {
            if (route == null) { throw new ArgumentNullException("route"); }
            if (profile == null) { throw new ArgumentNullException("profile"); }
            // A blank architecture means x64 and "any" matches every host, with case ignored. The
            // version bounds are inclusive: with a minimum of 10.0.17763 and a host on 10.0.19045,
            // the minimum check passes.
            var expectedArchitecture = string.IsNullOrWhiteSpace(route.Architecture) ? "x64" : route.Architecture;
            if (!string.Equals(expectedArchitecture, "any", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(expectedArchitecture, profile.Architecture, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var version = profile.WindowsVersion;
            if (Compare(version, route.MinimumWindowsMajor, route.MinimumWindowsMinor, route.MinimumWindowsBuild) < 0 ||
                Compare(version, route.MaximumWindowsMajor, route.MaximumWindowsMinor, route.MaximumWindowsBuild) > 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null mounted list counts as empty. Blank ids are skipped, and the result is
        /// deduplicated ignoring case.
        /// </summary>
        public static IReadOnlyList<string> MissingRuntimePacks(ProductRoute route, PlatformSystemProfile profile)
        {
            var mounted = new HashSet<string>(profile.MountedRuntimePacks ?? Array.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            return (route.RequiredRuntimePacks ?? new List<string>())
                .Where(item => !string.IsNullOrWhiteSpace(item) && !mounted.Contains(item))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Compares major, then minor, then build. A Version made without a build reports -1, which
        /// is clamped to 0, so 6.1 compares as 6.1.0. The revision is ignored.
        /// </summary>
        private static int Compare(Version version, int major, int minor, int build)
        {
            int result = version.Major.CompareTo(major);
            if (result != 0) { return result; }
            result = version.Minor.CompareTo(minor);
            if (result != 0) { return result; }
            return Math.Max(0, version.Build).CompareTo(build);
        }
    }

    public static class ProductSessionEnvironment
    {
        public static ProcessStartInfo Configure(ProcessStartInfo start, PlatformProductState state = null)
        {
            // Environment variables on ProcessStartInfo only take effect when the shell is not
            // used.
            start.UseShellExecute = false;
            start.EnvironmentVariables["DALVOLOR_PLATFORM_CHANNEL"] = PlatformRuntimeIdentity.Key;
            start.EnvironmentVariables["DALVOLOR_PLATFORM_EXE"] = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "DalvoLor.exe");
            // A standalone host may launch only the products it allows, and only the font manager
            // receives a font data root.
            if (StandaloneProductContext.IsEnabled)
            {
                if (state != null && !StandaloneProductContext.Allows(state.ProductKey))
                {
                    throw new InvalidDataException("不能从此独立软件启动其他产品。");
                }
                start.EnvironmentVariables["OBLETIX_STANDALONE_PRODUCT"] = StandaloneProductContext.ProductKey;
                if (StandaloneProductContext.ProductKey == "erp-font-manager")
                {
                    start.EnvironmentVariables["OBLETIX_FONT_DATA_ROOT"] = StandaloneProductContext.LocalDataRoot;
                }
            }
            else
            {
                // EnvironmentVariables starts as a copy of this process's environment, so these
                // names are removed to keep inherited standalone values out of a normal launch.
                start.EnvironmentVariables.Remove("OBLETIX_STANDALONE_PRODUCT");
                start.EnvironmentVariables.Remove("OBLETIX_FONT_DATA_ROOT");
            }
            if (state != null)
            {
                // Each runtime binding must be a OBLETIX_* name that points at an
                // existing file or directory.
                foreach (var item in state.RuntimeEnvironment ?? new Dictionary<string, string>())
                {
                    if (!item.Key.StartsWith("OBLETIX_", StringComparison.Ordinal) ||
                        (!File.Exists(item.Value) && !Directory.Exists(item.Value)))
                    {
                        throw new InvalidDataException("共享运行包绑定已损坏，请从示例平台修复。");
                    }
                    start.EnvironmentVariables[item.Key] = item.Value;
                }
            }
            // This check also runs when state is null.
            if (CdrConverterContract.UsesNativeProcess(state))
            {
                start.EnvironmentVariables["DALVOLOR_PLUGIN_DATA_ROOT"] = CdrConverterContract.DataRoot;
            }
            return start;
        }
    }
}
