using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DalvoLor
{
    /// <summary>
    /// Desktop and Start-menu shortcuts of platform products, written and read through
    /// WScript.Shell. A shortcut is owned when it targets the given launcher (or its recovery
    /// copy) with the given arguments, as ProductShellEntries.IsOwnedShortcut tells.
    /// </summary>
    public static class ProductDesktopShortcutManager
    {
        /// <summary>
        /// Local-verification shortcuts are named apart, so they never take the place of the
        /// production ones.
        /// </summary>
        public static string DesktopProductName(string name, bool localVerification)
        {
            return localVerification ? name + "（本地验证）" : name;
        }

        /// <summary>
        /// Creates the default desktop shortcut; a foreign shortcut of the same name is left alone.
        /// </summary>
        public static void CreateDefault(string name, string launcher, string arguments, string iconPath)
        {
            Write(DesktopPath(DesktopProductName(name, PlatformRuntimeIdentity.IsLocalVerification)),
                launcher, arguments, iconPath, true);
        }

        /// <summary>
        /// Rewrites an existing owned desktop shortcut whose icon no longer is the current entry.
        /// </summary>
        public static void RefreshIfPresent(string name, string launcher, string arguments, string iconPath)
        {
            Write(DesktopPath(DesktopProductName(name, PlatformRuntimeIdentity.IsLocalVerification)),
                launcher, arguments, iconPath, false);
        }

        /// <summary>
        /// The user asked for this shortcut, so it is written under the given name as it is.
        /// </summary>
        public static void Create(string name, string launcher, string arguments, string iconPath)
        {
            CreateAtPath(DesktopPath(name), launcher, arguments, iconPath, false);
        }

        public static void RemoveOwnedStartMenu(string name, string launcher, string arguments, bool localVerification)
        {
            RemoveOwnedAtPath(StartMenuPath(name, localVerification), launcher, arguments);
        }

        /// <summary>
        /// The shortcut targets the launcher itself. ProductRecoveryEntry.Ensure would place a
        /// recovery copy for it, but the DalvoLor.ProductEntry.exe resource it copies is not in
        /// this source, so allUsers goes unused.
        /// </summary>
        public static void CreateAtPath(string path, string target, string arguments, string iconPath, bool allUsers)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var entry = target;
            var type = Type.GetTypeFromProgID("WScript.Shell", true);
            object shell = null;
            object shortcut = null;
            try
            {
                shell = Activator.CreateInstance(type);
                shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                var shortcutType = shortcut.GetType();
                shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { entry });
                shortcutType.InvokeMember("Arguments", BindingFlags.SetProperty, null, shortcut, new object[] { arguments });
                shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { Path.GetDirectoryName(entry) });
                shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { iconPath + ",0" });
                shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            }
            finally
            {
                if (shortcut != null && Marshal.IsComObject(shortcut)) { Marshal.FinalReleaseComObject(shortcut); }
                if (shell != null && Marshal.IsComObject(shell)) { Marshal.FinalReleaseComObject(shell); }
            }
            ProductRegistrationManager.NotifyShortcutChanged(path, false);
        }

        public static void RemoveOwnedAtPath(string path, string target, string arguments)
        {
            var existing = Read(path);
            if (existing != null && IsOwned(existing, target, arguments))
            {
                File.Delete(path);
                ProductRegistrationManager.NotifyShortcutChanged(path, true);
            }
        }

        internal static string DesktopPath(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), SafeName(name) + ".lnk");
        }

        /// <summary>
        /// The Start-menu folder ProductShellEntries.RetireApplicationEntries looks in.
        /// </summary>
        internal static string StartMenuPath(string name, bool localVerification)
        {
            return Path.Combine(Environment.GetFolderPath(
                    PlatformInstallationScope.IsCurrentUser
                        ? Environment.SpecialFolder.Programs
                        : Environment.SpecialFolder.CommonPrograms),
                localVerification ? PlatformRuntimeIdentity.DisplayName : "示例平台", SafeName(name) + ".lnk");
        }

        private static string SafeName(string name)
        {
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }
            return name;
        }

        private static void Write(string path, string launcher, string arguments, string iconPath, bool createMissing)
        {
            var existing = Read(path);
            if (existing == null && !createMissing)
            {
                return;
            }
            // A foreign shortcut is left alone, and an owned one that already shows this icon is
            // not written again.
            if (existing != null && (!IsOwned(existing, launcher, arguments) ||
                string.Equals(existing[2], iconPath + ",0", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            CreateAtPath(path, launcher, arguments, iconPath, false);
        }

        private static bool IsOwned(string[] shortcut, string target, string arguments)
        {
            return !string.IsNullOrWhiteSpace(shortcut[0]) &&
                ProductRecoveryEntry.Matches(shortcut[0], target) &&
                string.Equals(shortcut[1].Trim(), arguments.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Target, arguments and icon location of a shortcut; null when the file is missing.
        /// </summary>
        private static string[] Read(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            // As in ProductShellEntries, no WScript.Shell reads as no shortcut.
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type == null)
            {
                return null;
            }
            object shell = null;
            object shortcut = null;
            try
            {
                shell = Activator.CreateInstance(type);
                shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                var shortcutType = shortcut.GetType();
                return new[] { "TargetPath", "Arguments", "IconLocation" }.Select(property =>
                    Convert.ToString(shortcutType.InvokeMember(property, BindingFlags.GetProperty, null, shortcut, null)) ?? "")
                    .ToArray();
            }
            finally
            {
                if (shortcut != null && Marshal.IsComObject(shortcut)) { Marshal.FinalReleaseComObject(shortcut); }
                if (shell != null && Marshal.IsComObject(shell)) { Marshal.FinalReleaseComObject(shell); }
            }
        }
    }
}
