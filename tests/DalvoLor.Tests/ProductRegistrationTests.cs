using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DalvoLor.Tests
{
    public class ProductRegistrationTests
    {
        private const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        [Fact]
        public void RegisterWritesTheOwnedEntryThatRemoveDeletes()
        {
            var productKey = "registration-test-" + Guid.NewGuid().ToString("N");
            var keyPath = UninstallRoot + ProductRegistrationManager.RegistrationKeyName(productKey, false);
            var maintenance = Path.Combine(Path.GetTempPath(), "DalvoLorMaintenance.exe");
            var state = new PlatformProductState
            {
                ProductKey = productKey,
                Version = "1.2.3",
                ActiveVersionDirectory = Path.Combine(Path.GetTempPath(), productKey, "versions", "1.2.3"),
                EntryRelativePath = "app.exe"
            };
            try
            {
                ProductRegistrationManager.Register(
                    new SoftwareProduct { ProductKey = productKey, Name = "测试软件" }, state, maintenance);
                using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
                {
                    Assert.NotNull(key);
                    Assert.Equal("测试软件", key.GetValue("DisplayName"));
                    Assert.Equal("1.2.3", key.GetValue("DisplayVersion"));
                    // Exactly the form the retirement of shell entries accepts as owned.
                    Assert.True(ProductShellEntries.IsOwnedRegistration(
                        Convert.ToString(key.GetValue("InstallLocation")),
                        Convert.ToString(key.GetValue("UninstallString")), maintenance, state));
                }
                // Legacy detection skips this prefix as platform-owned.
                Assert.StartsWith("DalvoLor.Product.", ProductRegistrationManager.RegistrationKeyName(productKey, false));

                // The local-verification entry is another key and leaves the production one.
                ProductRegistrationManager.Remove(productKey, true);
                using (var key = Registry.CurrentUser.OpenSubKey(keyPath)) { Assert.NotNull(key); }

                ProductRegistrationManager.Remove(productKey);
                using (var key = Registry.CurrentUser.OpenSubKey(keyPath)) { Assert.Null(key); }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
            }
        }

        [Fact]
        public void UnsafeProductKeyNamesNoRegistryPath()
        {
            Assert.Throws<InvalidDataException>(() => ProductRegistrationManager.RegistrationKeyName(@"..\Run", false));
        }

        [Theory]
        [InlineData("photo-layout-tool", "application", "", true, false, false)]
        [InlineData("cdr-export-plugin", "platform-plugin", "", false, false, false)]
        [InlineData("file-print-assistant", "platform-plugin", "process", false, false, true)]
        [InlineData("cdr-version-converter", "platform-plugin", "process", false, true, false)]
        [InlineData("erp-font-manager", "platform-plugin", "process", false, true, false)]
        [InlineData("receive-assistant", "platform-plugin", "process", false, true, false)]
        [InlineData("receive-assistant", "application", "process", true, false, false)]
        public void ClassifiesProducts(string productKey, string installationKind, string pluginMode,
            bool standalone, bool onDemandWorkspace, bool defaultDesktopShortcut)
        {
            var product = new SoftwareProduct
            {
                ProductKey = productKey,
                InstallationKind = installationKind,
                PluginMode = pluginMode
            };
            Assert.Equal(standalone, ProductRegistrationManager.IsStandaloneApplication(product));
            Assert.Equal(onDemandWorkspace, ProductRegistrationManager.IsOnDemandWorkspace(product));
            Assert.Equal(defaultDesktopShortcut, ProductRegistrationManager.CreatesDefaultDesktopShortcut(product));
        }
    }
}
