/*
 * Runs product maintenance from the command line: install, repair, rollback and uninstall of
 * catalog products, offline runtime bundle import, and a staged install of an integrated photo
 * package. Main first checks a fixed set of switches, then treats any other first argument as an
 * action with a product key as the second argument. For those actions it loads and validates a
 * catalog (a signed release policy for install, repair and rollback) and does the work while
 * holding an exclusive lock file for that product in the state root. Most caller-supplied paths
 * arrive as Base64-encoded UTF-8 and are decoded by the Read* helpers. Results go to the console,
 * the exit code (0 success, 1 usage, 2 failure, 3 products still installed) and an optional result
 * file written by WriteResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DalvoLor.Maintenance
{
    internal static class Program
    {
        /// <summary>
        /// Returns the process exit code. Any exception from any branch is caught at the bottom,
        /// logged, written out as a diagnostic and turned into exit code 2.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                // Unlike most switches below, this one is matched exactly and case-sensitively,
                // and only when it is the sole argument. Cleanup runs against the apps root with a
                // parameterless state store, for the two photo product keys in turn.
                if (args.Length == 1 && args[0] == "--cleanup-retired-photo")
                {
                    var cleanupEngine = new ProductTransactionEngine(PlatformLocations.AppsRoot,
                        new PlatformStateStore(), null, null, null);
                    cleanupEngine.CleanupRetiredPhotoVersions("photo-layout-tool");
                    cleanupEngine.CleanupRetiredPhotoVersions("photo-layout-tool-beta");
                    return 0;
                }

                // Extra arguments are allowed here so that --result or --result-b64 can send the
                // key=value report, one pair per line, to a file.
                if (args.Length >= 1 && args[0].Equals("--runtime-identity-report", StringComparison.OrdinalIgnoreCase))
                {
                    var report = string.Join(Environment.NewLine,
                        "identity=" + PlatformRuntimeIdentity.Key,
                        "programRoot=" + PlatformLocations.ProgramRoot,
                        "localPlatformRoot=" + PlatformLocations.LocalPlatformRoot,
                        "stateRoot=" + PlatformLocations.StateRoot,
                        "pipeName=" + SessionBrokerProtocol.PipeName);
                    WriteResult(args, report);
                    return 0;
                }

                // Only validates the shipped catalog.json and the legacy removal policy. A failure
                // in either throws and so ends with exit code 2.
                if (args.Length == 1 && args[0].Equals("--self-test", StringComparison.OrdinalIgnoreCase))
                {
                    ValidateCatalog(LoadCatalog("stable"));
                    LegacyProductRemoval.ValidateSafetyPolicy();
                    return 0;
                }

                // Writes the installed product keys to the result file, one per line. Exit code 3
                // tells the caller that at least one product is still installed; an empty list
                // returns 0.
                if (args.Length >= 1 && args[0].Equals("--check-platform-uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    var installed = PlatformUninstallGuard.InstalledProducts(new PlatformStateStore(PlatformLocations.StateRoot));
                    WriteResult(args, string.Join(Environment.NewLine, installed));
                    return installed.Length == 0 ? 0 : 3;
                }

                if (args.Length >= 1 && args[0].Equals("--uninstall-all-products", StringComparison.OrdinalIgnoreCase))
                {
                    UninstallAllProducts(args);
                    return 0;
                }

                // args[1] is a Base64 UTF-8 path. A malformed value throws FormatException, which
                // the catch below reports as exit code 2.
                if (args.Length >= 2 &&
                    args[0].Equals("--import-runtime-bundle", StringComparison.OrdinalIgnoreCase))
                {
                    var path = Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
                    var managedCatalog = ReadJson<CatalogSource>(
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog-source.json"));
                    // Only the enabled flag and the RSA public key are copied into a fresh
                    // CatalogSource. The importer verifies against the same key as the managed
                    // source, and every other source setting keeps its default.
                    var prerequisiteCatalog = new CatalogSource
                    {
                        Enabled = managedCatalog.Enabled,
                        RsaPublicKeyXml = managedCatalog.RsaPublicKeyXml
                    };
                    // The --photo-model-only flag may appear anywhere in args. This Contains call
                    // has no comparer, so the match is case-sensitive.
                    var inspection = args.Contains("--photo-model-only")
                        ? OfflineBundleImporter.ImportPhotoModel(path, prerequisiteCatalog)
                        : OfflineBundleImporter.Import(path, prerequisiteCatalog);
                    // Writes a result such as "bundleA 1.2.0 runtimePacks=3 prerequisites=1" from
                    // the inspection returned by either import path.
                    WriteResult(args, string.Format("{0} {1} runtimePacks={2} prerequisites={3}",
                        inspection.BundleId, inspection.Version, inspection.RuntimePackCount,
                        inspection.PrerequisiteCount));
                    return 0;
                }

                // All five integrated-photo switches share one handler, which branches on args[0]
                // to decide how far it goes. On success an empty result replaces whatever the
                // result file held before.
                if (args.Length >= 2 && (args[0].Equals("--install-integrated-photo", StringComparison.OrdinalIgnoreCase) ||
                    args[0].Equals("--check-integrated-photo", StringComparison.OrdinalIgnoreCase) ||
                    args[0].Equals("--prepare-integrated-photo", StringComparison.OrdinalIgnoreCase) ||
                    args[0].Equals("--ensure-integrated-prerequisites", StringComparison.OrdinalIgnoreCase) ||
                    args[0].Equals("--verify-integrated-inputs", StringComparison.OrdinalIgnoreCase)))
                {
                    InstallIntegratedPhoto(args);
                    WriteResult(args, "");
                    return 0;
                }

                // Every action below needs an action name and a product key. With fewer arguments,
                // usage is printed and 1 is returned.
                if (args.Length < 2)
                {
                    return Usage();
                }
                // Leading dashes are stripped and the case is folded, so "--Install", "-install"
                // and "install" all select the same action.
                string action = args[0].TrimStart('-').ToLowerInvariant();
                string productKey = PlatformStateStore.SafeProductKey(args[1]);
                // The user root is resolved from args with the main executable beside this host as
                // the reference. It is later used to validate the policy path and to find the
                // download cache.
                var userRoot = MaintenanceCallerContext.ResolvePlatformRoot(args,
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLor.exe"));
                // A font context is resolved only for the font manager product. For every other
                // product the engine receives null.
                var fontContext = productKey == "erp-font-manager"
                    ? MaintenanceCallerContext.ResolveFontContext(args,
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLor.exe"))
                    : null;
                // Install, repair and rollback must use the signed release policy given by
                // --release-policy-b64. Uninstall and uninstall-legacy read the local catalog.json
                // instead.
                var catalog = action == "install" || action == "repair" || action == "rollback"
                    ? LoadSignedReleasePolicy(args, ReadCatalogChannel(args), userRoot)
                    : LoadCatalog(ReadCatalogChannel(args));
                ValidateCatalog(catalog);
                // ValidateCatalog has already rejected duplicate keys, so SingleOrDefault cannot
                // throw for duplicates here. Only an unknown key reaches the null-coalescing
                // throw.
                var product = catalog.Products.SingleOrDefault(item =>
                    string.Equals(item.ProductKey, productKey, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("软件目录中不存在该产品。");
                // The state root comes from --state-root-b64 and is passed through
                // MaintenanceStateRootPolicy.Resolve even when the option is absent (an empty
                // path).
                var stateRoot = ReadStateRoot(args, "--state-root-b64");
                var stateStore = new PlatformStateStore(stateRoot);
                Directory.CreateDirectory(stateStore.StateRoot);
                // The lock file is opened with FileShare.None, so a second maintenance process for
                // the same product fails to open it and exits with code 2. The lock covers every
                // action inside the block, including rollback, uninstall and the usage fallback,
                // and is released when the block ends.
                using (new FileStream(stateStore.PathFor(productKey) + ".transaction-lock",
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    // The managed catalog source is read only for install and repair. Rollback and
                    // uninstall give the engine a null source.
                    var source = action == "install" || action == "repair"
                        ? ReadJson<CatalogSource>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog-source.json"))
                        : null;
                    var engine = new ProductTransactionEngine(ReadAppsRoot(args), stateStore,
                        null, fontContext, source);
                    var adapter = ProductLifecycleAdapterFactory.Create(product.LifecycleAdapter);
                    var migrationState = stateStore.Read(productKey);
                    // A migration shell left pending by an earlier run is finalized first, using
                    // the release proof of the recorded state. This happens before install, repair
                    // or rollback can change that state.
                    if ((action == "install" || action == "repair" || action == "rollback") &&
                        migrationState?.MigrationShellPending == true)
                    {
                        FinalizeMigrationShell(stateStore, ResolveMigrationProof(stateStore, migrationState, args));
                    }
                    if (action == "rollback")
                    {
                        // The state is read again because finalizing the migration shell above may
                        // have rewritten it.
                        var current = stateStore.Read(productKey)
                            ?? throw new InvalidDataException("软件尚未安装。");
                        var previous = current.RollbackState
                            ?? throw new InvalidOperationException(ProductRollback.UnavailableReason(current));
                        // The saved proof for the previous release ID is used when it exists;
                        // otherwise the caller's release policy file is used. ReleaseProofPath
                        // throws unless the ID is 64 hex characters.
                        var proof = ReleaseProofPath(stateStore, previous.ReleaseId);
                        var policyPath = File.Exists(proof)
                            ? proof
                            : ReadEncodedPath(args, "--release-policy-b64");
                        // Caps the proof at 32 MiB (33,554,432 bytes) before the whole file is
                        // read into memory.
                        if (new FileInfo(policyPath).Length > 32L * 1024 * 1024)
                        {
                            throw new InvalidDataException("恢复签名记录过大。");
                        }
                        var managedCatalog = ReadJson<CatalogSource>(
                            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog-source.json"));
                        // Rebuilds the previous product definition from the signed proof text,
                        // checked against the managed catalog source and the recorded previous
                        // state.
                        var previousProduct = ProductRollback.ReadPreviousProduct(
                            File.ReadAllText(policyPath), managedCatalog, previous);
                        // A recovery product is resolved only when the current state allows
                        // migration recovery; otherwise Restore receives null.
                        var recoveryProduct = ProductInstallationMigration.AllowsRecovery(current)
                            ? ResolveMigrationProof(stateStore, current, args)
                            : null;
                        // Restore receives a check delegate. The delegate reloads the signed
                        // policy and rejects the rollback when RequiredVersion returns a non-blank
                        // value for the previous state under the current product entry. Single
                        // throws if the reloaded policy no longer contains this key.
                        var restored = ProductRollback.Restore(stateStore, new RuntimePackStore(),
                            product, previousProduct,
                            () =>
                            {
                                var currentProducts = LoadSignedReleasePolicy(args, ReadCatalogChannel(args), userRoot).Products;
                                if (!string.IsNullOrWhiteSpace(MandatoryProductUpdateAdmission.RequiredVersion(
                                    currentProducts.Single(item => item.ProductKey == productKey), previous)))
                                {
                                    throw new InvalidOperationException("上一版不符合当前最低可运行版本。");
                                }
                            }, fontContext, recoveryProduct,
                            managedCatalog);
                        // When the restored state still has a migration shell pending, it is
                        // finalized with the previous product as proof, so the shell matches the
                        // version just restored.
                        if (restored.MigrationShellPending) FinalizeMigrationShell(stateStore, previousProduct);
                        WriteResult(args, "已恢复上一版，自动更新已暂停；手动更新后恢复自动更新。");
                        return 0;
                    }
                    if (action == "uninstall")
                    {
                        // The state is captured before Uninstall, so the recorded entries can
                        // still be retired afterwards from these values.
                        var previous = stateStore.Read(product.ProductKey);
                        engine.Uninstall(product, adapter);
                        if (LegacyProductRemoval.IsInstalled(product))
                        {
                            LegacyProductRemoval.Remove(product);
                        }
                        // Process plugins retire their application entries from the recorded
                        // state. For other products that are not platform plugins, the shortcut
                        // and registration are removed. In both branches the local-verification
                        // flag is true whenever the state root is not the production root.
                        if (previous != null && ProcessPluginContract.IsProcessPlugin(previous))
                        {
                            ProductShellEntries.RetireApplicationEntries(previous, AppDomain.CurrentDomain.BaseDirectory,
                                !MaintenanceStateRootPolicy.IsProductionRoot(stateRoot), "");
                        }
                        else if (!product.IsPlatformPlugin)
                        {
                            var localVerificationState = !MaintenanceStateRootPolicy.IsProductionRoot(stateRoot);
                            ShortcutManager.Remove(product.Name, product.ProductKey, localVerificationState, true);
                            ProductRegistrationManager.Remove(product.ProductKey, localVerificationState);
                        }
                        return 0;
                    }
                    if (action == "uninstall-legacy")
                    {
                        // Refuses to remove a legacy product that coexists independently of the
                        // platform. Otherwise the legacy install, its shortcut and its
                        // registration are removed with the default flags of those calls.
                        if (LegacyProductIdentity.CoexistsIndependently(product))
                        {
                            throw new InvalidOperationException(
                                "旧版证件照独立保留，平台不提供旧版卸载操作。");
                        }
                        LegacyProductRemoval.Remove(product);
                        ShortcutManager.Remove(product.Name, product.ProductKey);
                        ProductRegistrationManager.Remove(product.ProductKey);
                        return 0;
                    }
                    // Any action other than install or repair prints usage and returns 1, still
                    // inside the lock.
                    if (action != "install" && action != "repair")
                    {
                        return Usage();
                    }
                    // An install or repair carrying --automatic-software-update is refused before
                    // anything changes, so this path can only be used as a manual update.
                    if (args.Contains("--automatic-software-update", StringComparer.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("软件更新需要手动点击更新，本次未改动已安装软件。");
                    }
                    // The release ID must be present because it names the release proof file
                    // written below. ReleaseProofPath also requires it to be 64 hex characters.
                    if (string.IsNullOrWhiteSpace(product.ReleaseId))
                    {
                        throw new InvalidDataException("产品缺少不可变发布标识。");
                    }
                    if (!string.Equals(product.Status, "ready", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("该产品尚未完成平台接入。");
                    }

                    // The edition is the optional third argument. When it is absent, the empty
                    // string selects the route whose edition is empty, compared
                    // case-insensitively.
                    var edition = args.Length >= 3 ? args[2] : "";
                    var route = product.Routes.SingleOrDefault(item =>
                        string.Equals(item.Edition, edition, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException("没有找到当前系统的产品路线。");
                    if (!ProductRoutePolicy.IsSystemCompatible(route, PlatformSystemProfile.Current()))
                    {
                        throw new InvalidOperationException("该产品路线不支持当前系统版本或架构。");
                    }
                    // Every missing system prerequisite is collected before throwing, so a single
                    // error lists all of them.
                    var missingPrerequisites = new SystemPrerequisiteDetector().Check(
                        route.Prerequisites).Where(item => !item.IsSatisfied).ToArray();
                    if (missingPrerequisites.Length != 0)
                    {
                        throw new InvalidOperationException(
                            SystemPrerequisiteDetector.FormatMissing(missingPrerequisites));
                    }
                    // Archives are looked up in a downloads folder under the saved download cache
                    // root for this user.
                    var downloadsRoot = Path.Combine(
                        DownloadCacheLocation.ReadSavedRoot(userRoot),
                        "downloads");
                    // Maps component IDs to verified archive paths. Components of type content-v1,
                    // and components that can be reused from the installed state, get no entry.
                    // Add throws if a route lists the same component ID twice.
                    var archives = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var component in route.Components)
                    {
                        if (component.ArchiveType == "content-v1") continue;
                        // Archives are named by their lowercase hash: a component whose Sha256 is
                        // "AB12…" is expected at downloads\ab12….ygypkg.
                        var path = Path.Combine(downloadsRoot, component.Sha256.ToLowerInvariant() + ".ygypkg");
                        if (VerifiedComponentReuse.Find(component,
                            stateStore.Read(product.ProductKey)) != null)
                        {
                            continue;
                        }
                        // Throws if the archive is missing, has the wrong size or has the wrong
                        // hash, so nothing is installed from an unverified file.
                        ValidateArchive(component, path);
                        archives.Add(component.ComponentId, path);
                    }
                    var options = ReadLifecycleOptions(args);
                    var previousState = stateStore.Read(product.ProductKey);
                    // The optional takeover root from --replace-state-root-b64 is empty when the
                    // option is absent. In that case the takeover block below is skipped.
                    var replacedStateRoot = ReadOptionalStateRoot(args, "--replace-state-root-b64");
                    // A shape migration and a takeover of another install identity cannot be done
                    // in one run.
                    if (ProductInstallationMigration.ChangesShape(product, previousState)
                        && !string.IsNullOrWhiteSpace(replacedStateRoot))
                    {
                        throw new InvalidOperationException(
                            "安装形态迁移不能同时接管另一套安装身份，请分别处理。");
                    }
                    // Only a shape migration needs the previous release's product definition. It
                    // comes from the saved proof or from the caller's policy file.
                    var migrationProduct = ProductInstallationMigration.ChangesShape(product, previousState)
                        ? ResolveMigrationProof(stateStore, previousState, args) : null;
                    // The caller's policy text is saved atomically as the proof for the new
                    // release before installing. A later rollback or migration to this release can
                    // then find it under release-proofs.
                    var releasePolicy = File.ReadAllText(ReadEncodedPath(args, "--release-policy-b64"));
                    CatalogSecurity.WriteEnvelopeAtomically(
                        ReleaseProofPath(stateStore, product.ReleaseId), releasePolicy);
                    // If the previous release has no saved proof, the current policy is stored as
                    // its proof only when ReadPreviousProduct accepts it for that state. An
                    // InvalidDataException means the policy does not cover that release, and the
                    // install goes on without writing a proof.
                    if (!string.IsNullOrWhiteSpace(previousState?.ReleaseId)
                        && !File.Exists(ReleaseProofPath(stateStore, previousState.ReleaseId)))
                    {
                        var managedCatalog = ReadJson<CatalogSource>(
                            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog-source.json"));
                        try
                        {
                            ProductRollback.ReadPreviousProduct(releasePolicy, managedCatalog,
                                previousState);
                            CatalogSecurity.WriteEnvelopeAtomically(
                                ReleaseProofPath(stateStore,
                                    previousState.ReleaseId), releasePolicy);
                        }
                        catch (InvalidDataException)
                        {
                        }
                    }
                    var admit = args.Contains("--automatic-software-update", StringComparer.OrdinalIgnoreCase)
                        ? (Action)(() =>
                        {
                            if (previousState == null
                                || (stateStore.Read(product.ProductKey)?.AutomaticUpdatesPaused ?? false)
                                || product.LifecycleAdapter == "coreldraw-addon-v1"
                                || PlatformUpdateGuard.HasRunningProductProcesses(
                                    new[] { previousState.ActiveVersionDirectory }, null))
                            {
                                throw new InvalidOperationException("软件已启动或需要人工确认，自动更新已暂缓。");
                            }
                        }) : null;
                    if (admit != null) admit();
                    // Only newly verified archives are passed to the engine. The migration product
                    // is null unless the installation shape changes.
                    var installed = engine.Install(product, route, archives, null,
                        adapter, options, downloadsRoot, admit, migrationProduct);
                    // After a shape migration, the shell entries are finalized for the new
                    // product. Otherwise, process plugins retire their old application entries,
                    // and the previous product name lets entries under that name be found.
                    if (installed.InstallationMigration != null)
                    {
                        FinalizeMigrationShell(stateStore, product);
                    }
                    else if (product.IsProcessPlugin)
                    {
                        ProductShellEntries.RetireApplicationEntries(installed,
                            AppDomain.CurrentDomain.BaseDirectory,
                            PlatformRuntimeIdentity.IsLocalVerification,
                            previousState?.ProductName ?? "");
                    }
                    // A takeover is allowed only for products whose lifecycle adapter is "none".
                    // If the replaced root records this product, it is uninstalled there from the
                    // production apps root, and its shortcut and registration are removed with
                    // non-local flags.
                    if (!string.IsNullOrWhiteSpace(replacedStateRoot))
                    {
                        if (!string.Equals(product.LifecycleAdapter, "none", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException("该插件不允许跨安装身份接管。");
                        }
                        var oldStore = new PlatformStateStore(replacedStateRoot);
                        if (oldStore.Read(product.ProductKey) != null)
                        {
                            new ProductTransactionEngine(PlatformLocations.ProductionAppsRoot,
                                oldStore, null, fontContext, null).Uninstall(product, null);
                            ShortcutManager.Remove(product.Name, product.ProductKey, false, false);
                            ProductRegistrationManager.Remove(product.ProductKey, false);
                        }
                    }
                    // Skipped after a shape migration, where FinalizeMigrationShell above has
                    // already handled the shell entries.
                    if (installed.InstallationMigration == null && LegacyProductRemoval.IsInstalled(product))
                    {
                        // Hide the superseded entry only after the replacement is proven usable.
                        LegacyProductRemoval.Remove(product);
                    }
                    if (installed.InstallationMigration == null)
                    {
                        // Standalone applications require the launcher executable. The shortcut
                        // runs the launcher with "--product <key>" and takes its icon from the
                        // product executable. The last flag is false only for the addon lifecycle
                        // adapter.
                        if (ProductRegistrationManager.IsStandaloneApplication(product))
                        {
                            var launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                "DalvoLorLauncher.exe");
                            if (!File.Exists(launcher))
                            {
                                throw new FileNotFoundException("缺少示例平台统一启动代理。", launcher);
                            }
                            string iconPath = ProductTransactionEngine.ResolveExecutable(installed);
                            ShortcutManager.Create(product.Name, launcher,
                                "--product " + product.ProductKey, iconPath,
                                !string.Equals(product.LifecycleAdapter, "coreldraw-addon-v1",
                                    StringComparison.OrdinalIgnoreCase));
                            ProductRegistrationManager.Register(product, installed,
                                Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                    "DalvoLorMaintenance.exe"));
                        }
                        else
                        {
                            // Applications that are not standalone lose any platform shortcut and
                            // registration. A desktop shortcut to the launcher is then created by
                            // default or only refreshed, depending on the product's registration
                            // policy.
                            ShortcutManager.Remove(product.Name, product.ProductKey,
                                PlatformRuntimeIdentity.IsLocalVerification, false);
                            ProductRegistrationManager.Remove(product.ProductKey);
                            if (!string.IsNullOrWhiteSpace(installed.EntryRelativePath))
                            {
                                // A FileNotFoundException while resolving the entry or writing the
                                // desktop shortcut is swallowed, so the install still reports
                                // success without that shortcut.
                                try
                                {
                                    var entry = DesktopShortcutFinalization.ResolveEntry(installed);
                                    if (!string.IsNullOrEmpty(entry))
                                    {
                                        var launcher = Path.Combine(
                                            AppDomain.CurrentDomain.BaseDirectory,
                                            "DalvoLorLauncher.exe");
                                        if (ProductRegistrationManager.CreatesDefaultDesktopShortcut(product))
                                        {
                                            ProductDesktopShortcutManager.CreateDefault(product.Name,
                                                launcher, "--product " + product.ProductKey, entry);
                                        }
                                        else
                                        {
                                            ProductDesktopShortcutManager.RefreshIfPresent(product.Name,
                                                launcher, "--product " + product.ProductKey, entry);
                                        }
                                    }
                                }
                                catch (FileNotFoundException)
                                {
                                }
                            }
                        }
                    }
                    // Prints a line such as "photo-layout-tool 2.1.0 installed" to stdout, then
                    // writes an empty result file.
                    Console.WriteLine(installed.ProductKey + " " + installed.Version + " installed");
                    WriteResult(args, "");
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // The action is derived the same way as at the top of Main. The product key is
                // left blank for import-runtime-bundle because args[1] holds a Base64 path there.
                var action = args.Length == 0 ? "unknown" : args[0].TrimStart('-').ToLowerInvariant();
                var productKey = args.Length < 2 || action == "import-runtime-bundle"
                    ? "" : args[1];
                PlatformDiagnosticLog.WriteMachine("maintenance-operation-failed", "dispatch",
                    action, productKey, ex);
                var diagnostic = ErrorDiagnostic.From(ex, "INSTALL", action, "maintenance");
                Console.Error.WriteLine(diagnostic.ToString());
                // The --diagnostic-result-json flag is matched case-sensitively. It switches the
                // result file to the diagnostic's maintenance result form instead of its text
                // form.
                WriteResult(args, args.Contains("--diagnostic-result-json")
                    ? diagnostic.MaintenanceResult() : diagnostic.ToString());
                return 2;
            }
        }

        /// <summary>
        /// Uninstalls every product recorded in the production state root. Catalog entries are
        /// matched first, and the run stops before any removal if an installed product with an
        /// adapter other than "none" is missing from the catalog. Each product is then removed
        /// under its own lock file, and its user data is optionally cleared.
        /// </summary>
        private static void UninstallAllProducts(string[] args)
        {
            var store = new PlatformStateStore(PlatformLocations.StateRoot);
            var installedStates = PlatformUninstallGuard.InstalledStates(store);
            var catalog = LoadCatalog("stable");
            ValidateCatalog(catalog);
            // The products array is index-aligned with installedStates. An entry is null when the
            // catalog has no product with that key.
            var products = installedStates.Select(state => catalog.Products.SingleOrDefault(product =>
                string.Equals(product.ProductKey, state.ProductKey, StringComparison.OrdinalIgnoreCase))).ToArray();
            for (int i = 0; i < installedStates.Length; i++)
            {
                if (products[i] == null && !string.Equals(installedStates[i].LifecycleAdapter, "none", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("软件目录缺少需要适配器的已安装产品：" + installedStates[i].ProductKey);
                }
            }
            // Clearing user data requires both --roaming-root and --local-root. Their values are
            // plain paths, not Base64.
            var clearUserData = args.Contains("--clear-user-data", StringComparer.OrdinalIgnoreCase);
            var roamingRoot = clearUserData ? ReadRequiredOption(args, "--roaming-root") : "";
            var localRoot = clearUserData ? ReadRequiredOption(args, "--local-root") : "";
            if (clearUserData)
            {
                // Both roots must be the Roaming and Local folders of one AppData folder. For
                // example, C:\Users\x\AppData\Roaming with C:\Users\x\AppData\Local passes, while
                // roots under two different users fail on the parent comparison.
                var roaming = new DirectoryInfo(Path.GetFullPath(roamingRoot));
                var local = new DirectoryInfo(Path.GetFullPath(localRoot));
                if (!string.Equals(roaming.Name, "Roaming", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(local.Name, "Local", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(roaming.Parent?.FullName, local.Parent?.FullName, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(roaming.Parent?.Name, "AppData", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("用户数据目录不属于同一个 Windows 用户。 ");
                }
            }
            // A font context is resolved only when the font manager is among the installed
            // products.
            var fontContext = installedStates.Any(state => state.ProductKey == "erp-font-manager")
                ? MaintenanceCallerContext.ResolveFontContext(args,
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLor.exe")) : null;
            var engine = new ProductTransactionEngine(PlatformLocations.AppsRoot, store,
                null, fontContext, null);
            for (int i = 0; i < installedStates.Length; i++)
            {
                var state = installedStates[i];
                var product = products[i];
                // Uses the same lock file name as single-product maintenance in Main, so a
                // concurrent run for the same product makes this loop throw and stop.
                using (new FileStream(store.PathFor(state.ProductKey) + ".transaction-lock",
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    // A product missing from the catalog is removed by key alone, without a
                    // lifecycle adapter.
                    if (product == null) engine.Uninstall(state.ProductKey);
                    else
                    {
                        engine.Uninstall(product, ProductLifecycleAdapterFactory.Create(product.LifecycleAdapter));
                        if (LegacyProductRemoval.IsInstalled(product))
                        {
                            LegacyProductRemoval.Remove(product);
                        }
                    }
                    // Entry cleanup follows the recorded state rather than the catalog: process
                    // plugins retire their entries, and only products whose installation kind is
                    // not platform-plugin lose a shortcut and registration.
                    if (ProcessPluginContract.IsProcessPlugin(state))
                    {
                        ProductShellEntries.RetireApplicationEntries(state,
                            AppDomain.CurrentDomain.BaseDirectory, false, "");
                    }
                    else if (!string.Equals(state.InstallationKind, "platform-plugin", StringComparison.OrdinalIgnoreCase))
                    {
                        ShortcutManager.Remove(state.ProductName, state.ProductKey, false, true);
                        ProductRegistrationManager.Remove(state.ProductKey, false);
                    }
                    // User data is cleared only for product keys that ProductUserDataCleanup
                    // reports as supported; data of other products stays.
                    if (clearUserData && ProductUserDataCleanup.IsSupported(state.ProductKey))
                    {
                        ProductUserDataCleanup.Clean(state.ProductKey, roamingRoot, localRoot);
                    }
                }
            }
            WriteResult(args, "已卸载全部已安装软件。" +
                (clearUserData ? "已清理支持安全清理的应用数据；未登记范围保留。" : "用户数据已保留。"));
        }

        /// <summary>
        /// Finds the option case-insensitively and returns the next argument as-is. Throws when the
        /// option is absent, is the last argument, or is followed by a blank value.
        /// </summary>
        private static string ReadRequiredOption(string[] args, string name)
        {
            var index = Array.FindIndex(args,
                argument => string.Equals(argument, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0 || index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]))
            {
                throw new InvalidDataException("缺少用户数据目录：" + name);
            }
            return args[index + 1];
        }

        /// <summary>
        /// Each integrated-photo switch stops at a later stage: verify-inputs after input
        /// verification, ensure-prerequisites after installing system prerequisites, check after
        /// transition validation, and prepare after closing running processes. Install goes on to
        /// import bundles and install the main product plus an optional companion product.
        /// </summary>
        private static void InstallIntegratedPhoto(string[] args)
        {
            // With --integrated-path-plain (case-sensitive), args[1] is taken as a plain path;
            // otherwise it is decoded from Base64 UTF-8.
            var integratedPath = args.Any(a => a == "--integrated-path-plain")
                ? args[1] : Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
            var source = ReadJson<CatalogSource>(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog-source.json"));
            // The plan is loaded with the host's assembly version, or "0.0.0" when the version is
            // unavailable.
            var plan = IntegratedPhotoInstallPlan.Load(integratedPath, source,
                typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0");
            if (args[0].Equals("--verify-integrated-inputs", StringComparison.OrdinalIgnoreCase))
            {
                plan.VerifyInputs();
                return;
            }
            if (!ProductRoutePolicy.IsSystemCompatible(plan.Route, PlatformSystemProfile.Current()))
            {
                throw new InvalidOperationException(
                    "此整合包不支持当前 Windows 版本或架构，请下载对应系统的安装包。");
            }
            plan.VerifyInputs();

            // The main route's prerequisites are combined with those of the optional companion
            // route. When no companion route exists, an empty list is added.
            var requirements = plan.Route.Prerequisites
                .Concat(plan.CdrRoute?.Prerequisites ?? new List<SystemPrerequisiteRequirement>()).ToArray();
            if (args[0].Equals("--ensure-integrated-prerequisites", StringComparison.OrdinalIgnoreCase))
            {
                // The asynchronous installer is run synchronously, printing each progress step as
                // "label · detail". RevalidateSelection then runs against the updated system.
                new SystemPrerequisiteInstaller().InstallAsync(requirements,
                    new Progress<InstallProgressInfo>(p => Console.WriteLine(p.Label + " · " + p.Detail)),
                    System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                plan.RevalidateSelection();
                return;
            }
            // Missing prerequisites are listed one per line with their display name and install
            // URI.
            var prerequisites = new SystemPrerequisiteDetector().Check(requirements)
                .Where(c => !c.IsSatisfied).ToArray();
            if (prerequisites.Length != 0)
            {
                throw new InvalidOperationException("以下微软运行组件尚未就绪，请使用安装向导自动补齐后继续：" +
                    Environment.NewLine + string.Join(Environment.NewLine,
                    prerequisites.Select(c => c.Definition.DisplayName + "：" + c.Definition.InstallUri)));
            }
            var stateStore = new PlatformStateStore(PlatformLocations.StateRoot);
            // The plan's product must be an allowed transition from whatever state is currently
            // recorded, including no state at all.
            ReleasePolicy.ValidateTransition(plan.Product, stateStore.Read(plan.Product.ProductKey));
            plan.VerifyInputs();
            if (args[0].Equals("--check-integrated-photo", StringComparison.OrdinalIgnoreCase)) return;
            if (args[0].Equals("--prepare-integrated-photo", StringComparison.OrdinalIgnoreCase))
            {
                // --platform-root is matched case-sensitively and must be followed by a rooted
                // path.
                var rootIndex = Array.IndexOf(args, "--platform-root");
                if (rootIndex < 0 || rootIndex + 1 >= args.Length || !Path.IsPathRooted(args[rootIndex + 1]))
                {
                    throw new InvalidOperationException("缺少安装目标目录。");
                }
                var state = stateStore.Read(plan.Product.ProductKey);
                var additionalRoots = new List<string>();
                // Processes are closed in the product folder under the current apps root, and also
                // under the recorded installation root and previous installation root when those
                // are set. The platform's main executable under --platform-root is passed with
                // them.
                foreach (var root in new[] { state?.InstallationRoot, state?.PreviousInstallationRoot })
                {
                    if (!string.IsNullOrWhiteSpace(root)) additionalRoots.Add(Path.Combine(root, plan.Product.ProductKey));
                }
                PlatformUpdateGuard.CloseProcessesForInstall(new[]
                {
                    Path.Combine(new InstallLocationSettings(null).LoadAppsRoot(), plan.Product.ProductKey)
                }.Concat(additionalRoots), Path.Combine(args[rootIndex + 1], "DalvoLor.exe"));
                return;
            }

            // The launcher is checked before any bundle is imported, so a missing launcher fails
            // without changing the runtime pack store.
            var launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLorLauncher.exe");
            if (!File.Exists(launcher))
            {
                throw new FileNotFoundException("缺少示例平台统一启动代理。", launcher);
            }
            // Bundles are imported into the runtime pack store that the engine receives. No
            // archives are passed, because components come from plan.ObjectsRoot, and
            // RevalidateSelection goes in the position Main uses for its admission check.
            var store = new RuntimePackStore();
            plan.ImportBundles(store);
            var engine = new ProductTransactionEngine(new InstallLocationSettings(null).LoadAppsRoot(), stateStore, store,
                null, source);
            var activated = engine.Install(plan.Product, plan.Route, new Dictionary<string, string>(),
                null, null, null, plan.ObjectsRoot, plan.RevalidateSelection);
            var executable = ProductTransactionEngine.ResolveExecutable(activated);
            // Standalone applications get a launcher shortcut; other products get a default
            // desktop shortcut only when their policy asks for one. Registration happens in either
            // case.
            if (ProductRegistrationManager.IsStandaloneApplication(plan.Product))
            {
                ShortcutManager.Create(plan.Product.Name, launcher,
                    "--product " + plan.Product.ProductKey, executable);
            }
            else if (ProductRegistrationManager.CreatesDefaultDesktopShortcut(plan.Product))
            {
                ProductDesktopShortcutManager.CreateDefault(plan.Product.Name, launcher,
                    "--product " + plan.Product.ProductKey, executable);
            }
            ProductRegistrationManager.Register(plan.Product, activated,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLorMaintenance.exe"));
            // The companion product is installed only when both its product and route are present.
            // It uses the same engine and objects root as the main product.
            if (plan.CdrProduct != null && plan.CdrRoute != null)
            {
                var cdrActivated = engine.Install(plan.CdrProduct, plan.CdrRoute,
                    new Dictionary<string, string>(), null, null, null, plan.ObjectsRoot, plan.RevalidateSelection);
                var cdrExecutable = ProductTransactionEngine.ResolveExecutable(cdrActivated);
                if (ProductRegistrationManager.CreatesDefaultDesktopShortcut(plan.CdrProduct))
                {
                    ProductDesktopShortcutManager.CreateDefault(plan.CdrProduct.Name, launcher,
                        "--product " + plan.CdrProduct.ProductKey, cdrExecutable);
                }
                ProductRegistrationManager.Register(plan.CdrProduct, cdrActivated,
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLorMaintenance.exe"));
            }
        }

        /// <summary>
        /// Requires a policy path that lies where the user root allows and is at most 32 MiB. It
        /// verifies the signature with the managed source's settings, deserializes the signed
        /// payload, and checks an optional caller-supplied hash. Then it selects the channel's
        /// catalog, passing along the hash and the host version.
        /// </summary>
        private static SoftwareCatalog LoadSignedReleasePolicy(string[] args, string channel,
            string userRoot)
        {
            var policyPath = ReadEncodedPath(args, "--release-policy-b64");
            if (string.IsNullOrEmpty(policyPath))
            {
                throw new InvalidOperationException("安装和修复必须使用已验签的新版 CDN 更新策略。");
            }
            MaintenanceCallerContext.ValidatePolicyPath(policyPath, userRoot);
            const int maximumPolicyBytes = 32 * 1024 * 1024;
            if (new FileInfo(policyPath).Length > maximumPolicyBytes)
            {
                throw new InvalidDataException("更新策略文件过大。");
            }
            var text = File.ReadAllText(policyPath);
            var source = ReadJson<CatalogSource>(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog-source.json"));
            var payload = CatalogSecurity.VerifyPayload(text, source);
            var serializer = new JavaScriptSerializer { MaxJsonLength = maximumPolicyBytes };
            var policy = serializer.Deserialize<ReleasePolicy>(payload)
                ?? throw new InvalidDataException("统一发布策略正文无效。");
            using (var sha = SHA256.Create())
            {
                // The hash covers the text as read and re-encoded as UTF-8 without a BOM, so a
                // file saved with a BOM hashes differently from its raw bytes. For example, bytes
                // 0xAB 0x01 become "ab01" once the dashes are removed and the text is lowercased.
                var actualSha = BitConverter.ToString(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
                // The --release-policy-sha256 option is matched case-sensitively. When it is
                // absent, no comparison is made; when it is present without a value or with a
                // different hash, maintenance stops.
                var expectedIndex = Array.FindIndex(args,
                    item => item == "--release-policy-sha256");
                if (expectedIndex >= 0)
                {
                    if (expectedIndex + 1 >= args.Length ||
                        !string.Equals(args[expectedIndex + 1], actualSha,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException(
                            "更新策略与已确认的软件列表不一致，已停止维护。请刷新软件列表后重试。");
                    }
                }
                return policy.Select(channel, actualSha,
                    typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0");
            }
        }

        /// <summary>
        /// Accepts only a 64-character hex ID, the length of a SHA-256 hex string, and lowercases
        /// it. "ABC…" and "abc…" therefore map to the same proof file in the state root's
        /// release-proofs folder.
        /// </summary>
        private static string ReleaseProofPath(PlatformStateStore store, string releaseId)
        {
            if (releaseId.Length != 64 ||
                releaseId.Any(character => !Uri.IsHexDigit(character)))
            {
                throw new InvalidDataException("恢复发布标识无效。");
            }
            return Path.Combine(store.StateRoot, "release-proofs",
                releaseId.ToLowerInvariant() + ".json");
        }

        /// <summary>
        /// Reads catalog.json from the host's base directory.
        /// </summary>
        private static SoftwareCatalog LoadCatalog(string channel = "stable")
        {
            return CatalogFile.Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json"));
        }

        /// <summary>
        /// Only "test" (in any case) selects the test channel. A missing value, or any other value
        /// such as "beta", gives "stable".
        /// </summary>
        private static string ReadCatalogChannel(string[] args)
        {
            var index = Array.FindIndex(args,
                item => string.Equals(item, "--catalog-channel", StringComparison.OrdinalIgnoreCase));
            if (index < 0 || index + 1 >= args.Length) return "stable";
            return string.Equals(args[index + 1], "test", StringComparison.OrdinalIgnoreCase) ? "test" : "stable";
        }

        /// <summary>
        /// Caps the serializer at 4 MiB of JSON (4,194,304 characters). A document that
        /// deserializes to null, such as the text "null", throws instead of returning null.
        /// </summary>
        private static T ReadJson<T>(string path)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
            var value = serializer.Deserialize<T>(File.ReadAllText(path));
            if (value == null)
            {
                throw new InvalidDataException("无法读取软件目录配置。");
            }
            return value;
        }

        /// <summary>
        /// Rejects any schema other than version 2. Product keys, pack IDs and per-route
        /// prerequisite IDs must be unique ignoring case, so "Foo" and "foo" count as duplicates.
        /// Then each pack, route, prerequisite and product is validated, followed by the
        /// catalog-wide prerequisite policy.
        /// </summary>
        private static void ValidateCatalog(SoftwareCatalog catalog)
        {
            if (catalog.SchemaVersion != 2)
            {
                throw new InvalidDataException("维护宿主只接受 schema v2 软件目录。");
            }
            if (catalog.Products.Select(item => item.ProductKey)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != catalog.Products.Count)
            {
                throw new InvalidDataException("软件目录包含重复产品标识。");
            }
            if (catalog.RuntimePacks.Select(item => item.PackId)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != catalog.RuntimePacks.Count)
            {
                throw new InvalidDataException("软件目录包含重复共享内核标识。");
            }
            foreach (var pack in catalog.RuntimePacks)
            {
                RuntimePackReleasePolicy.Validate(pack);
            }
            foreach (var route in catalog.Products.SelectMany(item => item.Routes))
            {
                ProductRoutePolicy.ValidateRuntimePackContract(route);
                if (route.Prerequisites.Select(item => item.Id)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count() != route.Prerequisites.Count)
                {
                    throw new InvalidDataException("软件目录包含重复系统组件要求。");
                }
                foreach (var requirement in route.Prerequisites)
                {
                    SystemPrerequisiteCatalog.Validate(requirement);
                }
            }
            foreach (var product in catalog.Products)
            {
                ProductLifecycleAdapterFactory.ValidateProduct(product);
            }
            ProductPrerequisitePolicy.Validate(catalog);
        }

        /// <summary>
        /// The size is checked before hashing, so a file of the wrong length is rejected without
        /// being read. The hash comparison ignores case, so a catalog hash in uppercase still
        /// matches.
        /// </summary>
        private static void ValidateArchive(ProductComponent component, string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("组件 " + component.ComponentId + " 尚未下载。", path);
            }
            var info = new FileInfo(path);
            if (info.Length != component.SizeBytes)
            {
                throw new InvalidDataException("组件 " + component.ComponentId + " 长度不正确。");
            }
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(actual, component.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("组件 " + component.ComponentId + " SHA-256 不正确。");
                }
            }
        }

        /// <summary>
        /// Prints the supported forms to stderr and returns exit code 1.
        /// </summary>
        private static int Usage()
        {
            Console.Error.WriteLine("Usage: DalvoLorMaintenance --install|--repair <productKey> <edition> | --uninstall|--uninstall-legacy <productKey> | --import-runtime-bundle <path-b64>");
            return 1;
        }

        /// <summary>
        /// The target ID must be the expected prefix followed by 1 to 80 letters, digits or
        /// hyphens, ignoring case. The force-close flag is accepted only together with a target ID.
        /// </summary>
        private static Dictionary<string, string> ReadLifecycleOptions(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var targetIndex = Array.FindIndex(args,
                item => item.Equals("--coreldraw-target-id", StringComparison.OrdinalIgnoreCase));
            if (targetIndex >= 0)
            {
                if (targetIndex + 1 >= args.Length ||
                    !System.Text.RegularExpressions.Regex.IsMatch(args[targetIndex + 1],
                        "^coreldraw-[a-z0-9-]{1,80}$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    throw new InvalidDataException("CorelDRAW 版本选择参数无效。");
                }
                options["coreldraw-target-id"] = args[targetIndex + 1];
            }
            if (args.Any(item => item.Equals("--force-close-coreldraw",
                StringComparison.OrdinalIgnoreCase)))
            {
                if (targetIndex < 0) throw new InvalidDataException("强制关闭 CorelDRAW 必须同时指定目标版本。");
                options["force-close-coreldraw"] = "true";
            }
            return options;
        }

        /// <summary>
        /// Without --apps-root-b64, the saved apps root setting is used. With the option, the value
        /// is decoded and normalized, and a missing value throws.
        /// </summary>
        private static string ReadAppsRoot(string[] args)
        {
            var index = Array.FindIndex(args,
                item => item.Equals("--apps-root-b64", StringComparison.OrdinalIgnoreCase));
            if (index < 0) return new InstallLocationSettings(null).LoadAppsRoot();
            if (index + 1 >= args.Length) throw new InvalidDataException("缺少软件安装位置参数。");
            return InstallLocationSettings.NormalizeAppsRoot(
                Encoding.UTF8.GetString(Convert.FromBase64String(args[index + 1])));
        }

        /// <summary>
        /// Even when the option is absent, the empty path is passed through
        /// MaintenanceStateRootPolicy.Resolve, which decides the root.
        /// </summary>
        private static string ReadStateRoot(string[] args,
            string optionName = "--state-root-b64")
        {
            return MaintenanceStateRootPolicy.Resolve(ReadEncodedPath(args, optionName));
        }

        /// <summary>
        /// Unlike ReadStateRoot, an absent or blank option returns "" without calling the policy.
        /// </summary>
        private static string ReadOptionalStateRoot(string[] args, string optionName)
        {
            var path = ReadEncodedPath(args, optionName);
            return string.IsNullOrWhiteSpace(path)
                ? "" : MaintenanceStateRootPolicy.Resolve(path);
        }

        /// <summary>
        /// Prefers the saved proof for the state's release ID and falls back to the caller's
        /// --release-policy-b64 file. Both are capped at 32 MiB before being read.
        /// </summary>
        private static SoftwareProduct ResolveMigrationProof(PlatformStateStore stateStore,
            PlatformProductState proofState, string[] args)
        {
            var path = ReleaseProofPath(stateStore, proofState.ReleaseId);
            if (!File.Exists(path)) path = ReadEncodedPath(args, "--release-policy-b64");
            if (new FileInfo(path).Length > 32L * 1024 * 1024)
            {
                throw new InvalidDataException("恢复签名记录过大。");
            }
            var managedCatalog = ReadJson<CatalogSource>(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog-source.json"));
            return ProductRollback.ReadPreviousProduct(File.ReadAllText(path),
                managedCatalog, proofState);
        }

        /// <summary>
        /// Finalizes the migration shell and hands the entry work to ProductShellEntries with the
        /// proof product and the host's base directory.
        /// </summary>
        private static void FinalizeMigrationShell(PlatformStateStore stateStore, SoftwareProduct proof)
        {
            ProductInstallationMigration.FinalizeShell(stateStore, proof, state =>
                ProductShellEntries.FinalizeMigration(state, proof,
                    AppDomain.CurrentDomain.BaseDirectory,
                    PlatformRuntimeIdentity.IsLocalVerification));
        }

        /// <summary>
        /// Returns "" when the option is absent and throws when it is the last argument. A
        /// malformed Base64 value throws FormatException.
        /// </summary>
        private static string ReadEncodedPath(string[] args, string optionName)
        {
            var index = Array.FindIndex(args,
                item => item.Equals(optionName, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return "";
            if (index + 1 >= args.Length) throw new InvalidDataException("缺少软件安装状态位置参数。");
            return Encoding.UTF8.GetString(Convert.FromBase64String(args[index + 1]));
        }

        /// <summary>
        /// --result wins over --result-b64 when both are given. The plain path is written in the
        /// system default encoding and the Base64 path in UTF-8 without a BOM. Every exception is
        /// swallowed, so writing the result never changes the exit code.
        /// </summary>
        private static void WriteResult(string[] args, string message)
        {
            try
            {
                var pathIndex = Array.FindIndex(args,
                    item => item.Equals("--result", StringComparison.OrdinalIgnoreCase));
                if (pathIndex >= 0 && pathIndex + 1 < args.Length)
                {
                    File.WriteAllText(args[pathIndex + 1], message ?? "", Encoding.Default);
                    return;
                }
                var index = Array.FindIndex(args,
                    item => item.Equals("--result-b64", StringComparison.OrdinalIgnoreCase));
                if (index < 0 || index + 1 >= args.Length) return;
                File.WriteAllText(Encoding.UTF8.GetString(Convert.FromBase64String(args[index + 1])), message ?? "", new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }
}
