/*
 * Installs, replaces and removes an add-on payload in each add-on directory of one chosen
 * application installation, as a staged session that the caller later rolls back or commits.
 * Install finds the target through the injected provider and stops it if asked. It checks the
 * payload, then for each directory copies into a sibling temp folder, writes an ownership marker,
 * moves any existing folder aside and moves the temp folder in, recording each swap so Rollback
 * can undo them in reverse. The session carries the serialized state under one metadata key.
 * Uninstall, ValidateTransition and later installs read that state back, and a folder counts as
 * owned when its marker holds the product key.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace DalvoLor
{
    public sealed class CorelDrawLifecycleAdapter : IProductLifecycleAdapter
    {
        /// <summary>
        /// Option keys that Install reads from the options dictionary. The force-close value only
        /// takes effect when it equals "true", compared case-insensitively.
        /// </summary>
        public const string TargetOption = "coreldraw-target-id";
        public const string ForceCloseOption = "force-close-coreldraw";
        private const string StateKey = "coreldraw-installation";
        /// <summary>
        /// Written into every installed folder. IsOwned reads it back to tell this product's
        /// folders from folders it did not create.
        /// </summary>
        private const string MarkerFileName = ".p011-managed.json";
        private readonly ICorelDrawInstallTargetProvider targets;
        /// <summary>
        /// Raises the serializer's string length limit to 1,048,576 characters, for both the state
        /// and the marker JSON.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576 };
        public CorelDrawLifecycleAdapter() : this(new CorelDrawInstallDetector()) { }
        public CorelDrawLifecycleAdapter(ICorelDrawInstallTargetProvider targets) { this.targets = targets; }
        public string Id { get { return "coreldraw-addon-v1"; } }
        public ProductLifecycleInstallSession Install(
            SoftwareProduct product,
            string versionDirectory,
            PlatformProductState previousState,
            IReadOnlyDictionary<string, string> options)
        {
            string targetId;
            if (!options.TryGetValue(TargetOption, out targetId) || string.IsNullOrWhiteSpace(targetId))
                throw new InvalidDataException("请选择要安装插件的 CorelDRAW 版本。");
            // The id is matched case-insensitively. SingleOrDefault throws if two discovered
            // targets share the id, and a null result produces the error on the next line.
            var target = targets.Discover().SingleOrDefault(item => string.Equals(item.Id, targetId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("所选 CorelDRAW 版本已不存在，请重新检测。");
            if (target.IsRunning)
            {
                string force;
                if (!options.TryGetValue(ForceCloseOption, out force) || !string.Equals(force, "true", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(target.DisplayName + " 正在运行。请先保存文件并正常关闭 CorelDRAW，或明确选择强制关闭。");
                // The target is discovered again after stopping, so IsRunning reflects the current
                // process state rather than the earlier snapshot. If it is still running, Install
                // aborts before any file is touched.
                targets.Stop(target);
                target = targets.Discover().SingleOrDefault(item => string.Equals(item.Id, targetId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("强制关闭后未能重新识别所选 CorelDRAW 版本，请重新检测。");
                if (target.IsRunning) throw new InvalidOperationException(target.DisplayName + " 未能关闭，请手动结束后重试。");
            }
            string source = System.IO.Path.Combine(versionDirectory, "ValtaTixExport");
            // The payload is checked and the previous state is parsed before any directory
            // changes. A missing file or corrupt state therefore aborts with nothing to undo.
            ValidateBundle(source);
            var previous = ReadState(previousState);
            var installed = new List<CorelDrawInstalledDirectory>();
            var rollbackRecords = new List<RollbackRecord>();
            try
            {
                // rollbackRecords only gains an entry after a directory's swap completes. If a
                // later directory fails, only the earlier finished swaps are undone here, because
                // InstallDirectory cleans up its own partial work.
                foreach (string addonDirectory in target.AddonDirectories)
                {
                    if (!targets.IsSafeAddonDirectory(addonDirectory))
                        throw new InvalidDataException("CorelDRAW Addons 目标目录不在允许范围内。");
                    installed.Add(InstallDirectory(product, target, source, addonDirectory, previous, rollbackRecords));
                }
            }
            catch
            {
                Rollback(rollbackRecords);
                throw;
            }
            var state = new CorelDrawAdapterState
            {
                TargetId = target.Id,
                DisplayName = target.DisplayName,
                Installations = installed
            };
            // The session holds the new metadata, a rollback delegate and a commit delegate.
            // Commit deletes folders displaced by this run, except the recorded legacy backup.
            // When the target id changed, it also removes the previous target's owned folders.
            return new ProductLifecycleInstallSession(
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    [StateKey] = json.Serialize(state)
                },
                () => Rollback(rollbackRecords),
                () =>
                {
                    CleanupTransientBackups(rollbackRecords);
                    if (previous != null
                        && !string.Equals(previous.TargetId, state.TargetId, StringComparison.OrdinalIgnoreCase))
                    {
                        // Directories just installed are passed as the keep set. A folder shared
                        // by the old and new targets therefore survives the cleanup of the old
                        // target.
                        RemoveManagedState(product.ProductKey, previous, installed.Select(item => item.TargetDirectory));
                    }
                });
        }
        /// <summary>
        /// True when any discovered target has an existing add-on directory, whether or not this
        /// adapter put anything there.
        /// </summary>
        public bool HasInstalledAddonDirectories()
            => targets.Discover().SelectMany(item => item.AddonDirectories).Any(Directory.Exists);

        /// <summary>
        /// A recorded add-on state that cannot be read refuses the move before anything is staged,
        /// since Install could not tell which directories it owns.
        /// </summary>
        public string ValidateTransition(SoftwareProduct product, PlatformProductState installed)
        {
            try { ReadState(installed); return null; }
            catch (InvalidDataException exception) { return exception.Message; }
        }

        /// <summary>
        /// With recorded state, Uninstall refuses while the recorded target is running, then
        /// removes only owned folders and the recorded legacy backups. Without state, it deletes
        /// every existing add-on directory of every discovered target that has one, marker or not,
        /// after checking that none of those targets is running.
        /// </summary>
        public void Uninstall(SoftwareProduct product, PlatformProductState state)
        {
            var adapterState = ReadState(state);
            if (adapterState != null)
            {
                var target = targets.Discover()
                    .SingleOrDefault(item => string.Equals(item.Id, adapterState.TargetId, StringComparison.OrdinalIgnoreCase));
                if (target != null && target.IsRunning)
                    throw new InvalidOperationException(target.DisplayName + " 正在运行。请先保存文件并正常关闭 CorelDRAW，再重新卸载。");
                // An empty keep set, so every recorded directory that passes the safety check is
                // processed.
                RemoveManagedState(product.ProductKey, adapterState, System.Array.Empty<string>());
                return;
            }
            var fallbackTargets = targets.Discover()
                .Where(item => item.AddonDirectories.Any(Directory.Exists))
                .ToArray();
            var running = fallbackTargets.FirstOrDefault(item => item.IsRunning);
            if (running != null)
                throw new InvalidOperationException(running.DisplayName + " 正在运行。请先保存文件并正常关闭 CorelDRAW，再重新卸载。");
            // Each directory is checked and deleted once, compared case-insensitively, even when
            // several targets list the same path.
            foreach (var addonDirectory in fallbackTargets.SelectMany(item => item.AddonDirectories).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!targets.IsSafeAddonDirectory(addonDirectory))
                    throw new InvalidDataException("CorelDRAW Addons 残留目录不在允许范围内。");
                DeleteDirectory(addonDirectory);
            }
        }
        private CorelDrawInstalledDirectory InstallDirectory(SoftwareProduct product, CorelDrawInstallTarget target, string source, string targetDirectory, CorelDrawAdapterState previous, List<RollbackRecord> rollbackRecords)
        {
            // The temp folder and the backups live in the same parent as the target, so
            // Directory.Move acts as a rename within one volume.
            var parent = Directory.GetParent(targetDirectory)?.FullName
                ?? throw new InvalidDataException("CorelDRAW Addons 目标目录无效。");
            Directory.CreateDirectory(parent);
            // One suffix names both the temp folder and the backup folder of a single swap, so
            // these folders can be paired.
            string suffix = Guid.NewGuid().ToString("N");
            string temp = System.IO.Path.Combine(parent, ".ValtaTixExport.p011-tmp-" + suffix);
            string oldBackup = "";
            // Carries forward a legacy backup recorded by an earlier install for this same
            // directory, so it stays tracked across upgrades.
            string legacyBackup = previous != null
                ? previous.Installations.FirstOrDefault(item => string.Equals(item.TargetDirectory, targetDirectory, StringComparison.OrdinalIgnoreCase))?.LegacyBackupDirectory ?? ""
                : "";
            // The payload and the marker are fully staged before the existing folder is moved. A
            // copy failure therefore leaves the live folder untouched.
            CopyDirectory(source, temp);
            File.WriteAllText(System.IO.Path.Combine(temp, MarkerFileName), json.Serialize(new ManagedMarker { ProductKey = product.ProductKey, Version = product.Version, TargetId = target.Id, InstalledAt = DateTime.UtcNow.ToString("O"), PlatformChannel = PlatformRuntimeIdentity.Key, PlatformExecutable = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLor.exe") }), new System.Text.UTF8Encoding(false));
            try
            {
                if (Directory.Exists(targetDirectory))
                {
                    // 已被 manager 接管的是产品目录；从官方插件文件夹迁出的旧产物是操作回退备份，不能粗暴删除。
                    bool owned = IsOwned(targetDirectory, product.ProductKey);
                    // An owned folder gets a hidden transient name and is deleted on commit. A
                    // foreign folder gets a visible name built from the local time
                    // (yyyyMMddHHmmss) and the first six hex digits of the suffix.
                    oldBackup = System.IO.Path.Combine(parent,
                        owned ? ".ValtaTixExport.p011-old-" + suffix
                             : "ValtaTixExport.backup-before-p011-" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + suffix.Substring(0, 6));
                    Directory.Move(targetDirectory, oldBackup);
                    // Only the first foreign folder becomes the legacy backup. If one is already
                    // recorded, a newly displaced folder is not flagged as legacy and commit
                    // deletes it.
                    if (!owned && string.IsNullOrWhiteSpace(legacyBackup))
                        legacyBackup = oldBackup;
                }
                Directory.Move(temp, targetDirectory);
                // DisplacedIsLegacy is true only when this swap created the recorded legacy
                // backup, which is what stops CleanupTransientBackups from deleting it.
                rollbackRecords.Add(new RollbackRecord
                {
                    TargetDirectory = targetDirectory,
                    TempDirectory = temp,
                    DisplacedDirectory = oldBackup,
                    DisplacedIsLegacy = !string.IsNullOrWhiteSpace(oldBackup) && string.Equals(oldBackup, legacyBackup, StringComparison.OrdinalIgnoreCase)
                });
                return new CorelDrawInstalledDirectory
                {
                    TargetDirectory = targetDirectory,
                    LegacyBackupDirectory = legacyBackup
                };
            }
            catch
            {
                DeleteDirectory(temp);
                // The displaced folder is moved back only while the target path is empty. A folder
                // already moved into place is therefore never overwritten by the restore.
                if (!string.IsNullOrWhiteSpace(oldBackup) && Directory.Exists(oldBackup) && !Directory.Exists(targetDirectory))
                    Directory.Move(oldBackup, targetDirectory);
                throw;
            }
        }

        /// <summary>
        /// Skips directories that fail the safety check or are in the keep set, comparing full
        /// paths case-insensitively. A target folder is deleted only when its marker names this
        /// product. The legacy backup is deleted without a marker check, and an empty path is
        /// ignored by DeleteDirectory.
        /// </summary>
        private void RemoveManagedState(string productKey, CorelDrawAdapterState state, IEnumerable<string> keepDirectories)
        {
            var keep = new HashSet<string>(keepDirectories.Select(System.IO.Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
            foreach (var installed in state.Installations)
            {
                if (!targets.IsSafeAddonDirectory(installed.TargetDirectory)
                    || keep.Contains(System.IO.Path.GetFullPath(installed.TargetDirectory))) continue;
                if (Directory.Exists(installed.TargetDirectory) && IsOwned(installed.TargetDirectory, productKey))
                    DeleteDirectory(installed.TargetDirectory);
                DeleteDirectory(installed.LegacyBackupDirectory);
            }
        }

        private CorelDrawAdapterState ReadState(PlatformProductState state)
        {
            string raw;
            // Null state, missing metadata, a missing key and blank text all mean "nothing
            // recorded". Any parse error becomes InvalidDataException, which ValidateTransition
            // turns into a message.
            if (state == null || state.LifecycleMetadata == null
                || !state.LifecycleMetadata.TryGetValue(StateKey, out raw)
                || string.IsNullOrWhiteSpace(raw)) return null;
            try { return json.Deserialize<CorelDrawAdapterState>(raw); }
            catch { throw new InvalidDataException("CDR 插件安装状态损坏，未执行目录删除。"); }
        }

        private bool IsOwned(string directory, string productKey)
        {
            // A missing, unreadable or unparsable marker, or one naming another product, all count
            // as not owned.
            try
            {
                var marker = json.Deserialize<ManagedMarker>(File.ReadAllText(System.IO.Path.Combine(directory, MarkerFileName), System.Text.Encoding.UTF8));
                return marker != null && string.Equals(marker.ProductKey, productKey, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static void ValidateBundle(string source)
        {
            var required = new[]
            {
                "CorelDrw.addon", "AppUI.xslt", "UserUI.xslt",
                "ValtaTixExport.cpg", "VGCore.Interop.dll", System.IO.Path.Combine("ui", "index.html")
            };
            // All six required files are checked at once, and every missing name is reported
            // together. A missing source folder also adds the bridge-DLL pattern to the list.
            var missing = required.Where(item => !File.Exists(System.IO.Path.Combine(source, item))).ToList();
            if (!Directory.Exists(source) || !Directory.EnumerateFiles(source, "ValtaTixCdrBridge.v*.dll", SearchOption.TopDirectoryOnly).Any()) missing.Add("ValtaTixCdrBridge.v*.dll");
            if (missing.Count > 0) throw new InvalidDataException("CDR Addon 载荷不完整：" + string.Join("、", missing));
        }

        private static void CopyDirectory(string source, string target)
        {
            if (!Directory.Exists(source)) throw new DirectoryNotFoundException(source);
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.TopDirectoryOnly))
                File.Copy(file, System.IO.Path.Combine(target, System.IO.Path.GetFileName(file)), true);
            foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.TopDirectoryOnly))
            {
                // A reparse-point subdirectory aborts the copy instead of being followed. Files at
                // each level are copied with overwrite before recursing.
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("CDR Addon 载荷不允许重解析目录。");
                CopyDirectory(directory, System.IO.Path.Combine(target, System.IO.Path.GetFileName(directory)));
            }
        }

        private static void Rollback(IEnumerable<RollbackRecord> records)
        {
            // Records are undone newest first. Each installed folder is deleted, then its
            // displaced folder is moved back into the freed path.
            foreach (var record in records.Reverse())
            {
                DeleteDirectory(record.TargetDirectory);
                DeleteDirectory(record.TempDirectory);
                if (!string.IsNullOrWhiteSpace(record.DisplacedDirectory)
                    && Directory.Exists(record.DisplacedDirectory)
                    && !Directory.Exists(record.TargetDirectory))
                    Directory.Move(record.DisplacedDirectory, record.TargetDirectory);
            }
        }

        private static void CleanupTransientBackups(IEnumerable<RollbackRecord> records)
        {
            // 旧版备份判定是公共状态的一部分；仅在状态已持久化后清理本次替换产生的临时产物。
            foreach (var record in records)
                if (!record.DisplacedIsLegacy)
                    DeleteDirectory(record.DisplacedDirectory);
        }

        private static void DeleteDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;
            var directory = new DirectoryInfo(path);
            // A reparse point is removed as a link only, so the content it points to is untouched.
            // Files are reset to Normal so read-only files can be deleted, and subfolders are
            // emptied depth-first before their parent.
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) { directory.Delete(false); return; }
            foreach (var file in directory.GetFiles()) { file.Attributes = FileAttributes.Normal; file.Delete(); }
            foreach (var child in directory.GetDirectories()) DeleteDirectory(child.FullName);
            directory.Delete(false);
        }

        /// <summary>
        /// Serialized into the session metadata under StateKey and read back by ReadState.
        /// </summary>
        private sealed class CorelDrawAdapterState
        {
            public string TargetId { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public List<CorelDrawInstalledDirectory> Installations { get; set; } = new List<CorelDrawInstalledDirectory>();
        }

        private sealed class CorelDrawInstalledDirectory
        {
            public string TargetDirectory { get; set; } = "";
            public string LegacyBackupDirectory { get; set; } = "";
        }

        private sealed class ManagedMarker
        {
            public string PlatformChannel { get; set; } = "production";
            public string PlatformExecutable { get; set; } = "";
            public string ProductKey { get; set; } = "";
            public string Version { get; set; } = "";
            public string TargetId { get; set; } = "";
            public string InstalledAt { get; set; } = "";
        }

        /// <summary>
        /// One per completed swap. It holds what Rollback needs to restore the folder and what
        /// commit needs to discard the displaced folder.
        /// </summary>
        private sealed class RollbackRecord
        {
            public string TargetDirectory { get; set; } = "";
            public string TempDirectory { get; set; } = "";
            public string DisplacedDirectory { get; set; } = "";
            public bool DisplacedIsLegacy { get; set; }
        }
    }
}
