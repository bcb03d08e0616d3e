using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DalvoLor
{
    /// <summary>
    /// Product classification and the per-user uninstall entry of a platform-installed product.
    /// </summary>
    public static class ProductRegistrationManager
    {
        private const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const int SHCNE_UPDATEITEM = 0x00002000;
        private const int SHCNE_DELETE = 0x00000004;
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0x0000;
        private const uint SHCNF_PATHW = 0x0005;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);

        /// <summary>
        /// Applications get their own Start-menu entry and uninstall entry; platform plugins are
        /// only added to the platform.
        /// </summary>
        public static bool IsStandaloneApplication(SoftwareProduct product)
        {
            return !product.IsPlatformPlugin;
        }

        /// <summary>
        /// Process plugins that open inside a platform workspace (the launcher hands them to the
        /// broker) instead of running as their own window: they are enabled on demand.
        /// </summary>
        public static bool IsOnDemandWorkspace(SoftwareProduct product)
        {
            return product.IsProcessPlugin &&
                (product.ProductKey == "cdr-version-converter" || product.ProductKey == "erp-font-manager" ||
                 product.ProductKey == "receive-assistant");
        }

        /// <summary>
        /// Only process plugins with their own window get a desktop shortcut by default; workspaces
        /// and other plugins only keep shortcuts that already exist.
        /// </summary>
        public static bool CreatesDefaultDesktopShortcut(SoftwareProduct product)
        {
            return product.IsProcessPlugin && !IsOnDemandWorkspace(product);
        }

        /// <summary>
        /// Names start with "DalvoLor.Product.", the prefix legacy detection skips as
        /// platform-owned.
        /// </summary>
        public static string RegistrationKeyName(string productKey, bool localVerification)
        {
            return "DalvoLor.Product." + PlatformStateStore.SafeProductKey(productKey) +
                (localVerification ? ".local-verification" : "");
        }

        /// <summary>
        /// Writes the uninstall entry in the form ProductShellEntries.IsOwnedRegistration
        /// recognises: the active version folder and the quoted maintenance command.
        /// </summary>
        public static void Register(SoftwareProduct product, PlatformProductState state, string maintenanceExe)
        {
            var localVerification = PlatformRuntimeIdentity.IsLocalVerification;
            using (var key = Registry.CurrentUser.CreateSubKey(
                UninstallRoot + RegistrationKeyName(product.ProductKey, localVerification)))
            {
                key.SetValue("DisplayName", ProductDesktopShortcutManager.DesktopProductName(product.Name, localVerification));
                key.SetValue("DisplayVersion", state.Version ?? "");
                key.SetValue("Publisher", PlatformRuntimeIdentity.DisplayName);
                key.SetValue("DisplayIcon", Path.Combine(state.ActiveVersionDirectory, state.EntryRelativePath ?? ""));
                key.SetValue("InstallLocation", state.ActiveVersionDirectory);
                key.SetValue("UninstallString", "\"" + maintenanceExe + "\" --uninstall " + product.ProductKey);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        public static void Remove(string productKey, bool localVerification = false)
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallRoot + RegistrationKeyName(productKey, localVerification), false);
        }

        public static void NotifyShortcutChanged(string path, bool deleted)
        {
            SHChangeNotify(deleted ? SHCNE_DELETE : SHCNE_UPDATEITEM, SHCNF_PATHW, path, IntPtr.Zero);
        }

        public static void RefreshShell()
        {
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, null, IntPtr.Zero);
        }
    }
}
