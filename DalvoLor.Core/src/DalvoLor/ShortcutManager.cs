using System;
using System.IO;

namespace DalvoLor
{
    /// <summary>
    /// The Start-menu entry and desktop shortcut of a standalone application, in the folders
    /// ProductShellEntries.RetireApplicationEntries retires them from.
    /// </summary>
    public static class ShortcutManager
    {
        public static void Create(string name, string targetExe, string arguments, string iconPath,
            bool createDesktopShortcut = true)
        {
            var localVerification = PlatformRuntimeIdentity.IsLocalVerification;
            // An all-users Start-menu entry needs the all-users recovery entry.
            ProductDesktopShortcutManager.CreateAtPath(
                ProductDesktopShortcutManager.StartMenuPath(name, localVerification),
                targetExe, arguments, iconPath, !PlatformInstallationScope.IsCurrentUser);
            if (createDesktopShortcut)
            {
                ProductDesktopShortcutManager.CreateAtPath(
                    ProductDesktopShortcutManager.DesktopPath(
                        ProductDesktopShortcutManager.DesktopProductName(name, localVerification)),
                    targetExe, arguments, iconPath, false);
            }
        }

        /// <summary>
        /// Removes only shortcuts that start this platform's launcher for this product.
        /// </summary>
        public static void Remove(string name, string productKey, bool localVerification = false,
            bool includeDesktop = true)
        {
            var launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLorLauncher.exe");
            var arguments = "--product " + PlatformStateStore.SafeProductKey(productKey);
            ProductDesktopShortcutManager.RemoveOwnedStartMenu(name, launcher, arguments, localVerification);
            if (includeDesktop)
            {
                ProductDesktopShortcutManager.RemoveOwnedAtPath(
                    ProductDesktopShortcutManager.DesktopPath(
                        ProductDesktopShortcutManager.DesktopProductName(name, localVerification)),
                    launcher, arguments);
            }
        }
    }
}
