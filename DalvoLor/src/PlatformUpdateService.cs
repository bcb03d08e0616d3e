using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    /// <summary>
    /// The platform's own update: picks the release from the signed catalog, downloads and checks
    /// its installer into the update cache (DalvoLor-&lt;version&gt;-&lt;hash16&gt;.exe, the name
    /// the cache cleanup and the invite packages look for) and starts it over this installation.
    /// </summary>
    internal sealed class PlatformUpdateService : IDisposable
    {
        private readonly HttpClient http;
        private readonly bool ownsHttp;
        private readonly string cacheRoot;

        /// <summary>
        /// Null arguments mean an own client and PlatformLocations.PlatformUpdateCache, resolved
        /// when first needed so constructing the window never touches the disk.
        /// </summary>
        public PlatformUpdateService(HttpClient http, string cacheRoot)
        {
            ownsHttp = http == null;
            this.http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
            this.cacheRoot = cacheRoot;
        }

        /// <summary>
        /// Null when the catalog offers nothing newer than appVersion for this system. The system
        /// architecture is read from Windows unless given.
        /// </summary>
        public static PlatformUpdateRelease SelectUpdate(SoftwareCatalog catalog, string appVersion, string systemArchitecture = null)
        {
            return PlatformUpdatePolicy.Select(catalog, appVersion, WindowsCompatibility.CurrentWindowsVersion, null, systemArchitecture);
        }

        public string CachedInstallerPath(PlatformUpdateRelease update)
        {
            return Path.Combine(cacheRoot ?? PlatformLocations.PlatformUpdateCache,
                "DalvoLor-" + update.Version + "-" + update.Sha256.Substring(0, 16).ToLowerInvariant() + ".exe");
        }

        public async Task DownloadVerifiedAsync(PlatformUpdateRelease update, IProgress<double> progress,
            CancellationToken cancellationToken, string appVersion)
        {
            if (PlatformUpdatePolicy.CompareVersion(update.Version, appVersion) <= 0)
                throw new InvalidOperationException("当前已安装相同或更高版本，已停止重复或降级更新。");
            PlatformArchitecture.RequireCompatibleUpdate(update);
            string installer = CachedInstallerPath(update);
            await LifecycleService.DownloadVerifiedFileAsync(http, update.Url, installer,
                installer + "." + update.Sha256.Substring(16, 32).ToLowerInvariant() + ".part", update.SizeBytes, update.Sha256,
                received => progress?.Report(received * 100.0 / update.SizeBytes), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// True while the launcher or the maintenance program of this installation runs: a product
        /// is starting or being maintained, and the installer would replace them.
        /// </summary>
        public static bool HasRunningPlatformWorkers()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            return PlatformUpdateGuard.HasRunningProductProcesses(new string[0],
                new[] { Path.Combine(root, "DalvoLorLauncher.exe"), Path.Combine(root, "DalvoLorMaintenance.exe") });
        }

        /// <summary>
        /// Checks that this process runs the installed version from the directory being updated,
        /// then starts the verified installer with the update arguments. The verified stream stays
        /// open while the installer starts, so the file cannot be swapped after the check.
        /// </summary>
        public static void LaunchInstaller(string installerPath, PlatformUpdateRelease update, string appVersion)
        {
            string directory = PlatformUpdateGuard.ValidateInstallation(AppDomain.CurrentDomain.BaseDirectory,
                Assembly.GetEntryAssembly().Location, appVersion, update.Version);
            string arguments = PlatformUpdateGuard.InstallerArguments(directory, appVersion);
            using (PlatformUpdateGuard.OpenVerifiedInstaller(installerPath, update))
            {
                bool currentUser = PlatformInstallationScope.IsCurrentUser;
                InstallationProcess.RecordPermissionRoute("platform-installer", !currentUser);
                InstallationProcess.StartElevated(new ProcessStartInfo(installerPath, arguments)
                {
                    UseShellExecute = true,
                    Verb = currentUser ? "" : "runas",
                    WorkingDirectory = Path.GetDirectoryName(installerPath)
                }).Dispose();
            }
        }

        public void Dispose()
        {
            if (ownsHttp) http.Dispose();
        }
    }

    /// <summary>
    /// Remembers one downloaded platform installer for the account token and channel that
    /// prepared it, so it can be applied later or at the next start. The token is kept only as
    /// its hash.
    /// </summary>
    internal sealed class PreparedPlatformUpdateStore
    {
        private readonly string path;
        private readonly string updatesRoot;
        private readonly TimeSpan lifetime;

        /// <summary>
        /// Defaults: prepared-platform-update.json in the local platform root, the platform update
        /// cache, and seven days.
        /// </summary>
        public PreparedPlatformUpdateStore(string path, string updatesRoot, TimeSpan? lifetime)
        {
            this.path = path ?? Path.Combine(PlatformLocations.LocalPlatformRoot, "prepared-platform-update.json");
            this.updatesRoot = updatesRoot;
            this.lifetime = lifetime ?? TimeSpan.FromDays(7);
        }

        private string UpdatesRoot => Path.GetFullPath(updatesRoot ?? PlatformLocations.PlatformUpdateCache).TrimEnd('\\', '/');

        public static bool SameRelease(PlatformUpdateRelease left, PlatformUpdateRelease right)
        {
            return left != null && right != null && left.Version == right.Version
                && left.ReleaseSequence == right.ReleaseSequence && left.SizeBytes == right.SizeBytes
                && string.Equals(left.Sha256, right.Sha256, StringComparison.OrdinalIgnoreCase) && left.Url == right.Url
                && PlatformArchitecture.PackageArchitecture(left.Architecture) == PlatformArchitecture.PackageArchitecture(right.Architecture);
        }

        public void Store(string owner, string channel, string installerPath, PlatformUpdateRelease update, string appVersion, DateTime utcNow)
        {
            var record = new Record
            {
                OwnerHash = PendingProductUpgrade.Owner(owner),
                Channel = CatalogChannels.Require(channel),
                InstallerPath = Path.GetFullPath(installerPath),
                AppVersion = appVersion,
                Update = update,
                ExpiresUtc = DateTime.SpecifyKind(utcNow.Add(lifetime), DateTimeKind.Utc).ToString("O")
            };
            if (Usable(record) == null) throw new InvalidDataException("已下载的更新包与更新清单不一致，请重新检查更新。");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Written to a unique staging file and then swapped in, so a reader never sees half a
            // record; TrimCommittedStagedFiles removes what a crash leaves behind.
            string staged = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(staged, new JavaScriptSerializer().Serialize(record), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(staged, path, null); else File.Move(staged, path);
            }
            finally { if (File.Exists(staged)) File.Delete(staged); }
        }

        /// <summary>
        /// Null unless the record belongs to this owner, was prepared on this same running version,
        /// has not expired, and its installer still sits in the update cache with the release's
        /// length and SHA-256.
        /// </summary>
        public PreparedPlatformUpdate Read(string owner, string appVersion, DateTime utcNow)
        {
            var record = ReadRecord();
            DateTime expires;
            if (record?.Update == null || record.OwnerHash != PendingProductUpgrade.Owner(owner) || record.AppVersion != appVersion
                || !CatalogChannels.IsSupported(record.Channel)
                || !DateTime.TryParse(record.ExpiresUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires)
                || expires <= utcNow)
                return null;
            return Usable(record);
        }

        /// <summary>
        /// Removes the staging files of the committed record: leftover record copies and partial
        /// downloads of its installer, which is complete.
        /// </summary>
        public void TrimCommittedStagedFiles()
        {
            string directory = Path.GetDirectoryName(path);
            if (Directory.Exists(directory))
                foreach (string staged in Directory.GetFiles(directory, Path.GetFileName(path) + ".*.tmp")) File.Delete(staged);
            var record = ReadRecord();
            if (record == null || !Directory.Exists(UpdatesRoot)) return;
            foreach (string partial in Directory.GetFiles(UpdatesRoot, Path.GetFileName(record.InstallerPath) + ".*.part")) File.Delete(partial);
        }

        public void Clear()
        {
            if (File.Exists(path)) File.Delete(path);
        }

        private Record ReadRecord()
        {
            return File.Exists(path) ? new JavaScriptSerializer().Deserialize<Record>(File.ReadAllText(path, Encoding.UTF8)) : null;
        }

        private PreparedPlatformUpdate Usable(Record record)
        {
            string installer = record.InstallerPath ?? "";
            if (!string.Equals(Path.GetDirectoryName(installer), UpdatesRoot, StringComparison.OrdinalIgnoreCase)
                || PlatformUpdatePolicy.CompareVersion(record.Update.Version, record.AppVersion) <= 0
                || !File.Exists(installer) || new FileInfo(installer).Length != record.Update.SizeBytes
                || !string.Equals(ApprovedUpdateBatch.FileHash(installer), record.Update.Sha256, StringComparison.OrdinalIgnoreCase))
                return null;
            return new PreparedPlatformUpdate(record.Update, installer, record.Channel);
        }

        private sealed class Record
        {
            public string OwnerHash { get; set; } = "";
            public string Channel { get; set; } = "";
            public string InstallerPath { get; set; } = "";
            public string AppVersion { get; set; } = "";
            public string ExpiresUtc { get; set; } = "";
            public PlatformUpdateRelease Update { get; set; }
        }
    }

    internal sealed class PreparedPlatformUpdate
    {
        public PreparedPlatformUpdate(PlatformUpdateRelease update, string installerPath, string channel)
        {
            Update = update;
            InstallerPath = installerPath;
            Channel = channel;
        }

        public PlatformUpdateRelease Update { get; }
        public string InstallerPath { get; }
        public string Channel { get; }
    }
}
