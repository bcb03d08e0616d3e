/*
 * Maintains a product's Windows shell entries: desktop and Start-menu shortcuts and the Uninstall
 * registry key under the current user. FinalizeMigration runs after an installation migration. It
 * either registers a standalone application again or retires the product's registry entry while
 * keeping its shortcuts, and then refreshes shortcuts under both the new and the old product
 * names. RetireApplicationEntries deletes a shortcut or the Uninstall key only after
 * IsOwnedShortcut or IsOwnedRegistration shows it points at this platform's launcher or
 * maintenance tool for this product key.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DalvoLor
{
    public static class ProductShellEntries
    {
        /// <summary>
        /// Requires a matching migration record and both platform executables in platformDirectory.
        /// </summary>
        public static void FinalizeMigration(PlatformProductState state, SoftwareProduct product,
            string platformDirectory, bool localVerification)
        {
            if (state.InstallationMigration == null || !ProductInstallationMigration.Matches(product, state))
            {
                throw new InvalidDataException("迁移快捷方式的安装身份不匹配。");
            }
            var launcher = Path.Combine(platformDirectory, "DalvoLorLauncher.exe");
            var maintenance = Path.Combine(platformDirectory, "DalvoLorMaintenance.exe");
            if (!File.Exists(launcher) || !File.Exists(maintenance))
            {
                throw new FileNotFoundException("平台启动或维护入口缺失。");
            }
            var executable = ProductTransactionEngine.ResolveExecutable(state);
            if (ProductRegistrationManager.IsStandaloneApplication(product))
            {
                ProductRegistrationManager.Register(product, state, maintenance);
            }
            else
            {
                // preserveShortcuts is true here, so the shortcut loop deletes nothing and only an
                // owned Uninstall key is removed.
                RetireApplicationEntries(state, platformDirectory, localVerification, "", true, true);
            }
            // Identity fields are exactly what a signed upgrade may have changed.
            // Refresh only shortcuts that already resolve to this transaction-owned product.
            foreach (var identity in new[] { state.ProductName, state.InstallationMigration.Source.ProductName }
                .Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                ProductDesktopShortcutManager.RefreshIfPresent(
                    identity, launcher, "--product " + state.ProductKey, executable);
            }
        }

        public static void RetireApplicationEntries(PlatformProductState state, string platformDirectory,
            bool localVerification, string previousName = "", bool includeCommonPrograms = true,
            bool preserveShortcuts = false)
        {
            var launcher = Path.Combine(platformDirectory, "DalvoLorLauncher.exe");
            var maintenance = Path.Combine(platformDirectory, "DalvoLorMaintenance.exe");
            foreach (var name in new[] { state.ProductName, previousName }
                .Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Each invalid file-name character becomes '_', so "A/B" looks for "A_B.lnk".
                var safe = name;
                foreach (var invalid in Path.GetInvalidFileNameChars())
                {
                    safe = safe.Replace(invalid, '_');
                }
                // The Start-menu folder is per-user or all-users depending on the installation
                // scope, and its subfolder name depends on localVerification.
                var commonPrograms = Path.Combine(Environment.GetFolderPath(
                    PlatformInstallationScope.IsCurrentUser
                        ? Environment.SpecialFolder.Programs
                        : Environment.SpecialFolder.CommonPrograms),
                    localVerification ? PlatformRuntimeIdentity.DisplayName : "示例平台");
                var paths = new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), safe + ".lnk"),
                }.Concat(includeCommonPrograms
                    ? new[] { Path.Combine(commonPrograms, safe + ".lnk") } : Array.Empty<string>());
                foreach (var path in paths)
                {
                    if (!preserveShortcuts)
                    {
                        RemoveOwnedShortcut(path, launcher, state.ProductKey);
                    }
                }
            }

            var registryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" +
                ProductRegistrationManager.RegistrationKeyName(state.ProductKey, localVerification);
            bool owned;
            // The key is read from the current user's hive whatever the scope. Passing false to
            // DeleteSubKeyTree means a missing key does not throw.
            using (var key = Registry.CurrentUser.OpenSubKey(registryPath))
            {
                owned = key != null && IsOwnedRegistration(
                    Convert.ToString(key.GetValue("InstallLocation")) ?? "",
                    Convert.ToString(key.GetValue("UninstallString")) ?? "", maintenance, state);
            }
            if (owned)
            {
                Registry.CurrentUser.DeleteSubKeyTree(registryPath, false);
            }
        }

        /// <summary>
        /// Ownership needs both conditions. The install location must equal the active or previous
        /// directory after normalization. The trimmed uninstall string must equal the quoted
        /// maintenance path plus "--uninstall" and the raw product key, ignoring case, for example
        /// "\"C:\\P\\DalvoLorMaintenance.exe\" --uninstall app".
        /// </summary>
        public static bool IsOwnedRegistration(string installLocation, string uninstallCommand,
            string maintenance, PlatformProductState state)
        {
            var ownedLocation = new[] { state.ActiveVersionDirectory, state.PreviousVersionDirectory }
                .Any(path => SamePath(path, installLocation));
            return ownedLocation && string.Equals(uninstallCommand.Trim(),
                "\"" + maintenance + "\" --uninstall " + state.ProductKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike IsOwnedRegistration, this compares against SafeProductKey. The arguments are
        /// expected to be non-null, which RemoveOwnedShortcut ensures with ?? "".
        /// </summary>
        public static bool IsOwnedShortcut(string target, string arguments, string launcher, string productKey)
        {
            return !string.IsNullOrWhiteSpace(target) &&
                ProductRecoveryEntry.Matches(target, launcher) &&
                string.Equals(arguments.Trim(), "--product " + PlatformStateStore.SafeProductKey(productKey),
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the shortcut through late-bound WScript.Shell COM; CreateShortcut on an existing
        /// path loads it without saving. The method returns silently when the file or the ProgID is
        /// missing. Both COM objects are released in finally.
        /// </summary>
        private static void RemoveOwnedShortcut(string path, string launcher, string productKey)
        {
            if (!File.Exists(path))
            {
                return;
            }
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type == null)
            {
                return;
            }
            object shell = null;
            object shortcut = null;
            try
            {
                shell = Activator.CreateInstance(type);
                shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                var shortcutType = shortcut.GetType();
                var target = Convert.ToString(shortcutType.InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null)) ?? "";
                var arguments = Convert.ToString(shortcutType.InvokeMember("Arguments", BindingFlags.GetProperty, null, shortcut, null)) ?? "";
                if (IsOwnedShortcut(target, arguments, launcher, productKey))
                {
                    File.Delete(path);
                    ProductRegistrationManager.NotifyShortcutChanged(path, true);
                }
            }
            finally
            {
                if (shortcut != null && Marshal.IsComObject(shortcut)) { Marshal.FinalReleaseComObject(shortcut); }
                if (shell != null && Marshal.IsComObject(shell)) { Marshal.FinalReleaseComObject(shell); }
            }
        }

        /// <summary>
        /// A blank path or a malformed one that GetFullPath rejects gives false. Trailing
        /// separators are trimmed and case is ignored, so "C:\\A\\" matches "c:\\a".
        /// </summary>
        private static bool SamePath(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) { return false; }
            try
            {
                return string.Equals(Path.GetFullPath(left).TrimEnd('\\', '/'),
                    Path.GetFullPath(right).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
        }
    }
}
