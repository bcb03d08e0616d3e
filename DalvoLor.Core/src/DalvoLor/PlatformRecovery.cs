/*
 * Resolves where the platform's programs and data live, and supports recovering the platform
 * installation. PlatformLocations picks roots by checking a standalone product context first, then
 * a current-user install, then local-verification mode, and finally the machine install.
 * PlatformMachineInstallation reads the machine install once from uninstall registry entries and
 * caches it. PlatformLegacyOnlineTestIdentity matches two marker files and program hashes against
 * a built-in table, and PlatformRecoveryDownload validates a release, locks the cache folder and
 * hands the download to SystemPrerequisiteInstaller. Several paths are walked upward so that no
 * existing ancestor is a reparse point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvoLor
{
    /// <summary>
    /// Each table row splits on '|' into eight fields. Fields 2 and 3 pair with the two marker
    /// files, and fields 4 through 7 pair with the four program names used in HasAuthenticPrograms.
    /// </summary>
    internal static class PlatformLegacyOnlineTestIdentity
    {
        internal static readonly string[] PublishedOrigins = new[] { @"0.2.14|x64|142a3c00faaca3f0d8a9ae14509a4fd8a3b58215c894b327fc77b091bdabf426|142a3c00faaca3f0d8a9ae14509a4fd8a3b58215c894b327fc77b091bdabf426|31be014171abca90e3a17ac82ff8cfe4d8c9914e55815350a2aa7216b8256381|667be696043a1592726608d5598dc6c93d94018091fdf9af7b72232dfdf289e5|f5d7457acb96c94beb48735c60122915ed95aafc30ea3d4dc96427247078dda2|d20b93502893ac81b8cc2df6e8609ec8baf3a127019cfb3c34cdfc0d99ee7579", @"0.2.15|x64|ee753feebac1b55c45c4e0746ac6ff22a3f8d54a8025da22cd0337045382dab2|ee753feebac1b55c45c4e0746ac6ff22a3f8d54a8025da22cd0337045382dab2|8b31fa6213d2b227aa63d5654369108b13c11124e252b8343daee553df3691a5|ae4a52908bd53f4e564409a585447c43cdc030be0d38c2496af9f1a22d17d62d|0b988cac00af985faf3e5b97cc8020d7c4b12a697eae6b77648054dd4778c0ac|fe38c7e1ba7506e5516174e23e9b1b642e5c20d3dfec8381afcecd8695018219", @"0.2.17|x64|f12dcfcbd9d03d7c54cbab434004bfbc0199f707d0e8384c213ff8e5c2517ed7|f12dcfcbd9d03d7c54cbab434004bfbc0199f707d0e8384c213ff8e5c2517ed7|018a6f4fd46e90f876d49dbdfcd1d36d85a324e159924d920560b621079cff47|56ceb69d483841b169f049419bc866eca75f5e00270a4fc92897189dd1d49402|9b4352165b2edf1a00533496801d85cc7b69e52b606f4c5969e45cce3ada3f0c|01abd0e4ec6535b0aca19d233f8dc1c3182c6334e1fa2d9ac2a5d9a6a16706ef", @"0.2.18|x64|29b03611a1f5a23ab348ac2f521e048423da6f807edbde57922bcaf254afc901|29b03611a1f5a23ab348ac2f521e048423da6f807edbde57922bcaf254afc901|eec6bca790dbef9b7cc1c26a1fc6b3a67a6e8cc1ed7f6b71d5e4fc985fb0db6f|c047b4ed3218048959049e3b74a442d2c948d157009cdb32645e63892fe9ab87|f14a67047b479d8d5bd528e2a849c468f4daa3620b05ae35f98df023585429f5|9117d8d2b21755b8c0766ce65ac83f638c36a6e24db1c3a6865b2774aecd9699", @"0.2.20|x64|90f35c97c339a85c98b55309a6f10414234929dfc48a534c3a4421e88783f089|90f35c97c339a85c98b55309a6f10414234929dfc48a534c3a4421e88783f089|1b7d48553b7e4cedbd3b40f29d0d91b0caca3402ec75224278c21f062a2efbab|3972bdcffbcd927f9d839978851bc620216e90cfd194e45f6469ac39f0c8bc3c|e1ba194b9810bc37caedbc7b75ba758ba16ef9cdc3c537f0235b4d6f8059f504|f9113def9c667e247e0ea1d758444d81abd634d5b6044092bb35c447a4df7678", @"0.2.12|x64|bdfa501af68a2c8e48a30159f34867e7d778b521f970d42ca9b9519a61f6d907|bdfa501af68a2c8e48a30159f34867e7d778b521f970d42ca9b9519a61f6d907|2fc6b877a54e4690f86d6ecf535f2dccd78985e425279d41b2c6dc46a0fa4fbb|9cfc794f7f955538f5e72c50cfa05d2c8bf96c902ddcc4cfd39d62e5270190a5|6201ed0c21b3bc050f45ca86e2bd8a6773d298c26011173ccc47951ef8b7f59e|ca35dc1fa6f425faaabfa82481ab12cb5876e492a380d8c68a340ae37f35eadb" };
        /// <summary>
        /// Both markers must exist, pass PlatformRecoveryLocator.NoLinks and be 1 to 256 bytes, or
        /// an empty result is returned. Every row whose fields 2 and 3 equal the local and online
        /// marker hashes is returned, so zero, one or several rows can match.
        /// </summary>
        internal static string[][] MatchingMarkerOrigins(string root)
        {
            string local = Path.Combine(root, "local-verification.identity");
            string online = Path.Combine(root, "online-test.identity");
            if (!File.Exists(local) || !File.Exists(online)) return Array.Empty<string[]>();
            foreach (string marker in new[] { local, online })
            {
                PlatformRecoveryLocator.NoLinks(marker);
                if (new FileInfo(marker).Length < 1L || new FileInfo(marker).Length > 256L) return Array.Empty<string[]>();
            }
            string localHash = PlatformRecoveryLocator.HashFile(local);
            string onlineHash = PlatformRecoveryLocator.HashFile(online);
            return PublishedOrigins.Select(row => row.Split('|')).Where(row => row.Length == 8 && row[2] == localHash && row[3] == onlineHash).ToArray();
        }
        /// <summary>
        /// Returns true as soon as any one listed program's actual hash equals its column in any
        /// matched row. With no matched rows it returns false before the signed comparison is
        /// tried. Otherwise, when signed hashes are given, a match of either of the first two names
        /// against them is accepted.
        /// </summary>
        internal static bool HasAuthenticPrograms(string[][] origins, Dictionary<string, string> actual, Dictionary<string, string> signed)
        {
            if (origins.Length == 0) return false;
            // names[i] is compared with origin[i + 4], so reordering or inserting names shifts
            // which table column each file is checked against. Take(2) below also depends on the
            // first two entries.
            string[] names = { "DalvoLor.Core.dll", "DalvoLor.exe", "DalvoLorLauncher.exe", "DalvoLorMaintenance.exe" };
            foreach (string[] origin in origins)
                for (int i = 0; i < names.Length; i++)
                    if (actual.TryGetValue(names[i], out string value) && value == origin[i + 4])
                        return true;
            return signed != null && names.Take(2).Any(name => actual.TryGetValue(name, out string actualHash) && signed.TryGetValue(name, out string signedHash) && actualHash == signedHash);
        }
    }

    /// <summary>
    /// Each property is recomputed on every access, so it follows the current
    /// StandaloneProductContext and PlatformInstallationScope state; only the legacy and machine
    /// program roots are cached.
    /// </summary>
    public static class PlatformLocations
    {
        /// <summary>
        /// Priority order: a standalone product, then a current-user install, then local
        /// verification using the cached legacy root, then the registered machine install.
        /// </summary>
        public static string ProgramRoot => StandaloneProductContext.IsEnabled ? StandaloneProductContext.ProgramRoot : PlatformInstallationScope.IsCurrentUser ? PlatformInstallationScope.UserProgramRoot : PlatformRuntimeIdentity.IsLocalVerification ? LegacyProgramRoot.Value : PlatformMachineInstallation.ProgramRoot;
        /// <summary>
        /// Local-verification mode uses a different folder name, so its state, settings and
        /// diagnostics stay apart from the normal "Platform" folder.
        /// </summary>
        private static string PlatformDirectoryName => PlatformRuntimeIdentity.IsLocalVerification ? "Platform.LocalVerification" : "Platform";
        private static string LocalDataRoot => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Current-user installs keep shared state under the user's local application data instead
        /// of the all-users folder.
        /// </summary>
        private static string CommonDataRoot => Environment.GetFolderPath(PlatformInstallationScope.IsCurrentUser ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.CommonApplicationData);
        public static string AppsRoot => Path.Combine(ProgramRoot, "Apps");
        public static string RuntimePackRoot => Path.Combine(ProgramRoot, "RuntimePacks");
        public static string LocalPlatformRoot => StandaloneProductContext.IsEnabled ? StandaloneProductContext.SessionRoot : Path.Combine(LocalDataRoot, "DalvoLor", PlatformDirectoryName);
        /// <summary>
        /// Standalone products get their own downloads and updates folders under
        /// products\&lt;ProductKey&gt; within the shared download cache root.
        /// </summary>
        public static string CacheRoot => StandaloneProductContext.IsEnabled ? Path.Combine(DownloadCacheLocation.Root, "products", StandaloneProductContext.ProductKey, "downloads") : Path.Combine(DownloadCacheLocation.Root, "downloads");
        public static string SignedCatalogCache => Path.Combine(LocalPlatformRoot, "catalog-envelope.json");
        public static string SignedCatalogCacheFor(string channel) => Path.Combine(LocalPlatformRoot, "catalog-envelope-" + CatalogChannels.Require(channel) + ".json");
        public static string SettingsPath => Path.Combine(LocalPlatformRoot, "settings.json");
        public static string AppearanceSettingsPath => Path.Combine(LocalPlatformRoot, "appearance.json");
        public static string PlatformUpdateCache => StandaloneProductContext.IsEnabled ? Path.Combine(DownloadCacheLocation.Root, "products", StandaloneProductContext.ProductKey, "updates") : Path.Combine(DownloadCacheLocation.Root, "updates");
        public static string StateRoot => StandaloneProductContext.IsEnabled ? Path.Combine(StandaloneProductContext.StorageRoot, "state", "products") : Path.Combine(CommonDataRoot, "DalvoLor", PlatformDirectoryName, "state", "products");
        public static string RuntimePackStateRoot => StandaloneProductContext.IsEnabled ? Path.Combine(StandaloneProductContext.StorageRoot, "state", "runtime-packs") : Path.Combine(CommonDataRoot, "DalvoLor", PlatformDirectoryName, "state", "runtime-packs");
        public static string MachineDiagnosticsRoot => StandaloneProductContext.IsEnabled ? Path.Combine(StandaloneProductContext.StorageRoot, "diagnostics") : Path.Combine(CommonDataRoot, "DalvoLor", PlatformDirectoryName, "diagnostics");
        /// <summary>
        /// Unlike StateRoot, both Production properties ignore standalone and local-verification
        /// modes. They always point at the regular "Platform" state folder and the apps folder for
        /// the current install scope.
        /// </summary>
        public static string ProductionStateRoot => Path.Combine(Environment.GetFolderPath(PlatformInstallationScope.IsCurrentUser ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.CommonApplicationData), "DalvoLor", "Platform", "state", "products");
        public static string ProductionAppsRoot => PlatformInstallationScope.IsCurrentUser ? Path.Combine(PlatformInstallationScope.UserProgramRoot, "Apps") : Path.Combine(PlatformMachineInstallation.ProgramRoot, "Apps");
        /// <summary>
        /// Computed once per process from the executable folder. When
        /// PlatformRecoveryLocator.IsPreservedLegacyOnlineTest accepts that folder, it becomes the
        /// program root; otherwise a fixed folder under Program Files is used.
        /// </summary>
        private static readonly Lazy<string> LegacyProgramRoot = new Lazy<string>(() =>
        {
            string executable = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\', '/');
            return PlatformRecoveryLocator.IsPreservedLegacyOnlineTest(executable) ? executable : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OBLETIX.LV");
        });
    }

    public static class PlatformMachineInstallation
    {
        /// <summary>
        /// Runs once, lazily. Because the Lazy uses default thread safety, an exception from
        /// Resolve is cached and rethrown on every later ProgramRoot access.
        /// </summary>
        private static readonly Lazy<string> Current = new Lazy<string>(() => Resolve(AppDomain.CurrentDomain.BaseDirectory, RegisteredRoots(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DalvoLor")));
        public static string ProgramRoot => Current.Value;
        /// <summary>
        /// Registered roots are normalized and deduplicated case-insensitively. A root contains the
        /// executable when it equals its folder or is a prefix followed by a separator, so C:\App
        /// does not contain C:\Apps\x. Example: roots {C:\App, D:\App} with executable C:\App\bin
        /// give C:\App; with E:\Other they throw. With no roots, the normalized fallback is
        /// returned. A single root {C:\App} with executable E:\Other still returns C:\App.
        /// </summary>
        internal static string Resolve(string executableDirectory, IEnumerable<string> registeredRoots, string fallbackRoot)
        {
            // Normalize throws on any malformed registered value, so one bad registry entry stops
            // resolution rather than being skipped.
            string[] roots = registeredRoots.Select(Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            string actual = Normalize(executableDirectory);
            string[] containing = roots.Where(root => string.Equals(actual, root, StringComparison.OrdinalIgnoreCase) || actual.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (containing.Length == 1) return containing[0];
            if (containing.Length > 1 || roots.Length > 1) throw new InvalidDataException("系统平台登记存在多个目标，请通过恢复入口选择原安装。");
            if (roots.Length != 1) return Normalize(fallbackRoot);
            return roots[0];
        }
        private static IEnumerable<string> RegisteredRoots()
        {
            // The 64-bit view is read only on 64-bit systems, and the 32-bit view is always read.
            // A missing key or empty value yields nothing. The same location found in both views
            // is collapsed later by Distinct.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                if (Environment.Is64BitOperatingSystem || view != RegistryView.Registry64)
                    using (RegistryKey registry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey key = registry.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{BFE9E5E5-785E-46B0-A24F-634C9472A6A2}_is1"))
                    {
                        string value = Convert.ToString(key?.GetValue("InstallLocation"));
                        if (!string.IsNullOrWhiteSpace(value)) yield return value;
                    }
        }
        /// <summary>
        /// Accepts only rooted, quote-free, non-UNC paths and returns the full path without
        /// trailing separators. A bare drive root such as C:\ is rejected.
        /// </summary>
        private static string Normalize(string value)
        {
            if (!Path.IsPathRooted(value) || value.IndexOf('"') >= 0 || value.StartsWith(@"\\", StringComparison.Ordinal)) throw new InvalidDataException("系统平台登记路径无效。");
            string full = Path.GetFullPath(value).TrimEnd('\\', '/');
            if (string.Equals(full, Path.GetPathRoot(full)?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("系统平台不能使用磁盘根目录。");
            // Walks up through each parent until GetDirectoryName returns null and fails if any
            // existing entry is a reparse point. Parts that don't exist yet are allowed.
            for (string current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("系统平台登记不能经过目录链接。");
            return full;
        }
    }

    public sealed class PlatformPreferences
    {
        public bool AutoStart { get; set; }
        public bool AutoUpdateSoftware { get; set; }
        /// <summary>
        /// Defaults to an empty array, so fresh preferences never carry a null order.
        /// </summary>
        public string[] ProductOrder { get; set; } = Array.Empty<string>();
    }

    public sealed class PlatformPreferencesStore
    {
        private readonly string path;
        /// <summary>
        /// A null path means preferences.json in the local platform root, resolved once at
        /// construction.
        /// </summary>
        public PlatformPreferencesStore(string path = null) { this.path = path ?? Path.Combine(PlatformLocations.LocalPlatformRoot, "preferences.json"); }
        public PlatformPreferences Load()
        {
            // A missing file gives default preferences. A file that deserializes to null raises
            // InvalidDataException, while malformed JSON surfaces the serializer's own exception.
            if (!File.Exists(path)) return new PlatformPreferences();
            PlatformPreferences value = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<PlatformPreferences>(File.ReadAllText(path, Encoding.UTF8)) ?? throw new InvalidDataException("软件偏好设置无效，请重新保存设置。");
            // Forced off on every load, so a saved true is never handed back to callers.
            value.AutoUpdateSoftware = false;
            return value;
        }
        public void Save(PlatformPreferences value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes to a uniquely named temporary file beside the target, then swaps it in, so
            // readers never see a half-written file.
            string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temporary, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value), new UTF8Encoding(false));
                // File.Replace is used when the target exists, with no backup and metadata errors
                // ignored; File.Move is used when it does not.
                if (File.Exists(path)) File.Replace(temporary, path, null, true); else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    public static class PlatformRecoveryContract
    {
        public const string MinimumInstallerVersion = "0.5.90";
        public const string LegacyOnlineTestMinimumInstallerVersion = "0.5.91";
        public static void RequireCandidate(string candidateVersion, string installedVersion) { RequireCandidate(candidateVersion, installedVersion, false); }
        /// <summary>
        /// Packs candidate version, installed version and flag, in that order, with a fixed number
        /// for VirtualizedCodeRunner.Execute. The two-argument overload passes false for the flag.
        /// </summary>
        public static void RequireCandidate(string candidateVersion, string installedVersion, bool preserveLegacyOnlineTestIdentity) { new VirtualizedCodeRunner().Execute(new object[] { candidateVersion, installedVersion, preserveLegacyOnlineTestIdentity }, 306569); }
    }

    public static class PlatformRecoveryDownload
    {
        /// <summary>
        /// Validates the release before touching disk, prepares the cache folder, and downloads
        /// while holding an exclusive lock file. Returns the path produced by
        /// SystemPrerequisiteInstaller.DownloadVerifiedAsync.
        /// </summary>
        public static async Task<string> DownloadAsync(HttpClient client, PlatformUpdateRelease update, string installationArchitecture, string systemArchitecture, string cacheRoot, IProgress<InstallProgressInfo> progress, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The release must be enabled and have a parseable version, a positive size, a
            // 64-character hex hash and an architecture PlatformArchitecture accepts. Any failure
            // throws before the URL is checked.
            if (!update.Enabled || !Version.TryParse(update.Version, out _) || update.SizeBytes <= 0 || update.Sha256.Length != 64 || update.Sha256.Any(value => !Uri.IsHexDigit(value)) || !PlatformArchitecture.MatchesPlatformUpdate(update.Architecture, installationArchitecture, systemArchitecture))
                throw new InvalidDataException("恢复目标的版本、架构或启用状态无效。");
            CdnDownloadPolicy.Validate(update.Url);
            string directory = Path.GetFullPath(cacheRoot);
            // Links are rejected before the folder is created, so nothing is made through a linked
            // ancestor. They are rejected again afterwards, once the folder exists.
            RejectLinks(directory); Directory.CreateDirectory(directory); RejectLinks(directory);
            // The release is wrapped as a prerequisite definition so the shared download routine
            // checks it against the release size and hash.
            SystemPrerequisiteDefinition package = new SystemPrerequisiteDefinition { Id = "platform-recovery", DisplayName = "印广云平台 " + update.Version, InstallUri = update.Url, SizeBytes = update.SizeBytes, Sha256 = update.Sha256 };
            // FileShare.None makes the lock exclusive: a second recovery download into this folder
            // fails to open it with an IOException instead of waiting. The using block holds the
            // lock until the awaited download finishes.
            using (FileStream lease = new FileStream(Path.Combine(directory, ".recovery-download.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // Rejects links at the lowercase-hash ".exe" and ".exe.part" names inside the
                // cache folder.
                if (update.Sha256.Length == 64) { RejectLinks(Path.Combine(directory, update.Sha256.ToLowerInvariant() + ".exe")); RejectLinks(Path.Combine(directory, update.Sha256.ToLowerInvariant() + ".exe.part")); }
                // A null progress is replaced by an unobserved Progress instance, so the installer
                // always receives one.
                return await SystemPrerequisiteInstaller.DownloadVerifiedAsync(package, progress ?? new Progress<InstallProgressInfo>(), cancellationToken, directory, client).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Checks the path and every parent up to the root. Entries that don't exist are skipped,
        /// so this also works before the folder is created.
        /// </summary>
        private static void RejectLinks(string path)
        {
            for (string current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if (File.Exists(current) || Directory.Exists(current))
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("恢复下载缓存不能经过目录链接。");
        }
    }
}
