using System;
using System.IO;

namespace DalvoLor
{
    public static partial class PlatformRecoveryLocator
    {
        /// <summary>
        /// The fresh inspection must still show the version, architecture and snapshot the user
        /// saw; any change since then stops recovery. The candidate is then checked against the
        /// installed version.
        /// </summary>
        static PlatformRecoveryInstallation ValidateObserved(PlatformRecoveryInstallation installation, string observedVersion, string architecture, string snapshotSha256, string candidateVersion)
        {
            if (installation.Version != observedVersion || installation.Architecture != architecture || !string.Equals(installation.SnapshotSha256, snapshotSha256, StringComparison.Ordinal))
                throw new InvalidDataException("原平台在检测后发生变化，请重新检测后再恢复。");
            PlatformRecoveryContract.RequireCandidate(candidateVersion, installation.Version, installation.PreserveLegacyOnlineTestIdentity);
            return installation;
        }
    }

    /// <summary>
    /// Published platform binaries that recovery trusts by hash, one "name|sha256|version|architecture"
    /// line each. This build carries no list of earlier releases, so only the signed manifest can
    /// vouch for surviving files.
    /// </summary>
    internal static class PlatformRecoveryHistoricalFiles
    {
        internal static readonly string[] Entries = new string[0];
    }
}
