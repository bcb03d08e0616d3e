/*
 * Accepts a requested maintenance state root only when it normalizes to the platform's own state
 * root, or, in a local verification build that isn't an online test, to the production state root.
 * A blank request falls back to the platform root, and any other value throws. Comparisons use
 * full paths with trailing separators of both kinds removed and ignore case, so C:\S\ equals C:\S.
 */
using System;
using System.IO;

namespace DalvoLor
{
    public static class MaintenanceStateRootPolicy
    {
        public static string Resolve(string requestedStateRoot)
        {
            string expected = Normalize(PlatformLocations.StateRoot);
            if (string.IsNullOrWhiteSpace(requestedStateRoot))
            {
                return expected;
            }
            var requested = Normalize(requestedStateRoot);
            if (string.Equals(requested, expected, StringComparison.OrdinalIgnoreCase))
            {
                return expected;
            }
            if (PlatformRuntimeIdentity.IsLocalVerification && !PlatformRuntimeIdentity.IsOnlineTest &&
                string.Equals(requested, Normalize(PlatformLocations.ProductionStateRoot), StringComparison.OrdinalIgnoreCase))
            {
                return Normalize(PlatformLocations.ProductionStateRoot);
            }
            throw new InvalidDataException("软件安装状态位置不受信任。");
        }

        public static bool IsProductionRoot(string stateRoot)
        {
            return string.Equals(Normalize(stateRoot), Normalize(PlatformLocations.ProductionStateRoot), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
