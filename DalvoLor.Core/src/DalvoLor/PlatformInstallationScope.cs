/*
 * Determines where this user's program and approved-update folders are and whether the running
 * code belongs to a current-user install. A standalone product context, when enabled, replaces
 * both locations. Otherwise the program root comes from uninstall registry entries, matched
 * against the executable's directory, with a fallback under local application data. Maintenance
 * launch settings are then adjusted so current-user runs start directly unless the arguments ask
 * for system-level work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace DalvoLor
{
    public static partial class PlatformInstallationScope
    {
        public const string MarkerName = "current-user-install.identity";
        public const string MarkerValue = "current-user-v1";
        /// <summary>
        /// Resolved once per AppDomain on first use; registry changes made later are not seen.
        /// </summary>
        private static readonly Lazy<string> CurrentUserProgramRoot = new Lazy<string>(() =>
        {
            return ResolveUserProgramRoot(AppDomain.CurrentDomain.BaseDirectory, RegisteredUserRoots(),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DalvoLor"));
        });
        public static string UserProgramRoot
        {
            get { return StandaloneProductContext.IsEnabled ? StandaloneProductContext.ProgramRoot : CurrentUserProgramRoot.Value; }
        }
        public static string UserMaintenanceRoot
        {
            get
            {
                return StandaloneProductContext.IsEnabled
                    ? Path.Combine(StandaloneProductContext.StorageRoot, "ApprovedUpdates")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvoLor", "ApprovedUpdates");
            }
        }
        public static bool IsCurrentUser
        {
            get
            {
                // The location check only passes when the executable directory exists and lies
                // inside the program or maintenance root.
                return StandaloneProductContext.IsEnabled || TrustedMaintenanceTask.InProtectedUserContext ||
                    IsExistingCurrentUserLocation(AppDomain.CurrentDomain.BaseDirectory, UserProgramRoot, UserMaintenanceRoot);
            }
        }

        /// <summary>
        /// The longest registered root containing the executable wins. The default root is used
        /// next if it contains the executable, then a single registered root. Example: the
        /// executable is in D:\Apps\DalvoLor\bin and D:\Apps\DalvoLor is registered, so that root
        /// is returned; with two unrelated registered roots and no match, the default is used.
        /// </summary>
        internal static string ResolveUserProgramRoot(string executableDirectory, IEnumerable<string> registeredUserRoots, string defaultRoot)
        {
            string[] distinct = registeredUserRoots.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            string exact = distinct.Where(root => IsInside(executableDirectory, root))
                .OrderByDescending(root => root.Length).FirstOrDefault();
            if (exact != null) return exact;
            if (IsInside(executableDirectory, defaultRoot)) return defaultRoot;
            if (distinct.Length == 1) return distinct[0];
            return defaultRoot;
        }

        private static IEnumerable<string> RegisteredUserRoots()
        {
            // Both registry views are read on a 64-bit OS so that entries written by 32-bit and
            // 64-bit installers are found; a 32-bit OS reads only the 32-bit view.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                if (!Environment.Is64BitOperatingSystem && view == RegistryView.Registry64) continue;
                using (RegistryKey registry = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                using (RegistryKey key = registry.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{BFE9E5E5-785E-46B0-A24F-634C9472A6A2}_is1"))
                    foreach (string root in PlatformRecoveryLocator.RegistrationRoots(
                             Convert.ToString(key?.GetValue("InstallLocation")) ?? "",
                             Convert.ToString(key?.GetValue("DisplayIcon")) ?? "",
                             Convert.ToString(key?.GetValue("UninstallString")) ?? ""))
                        yield return root;
            }
        }

        public static bool IsCurrentUserLocation(string location, string userProgramRoot, string userMaintenanceRoot)
        {
            string path = Path.GetFullPath((location ?? "").Trim());
            return IsInside(path, Path.GetFullPath(userProgramRoot))
                || IsInside(path, Path.GetFullPath(userMaintenanceRoot));
        }

        public static bool IsExistingCurrentUserLocation(string location, string userProgramRoot, string userMaintenanceRoot)
        {
            // An empty result from FirstExistingPath counts as not current-user.
            string path = FirstExistingPath((location ?? "").Trim());
            return path.Length != 0 && IsCurrentUserLocation(path, userProgramRoot, userMaintenanceRoot);
        }
        private static bool IsInside(string location, string root)
        {
            if (string.IsNullOrWhiteSpace(location) || string.IsNullOrWhiteSpace(root)) return false;
            // Trailing separators are removed so "C:\X\" and "C:\X" compare equal.
            string path = Path.GetFullPath(location).TrimEnd('\\', '/');
            string parent = Path.GetFullPath(root).TrimEnd('\\', '/');
            return string.Equals(path, parent, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static readonly HashSet<string> SystemInstallArguments = new HashSet<string>
        {
            "cdr-export-plugin", "--approved-prerequisite", "--uninstall-all-products"
        };
        /// <summary>
        /// Any single matching token, compared case-sensitively, makes the whole command need
        /// system maintenance.
        /// </summary>
        public static bool RequiresSystemMaintenance(string arguments)
        {
            foreach (string token in StartupRequestGuard.ParseTokens(arguments ?? ""))
                if (SystemInstallArguments.Contains(token)) return true;
            return false;
        }
        /// <summary>
        /// Mutates and returns the same instance. For current-user runs without system arguments,
        /// the verb is cleared and the process starts directly without a window; otherwise the
        /// start info is left as is.
        /// </summary>
        public static ProcessStartInfo ConfigureMaintenance(ProcessStartInfo start, bool currentUser)
        {
            if (currentUser && !RequiresSystemMaintenance(start.Arguments))
            {
                start.Verb = "";
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
            }
            return start;
        }
    }
}
