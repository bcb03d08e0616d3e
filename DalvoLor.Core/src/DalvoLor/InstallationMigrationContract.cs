using System.Collections.Generic;

namespace DalvoLor
{
    /// <summary>
    /// Signed block of a release that turns an installed application into a process plugin;
    /// ProductInstallationMigration.ValidateDefinition decides which values are valid.
    /// </summary>
    public sealed class InstallationMigrationContract
    {
        public int SchemaVersion { get; set; }

        public string DataHandling { get; set; } = "";

        public string ShortcutHandling { get; set; } = "";

        public string Recovery { get; set; } = "";

        public List<string> SourceReleaseIds { get; set; } = new List<string>();
    }

    /// <summary>
    /// Stored with the installed plugin: the release it migrated to and a snapshot of the source
    /// application. Schema 1 unless a stored record says otherwise.
    /// </summary>
    public sealed class InstallationMigrationReceipt
    {
        public int SchemaVersion { get; set; } = 1;

        public string TargetReleaseId { get; set; } = "";

        public PlatformProductState Source { get; set; }
    }
}
