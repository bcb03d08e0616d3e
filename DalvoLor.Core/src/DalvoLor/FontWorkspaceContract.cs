/*
 * Decides from product key, version and package fields whether the font manager uses the native
 * workspace and whether an upgrade qualifies for legacy migration.
 */
using System;

namespace DalvoLor
{
    public static class FontWorkspaceContract
    {
        public static bool UsesNativeWorkspace(PlatformProductState state)
        {
            Version installed;
            // A null state, another key or an unparsable version gives false; 1.3.49 and later
            // give true, and 1.3 counts as older because its missing build number compares below
            // 49.
            return state != null &&
                state.ProductKey == "erp-font-manager" &&
                Version.TryParse(state.Version, out installed) &&
                installed >= new Version(1, 3, 49);
        }

        internal static bool AllowsLegacyMigration(SoftwareProduct product,
            PlatformProductState installed)
        {
            Version currentVersion;
            Version targetVersion;
            // Only an upgrade that crosses 1.3.49 while moving from data epoch 2 to 3, with
            // exactly the process-plugin manifest values listed below, qualifies.
            return product.ProductKey == "erp-font-manager" &&
                installed.ProductKey == product.ProductKey &&
                installed.DataCompatibilityEpoch == "2" &&
                product.DataCompatibilityEpoch == "3" &&
                Version.TryParse(installed.Version, out currentVersion) &&
                currentVersion < new Version(1, 3, 49) &&
                Version.TryParse(product.Version, out targetVersion) &&
                targetVersion >= new Version(1, 3, 49) &&
                product.IsProcessPlugin &&
                product.PluginContractVersion == 1 &&
                product.LifecycleAdapter == "none" &&
                product.RequiresLogin &&
                product.EntryRelativePath == "obletix-font-manager.exe" &&
                product.HealthCheckArguments == "--health-check";
        }
    }
}
