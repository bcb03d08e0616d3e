using System;
using System.Linq;

namespace DalvoLor
{
    public static class ProductTransitionPolicy
    {
        /// <summary>
        /// Returns null when the installed data can move to the product's data epoch: a fresh
        /// install, the same epoch, an installed version the release lists as legacy-compatible,
        /// or the font manager's audited migration. Otherwise returns the reason.
        /// </summary>
        public static string Validate(SoftwareProduct product, PlatformProductState installed)
        {
            if (installed == null || installed.DataCompatibilityEpoch == product.DataCompatibilityEpoch) return null;
            if ((product.LegacyCompatibleVersions ?? Enumerable.Empty<string>()).Contains(installed.Version, StringComparer.Ordinal) ||
                FontWorkspaceContract.AllowsLegacyMigration(product, installed)) return null;
            return product.Name + " 的新版本不能沿用已安装版本 " + installed.Version + " 的数据，已保留现有安装。";
        }
    }
}
