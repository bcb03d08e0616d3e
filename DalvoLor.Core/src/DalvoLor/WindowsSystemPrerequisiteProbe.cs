/*
 * Reads the Windows registry and the dotnet install folders to report installed versions of
 * WebView2, .NET Framework 4.x, .NET shared frameworks and the Visual C++ runtime. Each public
 * method walks the views from RegistryViews, gathers candidate values, then reduces them: Highest
 * keeps the greatest stable version, the framework release takes the largest number, and shared
 * framework versions merge registry entries with folder names under each install root. Failures
 * opening keys or folders are swallowed per view or root, so missing data yields null or an empty
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace DalvoLor
{
    public sealed class WindowsSystemPrerequisiteProbe : ISystemPrerequisiteProbe
    {
        /// <summary>
        /// Subkey name under EdgeUpdate\Clients whose "pv" value holds the version string.
        /// </summary>
        private const string WebView2ClientId = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        public string GetWebView2Version()
        {
            var values = new List<string>();
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (var view in RegistryViews())
                {
                    AddRegistryString(values, hive, view, @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + WebView2ClientId, "pv");
                }
            }
            return Highest(values);
        }

        public int? GetNetFrameworkRelease()
        {
            var releases = new List<int>();
            foreach (var view in RegistryViews())
            {
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    {
                        // The pattern only accepts a value read back as int (a DWORD); a
                        // string-typed Release is ignored.
                        if (key?.GetValue("Release") is int value)
                        {
                            releases.Add(value);
                        }
                    }
                }
                catch
                {
                }
            }
            // Null means no view had the key; otherwise the larger release found across views
            // wins.
            return releases.Count == 0 ? (int?)null : releases.Max();
        }

        public IReadOnlyList<string> GetDotNetSharedFrameworkVersions(string frameworkName, string architecture)
        {
            // Checked before any registry access, so an unsupported name throws instead of
            // returning an empty list.
            if (frameworkName != "Microsoft.WindowsDesktop.App" && frameworkName != "Microsoft.AspNetCore.App")
            {
                throw new InvalidDataException("Unsupported .NET shared framework: " + frameworkName);
            }
            // Case-insensitive sets let a version found in both registry and disk, or in both
            // views, appear once.
            var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var view in RegistryViews())
            {
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = hklm.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\" + architecture + @"\sharedfx\" + frameworkName))
                    {
                        if (key != null)
                        {
                            foreach (var versionName in key.GetValueNames())
                            {
                                // Only values equal to 1 count; a missing value reads as 0, and a
                                // value that cannot convert throws into the catch, dropping the
                                // rest of that view.
                                if (Convert.ToInt32(key.GetValue(versionName, 0)) == 1)
                                {
                                    values.Add(versionName);
                                }
                            }
                        }
                        // InstallLocation adds a dotnet root to scan on disk alongside the default
                        // Program Files folder.
                        using (var installKey = hklm.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\" + architecture))
                        {
                            var installLocation = Convert.ToString(installKey?.GetValue("InstallLocation"));
                            if (!string.IsNullOrWhiteSpace(installLocation))
                            {
                                roots.Add(installLocation);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            // x86 maps to the 32-bit Program Files; other architectures prefer ProgramW6432 so a
            // 32-bit process still reaches the 64-bit folder, falling back to ProgramFiles.
            var programFiles = string.Equals(architecture, "x86", StringComparison.OrdinalIgnoreCase)
                ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                : (Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            roots.Add(Path.Combine(programFiles, "dotnet"));
            foreach (var root in roots)
            {
                var sharedRoot = Path.Combine(root, "shared", frameworkName);
                try
                {
                    if (!Directory.Exists(sharedRoot))
                    {
                        continue;
                    }
                    // Every subfolder name is taken as a version as-is, without parsing.
                    foreach (var directory in Directory.GetDirectories(sharedRoot))
                    {
                        values.Add(Path.GetFileName(directory));
                    }
                }
                catch
                {
                }
            }
            // The sort is textual, so "10.0.1" comes before "8.0.2".
            return values.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public string GetVisualCppRuntimeVersion(string architecture)
        {
            var values = new List<string>();
            foreach (var view in RegistryViews())
            {
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + architecture))
                    {
                        // A missing key gives null, which Convert.ToInt32 turns into 0, so that
                        // view is skipped without an exception.
                        if (Convert.ToInt32(key?.GetValue("Installed", 0)) == 1)
                        {
                            var version = Convert.ToString(key?.GetValue("Version"));
                            if (!string.IsNullOrWhiteSpace(version))
                            {
                                values.Add(version);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            return Highest(values);
        }

        private static RegistryView[] RegistryViews()
        {
            // A 32-bit OS has a single registry view, so only Registry32 is queried there.
            return Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Registry32 };
        }

        private static void AddRegistryString(ICollection<string> values, RegistryHive hive, RegistryView view, string path, string name)
        {
            try
            {
                using (var root = RegistryKey.OpenBaseKey(hive, view))
                using (var key = root.OpenSubKey(path))
                {
                    var value = Convert.ToString(key?.GetValue(name));
                    if (!string.IsNullOrWhiteSpace(value) && value != "0.0.0.0")
                    {
                        values.Add(value);
                    }
                }
            }
            catch
            {
            }
        }

        private static string Highest(IEnumerable<string> values)
        {
            // Strings that TryParseStableVersion rejects are dropped first; with nothing left the
            // result is null.
            return values.Where(item => SystemPrerequisiteDetector.TryParseStableVersion(item, out _))
                .OrderByDescending(item => Parse(item))
                .FirstOrDefault();
        }

        private static Version Parse(string value)
        {
            // The zero fallback only matters for unparseable input, which Highest has already
            // filtered out.
            return SystemPrerequisiteDetector.TryParseStableVersion(value, out var parsed) ? parsed : new Version(0, 0, 0, 0);
        }
    }
}
