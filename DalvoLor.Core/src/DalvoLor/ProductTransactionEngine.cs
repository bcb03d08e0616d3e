/*
 * Installs, uninstalls and prunes versioned product folders and keeps each product's state record
 * in step with them. Install checks the route and the prior state, builds the new version in a
 * hidden staging folder from zip archives, files reused from the previous version or cached
 * content, and checks and health-runs the entry. It then renames staging to its final name, waits
 * for the old version to exit and writes the new state; a failure before that write removes the
 * new folders. Uninstall gathers the version folders the state names, deletes the state, then the
 * folders. The cleanup methods re-read state before each deletion and drop ledger entries only
 * after their folders are gone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public sealed class ProductTransactionEngine
    {
        /// <summary>
        /// Full path fixed at construction. It is the default parent for product folders, and its
        /// own parent holds the sibling Plugins folder used for platform plugins.
        /// </summary>
        private readonly string appsRoot;
        /// <summary>
        /// Source and sink of per-product state records. Install writes here only after the new
        /// version has been moved into place and the old one has closed.
        /// </summary>
        private readonly PlatformStateStore stateStore;
        private readonly RuntimePackStore runtimePackStore;
        private readonly FontMaintenanceContext fontContext;
        /// <summary>
        /// Passed on to migration-source holding and copied-runtime acquisition; may be null.
        /// </summary>
        private readonly CatalogSource runtimeTrust;
        /// <summary>
        /// When set, receives each phase's stage name, phase milliseconds and total milliseconds in
        /// place of the diagnostic log entry; see ReportInstallTiming.
        /// </summary>
        internal Action<string, long, long> InstallTimingObserver { get; set; }

        public ProductTransactionEngine(
            string appsRoot,
            PlatformStateStore stateStore,
            RuntimePackStore runtimePackStore = null,
            FontMaintenanceContext fontContext = null,
            CatalogSource runtimeTrust = null)
        {
            this.appsRoot = Path.GetFullPath(appsRoot);
            this.stateStore = stateStore;
            // A missing store is replaced by one built with null arguments, so later lease and
            // pack calls need no null checks.
            this.runtimePackStore = runtimePackStore ?? new RuntimePackStore(null, null, null);
            this.fontContext = fontContext;
            this.runtimeTrust = runtimeTrust;
        }

        /// <summary>
        /// Check-only counterpart to Install: it runs the same channel, key and path checks and a
        /// disk-space check for the cache and the product root, without creating anything.
        /// </summary>
        public void PreflightInstall(
            SoftwareProduct product,
            ProductRoute route,
            string cacheRoot,
            long downloadBytes,
            bool checkDestinationWriteAccess = true)
        {
            CatalogChannels.Require(route.Channel);
            PlatformStateStore.SafeProductKey(product.ProductKey);
            // Uses the product root the existing state points to when that is still valid, so
            // space is checked where Install will write.
            var productRoot = VerifiedComponentReuse.SafePath(
                ResolveProductRoot(product.ProductKey, stateStore.Read(product.ProductKey), product.IsPlatformPlugin),
                "versions",
                false);
            // The staging name follows Install's pattern of '.s-', the safe identity, a dash and
            // eight characters, so payload paths are validated at the same depth and length
            // Install will use.
            InstallationPreflight.ValidatePayloadPaths(
                EnsureChild(productRoot, ".s-" + SafeIdentity(product.Version, product.ReleaseSequence) + "-00000000"),
                route,
                product.EntryRelativePath);
            // A component with no file list counts its archive size; otherwise its files' sizes
            // are summed. Example: components {SizeBytes 500, no files} and {files of 100 and 200}
            // estimate 800 bytes.
            var estimatedPayload = route.Components.Sum(
                component => component.Files.Count == 0 ? component.SizeBytes : component.Files.Sum(file => file.SizeBytes));
            InstallationPreflight.Require(
                new InstallationSpaceRequirement(cacheRoot, downloadBytes, true),
                new InstallationSpaceRequirement(productRoot, estimatedPayload, checkDestinationWriteAccess));
        }

        /// <summary>
        /// Returns the written state on success. An exception after staging exists removes the
        /// staging folder and, unless the state was already written, also the final folder and the
        /// lifecycle changes.
        /// </summary>
        public PlatformProductState Install(
            SoftwareProduct product,
            ProductRoute route,
            IReadOnlyDictionary<string, string> componentArchives,
            Action<double, string> report = null,
            IProductLifecycleAdapter lifecycleAdapter = null,
            IReadOnlyDictionary<string, string> lifecycleOptions = null,
            string contentCacheRoot = null,
            Action authorizeCommit = null,
            SoftwareProduct verifiedPreviousProduct = null)
        {
            var installElapsed = Stopwatch.StartNew();
            var phaseElapsed = Stopwatch.StartNew();
            var stage = "validate";
            // Closes the current phase: logs its time under the old stage name, restarts the phase
            // clock and sets the name the failure handler will report.
            Action<string> advancePhase = next =>
            {
                ReportInstallTiming(product.ProductKey, stage, phaseElapsed.ElapsedMilliseconds, installElapsed.ElapsedMilliseconds);
                phaseElapsed.Restart();
                stage = next;
            };
            var channel = CatalogChannels.Require(route.Channel);
            // Refuses products the standalone context does not allow, before any state is read.
            if (!StandaloneProductContext.Allows(product.ProductKey))
            {
                throw new InvalidDataException("独立软件不能安装其他产品。");
            }
            PlatformStateStore.SafeProductKey(product.ProductKey);
            ProductLifecycleAdapterFactory.ValidateProduct(product);
            ProductRoutePolicy.ValidateRuntimePackContract(route);
            // An empty adapter name means 'none'; any other name needs a loaded adapter whose Id
            // matches ignoring case, or the install stops here.
            var lifecycleId = string.IsNullOrWhiteSpace(product.LifecycleAdapter) ? "none"
                : product.LifecycleAdapter;
            if (!string.Equals(lifecycleId, "none", StringComparison.OrdinalIgnoreCase) &&
                (lifecycleAdapter == null || !string.Equals(lifecycleAdapter.Id, lifecycleId, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("生命周期适配器 " + lifecycleId + " 未正确加载。");
            }
            if (route.Components.Count == 0) throw new InvalidDataException("产品路线没有组件。");
            // Resolved before any disk change, so a bad binding fails the install with nothing to
            // undo.
            var runtimeEnvironment = ResolveRuntimeEnvironment(route);
            var previous = stateStore.Read(product.ProductKey);
            ReleasePolicy.ValidateTransition(product, previous);
            ProductInstallationMigration.ValidateTransition(product, previous, verifiedPreviousProduct);
            // A migration that changes install shape may not also switch release channel.
            if (ProductInstallationMigration.ChangesShape(product, previous)
                && !string.Equals(previous.Channel, route.Channel, StringComparison.Ordinal))
            {
                throw new InvalidDataException("安装形态迁移不能同时切换发布通道。");
            }
            // These three resources stay held until the method returns or throws, covering
            // assembly, the switch and the state write. The font lease may be null and is checked
            // before each use.
            using (ProductInstallationMigration.HoldSource(
                product, previous, verifiedPreviousProduct, runtimePackStore, runtimeTrust))
            using (var copiedRuntimes = ProductCopiedRuntimes.Acquire(
                route, runtimePackStore, runtimeTrust))
            using (var fontLease = FontMaintenanceLease.Open(product.ProductKey, previous, fontContext))
            {
                if (contentCacheRoot == null) contentCacheRoot = PlatformLocations.CacheRoot;
                // Built against the previous state, if any, and the content cache. Any download
                // still listed means content objects are missing; the install refuses rather than
                // fall back to whole archives.
                var contentPlan = ContentDownloadPlan.Create(
                    route,
                    previous == null ? new PlatformProductState[0] : new[] { previous },
                    contentCacheRoot);
                if (contentPlan.Downloads.Count != 0) throw new InvalidDataException("内容对象缺失，请刷新下载计划；不允许回退整包。");
                // The product root comes from the existing state when that still fits; otherwise
                // it comes from appsRoot or the Plugins folder.
                var productRoot = ResolveProductRoot(product.ProductKey, previous, product.IsPlatformPlugin);
                var safeProductRoot = VerifiedComponentReuse.SafePath(productRoot, "versions", false);
                Directory.CreateDirectory(InstallationIoPath.ForIo(safeProductRoot, false));
                // Folder listing taken before the new version exists; it is used later when old
                // versions are queued for cleanup.
                var existingVersions = ProductVersionCleanup.Snapshot(safeProductRoot);
                // Example: version '2.1.0', sequence 14 and a GUID starting 'a1b2c3d4' give
                // '2.1.0-14-a1b2c3d4', staged first as '.s-2.1.0-14-a1b2c3d4'. The random suffix
                // keeps a reinstall of the same release from colliding with the live folder.
                var versionName = SafeIdentity(product.Version, product.ReleaseSequence) + "-"
                    + Guid.NewGuid().ToString("N").Substring(0, 8);
                var staging = EnsureChild(safeProductRoot, ".s-" + versionName);
                var finalPath = EnsureChild(safeProductRoot, versionName);
                InstallationPreflight.ValidatePayloadPaths(staging, route, product.EntryRelativePath);
                // Starts from the size of the runtime files to be copied into staging; each
                // component's size is added below.
                var estimatedPayload = copiedRuntimes.Expected(staging).Values.Sum(file => file.SizeBytes);
                var reusable = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var component in route.Components)
                {
                    // content-v1 components come from the content cache checked above, so only
                    // their listed file sizes count.
                    if (component.ArchiveType == "content-v1")
                    {
                        estimatedPayload = checked(estimatedPayload + component.Files.Sum(file => file.SizeBytes));
                        continue;
                    }
                    string archivePath;
                    // Without a usable archive, the component must be reusable from the previous
                    // installation as judged by VerifiedComponentReuse.Find; a null result fails
                    // the install.
                    if (!componentArchives.TryGetValue(component.ComponentId, out archivePath) || !File.Exists(archivePath))
                    {
                        var reusedFiles = VerifiedComponentReuse.Find(component, previous);
                        if (reusedFiles == null)
                        {
                            throw new FileNotFoundException("缺少组件 " + component.ComponentId + "，本地复用校验也未通过，请重试下载。", archivePath);
                        }
                        reusable.Add(component.ComponentId, reusedFiles);
                        estimatedPayload = checked(estimatedPayload + component.Files.Sum(file => file.SizeBytes));
                        continue;
                    }
                    if (!string.Equals(component.ArchiveType, "zip", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("组件 " + component.ComponentId + " 的归档格式不受支持。");
                    // '.' targets the staging root; any other target path is confined under
                    // staging by EnsureChild.
                    var target = component.TargetRelativePath == "." ? staging : EnsureChild(staging, component.TargetRelativePath);
                    // Checks each zip entry's path against the target and adds the entries'
                    // uncompressed sizes; checked arithmetic throws on overflow instead of
                    // wrapping.
                    estimatedPayload = checked(estimatedPayload + ValidateZipPaths(archivePath, target));
                }
                // Space is checked only once all sources are known, and before the staging folder
                // is created.
                InstallationPreflight.Require(new InstallationSpaceRequirement(safeProductRoot, estimatedPayload));
                Directory.CreateDirectory(InstallationIoPath.ForIo(staging, false));
                advancePhase("assemble");
                // Set once the new state is written. After that the failure handler keeps the
                // final folder and the lifecycle changes.
                var productStateReady = false;
                ProductLifecycleInstallSession lifecycleSession = null;
                try
                {
                    // Copied runtimes go in first and components after; Verify then checks the
                    // copied runtime files once every component is in place.
                    copiedRuntimes.CopyTo(staging);
                    for (var componentIndex = 0; componentIndex < route.Components.Count; componentIndex++)
                    {
                        var component = route.Components[componentIndex];
                        var target = component.TargetRelativePath == "." ? staging
                            : EnsureChild(staging, component.TargetRelativePath);
                        Directory.CreateDirectory(InstallationIoPath.ForIo(target, false));
                        if (component.ArchiveType == "content-v1")
                        {
                            contentPlan.Assemble(component, target, contentCacheRoot);
                        }
                        else
                        {
                            Dictionary<string, string> previousFiles;
                            // Components chosen for reuse during sizing are copied from the
                            // previous version; every other zip component was confirmed above to
                            // have an archive and is extracted.
                            if (reusable.TryGetValue(component.ComponentId, out previousFiles))
                            {
                                VerifiedComponentReuse.Copy(component, previousFiles, target);
                            }
                            else
                            {
                                ExtractZipSafely(componentArchives[component.ComponentId], target);
                            }
                        }
                        // Assembly fills 0–75% of the progress range. Example: with 4 components,
                        // the second one reports (2 × 75) / 4 = 37.5.
                        if (report != null)
                            report((componentIndex + 1) * 75.0 / route.Components.Count, "已装配 " + component.ComponentId);
                    }
                    copiedRuntimes.Verify(staging);

                    advancePhase("health-check");
                    // Entry checks run for ordinary products and process plugins; other platform
                    // plugins go straight to the switch.
                    if (!product.IsPlatformPlugin || product.IsProcessPlugin)
                    {
                        var entry = EnsureChild(staging, product.EntryRelativePath);
                        var restored = false;
                        // Recreates a missing entry file at most once per install, whether called
                        // here or by the health check. It looks for the component whose file list
                        // resolves to the entry path and restores from the content cache, the
                        // previous version's file or a hash-checked archive.
                        Action missingRestore = () =>
                        {
                            if (restored) return;
                            restored = true;
                            // Does nothing if the entry is already present, so a later call from
                            // the health check cannot overwrite it.
                            if (File.Exists(InstallationIoPath.ForIo(entry, false))) return;
                            foreach (var candidate in route.Components)
                            {
                                var target = candidate.TargetRelativePath == "." ? staging
                                    : EnsureChild(staging, candidate.TargetRelativePath);
                                // SingleOrDefault throws if one component lists more than one file
                                // resolving to the entry path.
                                var candidateEntry = candidate.Files.SingleOrDefault(
                                    item => string.Equals(
                                        VerifiedComponentReuse.SafePath(target, item.Path, false),
                                        entry,
                                        StringComparison.OrdinalIgnoreCase));
                                // A content component holding the entry restores only that one
                                // file from the cache; one without it is skipped.
                                if (candidate.ArchiveType == "content-v1")
                                {
                                    if (candidateEntry != null)
                                    {
                                        contentPlan.Assemble(
                                            candidate, target, contentCacheRoot, candidateEntry.Path);
                                        break;
                                    }
                                    continue;
                                }
                                Dictionary<string, string> previousFiles;
                                if (candidateEntry != null && reusable.TryGetValue(
                                    candidate.ComponentId, out previousFiles))
                                {
                                    // overwrite is false, so the copy fails rather than replace a
                                    // file; the result is then checked with
                                    // VerifiedComponentReuse.Matches against the listed file.
                                    File.Copy(
                                        InstallationIoPath.ForIo(previousFiles[candidateEntry.Path], false),
                                        InstallationIoPath.ForIo(entry, false), false);
                                    if (!VerifiedComponentReuse.Matches(entry, candidateEntry))
                                        throw new InvalidDataException("恢复的产品入口未通过完整性校验。");
                                    break;
                                }
                                string archivePath;
                                // RestoreVerifiedZipEntry returns false when the archive lacks the
                                // entry, so the search moves on to the next component.
                                if (candidate.ArchiveType == "zip"
                                    && componentArchives.TryGetValue(candidate.ComponentId, out archivePath)
                                    && RestoreVerifiedZipEntry(candidate, archivePath, target, entry)) break;
                            }
                        };
                        // One restore is tried before giving up; if the entry is still missing,
                        // the install fails with its relative path.
                        if (!File.Exists(InstallationIoPath.ForIo(entry, false))) missingRestore();
                        if (!File.Exists(InstallationIoPath.ForIo(entry, false)))
                            throw new InvalidDataException("产品入口不存在：" + product.EntryRelativePath);
                        // missingRestore is passed along so the health check can call it too; the
                        // restored flag keeps it to a single attempt.
                        ProductHealthCheck.Run(
                            entry,
                            product.HealthCheckArguments,
                            product.HealthCheckTimeoutSeconds,
                            runtimeEnvironment,
                            missingRestore);
                    }

                    advancePhase("prepare-switch");
                    // authorizeCommit is called before the move, after the lifecycle install and
                    // after the old version exits. A throw at any of these points reaches the
                    // failure handler, which removes the new folder.
                    if (authorizeCommit != null) authorizeCommit();
                    // From here the staging folder is gone and finalPath holds the new version;
                    // the failure handler deletes finalPath unless the state was written.
                    MovePreparedVersion(staging, finalPath);
                    if (lifecycleAdapter != null)
                        lifecycleSession = lifecycleAdapter.Install(product, finalPath, previous, lifecycleOptions ?? new Dictionary<string, string>());
                    if (authorizeCommit != null) authorizeCommit();
                    advancePhase("old-version-exit");
                    if (previous != null)
                    {
                        var oldAppsRoot = StateInstallationRoot(previous);
                        // Blocks on the async close of the old active version under that version's
                        // own installation root.
                        var oldClose = ManagedApplicationExit.CloseVersionDetailedAsync(
                            product.ProductKey, previous.ActiveVersionDirectory, oldAppsRoot).GetAwaiter().GetResult();
                        if (!oldClose.Succeeded)
                        {
                            // The thrown IOException carries a failure kind and the close
                            // diagnostics in Data and is logged before it leaves. The failure
                            // handler then removes the new folder while the old install stays
                            // active.
                            var busy = new IOException(product.ProductKey == "banner-print"
                                ? "条幅仍在完成当前操作，更新暂未切换。请稍后重试更新；原安装和数据已保留。"
                                : "上一版软件仍在运行，更新尚未切换。请从软件托盘正常退出后重试；原安装和数据已保留。");
                            busy.Data["maintenanceFailureKind"] = "occupied";
                            busy.Data["installationContext"] = oldClose.DiagnosticContext();
                            PlatformDiagnosticLog.WriteMachine(
                                "product-old-version-exit-pending", "old-version-exit", "install",
                                product.ProductKey, busy);
                            throw busy;
                        }
                    }
                    if (authorizeCommit != null) authorizeCommit();
                    advancePhase("commit-state");
                    // The font lease and the migration source are rechecked just before the state
                    // write; either can still stop the commit.
                    if (fontLease != null) fontLease.AssertReady();
                    ProductInstallationMigration.RequireUnchangedSource(
                        stateStore,
                        product,
                        previous);

                    // Reinstalling the same version in the same shape keeps the older rollback
                    // target instead of pointing rollback at the copy being replaced. Example: 1.0
                    // → 2.0 → 2.0 keeps 1.0 as rollback; 1.0 → 2.0 makes 1.0 the rollback.
                    var rollback = previous != null
                        && !ProductInstallationMigration.ChangesShape(product, previous)
                        && string.Equals(previous.Version, product.Version, StringComparison.Ordinal)
                        ? ProductRollback.Snapshot(previous.RollbackState)
                        : ProductRollback.Snapshot(previous);
                    // PreviousVersionDirectory prefers the rollback snapshot's folder, so it
                    // agrees with RollbackState. InstallationRoot is the product root's parent. A
                    // pending migration shell is flagged when the shape changes or the previous
                    // state carried a migration receipt.
                    var state = new PlatformProductState
                    {
                        ProductKey = product.ProductKey,
                        InstallationMigration = ProductInstallationMigration.Receipt(product, previous),
                        MigrationShellPending = ProductInstallationMigration.ChangesShape(product, previous)
                            || previous?.InstallationMigration != null,
                        InstallationKind = product.InstallationKind,
                        PluginMode = product.PluginMode,
                        PluginContractVersion = product.PluginContractVersion,
                        RequiresLogin = product.RequiresLogin,
                        ProductName = product.Name,
                        ReleaseId = product.ReleaseId,
                        DataCompatibilityEpoch = product.DataCompatibilityEpoch,
                        Version = product.Version,
                        Channel = channel,
                        ReleaseSequence = product.ReleaseSequence,
                        Edition = route.Edition,
                        ActiveVersionDirectory = finalPath,
                        PreviousVersionDirectory = rollback?.ActiveVersionDirectory ?? previous?.ActiveVersionDirectory ?? "",
                        RollbackState = rollback,
                        InstallationRoot = new DirectoryInfo(productRoot).Parent.FullName,
                        PreviousInstallationRoot = rollback == null ? (previous == null ? "" : StateInstallationRoot(previous))
                            : StateInstallationRoot(rollback),
                        EntryRelativePath = product.EntryRelativePath,
                        Components = route.Components.ToDictionary(item => item.ComponentId, item => item.Sha256, StringComparer.OrdinalIgnoreCase),
                        ComponentTargets = route.Components.ToDictionary(item => item.ComponentId, item => item.TargetRelativePath, StringComparer.OrdinalIgnoreCase),
                        RuntimeEnvironment = runtimeEnvironment,
                        CopiedRuntimeSnapshots = copiedRuntimes.Snapshots,
                        RuntimePackIds = (route.RequiredRuntimePacks ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                        LifecycleAdapter = lifecycleId,
                        LifecycleMetadata = lifecycleSession?.Metadata
                            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                        InstalledAt = DateTime.UtcNow.ToString("O"),
                    };
                    // The new ledger starts as a case-insensitive copy of the previous one, so
                    // pending deletions carry across installs.
                    state.DeferredVersionCleanup = new Dictionary<string, string>(
                        previous?.DeferredVersionCleanup ?? new Dictionary<string, string>(),
                        StringComparer.OrdinalIgnoreCase);
                    // The previous state's own previous folder is added to the ledger. Its root is
                    // the one recorded for it, or the previous state's installation root when none
                    // was recorded.
                    if (!string.IsNullOrWhiteSpace(previous?.PreviousVersionDirectory))
                    {
                        state.DeferredVersionCleanup[previous.PreviousVersionDirectory] =
                            string.IsNullOrWhiteSpace(previous.PreviousInstallationRoot)
                                ? StateInstallationRoot(previous) : previous.PreviousInstallationRoot;
                    }
                    // For qualifying photo products, older sibling version folders are queued as
                    // well.
                    QueueRetiredPhotoVersions(state);
                    // With a lifecycle session or health-check arguments, the whole pre-install
                    // folder snapshot is handed to the cleanup queue; otherwise only the previous
                    // active folder is.
                    if (lifecycleSession != null
                        || !string.IsNullOrWhiteSpace(product.HealthCheckArguments))
                    {
                        ProductVersionCleanup.Queue(
                            safeProductRoot, state, existingVersions,
                            StateInstallationRoot(state));
                    }
                    else if (previous != null)
                    {
                        ProductVersionCleanup.Queue(
                            safeProductRoot,
                            state,
                            new[] { previous.ActiveVersionDirectory },
                            StateInstallationRoot(state));
                    }
                    // Every ledger entry is checked with ValidateOwnedVersion before the state is
                    // written.
                    foreach (var cleanupTarget in state.DeferredVersionCleanup)
                    {
                        ValidateOwnedVersion(state.ProductKey, cleanupTarget.Key, cleanupTarget.Value);
                    }
                    // Leases are set for the new route's packs, with rollback and
                    // migration-retained packs as the second list, before the state write; if the
                    // write fails they are set back from the previous state.
                    runtimePackStore.UpdateProductLease(product.ProductKey,
                        state.RuntimePackIds,
                        (state.RollbackState?.RuntimePackIds ?? new List<string>())
                        .Concat(ProductInstallationMigration.RetainedRuntimePacks(state)));
                    try
                    {
                        stateStore.Write(state);
                    }
                    catch (Exception error)
                    {
                        try
                        {
                            // The restore passes an empty first list and the previous state's
                            // active, rollback and retained pack ids. A restore failure is
                            // recorded on the original exception, which is then rethrown.
                            runtimePackStore.UpdateProductLease(product.ProductKey,
                                Array.Empty<string>(),
                                (previous?.RuntimePackIds ?? new List<string>())
                                    .Concat(previous?.RollbackState?.RuntimePackIds ?? new List<string>())
                                    .Concat(ProductInstallationMigration.RetainedRuntimePacks(
                                        previous)));
                        }
                        catch (Exception cleanupError)
                        {
                            error.Data["LeaseRestoreFailure"] = cleanupError.Message;
                        }
                        throw;
                    }
                    // The state is on disk. From here the failure handler no longer deletes
                    // finalPath or rolls back the lifecycle session, even if Commit below throws.
                    productStateReady = true;
                    if (lifecycleSession != null) lifecycleSession.Commit();
                    advancePhase("completed");
                    if (report != null) report(100.0, "平台状态已切换");
                    ReportInstallTiming(
                        product.ProductKey, "completed", phaseElapsed.ElapsedMilliseconds,
                        installElapsed.ElapsedMilliseconds,
                        "deferredCleanup=" + state.DeferredVersionCleanup.Count.ToString());
                    return state;
                }
                catch (Exception error)
                {
                    // Logs the stage that failed, for example 'assemble-failed', with its elapsed
                    // time.
                    ReportInstallTiming(
                        product.ProductKey, stage + "-failed", phaseElapsed.ElapsedMilliseconds,
                        installElapsed.ElapsedMilliseconds);
                    try
                    {
                        // Staging is removed in every case; it no longer exists after a successful
                        // move. Cleanup errors are attached under CleanupFailure, so the first
                        // cause is what propagates.
                        if (!productStateReady && lifecycleSession != null) lifecycleSession.Rollback();
                        DeleteDirectoryIfExists(staging);
                        if (!productStateReady) DeleteDirectoryIfExists(finalPath);
                    }
                    catch (Exception cleanupError)
                    {
                        error.Data["CleanupFailure"] = cleanupError.Message;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Validates the product, then runs the shared uninstall with the adapter's Uninstall as
        /// the callback; a null adapter makes the callback do nothing.
        /// </summary>
        public void Uninstall(SoftwareProduct product, IProductLifecycleAdapter lifecycleAdapter)
        {
            ProductLifecycleAdapterFactory.ValidateProduct(product);
            Uninstall(product.ProductKey, state => lifecycleAdapter?.Uninstall(product, state));
        }

        /// <summary>
        /// Uninstall without a lifecycle adapter step.
        /// </summary>
        public void Uninstall(string productKey)
        {
            Uninstall(productKey, null);
        }

        /// <summary>
        /// Blocks launches of the product throughout. It reads the state strictly, collects the
        /// version folders the state names, requires them stopped and deletes the state record,
        /// then the folders; folder failures are only traced.
        /// </summary>
        private void Uninstall(string productKey, Action<PlatformProductState> uninstallAdapter)
        {
            var safeProductKey = PlatformStateStore.SafeProductKey(productKey);
            using (ProductUninstallGuard.HoldLaunch(safeProductKey))
            {
            var state = ReadUninstallState(safeProductKey);
            var owned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Adds a folder keyed by its full path after requiring rooted paths and ownership.
            // Blank paths are ignored, so an empty PreviousVersionDirectory adds nothing.
            Action<string, string> addOwned = (path, installationRoot) =>
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                if (!Path.IsPathRooted(path) || !Path.IsPathRooted(installationRoot))
                {
                    throw new InvalidDataException("软件版本目录必须为明确的绝对路径，已停止卸载。");
                }
                ValidateOwnedVersion(safeProductKey, path, installationRoot);
                owned[Path.GetFullPath(path)] = installationRoot;
            };
            if (state != null)
            {
                addOwned(state.ActiveVersionDirectory, StateInstallationRoot(state));
                addOwned(state.PreviousVersionDirectory,
                    string.IsNullOrWhiteSpace(state.PreviousInstallationRoot)
                        ? StateInstallationRoot(state) : state.PreviousInstallationRoot);
                foreach (var deferred in state.DeferredVersionCleanup)
                {
                    addOwned(deferred.Key, deferred.Value);
                }
                // Folders kept from a shape migration must belong to the same product; a source
                // naming another product stops the uninstall before anything is deleted.
                var migrationSource = state.InstallationMigration == null
                    ? null : state.InstallationMigration.Source;
                if (migrationSource != null)
                {
                    if (!string.Equals(
                        migrationSource.ProductKey, safeProductKey, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("保留版本不属于当前软件，已停止卸载。");
                    }
                    addOwned(migrationSource.ActiveVersionDirectory, StateInstallationRoot(migrationSource));
                    addOwned(migrationSource.PreviousVersionDirectory,
                        string.IsNullOrWhiteSpace(migrationSource.PreviousInstallationRoot)
                            ? StateInstallationRoot(migrationSource) : migrationSource.PreviousInstallationRoot);
                }
            }
            // Runs before the state is deleted, so a running version stops the uninstall with
            // everything still in place.
            ProductUninstallGuard.RequireStopped(owned.Keys.ToArray(), fontContext);
            var fontLease = FontMaintenanceLease.Open(safeProductKey, state, fontContext);
            try
            {
                if (fontLease != null) fontLease.AssertReady();
                // The font lease is checked before and after the adapter callback; a failure at
                // either point leaves the state record in place.
                if (uninstallAdapter != null) uninstallAdapter(state);
                if (fontLease != null) fontLease.AssertReady();
                // The state goes before the folders, so a failed folder deletion leaves no record
                // pointing at a half-removed version.
                stateStore.Delete(safeProductKey);
                var versionCleanupComplete = true;
                foreach (var directory in owned.Keys)
                {
                    try
                    {
                        DeleteDirectoryIfExists(directory);
                        // After a version is deleted, its parent and then its grandparent are
                        // removed if empty. Example: for ...\tool\versions\1.0-3-ab12cd34, the
                        // versions folder goes, then ...\tool once nothing else is left.
                        var installationRoot = Directory.GetParent(directory)?.FullName;
                        var appsRoot = installationRoot == null ? null : Directory.GetParent(installationRoot)?.FullName;
                        if (installationRoot != null
                            && Directory.Exists(InstallationIoPath.ForIo(installationRoot, false))
                            && !Directory.EnumerateFileSystemEntries(InstallationIoPath.ForIo(installationRoot, false)).Any())
                        {
                            Directory.Delete(InstallationIoPath.ForIo(installationRoot, false));
                        }
                        if (appsRoot != null
                            && Directory.Exists(InstallationIoPath.ForIo(appsRoot, false))
                            && !Directory.EnumerateFileSystemEntries(InstallationIoPath.ForIo(appsRoot, false)).Any())
                        {
                            // 软件根目录本身也必须随最后一版安装一起清理。
                            Directory.Delete(InstallationIoPath.ForIo(appsRoot, false));
                        }
                    }
                    catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is SecurityException)
                    {
                        // A folder that cannot be removed is traced and skipped, and the runtime
                        // lease is then kept because cleanup is incomplete.
                        versionCleanupComplete = false;
                        Trace.TraceWarning("Uninstalled version cleanup deferred: {0}: {1}", directory, error.Message);
                    }
                }
                // The lease is released only when a state existed and each folder was removed;
                // release failures are traced, not thrown.
                if (state != null && versionCleanupComplete)
                {
                    try { runtimePackStore.UpdateProductLease(safeProductKey, Array.Empty<string>()); }
                    catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is SecurityException || error is InvalidDataException || error is InvalidOperationException)
                    {
                        Trace.TraceWarning("Uninstalled runtime lease cleanup deferred: {0}: {1}", safeProductKey, error.Message);
                    }
                }
            }
            finally
            {
                // The lease is disposed whether or not the uninstall succeeded.
                if (fontLease != null) fontLease.Dispose();
            }
            }
        }

        /// <summary>
        /// Reads the state file directly, so a missing file or folder returns null, while a present
        /// but unreadable or incomplete record throws and stops the uninstall.
        /// </summary>
        private PlatformProductState ReadUninstallState(string productKey)
        {
            string json;
            try { json = File.ReadAllText(stateStore.PathFor(productKey), Encoding.UTF8); }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            try
            {
                // 4 MiB JSON limit. Parse errors surface as ArgumentException or
                // InvalidOperationException and are rethrown as InvalidDataException with the
                // cause attached.
                var state = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }.Deserialize<PlatformProductState>(json);
                // Accepted only with schema 2, a key equal to the requested one ignoring case,
                // status 'installed', an active folder and a non-null cleanup ledger; anything
                // else, including a JSON null, reaches the throw below.
                if (state != null
                    && state.SchemaVersion == 2
                    && string.Equals(state.ProductKey, productKey, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(state.Status, "installed", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(state.ActiveVersionDirectory)
                    && state.DeferredVersionCleanup != null)
                {
                    return state;
                }
            }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException)
            {
                throw new InvalidDataException("软件安装记录无法读取，已停止卸载并保留原记录。请先修复安装状态后重试。", error);
            }
            throw new InvalidDataException("软件安装记录无效，已停止卸载并保留原记录。请先修复安装状态后重试。");
        }

        /// <summary>
        /// Reuses the product root implied by the active version when that folder exists, its kind
        /// matches the plugin flag and its grandparent is named after the product; otherwise builds
        /// appsRoot\key, or Plugins\key beside appsRoot for platform plugins.
        /// </summary>
        private string ResolveProductRoot(string productKey, PlatformProductState state,
            bool isPlatformPlugin = false)
        {
            if (state != null && !string.IsNullOrWhiteSpace(state.ActiveVersionDirectory)
                && Directory.Exists(state.ActiveVersionDirectory)
                && string.Equals(state.InstallationKind, "platform-plugin",
                    StringComparison.OrdinalIgnoreCase) == isPlatformPlugin)
            {
                ValidateOwnedVersion(productKey, state.ActiveVersionDirectory, StateInstallationRoot(state));
                var version = new DirectoryInfo(Path.GetFullPath(state.ActiveVersionDirectory));
                // Active versions sit at <product root>\versions\<version>, so the grandparent is
                // the product root. Example: ...\Apps\tool\versions\2.0-5-ab12cd34 gives
                // ...\Apps\tool.
                var productRoot = version.Parent?.Parent;
                if (productRoot != null && string.Equals(productRoot.Name, productKey, StringComparison.OrdinalIgnoreCase))
                {
                    return productRoot.FullName;
                }
            }
            // If appsRoot has no parent, the Plugins folder is placed inside appsRoot itself.
            var applicationsParent = Directory.GetParent(appsRoot)?.FullName ?? appsRoot;
            return VerifiedComponentReuse.SafePath(isPlatformPlugin
                ? Path.Combine(applicationsParent, "Plugins") : appsRoot, productKey, false);
        }

        /// <summary>
        /// Validates the launch contract, resolves the entry under the active folder and fails if
        /// the file is missing.
        /// </summary>
        public static string ResolveExecutable(PlatformProductState state)
        {
            ProcessPluginContract.ValidateLaunch(state);
            var executable = VerifiedComponentReuse.SafePath(
                Path.GetFullPath(state.ActiveVersionDirectory), state.EntryRelativePath, false);
            if (!File.Exists(InstallationIoPath.ForIo(executable, false)))
                throw new FileNotFoundException("产品当前入口不存在，请在印广云中修复。", executable);
            return executable;
        }

        /// <summary>
        /// Uses the recorded InstallationRoot when present. Records without one fall back to the
        /// active version's great-grandparent, the folder that holds the product root.
        /// </summary>
        private static string StateInstallationRoot(PlatformProductState state)
        {
            if (!string.IsNullOrWhiteSpace(state.InstallationRoot))
                return Path.GetFullPath(state.InstallationRoot);
            var installationRoot = new DirectoryInfo(Path.GetFullPath(state.ActiveVersionDirectory)).Parent?.Parent?.Parent?.FullName;
            if (installationRoot == null) throw new InvalidDataException("产品安装根缺失。");
            return installationRoot;
        }

        internal static void ValidateOwnedVersion(string productKey, string path, string installationRoot)
        {
            new ProtectedCodeHost().Execute(new object[] { productKey, path, installationRoot }, 307528);
        }

        /// <summary>
        /// Only reference-mounted bindings become environment variables, and copy-mounted packs are
        /// skipped. A missing MountMode counts as "reference". Each variable must match OBLETIX_
        /// followed by 3–80 upper-case letters, digits or underscores. Its pack must be listed in
        /// the route's dependencies and its path must exist. A variable name can be used only once.
        /// </summary>
        internal Dictionary<string, string> ResolveRuntimeEnvironment(ProductRoute route)
        {
            // Variable names are keyed ignoring case, so two names differing only in case count as
            // a duplicate.
            var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var binding in route.RuntimePackBindings ?? new List<RuntimePackBinding>())
            {
                // The mount mode is trimmed and lower-cased first, so ' Copy ' is skipped just
                // like 'copy'.
                if ((string.IsNullOrWhiteSpace(binding.MountMode) ? "reference" : binding.MountMode.Trim().ToLowerInvariant()) == "copy")
                    continue;
                var variable = binding.EnvironmentVariable ?? "";
                if (!Regex.IsMatch(variable, "^OBLETIX_[A-Z0-9_]{3,80}$"))
                    throw new InvalidDataException("运行包环境变量无效。");
                if (!(route.RequiredRuntimePacks ?? new List<string>()).Contains(binding.PackId, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidDataException("运行包绑定未列入路线依赖。");
                var pack = runtimePackStore.Read(binding.PackId) ?? throw new InvalidOperationException("缺少共享运行包：" + binding.PackId);
                // The binding's relative path is resolved under the pack's active root and must
                // exist as a file or a folder.
                var path = VerifiedComponentReuse.SafePath(pack.ActiveRoot, binding.RelativePath, true);
                if (!File.Exists(path) && !Directory.Exists(path))
                    throw new InvalidDataException("共享运行包绑定路径不存在。");
                if (environment.ContainsKey(variable))
                    throw new InvalidDataException("运行包环境变量重复。");
                environment.Add(variable, path);
            }
            return environment;
        }

        /// <summary>
        /// Restores one entry file from a component archive. Returns false if no file entry maps to
        /// the target and throws on several matches; otherwise checks the archive's full length and
        /// SHA-256 against the component before writing.
        /// </summary>
        private static bool RestoreVerifiedZipEntry(
            ProductComponent component, string archivePath, string destinationRoot, string target)
        {
            using (var stream = new FileStream(
                archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                var matches = archive.Entries.Where(
                    item => !string.IsNullOrEmpty(item.Name) && string.Equals(
                        VerifiedComponentReuse.SafePath(destinationRoot, item.FullName, false), target,
                        StringComparison.OrdinalIgnoreCase)).ToArray();
                if (matches.Length == 0) return false;
                if (matches.Length != 1) throw new InvalidDataException("组件归档包含重复产品入口。");
                // Rewinds to hash the whole archive file, not just the matched entry.
                stream.Position = 0;
                using (var sha256 = SHA256.Create())
                {
                    // The recorded hash must be 64 characters; the computed hash is formatted as
                    // hex without dashes and compared ignoring case.
                    if (stream.Length != component.SizeBytes || component.Sha256.Length != 64
                        || !string.Equals(
                            BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", ""),
                            component.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("恢复入口的组件归档未通过完整性校验。");
                    }
                }
                using (var source = matches[0].Open())
                {
                    // CreateNew fails if the target exists, so a present file is never
                    // overwritten; the written length must equal the entry's uncompressed length.
                    using (var destination = new FileStream(
                        InstallationIoPath.ForIo(target, false), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        source.CopyTo(destination);
                        if (destination.Length != matches[0].Length)
                            throw new InvalidDataException("恢复的产品入口长度无效。");
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Extracts each entry under destinationRoot, overwriting files that already exist.
        /// </summary>
        private static void ExtractZipSafely(string archivePath, string destinationRoot)
        {
            // The trailing separator makes the prefix test exact: with root ...\stage\, an entry
            // resolving to ...\stage2\x fails instead of passing as a prefix match.
            var root = Path.GetFullPath(destinationRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var archive = ZipFile.OpenRead(archivePath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Forward slashes become the platform separator and the path is normalized, so
                    // '..' segments are resolved before the bounds check.
                    var target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("组件归档包含越界路径。");
                    // Entries with an empty Name are folders; file entries get their parent
                    // folders created first.
                    if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(InstallationIoPath.ForIo(target, false));
                    else { Directory.CreateDirectory(InstallationIoPath.ForIo(Path.GetDirectoryName(target), false)); entry.ExtractToFile(InstallationIoPath.ForIo(target, false), true); }
                }
            }
        }

        /// <summary>
        /// Returns the uncompressed byte total of file entries once
        /// InstallationPreflight.ValidatePath accepts each entry path; folder entries are validated
        /// but add nothing.
        /// </summary>
        private static long ValidateZipPaths(string archivePath, string destinationRoot)
        {
            long total = 0;
            using (var archive = ZipFile.OpenRead(archivePath))
            {
                foreach (var entry in archive.Entries)
                {
                    InstallationPreflight.ValidatePath(destinationRoot, entry.FullName, string.IsNullOrEmpty(entry.Name));
                    if (!string.IsNullOrEmpty(entry.Name)) total = checked(total + entry.Length);
                }
                return total;
            }
        }

        /// <summary>
        /// Resolves a relative path under root and refuses rooted paths or results outside root.
        /// Example: root ...\tool with '..\other' resolves to ...\other and throws.
        /// </summary>
        private static string EnsureChild(string root, string relative)
        {
            if (Path.IsPathRooted(relative)) throw new InvalidDataException("目录契约不允许绝对路径。");
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(Path.Combine(rootFull, relative));
            if (!target.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("目录契约越界。");
            return target;
        }

        /// <summary>
        /// Keeps letters, digits, '.' and '-', turns every other character into '_' and appends the
        /// sequence. Example: '1.2 beta' with 7 gives '1.2_beta-7'; a null or empty version gives
        /// '0-7'.
        /// </summary>
        private static string SafeIdentity(string version, long sequence)
        {
            var safe = new string((version ?? "").Select(character => char.IsLetterOrDigit(character) || character == '.' || character == '-' ? character : '_').ToArray());
            return (string.IsNullOrWhiteSpace(safe) ? "0" : safe) + "-" + sequence;
        }

        /// <summary>
        /// Public alias that runs CleanupRetiredVersions with no continuation check.
        /// </summary>
        public void CleanupRetiredPhotoVersions(string productKey)
        {
            CleanupRetiredVersions(productKey);
        }

        /// <summary>
        /// Non-fatal post-install step: moves the previous version into deferred
        /// cleanup and removes retired versions.
        /// Cleanup failure must not roll back the committed product switch.
        /// </summary>
        public void CompleteSuccessfulInstall(PlatformProductState installed)
        {
            try
            {
                var current = stateStore.Read(installed.ProductKey);
                // Does nothing when the stored state has moved to another active version or still
                // awaits a migration shell, so only the state this install wrote is finalized.
                if (current == null || current.MigrationShellPending
                    || !string.Equals(
                        current.ActiveVersionDirectory,
                        installed.ActiveVersionDirectory,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // The rollback target is moved into the ledger, and the rollback fields are
                // cleared and saved before any deletion.
                if (!string.IsNullOrWhiteSpace(current.PreviousVersionDirectory))
                {
                    var previousRoot = string.IsNullOrWhiteSpace(current.PreviousInstallationRoot)
                        ? StateInstallationRoot(current) : current.PreviousInstallationRoot;
                    ValidateOwnedVersion(
                        current.ProductKey, current.PreviousVersionDirectory, previousRoot);
                    current.DeferredVersionCleanup[current.PreviousVersionDirectory] = previousRoot;
                }
                current.PreviousVersionDirectory = "";
                current.PreviousInstallationRoot = "";
                current.RollbackState = null;
                stateStore.Write(current);
                // With rollback gone, the lease keeps only the active and migration-retained
                // packs.
                runtimePackStore.UpdateProductLease(
                    current.ProductKey,
                    current.RuntimePackIds,
                    ProductInstallationMigration.RetainedRuntimePacks(current));
                CleanupObsoleteVersions(current, null);
            }
            catch (Exception error) when (error is IOException || error is InvalidDataException
                || error is UnauthorizedAccessException || error is InvalidOperationException
                || error is TimeoutException || error is SecurityException)
            {
                // Only the listed exception types are traced here; any other propagates.
                Trace.TraceWarning("Post-install version cleanup deferred: " + error.Message);
            }
        }

        /// <summary>
        /// Under the product's transaction lock: remove retired versions.
        /// The active version is exempt.
        /// </summary>
        public void CleanupRetiredVersions(string productKey, Func<bool> mayContinue = null)
        {
            var safeProductKey = PlatformStateStore.SafeProductKey(productKey);
            // Returns early when mayContinue declines or no state file exists; && binds before ||,
            // so a null mayContinue only skips the first test.
            if (mayContinue != null && !mayContinue()
                || !File.Exists(stateStore.PathFor(safeProductKey))) return;
            try
            {
                // An exclusive lock file beside the state file serializes cleanup. If another
                // handle holds it, opening throws IOException and the cleanup is traced and
                // deferred.
                using (var transactionLock = new FileStream(
                    VerifiedComponentReuse.SafePath(stateStore.StateRoot,
                        safeProductKey + ".json.transaction-lock", false),
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None))
                {
                    var current = stateStore.Read(safeProductKey);
                    // Skipped when there is no state or the active folder is missing.
                    if (current == null || !Directory.Exists(current.ActiveVersionDirectory)) return;
                    var changed = QueueRetiredPhotoVersions(current);
                    // The ledger is saved only if the photo rule added entries.
                    if (changed) stateStore.Write(current);
                    CleanupObsoleteVersions(current, mayContinue);
                }
            }
            catch (Exception error) when (error is IOException
                || error is UnauthorizedAccessException || error is SecurityException)
            {
                Trace.TraceWarning("Idle retired version cleanup deferred: " + error.Message);
            }
        }

        /// <summary>
        /// Applies only to the two photo product keys at version 3.5.41 or later. Sibling folders
        /// of the active version, plus the previous folder, are queued when their name starts with
        /// a version below 3.5.41; the active and previous folders themselves are skipped. Returns
        /// whether the ledger changed.
        /// </summary>
        private static bool QueueRetiredPhotoVersions(PlatformProductState state)
        {
            var firstMachineAwareVersion = new Version(3, 5, 41);
            Version current;
            if ((state.ProductKey != "photo-layout-tool"
                    && state.ProductKey != "photo-layout-tool-beta")
                || !Version.TryParse(state.Version, out current)
                || current < firstMachineAwareVersion) return false;
            var installationRoot = StateInstallationRoot(state);
            ValidateOwnedVersion(state.ProductKey, state.ActiveVersionDirectory, installationRoot);
            var existing = ProductVersionCleanup.Snapshot(Path.GetDirectoryName(state.ActiveVersionDirectory));
            if (!string.IsNullOrWhiteSpace(state.PreviousVersionDirectory))
            {
                existing = existing.Concat(new[] { state.PreviousVersionDirectory }).ToArray();
            }
            bool changed = false;
            foreach (var directory in existing.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var target = Path.GetFullPath(directory);
                if (string.Equals(target, Path.GetFullPath(state.ActiveVersionDirectory), StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.IsNullOrWhiteSpace(state.PreviousVersionDirectory)
                    && string.Equals(target, Path.GetFullPath(state.PreviousVersionDirectory), StringComparison.OrdinalIgnoreCase)) continue;
                Version historical;
                // The version is the text before the first '-'. Example: '3.5.40-12-ab12cd34'
                // gives 3.5.40, which is below the threshold and is queued; '.s-3.5.40-…' gives
                // '.s', which fails to parse and is skipped.
                var versionToken = Path.GetFileName(directory).Split('-')[0];
                if (!Version.TryParse(versionToken, out historical) || historical >= firstMachineAwareVersion) continue;
                ValidateOwnedVersion(state.ProductKey, directory, installationRoot);
                state.DeferredVersionCleanup[directory] = installationRoot;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Deletes ledger entries one at a time and stops early when mayContinue declines. The
        /// state is re-read before each deletion; if the active or previous folder, release
        /// sequence or release id changed, the method returns without touching the ledger.
        /// </summary>
        private void CleanupObsoleteVersions(PlatformProductState state, Func<bool> mayContinue)
        {
            var retired = new List<KeyValuePair<string, string>>();
            foreach (var cleanup in state.DeferredVersionCleanup.ToArray())
            {
                if (mayContinue != null && !mayContinue()) break;
                var fresh = stateStore.Read(state.ProductKey);
                if (!SameCleanupState(fresh, state)) return; // a newer transaction owns cleanup ledger now
                string recordedRoot;
                // An entry that was removed or given another root in the fresh state since the
                // snapshot is skipped.
                if (!fresh.DeferredVersionCleanup.TryGetValue(cleanup.Key, out recordedRoot)
                    || !string.Equals(recordedRoot, cleanup.Value, StringComparison.OrdinalIgnoreCase)) continue;
                var directory = Path.GetFullPath(cleanup.Key);
                try
                {
                    // Never delete on stale snapshot evidence: the state is re-read
                    // immediately before each deletion.
                    if (ProductInstallationMigration.IsRetained(fresh, directory)
                        || !ProductVersionCleanup.CanRetire(directory, fresh, Path.GetDirectoryName(directory), true))
                    {
                        continue;
                    }
                    ValidateOwnedVersion(fresh.ProductKey, directory, cleanup.Value);
                    // A deletion that does not finish leaves its entry in the ledger for a later
                    // pass.
                    if (!ProductVersionCleanup.TryDelete(directory, mayContinue)) continue;
                    retired.Add(cleanup);
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                {
                    Trace.TraceWarning("Retired version cleanup deferred: {0}: {1}", directory, error.Message);
                }
            }
            // The receipt step re-reads state again and removes only entries whose recorded root
            // still matches, so entries added meanwhile are kept.
            if (retired.Count == 0) return;
            try
            {
                var fresh = stateStore.Read(state.ProductKey);
                if (!SameCleanupState(fresh, state)) return;
                foreach (var cleanup in retired)
                {
                    string recordedRoot;
                    if (fresh.DeferredVersionCleanup.TryGetValue(cleanup.Key, out recordedRoot)
                        && string.Equals(recordedRoot, cleanup.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        fresh.DeferredVersionCleanup.Remove(cleanup.Key);
                    }
                }
                stateStore.Write(fresh);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                Trace.TraceWarning("Retired version cleanup receipt deferred: {0}", error.Message);
            }
        }

        /// <summary>
        /// Cleanup goes on only while these four values match; a null current state never matches.
        /// </summary>
        private static bool SameCleanupState(PlatformProductState current, PlatformProductState expected)
        {
            return current != null
                && string.Equals(current.ActiveVersionDirectory, expected.ActiveVersionDirectory, StringComparison.OrdinalIgnoreCase)
                && string.Equals(current.PreviousVersionDirectory, expected.PreviousVersionDirectory, StringComparison.OrdinalIgnoreCase)
                && current.ReleaseSequence == expected.ReleaseSequence
                && string.Equals(current.ReleaseId, expected.ReleaseId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Timing is best effort: errors from the observer or the log are swallowed.
        /// </summary>
        private void ReportInstallTiming(
            string productKey, string stage, long elapsedMs, long totalElapsedMs, string detail = "")
        {
            try
            {
                if (InstallTimingObserver != null)
                {
                    InstallTimingObserver(stage, elapsedMs, totalElapsedMs);
                    return;
                }
                PlatformDiagnosticLog.WriteMachine(
                    "product-install-timing", stage, "install", productKey, null,
                    "elapsedMs=" + elapsedMs.ToString() + ";totalElapsedMs=" + totalElapsedMs.ToString()
                    + (detail.Length == 0 ? "" : ";" + detail));
            }
            catch { /* optional diagnostics must not affect install success */ }
        }

        /// <summary>
        /// Retries the rename only for errors whose HResult low 16 bits are 5 (access denied) or 32
        /// (sharing violation), sleeping 300 ms between tries. The 11th such failure, or one after
        /// the destination exists, throws; other errors propagate at once. Ten retries wait about 3
        /// seconds in all.
        /// </summary>
        private static void MovePreparedVersion(string staging, string destination)
        {
            for (var attempts = 0; ; attempts++)
            {
                try { Directory.Move(InstallationIoPath.ForIo(staging, false), InstallationIoPath.ForIo(destination, false)); break; }
                catch (Exception error) when ((error is IOException || error is UnauthorizedAccessException)
                    && ((error.HResult & 0xffff) == 5 || (error.HResult & 0xffff) == 32))
                {
                    if (attempts >= 10 || Directory.Exists(destination)) throw new IOException("证件照或软件版本目录切换失败：文件仍被占用或目录权限不足。原活动版本未切换；请关闭该软件后重试。", error);
                    Thread.Sleep(300);
                }
            }
        }

        /// <summary>
        /// Deletes depth-first. A reparse point is removed as a link without being entered, so a
        /// junction's target is left alone; files get Normal attributes first so read-only files
        /// can be deleted.
        /// </summary>
        private static void DeleteDirectoryIfExists(string path)
        {
            path = InstallationIoPath.ForIo(path, true);
            if (!Directory.Exists(path)) return;
            var info = new DirectoryInfo(path);
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                info.Delete(false);
                return;
            }
            foreach (var file in info.GetFiles("*", SearchOption.TopDirectoryOnly))
            {
                file.Attributes = FileAttributes.Normal;
                file.Delete();
            }
            foreach (var child in info.GetDirectories("*", SearchOption.TopDirectoryOnly))
                DeleteDirectoryIfExists(child.FullName);
            info.Delete(false);
        }
    }
}
