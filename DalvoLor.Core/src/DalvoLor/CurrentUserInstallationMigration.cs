/*
 * Copies another account's finished installation into new program and state roots for the current
 * user, and leaves the source untouched. Import records the stage reached in exception data.
 * ImportSnapshot first checks that the four roots are separate, and returns early through
 * ValidateCompleted when the receipt already exists. Otherwise it holds the source's lock files,
 * hashes every state file, collects the program directories named by product and runtime-pack
 * records, copies them and hashes the source again. It then rebuilds the state in a sibling
 * pending directory with paths rewritten, and moves that directory onto the target root in one
 * rename.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.IO.Compression;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Management;

namespace DalvoLor
{
    /// <summary>
    /// Migrates another Windows account's completed installation into the current user. The source installation is left unchanged.
    /// </summary>
    public static class CurrentUserInstallationMigration
    {
        /// <summary>
        /// Runs the migration and, on any failure, stores the last stage name under the exception's
        /// migrationStage data key before rethrowing the same exception. A failure before the first
        /// setStage call reports validate-roots.
        /// </summary>
        public static void Import(string sourceProgram, string sourceState, string targetProgram, string targetState)
        {
            string stage = "validate-roots";
            try { ImportSnapshot(sourceProgram, sourceState, targetProgram, targetState, value => stage = value); }
            catch (Exception ex) { ex.Data["migrationStage"] = stage; throw; }
        }

        private static void ImportSnapshot(string sourceProgram, string sourceState, string targetProgram, string targetState, Action<string> setStage)
        {
            // Every root is normalised first, so the containment check compares full, trimmed
            // paths. Any pair where one root equals or contains the other is rejected, which keeps
            // the source and target trees from overlapping.
            sourceProgram = Root(sourceProgram); sourceState = Root(sourceState); targetProgram = Root(targetProgram); targetState = Root(targetState);
            string[] roots = { sourceProgram, sourceState, targetProgram, targetState };
            for (int i = 0; i < roots.Length; i++) for (int j = i + 1; j < roots.Length; j++) if (Inside(roots[i], roots[j]) || Inside(roots[j], roots[i])) throw new InvalidDataException("迁移源与目标必须互相独立。");
            string marker = Path.Combine(targetState, "current-user-migration-complete.json");
            // An existing receipt means a previous run committed, so a repeat call only validates
            // again and returns without copying.
            if (File.Exists(marker))
            {
                setStage("validate-completed-state");
                ValidateCompleted(sourceProgram, sourceState, targetProgram, targetState); return;
            }
            // Without a receipt, any file already under the target state root stops the import.
            // Empty directories are allowed and are removed at commit.
            if (Directory.Exists(targetState) && Files(targetState).Any()) throw new InvalidDataException("当前用户已有安装记录，不能用旧系统记录覆盖。");
            setStage("check-maintenance-gates");
            // The lock files stay open with read-only sharing through the copy and both
            // verifications, so no other process can open them for writing until the using block
            // ends.
            using (var operations = HoldOperationGates(sourceState))
            {
            setStage("snapshot-state");
            var snapshots = new Dictionary<string, StateSnapshot>(StringComparer.OrdinalIgnoreCase);
            // Each state file is hashed once here, and this dictionary is what both verification
            // passes compare against.
            if (Directory.Exists(sourceState)) foreach (var path in StateFiles(sourceState)) snapshots.Add(path, Capture(sourceState, path));
            var serializer = new JavaScriptSerializer { MaxJsonLength = 67108864 }; var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only JSON records lying directly in products or runtime-packs are searched for
            // program directories, and signed- records are skipped. Every record that passes has
            // Bytes, because Capture keeps the content of such files.
            foreach (var entry in snapshots) { var directory = Path.GetDirectoryName(entry.Key); if (!entry.Key.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || directory != Path.Combine(sourceState, "products") && directory != Path.Combine(sourceState, "runtime-packs")) continue; if (Path.GetFileName(entry.Key).StartsWith("signed-", StringComparison.OrdinalIgnoreCase)) continue; GatherProgramRoots(serializer.DeserializeObject(JsonText(entry.Value.Bytes)), sourceProgram, selected); }
            // The bytes and files counters cover only copied program files and end up in the
            // receipt.
            long bytes = 0; int files = 0; setStage("copy-program");
            // A selected root that lies inside another selected root is skipped, so each file is
            // copied once: with versions\2 and versions\2\bin both selected, only versions\2 is
            // walked. Files keep their path relative to the source program root.
            foreach (var root in selected.Where(path => !selected.Any(other => other != path && Inside(path, other))))
                foreach (var file in Files(root)) { Copy(file, Path.Combine(targetProgram, Relative(sourceProgram, file))); bytes += new FileInfo(file).Length; files++; }
            setStage("verify-source-state");
            // Hashing the source again confirms that the records used to choose directories were
            // still current after the copy. Any added, removed or edited state file aborts the
            // import before anything is written on the state side.
            RequireUnchanged(sourceState, snapshots);
            setStage("prepare-state");
            // The pending directory is a sibling of the target state root, so the final
            // Directory.Move renames within the same parent. The random suffix keeps separate
            // attempts apart.
            string pending = targetState + ".migration-" + Guid.NewGuid().ToString("N"); Directory.CreateDirectory(pending);
            // Holds the failure from the try block so that a cleanup error can be attached to it
            // instead of replacing it.
            Exception cleanup = null;
            try
            {
                // Keys and Values are read at the same index from an unmodified dictionary, so
                // each target path pairs with its own snapshot.
                for (int i = 0; i < snapshots.Count; i++) { var source = snapshots.Keys.ElementAt(i); var target = Path.Combine(pending, Relative(sourceState, source)); var snapshotBytes = snapshots.Values.ElementAt(i).Bytes;
                    // Files with no kept content (non-JSON files, release proofs and signed-
                    // records) are copied as they are and must still match the snapshot hash. JSON
                    // is parsed from the snapshot bytes rather than read again, and it is
                    // serialised again only when a path changed. A changed record that has a .sig
                    // file beside it aborts the import, and unchanged records are written byte for
                    // byte.
                    if (snapshotBytes == null) Copy(source, target, snapshots.Values.ElementAt(i).Hash);
                    else { var document = serializer.DeserializeObject(JsonText(snapshotBytes)); bool changed = false; document = Rewrite(document, sourceProgram, targetProgram, sourceState, targetState, ref changed); if (changed) { if (File.Exists(source + ".sig")) throw new InvalidDataException("签名安装记录需要单独迁移，原安装保持不变。"); snapshotBytes = new UTF8Encoding(false).GetBytes(serializer.Serialize(document)); } WriteNew(target, snapshotBytes); }
                }
                // The receipt is written into pending last, so it can reach the target only
                // together with every migrated record. It holds the four roots, the UTC time, and
                // the program file and byte counts.
                WriteNew(Path.Combine(pending, Path.GetFileName(marker)), new UTF8Encoding(false).GetBytes(serializer.Serialize(new { schemaVersion = 1, sourceProgram, sourceState, targetProgram, targetState, at = DateTimeOffset.UtcNow.ToString("O"), completed = true, migratedFiles = files, migratedBytes = bytes })));
                // This second pass covers the time spent building the pending state. A change here
                // throws, the finally block deletes pending, and the target is left as it was.
                setStage("verify-source-state"); RequireUnchanged(sourceState, snapshots);
                setStage("commit-state");
                // A leftover target state root can hold only empty directories, as checked
                // earlier. These are deleted bottom-up so the move can create the root, and a file
                // that appears in the meantime makes the delete throw.
                if (Directory.Exists(targetState)) RemoveEmptyDirectories(targetState);
                // After the move, pending no longer exists, so on success the finally block has
                // nothing to delete.
                Directory.Move(pending, targetState);
            }
            catch (Exception ex) { cleanup = ex; throw; }
            finally { try { if (Directory.Exists(pending)) Directory.Delete(pending, true); } catch (Exception cleanupFailure) when (cleanup != null) { cleanup.Data["migrationCleanupHresult"] = "0x" + cleanupFailure.HResult.ToString("X8"); } }
            }
        }

        /// <summary>
        /// Repeats the root normalisation and the independence check. It then passes the receipt
        /// path, both program roots and the source state root to
        /// PlatformLaunchRouting.RequireMigrationReceipt.
        /// </summary>
        public static void ValidateCompleted(string sourceProgram, string sourceState, string targetProgram, string targetState)
        {
            sourceProgram = Root(sourceProgram); sourceState = Root(sourceState); targetProgram = Root(targetProgram); targetState = Root(targetState);
            string[] roots = { sourceProgram, sourceState, targetProgram, targetState };
            for (int i = 0; i < roots.Length; i++) for (int j = i + 1; j < roots.Length; j++) if (Inside(roots[i], roots[j]) || Inside(roots[j], roots[i])) throw new InvalidDataException("迁移源与目标必须互相独立。");
            PlatformLaunchRouting.RequireMigrationReceipt(Path.Combine(targetState, "current-user-migration-complete.json"), sourceProgram, targetProgram, sourceState);
        }

        /// <summary>
        /// Walks a JavaScriptSerializer result made of dictionaries and object arrays, matching key
        /// names case-insensitively. It adds each existing directory named by an active or previous
        /// version-directory or root key. Example: with the source root D:\Apps\Lor, activeRoot
        /// D:\Apps\Lor\v3 is added if it exists, while D:\Other\v3 throws.
        /// </summary>
        private static void GatherProgramRoots(object value, string sourceProgram, ISet<string> selected, bool historical = false)
        {
            var map = value as IDictionary<string, object>;
            if (map != null)
            {
                foreach (var item in map)
                {
                    string name = item.Key.ToLowerInvariant();
                    if (name == "activeversiondirectory" || name == "previousversiondirectory" || name == "activeroot" || name == "previousroot")
                    {
                        var text = item.Value as string;
                        if (text != null && text.Length > 0)
                        {
                            string root = Root(text);
                            // A path equal to the root is refused as well, so only subdirectories
                            // of the source program root are ever selected.
                            if (!Inside(root, sourceProgram) || root == sourceProgram) throw new InvalidDataException("旧记录引用其他安装位置，须单独核对迁移，原安装保持不变。");
                            if (Directory.Exists(root)) selected.Add(root);
                            else if (!historical && (name == "activeversiondirectory" || name == "activeroot")) throw new DirectoryNotFoundException("旧安装活动目录缺失，未切换安装状态。");
                            continue;
                        }
                    }
                    // Other keys, and matching keys whose value is not a non-empty string, are
                    // searched recursively. Once a rollbackState key is passed, historical stays
                    // true for its whole subtree.
                    GatherProgramRoots(item.Value, sourceProgram, selected, historical || name == "rollbackstate");
                }
                return;
            }
            // Scalars and null fall through without effect.
            var items = value as object[];
            if (items != null) foreach (var child in items) GatherProgramRoots(child, sourceProgram, selected, historical);
        }

        /// <summary>
        /// Hash is the SHA-256 of the whole file. Bytes holds the content only for JSON records
        /// that may be rewritten, and stays null otherwise.
        /// </summary>
        private sealed class StateSnapshot { internal byte[] Bytes; internal byte[] Hash = Array.Empty<byte>(); }
        /// <summary>
        /// Disposing closes every held lock file.
        /// </summary>
        private sealed class OperationGates : IDisposable { internal readonly List<FileStream> Files = new List<FileStream>(); public void Dispose() { foreach (var file in Files) file.Dispose(); } }

        /// <summary>
        /// Opens each top-level products *.json.transaction-lock file and the runtime-packs
        /// operations lock with read-only sharing. Opening fails if another process already has one
        /// open for writing. If any open fails, the files already opened are closed before the
        /// exception is rethrown.
        /// </summary>
        private static OperationGates HoldOperationGates(string root)
        {
            var gates = new OperationGates();
            try
            {
                string products = Path.Combine(root, "products"); NoLinks(products);
                var paths = Directory.Exists(products) ? Directory.GetFiles(products, "*.json.transaction-lock").ToList() : new List<string>();
                string runtimeLock = Path.Combine(root, "runtime-packs", ".runtime-operations.lock"); NoLinks(runtimeLock);
                if (File.Exists(runtimeLock)) paths.Add(runtimeLock);
                // Sorting by path means that callers taking the same set of lock files open them
                // in the same sequence.
                foreach (var path in paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    NoLinks(path);
                    gates.Files.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
                }
                return gates;
            }
            catch { gates.Dispose(); throw; }
        }

        /// <summary>
        /// Hashes the file and, for JSON outside products\release-proofs that is not a signed-
        /// record, keeps its content. Both are read from the same open handle, so the hash and the
        /// bytes describe one version of the file.
        /// </summary>
        private static StateSnapshot Capture(string root, string path)
        {
            using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                var snapshot = new StateSnapshot { Hash = sha.ComputeHash(source) };
                string relative = Relative(root, path);
                if (Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase) && !relative.StartsWith("products" + Path.DirectorySeparatorChar + "release-proofs" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(path).StartsWith("signed-", StringComparison.OrdinalIgnoreCase))
                {
                    // 67108864 is 64 MiB, the same limit as the serializer's MaxJsonLength.
                    if (source.Length > 67108864L) throw new InvalidDataException("安装记录过大，未切换安装状态。");
                    // The position is reset because hashing read the stream to its end.
                    source.Position = 0; using (var memory = new MemoryStream()) { source.CopyTo(memory); snapshot.Bytes = memory.ToArray(); }
                }
                return snapshot;
            }
        }
        /// <summary>
        /// UTF-8 decoding keeps a byte order mark as U+FEFF, so any leading ones are trimmed before
        /// parsing.
        /// </summary>
        private static string JsonText(byte[] bytes) { return Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'); }

        /// <summary>
        /// Recursively lists state files and checks every directory and entry for reparse points.
        /// Lock files, the runtime-packs\leases\running entry, names containing .tmp- and .bak
        /// files are skipped, so they are never snapshotted, migrated or compared.
        /// </summary>
        private static IEnumerable<string> StateFiles(string root, string directory = null)
        {
            directory = directory ?? root; NoLinks(directory);
            foreach (var child in Directory.EnumerateFileSystemEntries(directory))
            {
                string relative = Relative(root, child), name = Path.GetFileName(child);
                if (relative.Equals("runtime-packs" + Path.DirectorySeparatorChar + "leases" + Path.DirectorySeparatorChar + "running", StringComparison.OrdinalIgnoreCase) || name.Equals(".runtime-operations.lock", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".transaction-lock", StringComparison.OrdinalIgnoreCase) || name.StartsWith(".tmp-", StringComparison.OrdinalIgnoreCase) || name.IndexOf(".tmp-", StringComparison.OrdinalIgnoreCase) >= 0 || name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)) continue;
                NoLinks(child);
                if (Directory.Exists(child)) foreach (var nested in StateFiles(root, child)) yield return nested;
                else yield return child;
            }
        }

        /// <summary>
        /// Passes only if the current file list has the same count and names as the snapshots and
        /// every file's SHA-256 matches. A missing source state root counts as zero files.
        /// </summary>
        private static void RequireUnchanged(string root, IDictionary<string, StateSnapshot> snapshots)
        {
            var current = Directory.Exists(root) ? StateFiles(root).ToArray() : new string[0];
            if (current.Length != snapshots.Count || current.Any(path => !snapshots.ContainsKey(path))) throw new IOException("旧版安装状态在迁移期间变化，未切换安装状态。");
            foreach (var path in current)
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sha = SHA256.Create()) if (!Equal(snapshots[path].Hash, sha.ComputeHash(file))) throw new IOException("旧版安装状态在迁移期间变化，未切换安装状态。");
        }

        /// <summary>
        /// Deletes the tree bottom-up without recursion, so a file anywhere in it makes
        /// Directory.Delete throw rather than remove data.
        /// </summary>
        private static void RemoveEmptyDirectories(string root)
        {
            NoLinks(root);
            foreach (var child in Directory.EnumerateDirectories(root)) RemoveEmptyDirectories(child);
            Directory.Delete(root, false);
        }

        /// <summary>
        /// Checks whether an executable in the legacy active version directory has an identical
        /// copy in the current one. The product key, release id (exactly 64 characters), version
        /// and edition must agree, and the executable must lie strictly inside the legacy root. The
        /// file at the same relative path under the current root must then have the same length and
        /// SHA-256. Mismatches return false, but a reparse point still throws.
        /// </summary>
        public static bool MatchesRetainedClient(PlatformProductState current, PlatformProductState legacy, string executable)
        {
            if (current.ProductKey != legacy.ProductKey || current.ReleaseId.Length != 64 || current.ReleaseId != legacy.ReleaseId || current.Version != legacy.Version || current.Edition != legacy.Edition) return false;
            string sourceRoot = Root(legacy.ActiveVersionDirectory), targetRoot = Root(current.ActiveVersionDirectory);
            executable = Path.GetFullPath(executable); NoLinks(executable); if (!Inside(executable, sourceRoot) || executable == sourceRoot) return false;
            string target = Path.Combine(targetRoot, Relative(sourceRoot, executable)); NoLinks(target); if (!File.Exists(target)) return false;
            using (var sourceFile = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var targetFile = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Length is compared first so that files of different sizes are not hashed.
                if (sourceFile.Length != targetFile.Length) return false;
                using (var sha = SHA256.Create()) return Equal(sha.ComputeHash(sourceFile), sha.ComputeHash(targetFile));
            }
        }
        
        /// <summary>
        /// Replaces a leading old program or state root with the new one in every string,
        /// dictionary keys included, and sets changed whenever a replacement happens. Example: with
        /// the old program root D:\Old\Prog and the new root E:\Prog, D:\Old\Prog\v1\a.exe becomes
        /// E:\Prog\v1\a.exe. Matching is case-insensitive, and the rest of the string is kept as it
        /// is.
        /// </summary>
        private static object Rewrite(object value, string oldProgram, string newProgram, string oldState, string newState, ref bool changed)
        {
            var text = value as string;
            if (text != null) { foreach (var pair in new[] { new[] { oldProgram, newProgram }, new[] { oldState, newState } }) if (Inside(text, pair[0])) { changed = true; return pair[1] + text.Substring(pair[0].Length); } return text; }
            var map = value as IDictionary<string, object>;
            // Dictionaries are rebuilt because their keys can change, and two keys that rewrite to
            // the same string make Add throw. Arrays are updated in place.
            if (map != null) { var copy = new Dictionary<string, object>(); foreach (var item in map) copy.Add((string)Rewrite(item.Key, oldProgram, newProgram, oldState, newState, ref changed), Rewrite(item.Value, oldProgram, newProgram, oldState, newState, ref changed)); return copy; }
            var items = value as object[];
            if (items != null) for (int i = 0; i < items.Length; i++) items[i] = Rewrite(items[i], oldProgram, newProgram, oldState, newState, ref changed);
            return value;
        }
        /// <summary>
        /// The comparison ignores case, and the separator added after root keeps C:\Appx from
        /// counting as inside C:\App.
        /// </summary>
        private static bool Inside(string path, string root) { return string.Equals(path, root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Rejects relative paths, then normalises the path to its full form without trailing
        /// separators. Results of three characters or fewer are rejected, such as a bare drive (C:\
        /// becomes C:), and so are reparse points.
        /// </summary>
        private static string Root(string path) { if (!Path.IsPathRooted(path)) throw new InvalidDataException("迁移路径必须是绝对路径。"); string result = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); if (result.Length <= 3) throw new InvalidDataException("不能迁移磁盘根目录。"); NoLinks(result); return result; }
        /// <summary>
        /// Expects path to lie inside root already, and only drops the root prefix and any leading
        /// separators.
        /// </summary>
        private static string Relative(string root, string path) { return path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        /// <summary>
        /// Unlike StateFiles, this lists every file with no name filter, though it still refuses
        /// reparse points.
        /// </summary>
        private static IEnumerable<string> Files(string root) { NoLinks(root); foreach (var child in Directory.EnumerateFileSystemEntries(root)) { NoLinks(child); if (Directory.Exists(child)) foreach (var file in Files(child)) yield return file; else yield return child; } }
        /// <summary>
        /// Checks the path and each of its ancestors up to the drive. Parts that do not exist yet
        /// are skipped, so targets can be checked before they are created.
        /// </summary>
        private static void NoLinks(string path) { for (string current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("迁移路径不能包含目录链接。"); }
        private static bool Equal(byte[] left, byte[] right) { return left.SequenceEqual(right); }
        /// <summary>
        /// Copies one file through a temporary sibling. The source is hashed and compared with the
        /// snapshot hash when one is given, then written, read back, compared again and moved into
        /// place. An existing target with the same hash is left alone, so a rerun after a partial
        /// copy succeeds, while different content throws.
        /// </summary>
        private static void Copy(string source, string target, byte[] snapshotHash = null)
        {
            NoLinks(target); Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                byte[] sourceHash = sha.ComputeHash(input); input.Position = 0;
                if (snapshotHash != null && !Equal(snapshotHash, sourceHash)) throw new IOException("旧版签名证明在迁移期间变化，未切换安装状态。");
                if (File.Exists(target)) { using (var existing = File.OpenRead(target)) { if (!Equal(sourceHash, sha.ComputeHash(existing))) throw new IOException("迁移目标已有不同内容，未覆盖：" + Path.GetFileName(target)); } return; }
                string temporary = target + ".migration-" + Guid.NewGuid().ToString("N");
                try { using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output); using (var readback = File.OpenRead(temporary)) if (!Equal(sourceHash, sha.ComputeHash(readback))) throw new IOException("迁移文件校验失败。"); File.Move(temporary, target); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
        /// <summary>
        /// Treats an existing file the same way Copy does: identical bytes are accepted and
        /// different bytes throw. New files are created exclusively and flushed to disk.
        /// </summary>
        private static void WriteNew(string path, byte[] bytes) { NoLinks(path); Directory.CreateDirectory(Path.GetDirectoryName(path)); if (File.Exists(path)) { if (!Equal(File.ReadAllBytes(path), bytes)) throw new IOException("当前用户安装记录已变化，未覆盖。"); return; } using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } }
    }
}
