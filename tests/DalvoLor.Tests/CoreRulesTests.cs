using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DalvoLor.Tests
{
    public class CoreRulesTests
    {
        [Theory]
        [InlineData("1.2.9", "1.3.0", "", "1.3.0")]
        [InlineData("1.3.0", "1.3.0", "", "")]
        [InlineData("1.3", "1.3.0", "", "")]
        [InlineData("1.10.0", "1.9.0", "", "")]
        // A legacy-compatible version keeps its data, but not the right to run below the floor.
        [InlineData("1.2.9", "1.3.0", "1.2.9", "1.3.0")]
        [InlineData("1.2.9", "", "", "")]
        [InlineData(null, "1.3.0", "", "")]
        public void RequiredVersionIsTheMinimumOnlyBelowIt(string installed, string minimum, string legacy, string expected)
        {
            var product = new SoftwareProduct { MinimumAllowedVersion = minimum, LegacyCompatibleVersions = new List<string> { legacy } };
            var state = installed == null ? null : new PlatformProductState { ProductKey = "p", Version = installed };
            Assert.Equal(expected, MandatoryProductUpdateAdmission.RequiredVersion(product, state));
        }

        [Theory]
        [InlineData("3", null, "", "", true)]
        [InlineData("3", "3", "1.0.0", "", true)]
        [InlineData("3", "2", "1.0.0", "", false)]
        [InlineData("3", "", "1.0.0", "1.0.0", true)]
        [InlineData("3", "", "1.0.0", "1.0.1", false)]
        [InlineData("v3", "v3", "1.0.0", "", false)]
        public void ReleasePolicyRefusesAMoveTheInstalledDataCannotMake(string epoch, string installedEpoch, string installedVersion, string legacy, bool allowed)
        {
            var product = new SoftwareProduct { ProductKey = "file-print-assistant", Name = "P", Version = "2.0.0", DataCompatibilityEpoch = epoch, LegacyCompatibleVersions = new List<string> { legacy } };
            var installed = installedEpoch == null ? null : new PlatformProductState { ProductKey = product.ProductKey, Version = installedVersion, DataCompatibilityEpoch = installedEpoch };
            var error = Record.Exception(() => ReleasePolicy.ValidateTransition(product, installed));
            if (allowed) Assert.Null(error); else Assert.IsType<InvalidDataException>(error);
        }

        [Fact]
        public void ReleasePolicyAllowsOnlyTheAuditedFontManagerEpochMigration()
        {
            var product = new SoftwareProduct { ProductKey = "erp-font-manager", Name = "F", Version = "1.3.49", DataCompatibilityEpoch = "3", InstallationKind = "platform-plugin", PluginMode = "process", PluginContractVersion = 1, RequiresLogin = true, EntryRelativePath = "obletix-font-manager.exe", HealthCheckArguments = "--health-check" };
            var installed = new PlatformProductState { ProductKey = "erp-font-manager", Version = "1.3.48", DataCompatibilityEpoch = "2" };
            ReleasePolicy.ValidateTransition(product, installed);
            product.RequiresLogin = false;
            Assert.Throws<InvalidDataException>(() => ReleasePolicy.ValidateTransition(product, installed));
        }

        [Fact]
        public void ReleasePolicyRefusesACorelDrawMoveOverAnUnreadableAddonRecord()
        {
            var product = new SoftwareProduct { ProductKey = "cdr-export-plugin", Name = "C", Version = "2.0.0", DataCompatibilityEpoch = "1", LifecycleAdapter = "coreldraw-addon-v1" };
            var installed = new PlatformProductState { ProductKey = "cdr-export-plugin", Version = "1.0.0", DataCompatibilityEpoch = "1", LifecycleAdapter = "coreldraw-addon-v1" };
            ReleasePolicy.ValidateTransition(product, installed);
            installed.LifecycleMetadata["coreldraw-installation"] = "{not json";
            var error = Assert.Throws<InvalidDataException>(() => ReleasePolicy.ValidateTransition(product, installed));
            Assert.Contains("CDR", error.Message);
        }

        [Fact]
        public void ExistingLocationCountsThroughItsNearestExistingAncestor()
        {
            var temp = Path.Combine(Path.GetTempPath(), "ygy-scope-" + Guid.NewGuid().ToString("N"));
            var programs = Path.Combine(temp, "Programs"); var maintenance = Path.Combine(temp, "ApprovedUpdates");
            Directory.CreateDirectory(programs); File.WriteAllText(Path.Combine(programs, "DalvoLor.exe"), "");
            try
            {
                Assert.True(PlatformInstallationScope.IsExistingCurrentUserLocation(programs, programs, maintenance));
                Assert.True(PlatformInstallationScope.IsExistingCurrentUserLocation(Path.Combine(programs, "DalvoLor.exe"), programs, maintenance));
                Assert.True(PlatformInstallationScope.IsExistingCurrentUserLocation(Path.Combine(programs, "missing", "deeper"), programs, maintenance));
                // The maintenance root does not exist, so its nearest existing ancestor lies outside both roots.
                Assert.False(PlatformInstallationScope.IsExistingCurrentUserLocation(Path.Combine(maintenance, "x"), programs, maintenance));
                Assert.False(PlatformInstallationScope.IsExistingCurrentUserLocation("", programs, maintenance));
            }
            finally { Directory.Delete(temp, true); }
        }

        [Theory]
        [InlineData("--uninstall-all-products", true)]
        [InlineData("--install \"C:\\Apps\\x y\" cdr-export-plugin", true)]
        [InlineData("\"--approved-prerequisite\"\t--quiet", true)]
        [InlineData("--x \"\" cdr-export-plugin", true)]
        [InlineData("\"cdr-export-plugin x\"", false)]
        [InlineData("\\\"cdr-export-plugin\\\"", false)]
        [InlineData("--approved-prerequisite=vc", false)]
        public void SystemMaintenanceIsRequestedOnlyByAWholeToken(string arguments, bool expected)
        {
            Assert.Equal(expected, PlatformInstallationScope.RequiresSystemMaintenance(arguments));
        }
    }
}
