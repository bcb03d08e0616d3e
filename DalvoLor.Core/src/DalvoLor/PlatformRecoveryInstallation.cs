/*
 * Describes one installation found for recovery: repair, legacy-test and registration flags plus
 * root, scope, version, architecture and snapshot hash; setters are assembly-internal and strings
 * start empty, never null.
 */
namespace DalvoLor {
    public sealed class PlatformRecoveryInstallation {
        public bool NeedsRepair { get; internal set; }

        public bool LegacyOnlineTest { get; internal set; }

        public bool PreserveLegacyOnlineTestIdentity { get; internal set; }

        public bool RegistrationMissing { get; internal set; }

        public string Root { get; internal set; } = "";

        public string Scope { get; internal set; } = "";

        public string Version { get; internal set; } = "";

        public string Architecture { get; internal set; } = "";

        public string SnapshotSha256 { get; internal set; } = "";

        /// <summary>
        /// Any Scope other than exactly "user", including empty, gets the system label; e.g.
        /// "user", "x64", "1.2", "C:\A" gives "当前用户 · x64 · 1.2 · C:\A".
        /// </summary>
        public string Description {
            get {
                return (Scope == "user" ? "当前用户" : "系统安装") + " · " + Architecture + " · " + Version + " · " + Root;
            }
        }
    }
}
