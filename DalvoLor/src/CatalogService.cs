/*
 * Builds the software list the platform shows and installs from, using a bundled fallback,
 * installed-state records, and a signed release policy that comes either from the pinned remote
 * source or from a local verification envelope. LoadAsync first reads and validates catalog.json,
 * then reads catalog-source.json to choose between the local verification envelope and the remote
 * policy, and every policy catalog passes ValidateCatalog before it is returned. Remote fetches go
 * through SendPolicyWithRetryAsync with conditional ETag requests. A 304 is accepted only when the
 * HTTP metadata file and the envelope file under policyCacheRoot still match by hash. Install
 * detection checks the managed state store first, then external production state, add-on residue,
 * legacy state files, launch paths, install roots and finally the uninstall registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalvoLor;

/// <summary>
/// Owns one HttpClient, which Dispose releases; the state store and both directories are fixed at
/// construction.
/// </summary>
public sealed class CatalogService : IDisposable
{
    /// <summary>
    /// Shared serializer for small local JSON files (catalog source, legacy state, HTTP metadata)
    /// with a 4 MiB limit; policy payloads use separate serializers with a 32 MiB limit.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
    /// <summary>
    /// The only release policy source accepted for a remote fetch: LoadAsync throws on any other
    /// enabled source and LoadCachedAsync returns null.
    /// </summary>
    public const string PublicReleasePolicyUrl = "https://cdn.dalvolor.example/downloads/dalvolor/v2/release-policy.json";
    /// <summary>
    /// Not a network address; LoadAsync treats it as a marker and honours it only when
    /// PlatformRuntimeIdentity.IsLocalVerification is true.
    /// </summary>
    public const string LocalVerificationReleasePolicyUrl = "local-verification://release-policy";
    private readonly HttpClient http;
    /// <summary>
    /// policyCacheRoot holds the cached release-policy envelope and the HTTP metadata that pairs it
    /// with an ETag.
    /// </summary>
    private readonly string baseDirectory; private readonly string policyCacheRoot;
    private readonly PlatformStateStore stateStore;

    /// <summary>
    /// Returns two fixed entries with Status "bundled" and no version or routes, so the list has
    /// something to show before any catalog has been read.
    /// </summary>
    internal static SoftwareProduct[] BundledProducts()
    {
        return new[]
        {
            new SoftwareProduct
            {
                ProductKey = "photo-layout-tool",
                Name = "印广云证件照",
                ShortDescription = "电脑端证件照、证卡、图像处理与自动拼版。首次使用需联网安装。",
                Accent = "#f05a3c",
                InstallationKind = "application",
                Status = "bundled"
            },
            new SoftwareProduct
            {
                ProductKey = "cdr-version-converter",
                Name = "印广云 CDR 版本转换插件",
                ShortDescription = "在电脑上转换 CDR 文件版本。首次使用需联网安装。",
                Accent = "#1677ff",
                InstallationKind = "platform-plugin",
                PluginMode = "process",
                Status = "bundled"
            }
        };
    }

    /// <summary>
    /// Starts from the bundled rows and overlays installed rows, so the result works offline and
    /// never needs the release policy.
    /// </summary>
    public ProductViewState[] LoadLocalPresentation()
    {
        var rows = BundledProducts().Select(product =>
                new ProductViewState { Product = product }).ToList();
        try
        {
            foreach (var installed in LoadInstalledPresentation())
            {
                // Keys match case-insensitively: an installed row keyed "Photo-Layout-Tool"
                // replaces the bundled row at index 0, and an installed key with no bundled match
                // is appended.
                int index = rows.FindIndex(row => string.Equals(row.Product.ProductKey, installed.Product.ProductKey, StringComparison.OrdinalIgnoreCase));
                if (index >= 0) rows[index] = installed; else rows.Add(installed);
            }
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is System.Security.SecurityException)
        {
            // LoadInstalledPresentation builds its whole array before returning, so any of these
            // errors leaves rows holding only the bundled entries. Other exception types still
            // propagate.
            Trace.TraceWarning("Installed display unavailable; bundled software retained: " + error.Message);
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Uses the application base directory for catalog files and the local platform root as the
    /// policy cache.
    /// </summary>
    public CatalogService() : this(AppDomain.CurrentDomain.BaseDirectory, PlatformLocations.LocalPlatformRoot) { }

    /// <summary>
    /// Handler and state store can be injected; when they are null, a real HttpClientHandler and
    /// the default state root are used.
    /// </summary>
    internal CatalogService(
        string baseDirectory,
        string policyCacheRoot,
        HttpMessageHandler? handler = null,
        PlatformStateStore? installedStore = null)
    {
        this.baseDirectory = baseDirectory;
        this.policyCacheRoot = policyCacheRoot;
        stateStore = installedStore ?? new PlatformStateStore(PlatformLocations.StateRoot);
        // Redirects are turned off, so a 3xx from the policy URL comes back as a status and
        // LoadRemotePolicyAsync rejects it instead of following it to another host.
        HttpMessageHandler client = handler ?? new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate };
        // A request that exceeds this timeout raises TaskCanceledException, which
        // SendPolicyWithRetryAsync counts as a failed attempt.
        http = new HttpClient(client) { Timeout = TimeSpan.FromMinutes(5) };
    }
    /// <summary>
    /// Offline read of the last cached policy without any network call. It returns null for a
    /// missing source file, a disabled source, a different URL or a missing envelope. A cached
    /// envelope that fails signature verification or validation throws rather than returning null.
    /// </summary>
    public Task<SoftwareCatalog?> LoadCachedAsync(string channel = "stable")
    {
        return Task.Run(() =>
        {
            string sourcePath = Path.Combine(baseDirectory, "catalog-source.json");
            if (!File.Exists(sourcePath)) return null;
            var source = ReadJson<CatalogSource>(sourcePath);
            if (!source.Enabled) return null;
            // Exact ordinal comparison, so even a case or trailing-slash difference counts as a
            // different source.
            if (!string.Equals(source.ReleasePolicyUrl, PublicReleasePolicyUrl, StringComparison.Ordinal)) return null;
            string cached = Path.Combine(policyCacheRoot, "release-policy-envelope.json");
            if (!File.Exists(cached)) return null;
            return ReadPolicyCatalog(File.ReadAllText(cached, Encoding.UTF8), source, channel);
        });
    }

    /// <summary>
    /// Wraps the installed products in a schema-2 catalog without calling ValidateCatalog, so
    /// CatalogVersion and the other fields keep their defaults.
    /// </summary>
    public SoftwareCatalog LoadInstalledDisplay()
    {
        return new SoftwareCatalog { SchemaVersion = 2, Products = LoadInstalledPresentation().Select(row => row.Product).ToList() };
    }

    /// <summary>
    /// Scans only the top level of the state root for *.json files and maps each file name back to
    /// a product key. Rows are built from stored state alone, with no legacy or registry
    /// inspection.
    /// </summary>
    public ProductViewState[] LoadInstalledPresentation()
    {
        var rows = new List<ProductViewState>();
        if (!Directory.Exists(stateStore.StateRoot)) return rows.ToArray();
        foreach (string path in Directory.EnumerateFiles(stateStore.StateRoot, "*.json", SearchOption.TopDirectoryOnly))
        {
            PlatformProductState? state;
            // A file whose name or content raises InvalidDataException is skipped so that one bad
            // record does not hide the others; a null read is skipped just below.
            try { state = stateStore.Read(PlatformStateStore.SafeProductKey(Path.GetFileNameWithoutExtension(path))); }
            catch (InvalidDataException) { continue; }
            if (state == null) continue;
            var product = new SoftwareProduct
            {
                ProductKey = state.ProductKey,
                Name = state.ProductName,
                Version = state.Version,
                InstallationKind = state.InstallationKind,
                PluginMode = state.PluginMode,
                PluginContractVersion = state.PluginContractVersion,
                LifecycleAdapter = state.LifecycleAdapter,
                RequiresLogin = state.RequiresLogin,
                ShortDescription = "已安装的软件；请刷新列表获取更新信息。"
            };
            string executable = "";
            // Add-on adapter products and records lacking a directory or entry path keep an empty
            // executable path.
            if (!string.Equals(state.LifecycleAdapter, "coreldraw-addon-v1", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(state.ActiveVersionDirectory)
                && !string.IsNullOrWhiteSpace(state.EntryRelativePath))
            {
                // Path.Combine throws ArgumentException on illegal path characters; the row is
                // still added, just without an executable.
                try { executable = Path.Combine(state.ActiveVersionDirectory, state.EntryRelativePath); }
                catch (ArgumentException) { }
            }
            rows.Add(new ProductViewState
            {
                Product = product,
                InstallState = new ProductInstallState
                {
                    IsInstalled = true,
                    IsManaged = true,
                    ManagedStateRoot = stateStore.StateRoot,
                    InstalledVersion = state.Version,
                    DetectedInstallCount = 1,
                    ExecutablePath = executable,
                    InstallLocation = state.ActiveVersionDirectory
                }
            });
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Catalog products come first, then placeholder entries for items that need a newer platform.
    /// Installed products are appended only when their key is not already present.
    /// </summary>
    public SoftwareProduct[] LoadDisplayProducts(SoftwareCatalog catalog)
    {
        // Each upgrade requirement becomes a product with no routes, showing the minimum platform
        // version in its description.
        var products = catalog.Products
            .Concat(catalog.PlatformUpgradeRequirements.Select(required => new SoftwareProduct
            {
                ProductKey = required.ProductKey,
                Name = required.Name,
                Version = required.Version,
                ShortDescription = "此版本需要印广云平台 v" + required.MinimumPlatformVersion + " 或更高版本，请先更新平台。"
            }))
            .ToList();
        // An empty catalog, such as a platform-upgrade-only one with no requirements, falls back
        // to the bundled entries.
        if (products.Count == 0) products.AddRange(BundledProducts());
        var seen = new HashSet<string>(products.Select(product => product.ProductKey), StringComparer.OrdinalIgnoreCase);
        foreach (SoftwareProduct installed in LoadInstalledDisplay().Products)
        {
            // HashSet.Add returns false for keys already listed, so the catalog version of a
            // product wins over its installed-state version.
            if (seen.Add(installed.ProductKey)) products.Add(installed);
        }
        // The upgrade helper is hidden from display even when the catalog or the installed state
        // lists it.
        return products.Where(product => !string.Equals(product.ProductKey, "platform-upgrade-helper", StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    /// <summary>
    /// catalog.json is read and validated before the source file is looked at, so a broken local
    /// catalog throws even when a remote policy would replace it. FromSource is true only for a
    /// remote policy; the local verification path returns false.
    /// </summary>
    public async Task<(SoftwareCatalog Catalog, bool FromSource)> LoadAsync(string channel = "stable", string token = "")
    {
        string catalogPath = Path.Combine(baseDirectory, "catalog.json");
        var catalog = CatalogFile.Read(catalogPath);
        ValidateCatalog(catalog);
        string sourcePath = Path.Combine(baseDirectory, "catalog-source.json");
        if (!File.Exists(sourcePath)) return (catalog, false);
        var source = ReadJson<CatalogSource>(sourcePath);
        // Checked before Enabled, because LoadLocalVerificationPolicy applies its own stricter
        // Enabled and trust-root check.
        if (PlatformRuntimeIdentity.IsLocalVerification && string.Equals(source.ReleasePolicyUrl, LocalVerificationReleasePolicyUrl, StringComparison.Ordinal))
            return LoadLocalVerificationPolicy(source);
        if (!source.Enabled) return (catalog, false);
        // An enabled source that points anywhere else throws instead of quietly falling back to
        // catalog.json.
        if (!string.Equals(source.ReleasePolicyUrl, PublicReleasePolicyUrl, StringComparison.Ordinal))
            throw new InvalidDataException("平台更新策略必须来自新版腾讯 CDN 更新源。");
        if (string.IsNullOrWhiteSpace(source.RsaPublicKeyXml)) throw new InvalidDataException("统一发布策略信任根缺失。");
        return (await LoadRemotePolicyAsync(source, channel).ConfigureAwait(false), true);
    }

    /// <summary>
    /// Verifies the envelope signature before the payload is deserialized. It then selects the
    /// channel using the envelope hash and the running assembly version.
    /// </summary>
    private SoftwareCatalog ReadPolicyCatalog(string envelope, CatalogSource source, string channel)
    {
        string payload = CatalogSecurity.VerifyPayload(envelope, source);
        var serializer = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        var policy = serializer.Deserialize<ReleasePolicy>(payload) ?? throw new InvalidDataException("统一发布策略正文无效。");
        // An assembly without a version is treated as 0.0.0 for selection.
        string version = typeof(CatalogService).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        try
        {
            var selected = policy.Select(channel, ReleasePolicySnapshot.Hash(envelope), version);
            ValidateCatalog(selected);
            return selected;
        }
        catch (InvalidDataException)
        {
            // A damaged or incompatible ordinary product item must not strand the
            // platform.
            var recovery = policy.SelectPlatformRecovery(channel, ReleasePolicySnapshot.Hash(envelope), version);
            // The recovery catalog is validated too; if it also throws InvalidDataException, that
            // exception reaches the caller.
            ValidateCatalog(recovery);
            return recovery;
        }
    }

    /// <summary>
    /// Uses an envelope staged in the base directory rather than the cache, always selects the
    /// "test" channel, and has no recovery fallback. The snapshot is bound under the local platform
    /// root.
    /// </summary>
    private (SoftwareCatalog Catalog, bool FromSource) LoadLocalVerificationPolicy(CatalogSource source)
    {
        if (!source.Enabled || string.IsNullOrWhiteSpace(source.RsaPublicKeyXml))
            throw new InvalidDataException("本地验证策略信任配置缺失。");
        string envelopePath = Path.Combine(baseDirectory, "release-policy-envelope.json");
        if (!File.Exists(envelopePath)) throw new FileNotFoundException("尚未暂存本地验证策略。", envelopePath);
        string envelope = File.ReadAllText(envelopePath, Encoding.UTF8);
        string payload = CatalogSecurity.VerifyPayload(envelope, source);
        var serializer = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        var policy = serializer.Deserialize<ReleasePolicy>(payload) ?? throw new InvalidDataException("本地验证策略正文无效。");
        using var sha256 = SHA256.Create();
        // Lowercase hex SHA-256 of the UTF-8 envelope bytes: BitConverter yields "AB-12-…", which
        // becomes "ab12…".
        string digest = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(envelope))).Replace("-", "").ToLowerInvariant();
        string version = typeof(CatalogService).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        var catalog = policy.Select("test", digest, version);
        ValidateCatalog(catalog);
        ReleasePolicySnapshot.Bind(catalog, envelope, source, PlatformLocations.LocalPlatformRoot);
        return (catalog, false);
    }

    /// <summary>
    /// Passes a null registry snapshot, so every DetectRegistry call in this detection reads the
    /// registry itself.
    /// </summary>
    public ProductInstallState DetectInstalled(SoftwareProduct product, bool reconcileShellEntries = false)
    {
        return DetectInstalled(product, reconcileShellEntries, null);
    }

    /// <summary>
    /// Reads the registry once and shares it across all products, and never reconciles shell
    /// entries. ToDictionary throws ArgumentException if two products share a key ignoring case.
    /// </summary>
    public Dictionary<string, ProductInstallState> DetectInstalledBatch(IEnumerable<SoftwareProduct> products, bool refreshShortcuts = true, bool inspectLegacy = true)
    {
        var entries = inspectLegacy ? ReadLegacyRegistryEntries() : new List<LegacyRegistryEntry>();
        return products.ToDictionary(product => product.ProductKey, product =>
        {
            var state = DetectInstalled(product, false, entries, inspectLegacy);
            // Shortcuts are refreshed only for products this platform manages (not external
            // installs) whose executable exists on disk.
            if (refreshShortcuts && state.IsManaged && !state.IsExternalManaged && File.Exists(state.ExecutablePath))
            {
                string launcher = Path.Combine(baseDirectory, "DalvoLorLauncher.exe");
                if (File.Exists(launcher)) ProductDesktopShortcutManager.RefreshIfPresent(product.Name, launcher, "--product " + product.ProductKey, state.ExecutablePath);
            }
            return state;
        }, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns at the first source that reports a product: managed state, external production
    /// state, add-on residue, legacy state files, launch paths, install roots, then the registry.
    /// With inspectLegacy false, only managed state is consulted.
    /// </summary>
    private ProductInstallState DetectInstalled(
        SoftwareProduct product,
        bool reconcileShellEntries,
        IReadOnlyList<LegacyRegistryEntry>? registryEntries,
        bool inspectLegacy = true)
    {
        var state = stateStore.Read(product.ProductKey);
        if (state != null)
        {
            var legacy = inspectLegacy ? DetectRegistry(product, registryEntries) : new ProductInstallState();
            var roots = inspectLegacy ? DetectInstallRoots(product) : new ProductInstallState();
            // Counts every copy found: managed state 1, plus for example 2 registry matches and 1
            // install root, gives 4.
            int count = 1 + legacy.DetectedInstallCount + roots.DetectedInstallCount;
            bool standalone = ProductRegistrationManager.IsStandaloneApplication(product);
            string launcher = Path.Combine(baseDirectory, "DalvoLorLauncher.exe");
            // When reconciling, process plugins lose their application shell entries; standalone
            // applications get registration and a desktop shortcut; all others lose registration
            // and owned Start menu entries.
            if (reconcileShellEntries && ProcessPluginContract.IsProcessPlugin(state))
            {
                ProductShellEntries.RetireApplicationEntries(
                    state,
                    baseDirectory,
                    PlatformRuntimeIdentity.IsLocalVerification,
                    "",
                    includeCommonPrograms: false,
                    preserveShortcuts: false);
            }
            else if (reconcileShellEntries && standalone)
            {
                string maintenanceSource = Path.Combine(baseDirectory, "DalvoLorMaintenance.exe");
                // Registration requires the maintenance executable to ship alongside the platform.
                if (File.Exists(maintenanceSource)) ProductRegistrationManager.Register(product, state, maintenanceSource);
                // Add-on adapter products never get a desktop shortcut.
                if (File.Exists(launcher) && !string.Equals(product.LifecycleAdapter, "coreldraw-addon-v1", StringComparison.OrdinalIgnoreCase))
                    ProductDesktopShortcutManager.CreateDefault(product.Name, launcher, "--product " + product.ProductKey, ProductTransactionEngine.ResolveExecutable(state));
            }
            else if (reconcileShellEntries)
            {
                try
                {
                    ProductRegistrationManager.Remove(product.ProductKey);
                    ProductDesktopShortcutManager.RemoveOwnedStartMenu(product.Name, launcher, "--product " + product.ProductKey, PlatformRuntimeIdentity.IsLocalVerification);
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { }
            }
            string executable;
            // Any failure to resolve the executable still reports a managed install, just without
            // an executable path, and skips the shortcut step below.
            try { executable = ProductTransactionEngine.ResolveExecutable(state); }
            catch
            {
                return new ProductInstallState
                {
                    IsInstalled = true,
                    IsManaged = true,
                    ManagedStateRoot = PlatformLocations.StateRoot,
                    DetectedInstallCount = count,
                    InstalledVersion = state.Version,
                    InstallLocation = state.ActiveVersionDirectory
                };
            }
            // Non-standalone shortcuts are handled here because they need the resolved executable.
            if (reconcileShellEntries && !standalone && File.Exists(launcher))
            {
                if (ProductRegistrationManager.CreatesDefaultDesktopShortcut(product))
                {
                    ProductDesktopShortcutManager.CreateDefault(product.Name, launcher, "--product " + product.ProductKey, executable);
                }
                else
                {
                    ProductDesktopShortcutManager.RefreshIfPresent(product.Name, launcher, "--product " + product.ProductKey, executable);
                }
            }
            return new ProductInstallState
            {
                IsInstalled = true,
                IsManaged = true,
                ManagedStateRoot = PlatformLocations.StateRoot,
                DetectedInstallCount = count,
                InstalledVersion = state.Version,
                ExecutablePath = executable,
                InstallLocation = state.ActiveVersionDirectory
            };
        }
        // Without a managed record and with legacy inspection off, the product is reported as not
        // installed.
        if (!inspectLegacy) return new ProductInstallState();
        // In local verification builds that are not online tests, products with no lifecycle
        // adapter can be found in the production state store. They are marked external so that the
        // batch pass leaves their shortcuts alone.
        if (PlatformRuntimeIdentity.IsLocalVerification && !PlatformRuntimeIdentity.IsOnlineTest
            && string.Equals(product.LifecycleAdapter, "none", StringComparison.OrdinalIgnoreCase))
        {
            var external = new PlatformStateStore(PlatformLocations.ProductionStateRoot).Read(product.ProductKey);
            if (external != null)
            {
                var roots = DetectInstallRoots(product);
                var legacy = DetectRegistry(product, registryEntries);
                int count = 1 + roots.DetectedInstallCount + legacy.DetectedInstallCount;
                try
                {
                    string executable = ProductTransactionEngine.ResolveExecutable(external);
                    return new ProductInstallState
                    {
                        IsInstalled = true,
                        IsManaged = true,
                        IsExternalManaged = true,
                        ManagedStateRoot = PlatformLocations.ProductionStateRoot,
                        DetectedInstallCount = count,
                        InstalledVersion = external.Version,
                        ExecutablePath = executable,
                        InstallLocation = external.ActiveVersionDirectory
                    };
                }
                catch
                {
                    // Same as above, minus the executable path, when the production record cannot
                    // be resolved.
                    return new ProductInstallState
                    {
                        IsInstalled = true,
                        IsManaged = true,
                        IsExternalManaged = true,
                        ManagedStateRoot = PlatformLocations.ProductionStateRoot,
                        DetectedInstallCount = count,
                        InstalledVersion = external.Version,
                        InstallLocation = external.ActiveVersionDirectory
                    };
                }
            }
        }
        // Add-on directories present without any state record count as lifecycle residue, carrying
        // a placeholder version label instead of a real version.
        if (string.Equals(product.LifecycleAdapter, "coreldraw-addon-v1", StringComparison.OrdinalIgnoreCase)
            && new CorelDrawLifecycleAdapter().HasInstalledAddonDirectories())
        {
            return new ProductInstallState
            {
                IsInstalled = true,
                IsManaged = true,
                IsLifecycleResidue = true,
                ManagedStateRoot = PlatformLocations.StateRoot,
                DetectedInstallCount = 1,
                InstalledVersion = "旧插件"
            };
        }
        // Products flagged as coexisting independently skip every legacy source below.
        if (LegacyProductIdentity.CoexistsIndependently(product))
            return new ProductInstallState();
        // Each path is expanded with environment variables. Its JSON must name this product key
        // (ignoring case) and point to an existing executable. Any read or parse failure just
        // moves on to the next path.
        foreach (string pathPattern in product.LegacyInstalledStatePaths.Select(Environment.ExpandEnvironmentVariables))
        {
            if (!File.Exists(pathPattern)) continue;
            try
            {
                var installed = json.Deserialize<LegacyInstalledState>(File.ReadAllText(pathPattern, Encoding.UTF8));
                if (installed != null && string.Equals(installed.ProductKey, product.ProductKey, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(installed.ExecutablePath))
                    return new ProductInstallState { IsInstalled = true, DetectedInstallCount = 1, InstalledVersion = installed.Version, ExecutablePath = installed.ExecutablePath, InstallLocation = installed.InstallLocation };
            }
            catch { }
        }

        foreach (string pathPattern in product.LegacyLaunchPaths.Select(Environment.ExpandEnvironmentVariables))
        {
            // The first existing launch path wins, and its directory becomes the install location.
            if (File.Exists(pathPattern)) return new ProductInstallState { IsInstalled = true, DetectedInstallCount = 1, ExecutablePath = pathPattern, InstallLocation = Path.GetDirectoryName(pathPattern) ?? "" };
        }

        var root = DetectInstallRoots(product);
        if (root.IsInstalled) return root;

        // The registry is consulted last, using the shared snapshot when one was supplied.
        return DetectRegistry(product, registryEntries);
    }

    /// <summary>
    /// Defaults to the current system profile when none is given.
    /// </summary>
    public static ProductRoute? SelectRoute(SoftwareProduct product, PlatformSystemProfile? profile = null)
    {
        return ProductRoutePolicy.Select(product.Routes, profile ?? PlatformSystemProfile.Current());
    }

    /// <summary>
    /// Compares numerically part by part, treating missing parts as zero: "1.2" equals "1.2.0", and
    /// "1.10" is greater than "1.9" because 10 &gt; 9.
    /// </summary>
    public static int CompareVersion(string? left, string? right)
    {
        var l = ParseVersion(left); var r = ParseVersion(right);
        int count = Math.Max(l.Length, r.Length);
        for (int i = 0; i < count; i++)
        {
            int a = i < l.Length ? l[i] : 0; int b = i < r.Length ? r[i] : 0;
            if (a != b) return a.CompareTo(b);
        }
        return 0;
    }

    /// <summary>
    /// Collects uninstall entries whose display name matches the product and collapses identical
    /// ones. It returns the highest version, with the count set to the number of distinct matches.
    /// </summary>
    private ProductInstallState DetectRegistry(SoftwareProduct product, IReadOnlyList<LegacyRegistryEntry>? registryEntries = null)
    {
        if (LegacyProductIdentity.CoexistsIndependently(product))
            return new ProductInstallState();
        var detected = new List<ProductInstallState>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in registryEntries ?? ReadLegacyRegistryEntries())
        {
            if (!LegacyProductIdentity.MatchesDisplayName(product, entry.DisplayName)) continue;
            // Entries identical in all four fields count once; the same product listed in more
            // than one registry view would otherwise be counted twice.
            string key = entry.DisplayName + "\n" + entry.Version + "\n" + entry.InstallLocation + "\n" + entry.DisplayIcon;
            if (seen.Add(key))
                detected.Add(new ProductInstallState
                {
                    IsInstalled = true,
                    DetectedInstallCount = 1,
                    InstalledVersion = entry.Version,
                    ExecutablePath = File.Exists(entry.DisplayIcon) ? entry.DisplayIcon : FindExecutable(product, entry.InstallLocation),
                    InstallLocation = entry.InstallLocation
                });
        }
        if (detected.Count == 0) return new ProductInstallState();
        // For versions "3.1" and "3.10" the result is the "3.10" entry with a count of 2; the sort
        // is stable, so among equal versions the first one read wins.
        var result = detected.OrderByDescending(item => item.InstalledVersion, Comparer<string>.Create(CompareVersion)).First();
        result.DetectedInstallCount = detected.Count;
        return result;
    }

    /// <summary>
    /// Reads the uninstall keys under four combinations (64-bit and 32-bit views of the machine and
    /// user hives), so the same key can appear more than once.
    /// </summary>
    private static List<LegacyRegistryEntry> ReadLegacyRegistryEntries()
    {
        var entries = new List<LegacyRegistryEntry>();
        foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
        {
            foreach (var hive in new[] { Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryHive.CurrentUser })
            {
                using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall == null) continue;
                foreach (string name in uninstall.GetSubKeyNames())
                {
                    using var item = uninstall.OpenSubKey(name);
                    // Keys with the platform's own product prefix are skipped, so they are never
                    // counted as legacy installs.
                    if (name.StartsWith("DalvoLor.Product.", StringComparison.OrdinalIgnoreCase)) continue;
                    string displayName = Convert.ToString(item?.GetValue("DisplayName")) ?? "";
                    if (string.IsNullOrWhiteSpace(displayName)) continue;
                    // DisplayIcon values often carry quotes and an icon index; CleanDisplayIcon
                    // reduces them to a file path.
                    string icon = CleanDisplayIcon(Convert.ToString(item?.GetValue("DisplayIcon")) ?? "");
                    // Install locations are expanded and unquoted here, so Directory.Exists checks
                    // work on them later.
                    string location = Environment.ExpandEnvironmentVariables(Convert.ToString(item?.GetValue("InstallLocation")) ?? "").Trim().Trim('"');
                    string version = Convert.ToString(item?.GetValue("DisplayVersion")) ?? "";
                    entries.Add(new LegacyRegistryEntry { DisplayName = displayName, DisplayIcon = icon, InstallLocation = location, Version = version });
                }
            }
        }
        return entries;
    }

    /// <summary>
    /// For each existing root, picks the exe with the shortest full path found recursively,
    /// ignoring quarantine and backup folders. With "App.exe" and "tools\helper.exe" under the same
    /// root, App.exe is chosen.
    /// </summary>
    private static ProductInstallState DetectInstallRoots(SoftwareProduct product)
    {
        if (LegacyProductIdentity.CoexistsIndependently(product))
            return new ProductInstallState();
        var detected = new List<ProductInstallState>();
        foreach (string root in product.LegacyInstallRoots)
        {
            string expanded = Environment.ExpandEnvironmentVariables(root);
            if (!Directory.Exists(expanded)) continue;
            string executable;
            try
            {
                // GetFiles with AllDirectories throws if any subfolder is unreadable; the catch
                // then skips the whole root.
                executable = Directory.GetFiles(expanded, "*.exe", SearchOption.AllDirectories)
                    .Where(path => path.IndexOf("failed-update-quarantine", StringComparison.OrdinalIgnoreCase) < 0
                        && path.IndexOf("backup", StringComparison.OrdinalIgnoreCase) < 0)
                    .OrderBy(path => path.Length)
                    .FirstOrDefault() ?? "";
            }
            catch { executable = ""; }
            if (string.IsNullOrWhiteSpace(executable)) continue;
            string version = "";
            try
            {
                var info = FileVersionInfo.GetVersionInfo(executable);
                // ProductVersion is preferred; unreadable version info leaves the version empty,
                // which sorts as 0.
                version = info.ProductVersion ?? info.FileVersion ?? "";
            }
            catch { }
            detected.Add(new ProductInstallState { IsInstalled = true, DetectedInstallCount = 1, InstalledVersion = version, ExecutablePath = executable, InstallLocation = expanded });
        }
        if (detected.Count == 0) return new ProductInstallState();
        var result = detected.OrderByDescending(item => item.InstalledVersion, Comparer<string>.Create(CompareVersion)).First();
        result.DetectedInstallCount = detected.Count;
        return result;
    }

    private sealed class LegacyRegistryEntry
    {
        public string DisplayName { get; set; } = "";
        public string DisplayIcon { get; set; } = "";
        public string InstallLocation { get; set; } = "";
        public string Version { get; set; } = "";
    }

    private sealed class LegacyInstalledState
    {
        public string ProductKey { get; set; } = "";
        public string Version { get; set; } = "";
        public string ExecutablePath { get; set; } = "";
        public string InstallLocation { get; set; } = "";
    }

    /// <summary>
    /// Rejects the whole catalog with InvalidDataException on the first broken rule, so callers
    /// either get a consistent catalog or nothing.
    /// </summary>
    private void ValidateCatalog(SoftwareCatalog catalog)
    {
        bool platformUpgradeOnly = catalog.Products.Count == 0
            && catalog.PlatformUpdate != null
            && catalog.PlatformUpgradeRequirements.Count > 0;
        // Requires schema 2, a catalog version of at least 1, and 1 to 50 products. The one
        // exception is zero products with a PlatformUpdate and at least one upgrade requirement.
        if (catalog.SchemaVersion != 2 || catalog.CatalogVersion < 1 || catalog.Products.Count > 50
            || (catalog.Products.Count == 0 && !platformUpgradeOnly))
            throw new InvalidDataException("软件目录版本或产品数量无效。");
        if (catalog.Products.Select(product => product.ProductKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() != catalog.Products.Count)
            throw new InvalidDataException("软件目录包含重复产品标识。");
        if (catalog.RuntimePacks.Select(item => item.PackId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != catalog.RuntimePacks.Count)
            throw new InvalidDataException("软件目录包含重复共享内核标识。");
        foreach (var runtimePack in catalog.RuntimePacks)
        {
            RuntimePackReleasePolicy.Validate(runtimePack);
            // Each runtime pack URL host must appear in AllowedDownloadHosts, compared ignoring
            // case.
            if (!catalog.AllowedDownloadHosts.Any(host => new Uri(runtimePack.Url).Host.Equals(host, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("共享内核下载域名不在允许列表中。");
        }
        foreach (var product in catalog.Products)
        {
            // Called for its check only; an invalid key throws before any other product rule is
            // applied.
            PlatformStateStore.SafeProductKey(product.ProductKey);
            if (string.IsNullOrWhiteSpace(product.Name)) throw new InvalidDataException("软件目录包含无效产品。");
            // Non-ready products may not carry routes. Ready ones need a version, a release
            // sequence of at least 1, an entry path unless they are platform plugins, and at least
            // one route.
            if (!string.Equals(product.Status, "ready", StringComparison.OrdinalIgnoreCase) && product.Routes.Count > 0)
                throw new InvalidDataException(product.Name + " 尚未 ready，不应携带发布路线。");
            if (string.Equals(product.Status, "ready", StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(product.Version) || product.ReleaseSequence < 1
                    || (!product.IsPlatformPlugin && string.IsNullOrWhiteSpace(product.EntryRelativePath))
                    || product.Routes.Count == 0))
                throw new InvalidDataException(product.Name + " 的 ready 契约不完整。");
            foreach (var route in product.Routes)
            {
                ProductRoutePolicy.ValidateRuntimePackContract(route);
                if (route.Components.Count == 0 || route.Components.Select(item => item.ComponentId)
                        .Distinct(StringComparer.OrdinalIgnoreCase).Count() != route.Components.Count)
                    throw new InvalidDataException(product.Name + " 的组件清单无效。");
                if (route.Prerequisites.Select(item => item.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                    != route.Prerequisites.Count) throw new InvalidDataException(product.Name + " 的系统组件要求重复。");
                foreach (var prerequisite in route.Prerequisites) SystemPrerequisiteCatalog.Validate(prerequisite);
                ContentDownloadPlan.Validate(route);
                foreach (var component in route.Components)
                {
                    // content-v1 components skip the URL, host and hash checks here and only have
                    // their target path checked; ContentDownloadPlan.Validate above covers the
                    // route.
                    if (component.ArchiveType == "content-v1")
                    {
                        ValidateRelative(component.TargetRelativePath);
                        continue;
                    }
                    ValidateHttps(component.Url);
                    if (!catalog.AllowedDownloadHosts.Any(host => new Uri(component.Url).Host.Equals(host, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidDataException(product.Name + " 的组件域名不在允许列表中。");
                    // The hash must be exactly 64 hex characters, the hex form of a 32-byte
                    // SHA-256 digest, and the size must be positive.
                    if (component.SizeBytes <= 0 || component.Sha256.Length != 64 || component.Sha256.Any(character => !Uri.IsHexDigit(character)))
                        throw new InvalidDataException(product.Name + " 的组件缺少有效长度或 SHA-256。");
                    ValidateRelative(component.TargetRelativePath);
                }
                // Runs once per route; the entry path is required except for platform plugins,
                // which have it checked only when they set one.
                if (!product.IsPlatformPlugin || !string.IsNullOrWhiteSpace(product.EntryRelativePath))
                    ValidateRelative(product.EntryRelativePath);
            }
            ProductLifecycleAdapterFactory.ValidateProduct(product);
        }
        ProductPrerequisitePolicy.Validate(catalog);
    }

    /// <summary>
    /// A null result becomes an InvalidDataException naming the file; parse errors from the
    /// serializer propagate unchanged.
    /// </summary>
    private T ReadJson<T>(string path)
    {
        var value = json.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
        if (value == null) throw new InvalidDataException("无法读取 " + Path.GetFileName(path) + "。");
        return value;
    }

    private static void ValidateHttps(string value)
    {
        // Accepts only absolute URIs with the https scheme; a relative or http value throws.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("软件目录只允许 HTTPS 地址。");
    }

    private static void ValidateRelative(string value)
    {
        // Rejects empty, rooted, or any ".." segment using either separator: "bin/../x" fails,
        // while "bin/..x" passes.
        if (string.IsNullOrWhiteSpace(value) || Path.IsPathRooted(value) || value.Split('/', '\\').Any(part => part == ".."))
            throw new InvalidDataException("软件目录包含越界相对路径。");
    }

    private static int CompareWindows(Version version, int major, int minor)
    {
        int majorResult = version.Major.CompareTo(major);
        return majorResult == 0 ? version.Minor.CompareTo(minor) : majorResult;
    }

    /// <summary>
    /// Keeps the leading digits of each dot-separated part, and parts without digits become 0:
    /// "1.2a.x" gives [1,2,0], and null or "" gives [0].
    /// </summary>
    private static int[] ParseVersion(string? value)
    {
        return (value ?? "").Split('.').Select(part =>
            int.TryParse(new string(part.TakeWhile(char.IsDigit).ToArray()), out int number) ? number : 0).ToArray();
    }

    private static string CleanDisplayIcon(string value)
    {
        // For "\"C:\\App\\app.exe\",0", the leading quote is trimmed, the text before the last
        // comma is kept, and the trailing quote is trimmed, leaving C:\App\app.exe.
        string text = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
        int comma = text.LastIndexOf(',');
        // A comma at index 2 or lower is not treated as an icon index separator, so very short
        // values stay whole.
        return comma > 2 ? text.Substring(0, comma).Trim().Trim('"') : text;
    }

    /// <summary>
    /// Prefers a file in the install location that has the same name as one of the product's legacy
    /// launch paths. Otherwise it takes the first top-level exe that GetFiles returns.
    /// </summary>
    private static string FindExecutable(SoftwareProduct product, string installLocation)
    {
        if (string.IsNullOrWhiteSpace(installLocation) || !Directory.Exists(installLocation)) return "";
        foreach (string legacy in product.LegacyLaunchPaths)
        {
            string candidate = Path.Combine(installLocation, Path.GetFileName(legacy));
            if (File.Exists(candidate)) return candidate;
        }
        return Directory.GetFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly).FirstOrDefault() ?? "";
    }

    public void Dispose() => http.Dispose();

    /// <summary>
    /// The metadata file pairs the cached envelope with its ETag, source URL and trust-root hash.
    /// </summary>
    private string HttpMetadataPath => Path.Combine(policyCacheRoot, "release-policy-http.json");

    // Keep ETag responses bound to one pinned source, trust root, and exact local bytes.
    // The cache is accelerator state only: malformed, mixed, truncated, or rolled-back
    // cache pairs are discarded before RSA and full catalog validation proceeds.
    private async Task<SoftwareCatalog> LoadRemotePolicyAsync(CatalogSource source, string channel)
    {
        // Makes at most two round trips: the first may be conditional on the cached ETag, and a
        // 304 whose cache fails validation drops the cache and retries without an ETag. A 304 on
        // that second, unconditional request throws.
        var cached = TryReadHttpCache(source);
        for (int attempt = 0; attempt < 2; attempt++)
        {
            string requestUrl = source.ReleasePolicyUrl;
            using var response = await SendPolicyWithRetryAsync(requestUrl, cached?.ETag).ConfigureAwait(false);
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
            {
                var cachedResponse = cached ?? throw new InvalidDataException("更新源返回了无可用本地清单的 304 响应，请稍后重试。");
                try
                { 
                    // When a 304 carries an ETag, it must equal the cached one; a missing ETag on
                    // a 304 is accepted.
                    if (response.Headers.ETag != null && !response.Headers.ETag.Equals(cachedResponse.ETag))
                        throw new InvalidDataException("更新源返回的清单标识不一致。");
                    return ValidateAndBindRemotePolicy(cachedResponse.Envelope, source, channel);
                }
                catch (Exception error) when (IsInvalidHttpCache(error)) { cached = null; continue; }
            }
            // Any status other than 200 or 304, including redirects, fails without touching the
            // cache.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
                throw new InvalidOperationException("新版 CDN 更新策略暂不可用，请稍后重试。");
            string envelope = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var selected = ValidateAndBindRemotePolicy(envelope, source, channel);
            // Metadata is written only after the envelope has been verified, selected and bound,
            // using the snapshot's policy hash as the envelope digest.
            SaveHttpMetadata(source, selected.PolicySha256, response.Headers.ETag);
            return selected;
        }
        // Any newly transferred policy has already been fully selected and saved.
        // This fail-closed exit is reachable only after two invalid or rolled-back cache reads.
        throw new InvalidDataException("本地更新清单无法重新验证，请稍后重试。");
    }

    /// <summary>
    /// Tries up to three times, waiting 500 ms and then 1000 ms between tries. Only transport
    /// errors and timeouts are retried; any HTTP status is returned to the caller, which disposes
    /// the response.
    /// </summary>
    private async Task<HttpResponseMessage> SendPolicyWithRetryAsync(string url, System.Net.Http.Headers.EntityTagHeaderValue? etag)
    {
        for (int attempt = 1; ; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // no-cache asks intermediaries to revalidate, so a stale copy is not served without a
            // conditional check.
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            if (etag != null) request.Headers.IfNoneMatch.Add(etag);
            // Later attempts close the connection so the retry does not reuse a possibly broken
            // pooled connection.
            if (attempt > 1) request.Headers.ConnectionClose = true;
            try { return await http.SendAsync(request).ConfigureAwait(false); }
            catch (Exception error) when (error is HttpRequestException || error is TaskCanceledException)
            {
                if (attempt == 3)
                    throw new HttpRequestException("软件目录连接失败，已尝试 3 次；尚未开始安装。请重试或更换网络，并发送安装日志。现有软件和数据保留。", error);
                await Task.Delay(attempt * 500).ConfigureAwait(false);
            }
        }
    }

    private SoftwareCatalog ValidateAndBindRemotePolicy(string envelope, CatalogSource source, string channel)
    {
        var catalog = ReadPolicyCatalog(envelope, source, channel);
        ReleasePolicySnapshot.Bind(catalog, envelope, source, policyCacheRoot);
        return catalog;
    }

    /// <summary>
    /// Returns the cached envelope and ETag only when the metadata is at most 4096 bytes and
    /// matches the current source URL and trust-root hash. It must also carry a strong,
    /// non-wildcard ETag, and the envelope's hash must equal the stored one.
    /// </summary>
    private (string Envelope, System.Net.Http.Headers.EntityTagHeaderValue ETag)? TryReadHttpCache(CatalogSource source)
    {
        try
        {
            if (!File.Exists(HttpMetadataPath) || new FileInfo(HttpMetadataPath).Length > 4096) return null;
            var metadata = json.Deserialize<PolicyHttpMetadata>(File.ReadAllText(HttpMetadataPath, Encoding.UTF8));
            if (metadata == null || metadata.SourceUrl != source.ReleasePolicyUrl
                || metadata.TrustRootSha256 != ReleasePolicySnapshot.Hash(source.RsaPublicKeyXml)
                || !System.Net.Http.Headers.EntityTagHeaderValue.TryParse(metadata.ETag, out var etag)
                || etag.IsWeak || etag.Tag == "*") return null;
            string path = Path.Combine(policyCacheRoot, "release-policy-envelope.json");
            if (!File.Exists(path)) return null;
            string envelope = File.ReadAllText(path, Encoding.UTF8);
            return ReleasePolicySnapshot.Hash(envelope) == metadata.EnvelopeSha256 ? (envelope, etag) : null;
        }
        catch (Exception error) when (IsInvalidHttpCache(error)) { return null; }
    }

    private void SaveHttpMetadata(CatalogSource source, string digest, System.Net.Http.Headers.EntityTagHeaderValue? etag)
    {
        // A unique temporary name keeps concurrent writers from clobbering each other's partial
        // files before the swap.
        string temporary = HttpMetadataPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var metadata = new PolicyHttpMetadata
            {
                SourceUrl = source.ReleasePolicyUrl,
                TrustRootSha256 = ReleasePolicySnapshot.Hash(source.RsaPublicKeyXml),
                EnvelopeSha256 = digest,
                ETag = etag != null && !etag.IsWeak ? etag.ToString() : ""
            };
            File.WriteAllText(temporary, json.Serialize(metadata), new UTF8Encoding(false));
            // File.Replace swaps an existing file in one step; File.Move is used when no metadata
            // file exists yet.
            if (File.Exists(HttpMetadataPath)) File.Replace(temporary, HttpMetadataPath, null); else File.Move(temporary, HttpMetadataPath);
        }
        // Metadata is only an accelerator. Never let its write failure
        // discard a fully validated latest catalog.
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>
    /// Lists the exception types treated as a bad cache, for both reading the metadata and
    /// revalidating after a 304; any other type propagates.
    /// </summary>
    private static bool IsInvalidHttpCache(Exception error)
    {
        return error is InvalidDataException || error is IOException || error is UnauthorizedAccessException
            || error is ArgumentException || error is InvalidOperationException
            || error is FormatException || error is CryptographicException;
    }

    /// <summary>
    /// Serialized as the metadata file; every field must match on read or the cache pair is
    /// ignored.
    /// </summary>
    private sealed class PolicyHttpMetadata
    {
        public string SourceUrl { get; set; } = "";
        public string TrustRootSha256 { get; set; } = "";
        public string EnvelopeSha256 { get; set; } = "";
        public string ETag { get; set; } = "";
    }
}
