/*
 * Defines the JSON-shaped records for the signed software catalog, its platform update, products,
 * routes, runtime packs and content objects, plus the per-product install state and runtime-pack
 * state. The classes hold data only; apart from the derived Label, IsPlatformPlugin and
 * IsProcessPlugin properties they contain no logic. Property initializers supply the value that
 * stays in place whenever a serialized document omits a field, so defaults such as Windows bounds,
 * channel or status decide real behavior. Members marked ScriptIgnore are skipped by
 * JavaScriptSerializer in both directions. The admission code reads PlatformProductState.Channel
 * and ProductKey and passes a minimum version through SoftwareProduct.MinimumAllowedVersion.
 */
using System;
using System.Collections.Generic;

namespace DalvoLor
{
    /// <summary>
    /// One entry of SoftwareCatalog.PlatformUpgradeRequirements; every field defaults to an empty
    /// string, so an entry lacking MinimumPlatformVersion carries "" rather than null.
    /// </summary>
    public sealed class PlatformUpgradeRequirement
    {
        public string ProductKey { get; set; } = "";
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string MinimumPlatformVersion { get; set; } = "";
    }

    /// <summary>
    /// Root of a catalog document; its list properties start empty, so a catalog that omits them
    /// yields zero entries instead of null, while PlatformUpdate has no initializer.
    /// </summary>
    public sealed class SoftwareCatalog
    {
        public int SchemaVersion { get; set; }

        public long CatalogVersion { get; set; }

        /// <summary>
        /// Excluded from JSON serialization and settable only within the assembly, so the envelope
        /// location never comes from catalog data.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public string ReleasePolicyEnvelopePath { get; internal set; } = "";

        public string PolicySha256 { get; set; } = "";

        public string GeneratedAt { get; set; } = "";

        public List<string> AllowedDownloadHosts { get; set; } = new List<string>();

        public string RequiredPlatformVersion { get; set; } = "";

        /// <summary>
        /// Stays null when the catalog has no platform update, so reading Version or Label through
        /// it needs a null check first.
        /// </summary>
        public PlatformUpdateRelease PlatformUpdate { get; set; }

        public List<RuntimePackRelease> RuntimePacks { get; set; } = new List<RuntimePackRelease>();

        public List<SoftwareProduct> Products { get; set; } = new List<SoftwareProduct>();

        public List<PlatformUpgradeRequirement> PlatformUpgradeRequirements { get; set; } =
            new List<PlatformUpgradeRequirement>();
    }

    public sealed class PlatformUpdateRelease
    {
        /// <summary>
        /// Defaults to false, so a platform update entry without this field reads as disabled.
        /// </summary>
        public bool Enabled { get; set; }

        public long ReleaseSequence { get; set; }

        public string Version { get; set; } = "";

        /// <summary>
        /// Framework and Architecture fall back to "net48" and "x64" when the entry omits them.
        /// </summary>
        public string Framework { get; set; } = "net48";

        public string Architecture { get; set; } = "x64";

        public string Url { get; set; } = "";

        public string Sha256 { get; set; } = "";

        /// <summary>
        /// Defaults to 0 when the catalog gives no size.
        /// </summary>
        public long SizeBytes { get; set; }

        /// <summary>
        /// The default minimum is Windows 6.1 with no build constraint.
        /// </summary>
        public int MinimumWindowsMajor { get; set; } = 6;

        public int MinimumWindowsMinor { get; set; } = 1;

        /// <summary>
        /// With this build defaulting to 0, the default lower bound is 6.1 build 0.
        /// </summary>
        public int MinimumWindowsBuild { get; set; }

        /// <summary>
        /// Default maximums of 99.99 and int.MaxValue set no upper Windows bound unless the catalog
        /// gives one.
        /// </summary>
        public int MaximumWindowsMajor { get; set; } = 99;

        public int MaximumWindowsMinor { get; set; } = 99;

        public int MaximumWindowsBuild { get; set; } = int.MaxValue;

        public List<string> ReleaseNotes { get; set; } = new List<string>();

        /// <summary>
        /// The progress title while this release downloads; left out of JSON.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public string Label { get { return "正在下载印广云 v" + Version; } }
    }

    /// <summary>
    /// A downloadable runtime pack named by PackId and Version; Url, Sha256 and SizeBytes describe
    /// its one download, with size 0 when omitted.
    /// </summary>
    public sealed class RuntimePackRelease
    {
        public string PackId { get; set; } = "";

        public string Version { get; set; } = "";

        public string Url { get; set; } = "";

        public string Sha256 { get; set; } = "";

        public long SizeBytes { get; set; }
    }

    /// <summary>
    /// One catalog product; omitted fields make it an ordinary application with Status "pending",
    /// RequiresLogin false, no lifecycle adapter and an empty Routes list.
    /// </summary>
    public sealed class SoftwareProduct
    {
        public long ReleaseSequence { get; set; }

        public bool RequiresLogin { get; set; }

        public int PluginContractVersion { get; set; }

        /// <summary>
        /// Null unless the catalog supplies a migration contract, since the property has no
        /// initializer.
        /// </summary>
        public InstallationMigrationContract InstallationMigration { get; set; }

        public string ReleaseId { get; set; } = "";
        public string DataCompatibilityEpoch { get; set; } = "";
        public List<string> LegacyCompatibleVersions { get; set; } = new List<string>();
        /// <summary>
        /// MandatoryProductUpdateAdmission builds a SoftwareProduct holding only this field, filled
        /// from the signed policy's minimum for the installed product key, and passes it with the
        /// installed state to RequiredVersion.
        /// </summary>
        public string MinimumAllowedVersion { get; set; } = "";

        public string ProductKey { get; set; } = "";

        public string Name { get; set; } = "";

        public string ShortDescription { get; set; } = "";

        public List<string> ReleaseNotes { get; set; } = new List<string>();

        /// <summary>
        /// The colour string used when the catalog gives no accent.
        /// </summary>
        public string Accent { get; set; } = "#2563EB";

        public string Status { get; set; } = "pending";

        public string Version { get; set; } = "";

        public string EntryRelativePath { get; set; } = "";

        public string HealthCheckArguments { get; set; } = "";

        /// <summary>
        /// Thirty seconds when omitted, the same default as
        /// RuntimePackBundleManifest.HealthCheckTimeoutSeconds.
        /// </summary>
        public int HealthCheckTimeoutSeconds { get; set; } = 30;

        public string InstallationKind { get; set; } = "application";

        /// <summary>
        /// Empty by default, so IsProcessPlugin stays false until InstallationKind is
        /// "platform-plugin" and this is "process", both in any letter case.
        /// </summary>
        public string PluginMode { get; set; } = "";

        public List<string> Capabilities { get; set; } = new List<string>();

        /// <summary>
        /// The initializer's dictionary uses the default string comparer, so its keys match
        /// case-sensitively.
        /// </summary>
        public Dictionary<string, string> DataPolicy { get; set; } = new Dictionary<string, string>();

        public string LifecycleAdapter { get; set; } = "none";

        /// <summary>
        /// The four Legacy lists all start empty when the catalog leaves them out.
        /// </summary>
        public List<string> LegacyInstalledStatePaths { get; set; } = new List<string>();

        public List<string> LegacyInstalledDisplayNames { get; set; } = new List<string>();

        public List<string> LegacyLaunchPaths { get; set; } = new List<string>();

        public List<string> LegacyInstallRoots { get; set; } = new List<string>();

        public List<ProductRoute> Routes { get; set; } = new List<ProductRoute>();

        /// <summary>
        /// Compared case-insensitively, so "Platform-Plugin" in catalog data still counts.
        /// </summary>
        public bool IsPlatformPlugin
        {
            get
            {
                return String.Equals(
                    InstallationKind,
                    "platform-plugin",
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Process mode counts only for platform plugins; a "process" PluginMode on an ordinary
        /// application is ignored.
        /// </summary>
        public bool IsProcessPlugin
        {
            get
            {
                return IsPlatformPlugin &&
                    String.Equals(
                        PluginMode,
                        "process",
                        StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Omitted fields produce a stable-channel x64 route whose edition string and Windows 10 lower
    /// bound agree with each other.
    /// </summary>
    public sealed class ProductRoute
    {
        public string Channel { get; set; } = "stable";

        public string Edition { get; set; } = "win10-win11-x64";

        public string Architecture { get; set; } = "x64";

        /// <summary>
        /// Routes default to Windows 10 or later and x64, which differs from the platform update's
        /// 6.1 default.
        /// </summary>
        public int MinimumWindowsMajor { get; set; } = 10;

        /// <summary>
        /// With minor and build at 0 the default lower bound is 10.0 build 0, while the upper
        /// defaults match those of PlatformUpdateRelease.
        /// </summary>
        public int MinimumWindowsMinor { get; set; }

        public int MinimumWindowsBuild { get; set; }

        public int MaximumWindowsMajor { get; set; } = 99;

        public int MaximumWindowsMinor { get; set; } = 99;

        public int MaximumWindowsBuild { get; set; } = int.MaxValue;

        public string CoreProfile { get; set; } = "p011-base-v1";

        /// <summary>
        /// RequiredRuntimePacks holds pack ids while RuntimePackBindings holds per-pack mount
        /// details keyed by PackId; both start empty.
        /// </summary>
        public List<string> RequiredRuntimePacks { get; set; } = new List<string>();

        public List<RuntimePackBinding> RuntimePackBindings { get; set; } =
            new List<RuntimePackBinding>();

        public List<SystemPrerequisiteRequirement> Prerequisites { get; set; } =
            new List<SystemPrerequisiteRequirement>();

        /// <summary>
        /// Starts empty; each ProductComponent added here defaults to an "app" zip placed at the
        /// install root.
        /// </summary>
        public List<ProductComponent> Components { get; set; } = new List<ProductComponent>();
    }

    /// <summary>
    /// EnvironmentVariable, RelativePath and TargetRelativePath all default to empty strings,
    /// leaving MountMode as the only non-empty default.
    /// </summary>
    public sealed class RuntimePackBinding
    {
        public string PackId { get; set; } = "";
        /// <summary>
        /// Binding defaults to mounting a pack by reference.
        /// </summary>
        public string MountMode { get; set; } = "reference";
        public string EnvironmentVariable { get; set; } = "";
        public string RelativePath { get; set; } = "";
        public string TargetRelativePath { get; set; } = "";
    }

    /// <summary>
    /// One archive of a route; Files lists the individual files, and each file can in turn be
    /// stored as several ContentObject pieces.
    /// </summary>
    public sealed class ProductComponent
    {
        public string ComponentId { get; set; } = "app";

        public string Url { get; set; } = "";

        public string Sha256 { get; set; } = "";

        public long SizeBytes { get; set; }

        /// <summary>
        /// "." places the component at the install root.
        /// </summary>
        public string TargetRelativePath { get; set; } = ".";

        public string ArchiveType { get; set; } = "zip";

        public List<ProductComponentFile> Files { get; set; } =
            new List<ProductComponentFile>();

        /// <summary>
        /// Starts empty when the catalog lists no reuse targets.
        /// </summary>
        public List<string> ReuseTargetRelativePaths { get; set; } =
            new List<string>();
    }

    public sealed class ProductComponentFile
    {
        public string Path { get; set; } = "";

        public string Sha256 { get; set; } = "";

        public long SizeBytes { get; set; }

        public List<ContentObject> Objects { get; set; } =
            new List<ContentObject>();
    }

    /// <summary>
    /// Route is initialized to a new ProductRoute, so a manifest without a route inherits the route
    /// defaults: stable channel, x64 and Windows 10 or later.
    /// </summary>
    public sealed class RuntimePackBundleManifest
    {
        public int SchemaVersion { get; set; } = 1;

        public string Kind { get; set; } = "runtime-pack";

        public string PackId { get; set; } = "";

        public string Version { get; set; } = "";

        public string Abi { get; set; } = "";

        public string Visibility { get; set; } = "shared";

        public ProductRoute Route { get; set; } = new ProductRoute();

        public string TreeSha256 { get; set; } = "";

        /// <summary>
        /// Health checks default to "process" mode with an empty relative path and arguments.
        /// </summary>
        public string HealthCheckMode { get; set; } = "process";

        public string HealthCheckRelativePath { get; set; } = "";

        public string HealthCheckArguments { get; set; } = "";

        public int HealthCheckTimeoutSeconds { get; set; } = 30;
    }

    /// <summary>
    /// Installed record for one pack; ActiveRoot and PreviousRoot are separate fields, and the
    /// date-like fields are plain strings that stay empty until set.
    /// </summary>
    public sealed class RuntimePackState
    {
        public int SchemaVersion { get; set; } = 1;

        public string PackId { get; set; } = "";

        public string Version { get; set; } = "";

        public string Abi { get; set; } = "";

        public string CoreProfile { get; set; } = "";

        public string ActiveRoot { get; set; } = "";

        public string PreviousRoot { get; set; } = "";

        public string ManifestSha256 { get; set; } = "";

        public string TreeSha256 { get; set; } = "";

        public string InstalledAt { get; set; } = "";

        public string UnusedSince { get; set; } = "";
    }

    /// <summary>
    /// Lease record for one product; PackIds, RetainedPackIds and UnavailableRetainedPackIds are
    /// independent lists, none derived from another here.
    /// </summary>
    public sealed class RuntimePackLeaseState
    {
        public int SchemaVersion { get; set; } = 1;

        public string ProductKey { get; set; } = "";

        public List<string> PackIds { get; set; } = new List<string>();

        public List<string> RetainedPackIds { get; set; } = new List<string>();

        public List<string> UnavailableRetainedPackIds { get; set; } =
            new List<string>();

        public string UpdatedAt { get; set; } = "";
    }

    /// <summary>
    /// The signed manifest admitted before any resumable foundation child
    /// referenced by its index is acquired. A foundation is a set: it selects
    /// both shared runtime packs and builtin prerequisites together, so a
    /// client can never mix one component from a signed release with another
    /// that was merely fetched later.
    /// </summary>
    public sealed class FoundationBundleManifest
    {
        public int SchemaVersion { get; set; } = 1;

        public string Kind { get; set; } = "foundation-bundle";

        public string BundleId { get; set; } = "";

        public string Version { get; set; } = "";

        public List<FoundationRuntimePackEntry> RuntimePacks { get; set; } =
            new List<FoundationRuntimePackEntry>();

        public List<FoundationPrerequisiteEntry> Prerequisites { get; set; } =
            new List<FoundationPrerequisiteEntry>();
    }

    /// <summary>
    /// Shaped like FoundationPrerequisiteEntry except that the identifier is PackId instead of Id;
    /// every string defaults to empty and the size to 0.
    /// </summary>
    public sealed class FoundationRuntimePackEntry
    {
        public string PackId { get; set; } = "";
        public string Version { get; set; } = "";
        public string EntryPath { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long SizeBytes { get; set; }
    }

    public sealed class FoundationPrerequisiteEntry
    {
        public string Id { get; set; } = "";
        public string Version { get; set; } = "";
        public string EntryPath { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long SizeBytes { get; set; }
    }

    /// <summary>
    /// Summary of an offline bundle; the counts are stored separately from the id list and are not
    /// derived from it here.
    /// </summary>
    public sealed class OfflineBundleInspection
    {
        public string Kind { get; set; } = "";
        public string BundleId { get; set; } = "";
        public string Version { get; set; } = "";
        public List<string> RuntimePackIds { get; set; } = new List<string>();
        public int RuntimePackCount { get; set; }
        public int PrerequisiteCount { get; set; }
    }

    /// <summary>
    /// Sha256 and SizeBytes describe the stored object, while the Download fields describe the
    /// bytes as fetched, which by default are deflate-compressed.
    /// </summary>
    public sealed class ContentObject
    {
        public string Sha256 { get; set; } = "";

        public long SizeBytes { get; set; }

        public string DownloadSha256 { get; set; } = "";

        public long DownloadSizeBytes { get; set; }

        public string Url { get; set; } = "";

        public string Encoding { get; set; } = "deflate";
    }

    /// <summary>
    /// Install record for one product; schema 2 by default.
    /// </summary>
    public sealed class PlatformProductState
    {
        /// <summary>
        /// Defaults to 2, whereas the other state and manifest classes in this file default to 1.
        /// </summary>
        public int SchemaVersion { get; set; } = 2;

        /// <summary>
        /// MandatoryProductUpdateAdmission looks this key up in its cached minimum map, which
        /// ignores case, so "Photo-Layout-Tool" matches an entry for "photo-layout-tool".
        /// </summary>
        public string ProductKey { get; set; } = "";

        public string ProductName { get; set; } = "";

        public string Version { get; set; } = "";

        /// <summary>
        /// Defaults to "stable" and is the value the admission code passes to
        /// CatalogChannels.Require; ReleaseChannel is a separate field that starts empty.
        /// </summary>
        public string Channel { get; set; } = "stable";

        public string ReleaseChannel { get; set; } = "";

        public string BuildFlavor { get; set; } = "";

        public string Edition { get; set; } = "";

        public string ActiveVersionDirectory { get; set; } = "";

        public string PreviousVersionDirectory { get; set; } = "";

        public string InstallationRoot { get; set; } = "";

        public string PreviousInstallationRoot { get; set; } = "";

        /// <summary>
        /// DeferredVersionCleanup and the Components, ComponentTargets and RuntimeEnvironment maps
        /// start empty, so a record without them reads as holding no entries.
        /// </summary>
        public Dictionary<string, string> DeferredVersionCleanup { get; set; } =
            new Dictionary<string, string>();

        public string EntryRelativePath { get; set; } = "";

        public Dictionary<string, string> Components { get; set; } =
            new Dictionary<string, string>();

        public Dictionary<string, string> ComponentTargets { get; set; } =
            new Dictionary<string, string>();

        public Dictionary<string, string> RuntimeEnvironment { get; set; } =
            new Dictionary<string, string>();
        public List<CopiedRuntimeSnapshot> CopiedRuntimeSnapshots { get; set; } =
            new List<CopiedRuntimeSnapshot>();

        public List<string> RuntimePackIds { get; set; } = new List<string>();

        public string LifecycleAdapter { get; set; } = "none";

        public Dictionary<string, string> LifecycleMetadata { get; set; } =
            new Dictionary<string, string>();

        /// <summary>
        /// Defaults to "installed", unlike SoftwareProduct's "pending", so a state record without
        /// this field reads as installed.
        /// </summary>
        public string Status { get; set; } = "installed";

        public string InstalledAt { get; set; } = "";

        public string InstallationKind { get; set; } = "application";

        public string PluginMode { get; set; } = "";

        /// <summary>
        /// Defaults to true, whereas SoftwareProduct.RequiresLogin defaults to false, so a record
        /// missing this field requires login.
        /// </summary>
        public bool RequiresLogin { get; set; } = true;

        public string ReleaseId { get; set; } = "";

        public string DataCompatibilityEpoch { get; set; } = "";

        public long ReleaseSequence { get; set; }

        /// <summary>
        /// Null unless a migration receipt has been recorded; MigrationShellPending alongside it
        /// defaults to false.
        /// </summary>
        public InstallationMigrationReceipt InstallationMigration { get; set; }

        public bool MigrationShellPending { get; set; }

        /// <summary>
        /// Nested state used for rollback; it can itself hold a further RollbackState.
        /// </summary>
        public PlatformProductState RollbackState { get; set; }

        /// <summary>
        /// False by default, so a record without this field has automatic updates enabled.
        /// </summary>
        public bool AutomaticUpdatesPaused { get; set; }

        /// <summary>
        /// Defaults to 0 here, as SoftwareProduct.PluginContractVersion does.
        /// </summary>
        public int PluginContractVersion { get; set; }
    }
}
