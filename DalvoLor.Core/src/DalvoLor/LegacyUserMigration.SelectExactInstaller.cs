// Stays out of the build (excluded in DalvoLor.Core.csproj). LegacyUserMigrationBridge.SelectExactInstaller,
// moved unchanged from LegacyUserMigration.cs: it is from another version, nothing calls it, and it needs
// members this version lacks (ReleasePackageServices.SelectExactPayload and its payload/asset shape,
// PlatformUpdatePolicy.MaximumElevatedInstallerBytes, PlatformLaunchRouting.IsReservedArtifact and
// ActivationArtifactPrefix, MatchesRecordedInstaller).
using System;
using System.IO;

namespace DalvoLor
{
    public static class LegacyUserMigrationBridge
    {
        public static PlatformUpdateRelease SelectExactInstaller(string envelope,
            CatalogSource trust, string channel, string currentVersion,
            Handoff handoff)
        {
            if (handoff == null) throw new ArgumentNullException("handoff");
            var release = ReleasePackageServices.SelectExactPayload(envelope,
                trust, handoff.version, channel, currentVersion);
            if (release == null || release.PayloadSize <= 0
                || release.PayloadSize > PlatformUpdatePolicy.MaximumElevatedInstallerBytes)
                throw new InvalidDataException("旧版更新交接原始版本已不可用，当前安装仍可继续使用。");
            foreach (var asset in release.Assets)
            {
                // Reserved and activation artifacts are skipped; the asset must carry the hash
                // recorded in the handoff.
                if (asset == null || PlatformLaunchRouting.IsReservedArtifact(asset.Type)
                    || asset.Type.StartsWith(PlatformLaunchRouting.ActivationArtifactPrefix,
                        StringComparison.Ordinal)
                    || !string.Equals(asset.Sha256, handoff.installerSha256,
                        StringComparison.OrdinalIgnoreCase)) continue;
                if (MatchesRecordedInstaller(release.PayloadUrl, asset.Url,
                    release.OriginalPayloadUrl)) return release;
            }
            throw new InvalidDataException("旧版更新交接未找到原平台安装程序，当前安装仍可继续使用。");
    }
}
