/*
 * Governs moving an installed product from a standalone application to a process plugin while
 * keeping the old installation as a recovery point. ValidateDefinition checks the signed migration
 * contract, and ChangesShape decides whether an update is such a move. For a move,
 * ValidateTransition, HoldSource and RequireUnchangedSource check the source installation, hold
 * its files open read-only while they are verified, and confirm the stored state did not change in
 * the meantime. Receipt builds or carries forward the record that ties the new release to a
 * snapshot of the source, and AllowsRecovery and ValidateRecovery check that record before a
 * return to the source. FinalizeShell clears the pending-entry flag after the caller's finishing
 * step, but only if the stored state still matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public static class ProductInstallationMigration
    {
        public const string MinimumUpdaterVersion = "0.4.06";
        /// <summary>
        /// Only these three product keys may carry a migration. Matching is ordinal and
        /// case-sensitive, so a key with different casing is out of scope.
        /// </summary>
        private static bool InScope(string key) { return key == "photo-layout-tool" || key == "photo-layout-tool-beta" || key == "file-print-assistant"; }
        /// <summary>
        /// Accepts exactly 64 lowercase hex characters. Null is treated as empty and so fails, and
        /// uppercase digits fail as well.
        /// </summary>
        private static bool Hash(string value) { return Regex.IsMatch(value ?? "", "^[0-9a-f]{64}$"); }
        /// <summary>
        /// Compares the paths after Path.GetFullPath, ignoring case, so relative or differently
        /// cased spellings of one folder match. An empty or null side gives false rather than
        /// matching another empty value.
        /// </summary>
        private static bool SamePath(string left, string right) { return !string.IsNullOrEmpty(left) && !string.IsNullOrEmpty(right) && string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
        public static void ValidateDefinition(SoftwareProduct product)
        {
            // A product with no migration block is not checked here at all.
            var migration = product.InstallationMigration; if (migration == null) return;
            // Every condition must hold or the whole contract is rejected. The source release ids
            // must be 1 to 32 distinct hashes compared ordinally, and every route must target x64;
            // for example 33 ids, or two equal ids, throw.
            if (!InScope(product.ProductKey) || !product.IsProcessPlugin || product.PluginContractVersion != 1 || product.LifecycleAdapter != "none" ||
                migration.SchemaVersion != 1 || migration.DataHandling != "retain-existing" || migration.ShortcutHandling != "preserve-existing" || migration.Recovery != "retain-source" ||
                migration.SourceReleaseIds == null || migration.SourceReleaseIds.Count == 0 || migration.SourceReleaseIds.Count > 32 || migration.SourceReleaseIds.Any(id => !Hash(id)) ||
                migration.SourceReleaseIds.Distinct(StringComparer.Ordinal).Count() != migration.SourceReleaseIds.Count ||
                product.Routes == null || product.Routes.Count == 0 || product.Routes.Any(route => route.Architecture != "x64")) throw new InvalidDataException("应用转插件的签名迁移合同无效。");
        }
        /// <summary>
        /// True only when a previous state exists for an in-scope key and the installation kind,
        /// plugin mode or contract version differs. A first install, where previous is null, is
        /// never a shape change, and a version change alone does not count.
        /// </summary>
        public static bool ChangesShape(SoftwareProduct product, PlatformProductState previous) { return previous != null && InScope(product.ProductKey) && (previous.InstallationKind != product.InstallationKind || previous.PluginMode != product.PluginMode || previous.PluginContractVersion != product.PluginContractVersion); }
        public static void ValidateTransition(SoftwareProduct target, PlatformProductState source, SoftwareProduct verifiedSource)
        {
            // The definition is checked even when nothing changes shape; only a shape change goes
            // on to the source checks below.
            ValidateDefinition(target); if (!ChangesShape(target, source)) return;
            // The source must be a plain application (contract 0, empty mode, no adapter), and its
            // release id must be listed among the target's allowed sources. The data epoch must be
            // non-blank and equal on both sides, login may not be dropped, and the signed source
            // definition must match the stored state field for field.
            if (source == null || source.InstallationKind != "application" || source.PluginContractVersion != 0 || source.PluginMode != "" || source.LifecycleAdapter != "none" || !target.IsProcessPlugin ||
                target.InstallationMigration == null || !target.InstallationMigration.SourceReleaseIds.Contains(source.ReleaseId, StringComparer.Ordinal) || !Hash(target.ReleaseId) || string.IsNullOrWhiteSpace(source.DataCompatibilityEpoch) || source.DataCompatibilityEpoch != target.DataCompatibilityEpoch ||
                (source.RequiresLogin && !target.RequiresLogin) || verifiedSource == null || !Matches(verifiedSource, source))
                throw new InvalidDataException("此安装尚无匹配的已验签迁移与恢复记录，原应用和数据已保留。");
            ProductTransactionEngine.ValidateOwnedVersion(source.ProductKey, source.ActiveVersionDirectory, source.InstallationRoot);
            // A health check is required because HoldSource runs it against the retained source
            // before the switch.
            if (string.IsNullOrWhiteSpace(verifiedSource.HealthCheckArguments)) throw new InvalidDataException("原应用没有健康检查，不能建立可验证的迁移恢复点。");
            // SingleOrDefault throws if two routes share the source edition, and a missing route
            // is rejected explicitly.
            var route = verifiedSource.Routes.SingleOrDefault(item => item.Edition == source.Edition); if (route == null) throw new InvalidDataException("原应用缺少匹配的安装路线。");
            ProductCopiedRuntimes.ValidateSnapshots(route, source.CopiedRuntimeSnapshots);
            // Builds the receipt the committed state would carry, with the source snapshot as both
            // rollback state and migration source, so the rollback rules can be tested before
            // anything changes.
            var receipt = new PlatformProductState { ProductKey = target.ProductKey, Version = target.Version, ReleaseId = target.ReleaseId, DataCompatibilityEpoch = target.DataCompatibilityEpoch, InstallationKind = target.InstallationKind, PluginMode = target.PluginMode, PluginContractVersion = target.PluginContractVersion, Channel = source.Channel, RollbackState = ProductRollback.Snapshot(source), InstallationMigration = new InstallationMigrationReceipt { TargetReleaseId = target.ReleaseId, Source = ProductRollback.Snapshot(source) } };
            // A non-empty reason string means a rollback to the source would not be possible, so
            // the migration stops with that reason appended.
            var unavailable = ProductRollback.UnavailableReason(receipt); if (unavailable.Length > 0) throw new InvalidDataException("原应用未满足迁移恢复条件：" + unavailable);
        }
        /// <summary>
        /// Checks field-by-field identity between a signed definition and a stored state, with
        /// ordinal string equality. Fields not listed, such as channel or directories, are not
        /// compared.
        /// </summary>
        public static bool Matches(SoftwareProduct product, PlatformProductState state) { return product.ProductKey == state.ProductKey && product.ReleaseId == state.ReleaseId && product.Version == state.Version && product.ReleaseSequence == state.ReleaseSequence && product.DataCompatibilityEpoch == state.DataCompatibilityEpoch && product.InstallationKind == state.InstallationKind && product.PluginMode == state.PluginMode && product.PluginContractVersion == state.PluginContractVersion && product.EntryRelativePath == state.EntryRelativePath && product.RequiresLogin == state.RequiresLogin && product.LifecycleAdapter == state.LifecycleAdapter; }
        public static InstallationMigrationReceipt Receipt(SoftwareProduct product, PlatformProductState previous)
        {
            // A shape change starts a fresh receipt that points at the new release and snapshots
            // the previous state.
            if (ChangesShape(product, previous)) return new InstallationMigrationReceipt { TargetReleaseId = product.ReleaseId, Source = ProductRollback.Snapshot(previous) };
            // Otherwise an existing receipt is carried forward as a deep copy made by a JSON round
            // trip, so later edits to the new state leave the previous one untouched. No previous
            // receipt gives null.
            if (previous == null || previous.InstallationMigration == null) return null; var serializer = Json(); return serializer.Deserialize<InstallationMigrationReceipt>(serializer.Serialize(previous.InstallationMigration));
        }
        public static bool AllowsRecovery(PlatformProductState state)
        {
            var receipt = state.InstallationMigration; var source = state.RollbackState;
            // Recovery needs the receipt to target the currently installed release, the state to
            // be a process plugin, and the rollback state to have the original application shape.
            // The receipt's source must also agree with the rollback state on release id, version
            // and both directories. The data epoch is compared with the current state's epoch,
            // which ValidateTransition required to equal the source's.
            return receipt != null && source != null && receipt.SchemaVersion == 1 && InScope(state.ProductKey) && receipt.TargetReleaseId == state.ReleaseId && ProcessPluginContract.IsProcessPlugin(state) && source.InstallationKind == "application" && source.PluginMode == "" && source.PluginContractVersion == 0 &&
                receipt.Source != null && receipt.Source.ProductKey == state.ProductKey && receipt.Source.ReleaseId == source.ReleaseId && Hash(receipt.Source.ReleaseId) && receipt.Source.Version == source.Version && receipt.Source.DataCompatibilityEpoch == state.DataCompatibilityEpoch && SamePath(receipt.Source.ActiveVersionDirectory, source.ActiveVersionDirectory) && SamePath(receipt.Source.InstallationRoot, source.InstallationRoot);
        }
        public static void ValidateRecovery(SoftwareProduct signedTarget, SoftwareProduct signedSource, PlatformProductState state)
        {
            // The stored state must match the signed target. The rollback state is then rechecked
            // as a transition source against the signed source, so the same source checks apply on
            // the way back.
            if (!AllowsRecovery(state) || !Matches(signedTarget, state)) throw new InvalidDataException("迁移恢复点与已验签的插件版本不一致。");
            ValidateTransition(signedTarget, state.RollbackState, signedSource);
        }
        /// <summary>
        /// False when there is no receipt; otherwise true only for the source's recorded active
        /// version directory, the folder kept for recovery.
        /// </summary>
        public static bool IsRetained(PlatformProductState state, string path) { return state.InstallationMigration?.Source != null && SamePath(state.InstallationMigration.Source.ActiveVersionDirectory, path); }
        /// <summary>
        /// A null state, receipt or id list each yield an empty sequence.
        /// </summary>
        public static IEnumerable<string> RetainedRuntimePacks(PlatformProductState state) { return state?.InstallationMigration?.Source?.RuntimePackIds ?? Enumerable.Empty<string>(); }
        public static void FinalizeShell(PlatformStateStore store, SoftwareProduct verifiedProduct, Action<PlatformProductState> apply)
        {
            // A missing state throws, but a state without the pending flag returns quietly, so a
            // second call after success does nothing.
            var state = (store.Read(verifiedProduct.ProductKey) ?? throw new InvalidDataException("迁移安装记录缺失。")); if (!state.MigrationShellPending) return;
            if (state.InstallationMigration == null || !Matches(verifiedProduct, state)) throw new InvalidDataException("迁移入口收尾缺少匹配的签名安装身份。");
            // After the caller's apply step the state is read again. If it vanished, no longer
            // matches the signed product, or moved to another active directory, the flag stays set
            // and the error asks for a retry.
            apply(state); var current = store.Read(state.ProductKey); if (current == null || !Matches(verifiedProduct, current) || !SamePath(current.ActiveVersionDirectory, state.ActiveVersionDirectory)) throw new InvalidOperationException("入口收尾期间安装状态发生变化，请刷新后重试。");
            // The re-read state is what gets written, so whatever apply stored is kept and only
            // the flag is cleared.
            current.MigrationShellPending = false; store.Write(current);
        }
        public static void RequireUnchangedSource(PlatformStateStore store, SoftwareProduct target, PlatformProductState previous)
        {
            // With no shape change and no carried receipt there is nothing to guard.
            if (!ChangesShape(target, previous) && previous?.InstallationMigration == null) return; var current = store.Read(target.ProductKey); var serializer = Json();
            // Equality is judged by comparing JSON serializations of the stored state and the
            // earlier state, so any field change, including a reordered list, counts as a change.
            if (current == null || serializer.Serialize(current) != serializer.Serialize(previous)) throw new InvalidOperationException("迁移期间安装状态发生变化，已停止切换，请刷新后重试。");
        }
        public static IDisposable HoldSource(SoftwareProduct target, PlatformProductState source, SoftwareProduct verifiedSource, RuntimePackStore runtimeStore = null, CatalogSource runtimeTrust = null)
        {
            // Returns null when there is no shape change, so callers must accept a null handle.
            if (!ChangesShape(target, source)) return null;
            // Single throws unless exactly one route has the source edition.
            var route = verifiedSource.Routes.Single(item => item.Edition == source.Edition); var held = new HeldFiles();
            try {
                // Runtimes come from the given store, or from a new one built with null arguments.
                // The runtime handle joins the held list, so disposal releases it after the files
                // opened later.
                var runtimes = ProductCopiedRuntimes.Acquire(route, runtimeStore ?? new RuntimePackStore(null, null, null), runtimeTrust, source.CopiedRuntimeSnapshots, true); held.Files.Add(runtimes);
                var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Each expected runtime file is opened with FileShare.Read, which stops other
                // processes writing or deleting it while held. It is also recorded as expected so
                // the tree walk below accepts it.
                foreach (var runtime in runtimes.Expected(source.ActiveVersionDirectory)) { expected.Add(runtime.Key); held.Files.Add(new FileStream(runtime.Key, FileMode.Open, FileAccess.Read, FileShare.Read)); }
                // Verification runs after the files are opened, so the content checked is the
                // content that stays held.
                runtimes.Verify(source.ActiveVersionDirectory);
                if (route.Components.Count == 0) throw new InvalidDataException("迁移源缺少完整文件清单。");
                foreach (var component in route.Components) {
                    // Every component must list integrity records, and its root is resolved
                    // through SafePath under the active directory.
                    if (component.Files.Count == 0) throw new InvalidDataException("迁移源缺少完整性记录。"); var componentRoot = VerifiedComponentReuse.SafePath(source.ActiveVersionDirectory, component.TargetRelativePath, true);
                    // Each manifest file must be new to the expected set; a duplicate throws,
                    // including a file already listed as a runtime. The file is opened for reading
                    // before its content is checked against its record.
                    foreach (var file in component.Files) { var fullPath = VerifiedComponentReuse.SafePath(componentRoot, file.Path, false); if (!expected.Add(fullPath)) throw new InvalidDataException("迁移源文件清单重复。"); held.Files.Add(new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read)); if (!VerifiedComponentReuse.Matches(fullPath, file)) throw new InvalidDataException("迁移源文件不完整，先修复原应用再迁移。"); }
                }
                var stack = new Stack<string>(); stack.Push(source.ActiveVersionDirectory);
                // Depth-first walk of the whole source tree. Any reparse point stops the
                // migration, and any file outside the expected set is rejected, so the source
                // holds only listed files and runtimes; directories need no listing.
                while (stack.Count > 0) foreach (var item in Directory.EnumerateFileSystemEntries(stack.Pop())) { var attributes = File.GetAttributes(item); if ((attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("迁移源包含重解析点。"); if ((attributes & FileAttributes.Directory) != 0) stack.Push(item); else if (!expected.Contains(Path.GetFullPath(item))) throw new InvalidDataException("迁移源含清单外文件，已保留原安装。"); }
                // The entry executable must be one of the verified files.
                var entry = ProductTransactionEngine.ResolveExecutable(source); if (!expected.Contains(entry)) throw new InvalidDataException("迁移源入口未被签名清单覆盖。");
                // The health check runs while every file is still held. On success the caller owns
                // the handle and must dispose it; any failure disposes all handles opened so far
                // and rethrows.
                ProductHealthCheck.Run(entry, verifiedSource.HealthCheckArguments, verifiedSource.HealthCheckTimeoutSeconds, source.RuntimeEnvironment); return held;
            } catch { held.Dispose(); throw; }
        }
        /// <summary>
        /// Raises the serializer's length limit to 4 × 1024 × 1024 = 4,194,304 characters for state
        /// copies and comparisons.
        /// </summary>
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }; }
        /// <summary>
        /// Disposes the handles newest first and clears the list, so a second Dispose does nothing.
        /// </summary>
        private sealed class HeldFiles : IDisposable { internal readonly List<IDisposable> Files = new List<IDisposable>(); public void Dispose() { for (int i = Files.Count - 1; i >= 0; i--) Files[i].Dispose(); Files.Clear(); } }
    }
}
