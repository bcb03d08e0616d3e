/*
 * Rolls an installed product back to the version recorded before its last update. Snapshot
 * deep-copies a state with its links to older versions cleared. UnavailableReason checks that the
 * stored rollback record still agrees with the current state. ReadPreviousProduct recovers the
 * signed definition of the previous release. Restore takes that definition and checks the previous
 * version directory again against signed file lists, runtime packs and a health check, while
 * holding read streams that deny writers. Only then does it write the previous state to the store,
 * with a snapshot of the current state attached as its own rollback record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public static class ProductRollback
    {
        /// <summary>
        /// A new serializer is built on each call. MaxJsonLength is raised to 33554432 bytes (32 ×
        /// 1024 × 1024) so that large states and release payloads fit within the limit.
        /// </summary>
        private static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 33554432 };
        }

        /// <summary>
        /// Copies the state by serializing it to JSON and back, then clears every field that links
        /// to another version. The copy can then be stored as a rollback record without chaining
        /// older records inside it. A null input gives null.
        /// </summary>
        public static PlatformProductState Snapshot(PlatformProductState state)
        {
            if (state == null)
            {
                return null;
            }
            PlatformProductState clone = Json().Deserialize<PlatformProductState>(Json().Serialize(state));
            clone.RollbackState = null;
            clone.InstallationMigration = null;
            clone.MigrationShellPending = false;
            clone.PreviousVersionDirectory = "";
            clone.PreviousInstallationRoot = "";
            clone.DeferredVersionCleanup.Clear();
            return clone;
        }

        /// <summary>
        /// Returns an empty string when rollback is possible, otherwise a user-facing reason. The
        /// checks run in order: the record must exist and point at PreviousVersionDirectory, then
        /// channel, flavor and edition must match, then the runtime and launch fields must match.
        /// For example, a differing DataCompatibilityEpoch yields the third message. Restore throws
        /// with this text when it is non-empty.
        /// </summary>
        public static string UnavailableReason(PlatformProductState state)
        {
            var previous = state == null ? null : state.RollbackState;
            if (state == null || previous == null || previous.ActiveVersionDirectory != state.PreviousVersionDirectory)
            {
                return "没有可恢复的上一版本记录";
            }
            if (state.ReleaseChannel != previous.ReleaseChannel || state.BuildFlavor != previous.BuildFlavor || state.Edition != previous.Edition)
            {
                return "上一版本的用途或组合记录不一致";
            }
            // The null checks apply to the current state's runtime fields, while the equality
            // checks compare the current state with the rollback record.
            if (state.RuntimeEnvironment == null || state.RuntimePackIds == null || state.CopiedRuntimeSnapshots == null ||
                state.DataCompatibilityEpoch != previous.DataCompatibilityEpoch ||
                state.EntryRelativePath != previous.EntryRelativePath || state.InstallationKind != previous.InstallationKind ||
                state.PluginMode != previous.PluginMode || state.PluginContractVersion != previous.PluginContractVersion ||
                state.RequiresLogin != previous.RequiresLogin)
            {
                return "上一版本的运行环境记录不完整";
            }
            return "";
        }

        /// <summary>
        /// Standalone candidates are returned as they are. Otherwise the envelope is verified
        /// against the trust source and parsed as a release policy, and the release with the
        /// previous ReleaseId is located and checked. Every mismatch throws InvalidDataException,
        /// so a returned product has already passed the hash, updater-version and identity checks.
        /// </summary>
        public static SoftwareProduct ReadPreviousProduct(string envelope, CatalogSource trust, PlatformProductState previous)
        {
            // A standalone release is also the candidate product. It does not
            // depend on a common official release-policy snapshot.
            SoftwareProduct local;
            if (StandaloneLocalCandidate.TryReadProduct(previous, out local))
            {
                return local;
            }
            var policy = Json().Deserialize<ReleasePolicy>(CatalogSecurity.VerifyPayload(envelope, trust));
            // SingleOrDefault throws if two records share the id. The ?? throw covers the case
            // where no record has it.
            var releaseRecord = policy.Releases
                .SingleOrDefault(item => item.ReleaseId == previous.ReleaseId) ??
                throw new InvalidDataException("缺少上一版的签名发布记录，无法恢复。");
            // The payload must hash to its own ReleaseId, which ties the record's identity to its
            // content.
            if (ReleasePolicySnapshot.Hash(releaseRecord.Payload) != releaseRecord.ReleaseId)
            {
                throw new InvalidDataException("上一版发布记录哈希错误。");
            }
            var definition = Json().Deserialize<ReleaseDefinition>(releaseRecord.Payload);
            Version minimumUpdater;
            // Rejects a minimum version that cannot be parsed. It also rejects when CompareVersion
            // ranks this assembly's version below that minimum.
            if (!Version.TryParse(definition.MinimumUpdaterVersion, out minimumUpdater) ||
                PlatformUpdatePolicy.CompareVersion(typeof(ProductRollback).Assembly.GetName().Version.ToString(),
                    definition.MinimumUpdaterVersion) < 0)
            {
                throw new InvalidDataException("上一版需要更高版本的平台维护能力。");
            }
            var product = definition.Product;
            ProductLifecycleAdapterFactory.ValidateProduct(product);
            // ReleaseId and epoch are taken from the verified record and definition before the
            // comparison below, so values carried inside the product object cannot satisfy it by
            // themselves.
            product.ReleaseId = releaseRecord.ReleaseId;
            product.DataCompatibilityEpoch = definition.DataCompatibilityEpoch;
            // Every launch-relevant field must equal the installed record. Only products whose
            // lifecycle adapter is "none" can be restored this way.
            if (product.ProductKey != previous.ProductKey || product.Version != previous.Version ||
                product.ReleaseSequence != previous.ReleaseSequence ||
                product.DataCompatibilityEpoch != previous.DataCompatibilityEpoch ||
                product.EntryRelativePath != previous.EntryRelativePath ||
                product.InstallationKind != previous.InstallationKind ||
                product.PluginMode != previous.PluginMode || product.PluginContractVersion != previous.PluginContractVersion ||
                product.RequiresLogin != previous.RequiresLogin || product.LifecycleAdapter != "none")
            {
                throw new InvalidDataException("上一版安装记录与签名发布身份不一致。");
            }
            return product;
        }

        /// <summary>
        /// Checks run in this order: state and availability, then identity, minimum version,
        /// directory ownership, the in-use check, route and runtime compatibility, and file
        /// integrity. Then come write protection, a second verification, the health check, the
        /// beforeCommit hook, a final in-use and pointer check, and the commit. Each check throws
        /// before UpdateProductLease and store.Write run, so a rejected rollback leaves the stored
        /// state unchanged. Returns the state that was written.
        /// </summary>
        public static PlatformProductState Restore(PlatformStateStore store, RuntimePackStore runtimeStore,
            SoftwareProduct currentProduct, SoftwareProduct previousProduct, Action beforeCommit = null,
            FontMaintenanceContext fontContext = null,
            SoftwareProduct signedMigrationProduct = null, CatalogSource runtimeTrust = null)
        {
            var state = store.Read(currentProduct.ProductKey) ?? throw new InvalidDataException("软件尚未安装。");
            var unavailable = UnavailableReason(state); if (unavailable.Length != 0) { throw new InvalidOperationException(unavailable); }
            // The lease is held until the method ends. It may be null, which the check before
            // commit allows for.
            using (var fontLease = FontMaintenanceLease.Open(state.ProductKey, state, fontContext))
            {
            // A detached copy of the rollback record; it becomes the new active state written at
            // the end.
            var previous = Snapshot(state.RollbackState);
            if (ProductInstallationMigration.AllowsRecovery(state))
            {
                // Recovery is checked against the signed migration product when one is passed,
                // otherwise against the current product.
                ProductInstallationMigration.ValidateRecovery(
                    signedMigrationProduct ?? currentProduct, previousProduct, state);
            }
            // Unlike UnavailableReason, the directory comparison here ignores case.
            if (previous.ProductKey != state.ProductKey || previous.ReleaseId != previousProduct.ReleaseId ||
                previous.Version != previousProduct.Version ||
                previous.DataCompatibilityEpoch != previousProduct.DataCompatibilityEpoch ||
                !string.Equals(previous.ActiveVersionDirectory, state.PreviousVersionDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("恢复记录与上一版程序不一致。");
            }
            // A non-empty required version means the current product's minimum runnable version is
            // above the previous version.
            if (!string.IsNullOrWhiteSpace(MandatoryProductUpdateAdmission.RequiredVersion(currentProduct, previous)))
            {
                throw new InvalidOperationException("上一版低于当前最低可运行版本，不能恢复。请等待修复版本或联系支持。");
            }
            // Both the current and the previous directories must pass the ownership check before
            // any file in them is read or locked.
            ProductTransactionEngine.ValidateOwnedVersion(
                state.ProductKey, state.ActiveVersionDirectory, state.InstallationRoot);
            ProductTransactionEngine.ValidateOwnedVersion(
                state.ProductKey, previous.ActiveVersionDirectory, previous.InstallationRoot);
            // Kept as a delegate so the same process check runs again just before commit, after
            // the possibly long health check. The "in-use" Data entry lets callers tell this
            // failure from the others.
            Action activeApplicationGuard = delegate
            {
                if (PlatformUpdateGuard.HasRunningProductProcesses(
                    new[] { state.ActiveVersionDirectory, previous.ActiveVersionDirectory }, null))
                {
                    var inUse = new InvalidOperationException("请先保存工作并关闭该软件，再卸载最近更新。");
                    inUse.Data["maintenanceFailureKind"] = "in-use";
                    throw inUse;
                }
            };
            activeApplicationGuard();
            // The route is picked by the edition recorded for the previous version. A duplicate
            // edition makes SingleOrDefault throw.
            var route = previousProduct.Routes
                .SingleOrDefault(item => item.Edition == previous.Edition) ??
                throw new InvalidDataException("上一版安装路线缺失。");
            ProductRoutePolicy.ValidateRuntimePackContract(route);
            using (var revalidated = ProductCopiedRuntimes.Acquire(
                route, runtimeStore, runtimeTrust, previous.CopiedRuntimeSnapshots, true))
            {
                var resolver = new ProductTransactionEngine(
                    previous.InstallationRoot, store, runtimeStore, null, null);
                // The runtime environment and the pack ids are rebuilt from the signed route
                // instead of reusing the stored record. Pack ids are deduplicated ignoring case.
                previous.RuntimeEnvironment = resolver.ResolveRuntimeEnvironment(route);
                previous.RuntimePackIds = (route.RequiredRuntimePacks ?? new List<string>())
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var profile = PlatformSystemProfile.Current();
                // Packs from the reacquired copied snapshots count as mounted, so they satisfy
                // MissingRuntimePacks even if the store does not list them.
                profile.MountedRuntimePacks = runtimeStore.MountedPackIds()
                    .Concat(revalidated.Snapshots.Select(item => item.Reference.PackId))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (!ProductRoutePolicy.IsSystemCompatible(route, profile) ||
                    ProductRoutePolicy.MissingRuntimePacks(route, profile).Count != 0 ||
                    new SystemPrerequisiteDetector().Check(route.Prerequisites).Any(item => !item.IsSatisfied))
                {
                    throw new InvalidOperationException("上一版所需系统或共享组件不满足，无法恢复。");
                }
                if (route.Components.Count == 0)
                {
                    throw new InvalidDataException("上一版缺少完整文件清单。");
                }
                // The set starts with the runtime snapshot files. Adding each manifest path then
                // returns false for a path listed twice or one that overlaps a snapshot file, and
                // either case rejects the rollback.
                var expectedRollbackFiles = new HashSet<string>(
                    revalidated.Expected(previous.ActiveVersionDirectory).Keys, StringComparer.OrdinalIgnoreCase);
                revalidated.Verify(previous.ActiveVersionDirectory);
                foreach (var component in route.Components)
                {
                    if (component.Files.Count == 0)
                    {
                        throw new InvalidDataException("上一版缺少完整性记录。");
                    }
                    var root = VerifiedComponentReuse.SafePath(previous.ActiveVersionDirectory, component.TargetRelativePath, true);
                    foreach (var file in component.Files)
                    {
                        var path = VerifiedComponentReuse.SafePath(root, file.Path, false);
                        if (!expectedRollbackFiles.Add(path) || !VerifiedComponentReuse.Matches(path, file))
                        {
                            throw new InvalidDataException("上一版文件缺失、重复或损坏，已保留当前版本。");
                        }
                    }
                }
                // The entry executable must be one of the verified files.
                var exe = ProductTransactionEngine.ResolveExecutable(previous);
                if (!expectedRollbackFiles.Contains(exe))
                {
                    throw new InvalidDataException("上一版入口未被签名文件清单覆盖。");
                }
                // Walks the tree depth-first with an explicit stack. Any reparse point aborts the
                // walk, as does any file outside the expected set, so the directory holds no
                // unlisted files.
                var seen = new Stack<string>();
                seen.Push(previous.ActiveVersionDirectory);
                while (seen.Count != 0)
                {
                    foreach (var child in Directory.EnumerateFileSystemEntries(seen.Pop()))
                    {
                        var attributes = File.GetAttributes(child);
                        if ((attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            throw new InvalidDataException("上一版目录包含链接，无法恢复。");
                        }
                        if ((attributes & FileAttributes.Directory) != 0)
                        {
                            seen.Push(child);
                        }
                        else if (!expectedRollbackFiles.Contains(Path.GetFullPath(child)))
                        {
                            throw new InvalidDataException("上一版目录包含清单之外的文件，无法安全恢复。");
                        }
                    }
                }
                // A health check is required before any file is locked.
                if (string.IsNullOrWhiteSpace(previousProduct.HealthCheckArguments))
                {
                    throw new InvalidDataException("上一版没有可用的健康检查。");
                }
                // Each expected file is opened for reading with FileShare.Read, so no other
                // process can open it for writing while the streams are open. Everything is then
                // verified again to catch changes made between the first check and the locking.
                // The finally block closes every stream that was opened, including on failure.
                var protectedFiles = new List<FileStream>();
                try
                {
                    foreach (var file in expectedRollbackFiles)
                    {
                        protectedFiles.Add(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read));
                    }
                    revalidated.Verify(previous.ActiveVersionDirectory);
                    // Rollback has no network path. Recheck every signed file
                    // after protecting it with a share-deny-write stream.
                    foreach (var component in route.Components)
                    {
                        var root = VerifiedComponentReuse.SafePath(
                            previous.ActiveVersionDirectory, component.TargetRelativePath, true);
                        foreach (var recordedFile in component.Files)
                        {
                            if (!VerifiedComponentReuse.Matches(VerifiedComponentReuse.SafePath(
                                root, recordedFile.Path, false), recordedFile))
                            {
                                throw new InvalidDataException("上一版文件在验证期间发生变化。");
                            }
                        }
                    }
                    // Runs the locked entry executable with the rebuilt runtime environment.
                    ProductHealthCheck.Run(exe, previousProduct.HealthCheckArguments,
                        previousProduct.HealthCheckTimeoutSeconds, previous.RuntimeEnvironment);
                    if (beforeCommit != null)
                    {
                        // Runs after the health check and before the final checks. An exception
                        // here aborts the commit.
                        beforeCommit();
                    }
                    if (fontLease != null)
                    {
                        fontLease.AssertReady();
                    }
                    // Health checks can run for a long time. Never publish a
                    // rollback if the active product was launched concurrently.
                    activeApplicationGuard();
                    // Re-reads the stored pointer. If another operation changed the release or the
                    // active directory since this method began, the commit is abandoned.
                    var currentPointer = store.Read(state.ProductKey);
                    if (currentPointer?.ReleaseId != state.ReleaseId ||
                        currentPointer.ActiveVersionDirectory != state.ActiveVersionDirectory)
                    {
                        throw new InvalidOperationException("安装状态已变化，请刷新后重试。");
                    }
                    // The roles swap: the current version becomes the previous one, and a snapshot
                    // of it becomes the rollback record, so a later rollback can return to the
                    // newer version. Automatic updates are marked paused in the new state.
                    previous.PreviousVersionDirectory = state.ActiveVersionDirectory;
                    previous.PreviousInstallationRoot = state.InstallationRoot;
                    previous.RollbackState = Snapshot(state);
                    previous.AutomaticUpdatesPaused = true;
                    // Snapshot cleared these fields on the copy, so migration and deferred cleanup
                    // are carried over from the current state. The dictionary is copied.
                    previous.InstallationMigration = state.InstallationMigration;
                    previous.MigrationShellPending = state.InstallationMigration != null;
                    previous.DeferredVersionCleanup = new Dictionary<string, string>(
                        state.DeferredVersionCleanup);
                    // The lease covers the packs of both versions plus those kept for migration,
                    // so the newer version's packs stay held after the switch.
                    runtimeStore.UpdateProductLease(state.ProductKey, previous.RuntimePackIds
                        .Concat(state.RuntimePackIds)
                        .Concat(ProductInstallationMigration.RetainedRuntimePacks(state))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
                    store.Write(previous);
                    return previous;
                }
                finally
                {
                    foreach (var file in protectedFiles)
                    {
                        file.Dispose();
                    }
                }
            }
            }
        }
    }
}
