/*
 * Chooses, checks and remembers a local-disk folder for download and update caches. The static
 * Root, Prepare and BeginUse members forward to a lazily built Resolver. That Resolver serializes
 * calls under a lock and calls the internal Prepare, which tries each preferred root in turn and
 * probes it until one is writable. The chosen root is stored in a small text file under the
 * platform root, so ReadSavedRoot and later runs can find it. While any UseScope is open the
 * selection is frozen: new requests must match the saved file and re-probe the same root instead
 * of switching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace DalvoLor
{
    public static class DownloadCacheLocation
    {
        public static string Root { get { return Default.Value.Root; } }

        public static string Prepare() { return Default.Value.Prepare(); }
        public static UseScope BeginUse() { return Default.Value.BeginUse(); }

        /// <summary>
        /// Accepts only drive-letter paths such as C:\x or d:/x that resolve to something below the
        /// drive root. The character test runs first, so the Path APIs never see empty, relative or
        /// UNC input. Example: "C:\" and "C:\..\" both resolve to the root and return false, while
        /// "C:\Cache" returns true. Path errors thrown by GetFullPath become false instead of
        /// propagating.
        /// </summary>
        public static bool IsAllowed(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Length < 3 || path[1] != ':' ||
                (path[2] != '\\' && path[2] != '/') || !((path[0] >= 'A' && path[0] <= 'Z') || (path[0] >= 'a' && path[0] <= 'z'))) return false;
            try
            {
                if (!Path.IsPathRooted(path)) return false;
                var full = Path.GetFullPath(path);
                var rootPath = Path.GetPathRoot(full) ?? "";
                return rootPath.Length == 3 && rootPath[1] == ':' && char.IsLetter(rootPath[0]) &&
                    !full.TrimEnd('\\', '/').Equals(rootPath.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            catch (PathTooLongException) { return false; }
        }

        /// <summary>
        /// Returns 1 for C: or the given system drive, 0 for D:, E: or F:, and 2 for anything else.
        /// The system-drive test wins, so with systemDrive "D:\" the root D:\ gets 1, not 0.
        /// </summary>
        public static int DrivePreference(string root, string systemDrive)
        {
            if (root.Equals(@"C:\", StringComparison.OrdinalIgnoreCase) ||
                root.Equals(systemDrive, StringComparison.OrdinalIgnoreCase)) return 1;
            return root.Equals(@"D:\", StringComparison.OrdinalIgnoreCase) ||
                root.Equals(@"E:\", StringComparison.OrdinalIgnoreCase) ||
                root.Equals(@"F:\", StringComparison.OrdinalIgnoreCase) ? 0 : 2;
        }

        /// <summary>
        /// Strict reader for a cache that must already exist. A missing setting file, or one over
        /// 4096 bytes, throws InvalidDataException, and the stored text must pass NormalizeRoot.
        /// ReadForRecovery turns the same cases into null.
        /// </summary>
        public static string ReadSavedRoot(string verifiedPlatformRoot)
        {
            var setting = SettingPath(verifiedPlatformRoot);
            ManagedProductDataPaths.RequireNoReparse(setting);
            if (!File.Exists(setting) || new FileInfo(setting).Length > 4096)
                throw new InvalidDataException("更新缓存位置未就绪，请在原 Windows 用户中重新打开平台并下载更新。");
            var root = NormalizeRoot(File.ReadAllText(setting, Encoding.UTF8).Trim());
            ManagedProductDataPaths.RequireNoReparse(root);
            return root;
        }

        /// <summary>
        /// Returns the first root whose probe succeeds. An IOException or
        /// UnauthorizedAccessException from the probe moves on to the next candidate, while an
        /// InvalidDataException aborts the whole search. If no candidate succeeds, an IOException
        /// is thrown and the setting file is not written.
        /// </summary>
        internal static string Prepare(string verifiedPlatformRoot, IEnumerable<string> candidateRoots,
            Action<string> probe, string currentRoot = null, bool followInstallationDrive = false)
        {
            if (candidateRoots == null) throw new ArgumentNullException("candidateRoots");
            if (probe == null) throw new ArgumentNullException("probe");
            var setting = SettingPath(verifiedPlatformRoot);
            ManagedProductDataPaths.RequireNoReparse(setting);
            // Read leniently, so a corrupt or unreadable setting file does not block choosing a
            // new root.
            var saved = ReadForRecovery(setting);
            var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With followInstallationDrive, the current and saved roots are passed as null, so
            // only the candidate order decides the result.
            foreach (var candidate in PreferredRoots(followInstallationDrive ? null : currentRoot,
                followInstallationDrive ? null : saved, candidateRoots))
            {
                var root = NormalizeRoot(candidate);
                // Roots are compared after normalization and ignoring case, so C:\Cache and
                // c:/cache/ are probed once.
                if (!tried.Add(root)) continue;
                ManagedProductDataPaths.RequireNoReparse(root);
                try { probe(root); }
                catch (InvalidDataException) { throw; }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                // The write is skipped when the setting already names this root, so a stable
                // selection never rewrites the file.
                if (!root.Equals(saved, StringComparison.OrdinalIgnoreCase)) SaveRoot(setting, root);
                return root;
            }
            throw new IOException("没有可读写的下载缓存位置，请检查本机磁盘后重试；原缓存和已安装软件保持不变。");
        }

        /// <summary>
        /// Because this is an iterator, the candidates are enumerated only after the current and
        /// saved roots have failed.
        /// </summary>
        static IEnumerable<string> PreferredRoots(string current, string saved, IEnumerable<string> candidates)
        {
            if (current != null) yield return current;
            if (saved != null) yield return saved;
            foreach (var candidate in candidates) yield return candidate;
        }

        static string SettingPath(string platformRoot) { return Path.Combine(platformRoot, "download-cache-location.txt"); }

        /// <summary>
        /// Returns the full path without trailing separators, so for example "c:/Cache/" becomes
        /// "c:\Cache".
        /// </summary>
        static string NormalizeRoot(string path)
        {
            RejectRemoteOrDevicePath(path);
            if (!IsAllowed(path)) throw new InvalidDataException("更新缓存位置无效，请重新选择本机缓存目录。");
            return Path.GetFullPath(path).TrimEnd('\\', '/');
        }

        static void RejectRemoteOrDevicePath(string path)
        {
            // Forward slashes are folded first, so //server/share is rejected the same way as
            // \\server\share.
            if (path.Replace('/', '\\').StartsWith(@"\\", StringComparison.Ordinal))
                throw new InvalidDataException("下载缓存必须位于本机磁盘，不能使用网络或设备路径。");
        }

        /// <summary>
        /// A missing, oversized, unreadable or non-drive-letter setting yields null. A UNC or
        /// device path still throws, from RejectRemoteOrDevicePath.
        /// </summary>
        static string ReadForRecovery(string setting)
        {
            string text;
            try
            {
                if (!File.Exists(setting) || new FileInfo(setting).Length > 4096) return null;
                text = File.ReadAllText(setting, Encoding.UTF8).Trim();
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            RejectRemoteOrDevicePath(text);
            if (!IsAllowed(text)) return null;
            var root = NormalizeRoot(text);
            ManagedProductDataPaths.RequireNoReparse(root);
            return root;
        }

        /// <summary>
        /// Writes the root to a uniquely named temp file next to the setting, without a byte order
        /// mark, then swaps it in with File.Replace or File.Move instead of writing the setting in
        /// place. The finally block deletes the temp file only if the swap left it behind.
        /// </summary>
        static void SaveRoot(string setting, string root)
        {
            ManagedProductDataPaths.RequireNoReparse(setting);
            Directory.CreateDirectory(Path.GetDirectoryName(setting));
            ManagedProductDataPaths.RequireNoReparse(setting);
            var next = setting + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(next, root, new UTF8Encoding(false));
                ManagedProductDataPaths.RequireNoReparse(setting);
                if (File.Exists(setting)) File.Replace(next, setting, null);
                else File.Move(next, setting);
            }
            finally { if (File.Exists(next)) { ManagedProductDataPaths.RequireNoReparse(next); File.Delete(next); } }
        }

        /// <summary>
        /// Drives that are neither fixed nor removable throw IOException. A drive that is not ready
        /// throws DirectoryNotFoundException, which is also an IOException, so Prepare skips to the
        /// next candidate in both cases. The root and its downloads, downloads\prerequisites and
        /// updates subfolders are then each created and tested.
        /// </summary>
        internal static void ProbeRoot(string root)
        {
            root = NormalizeRoot(root);
            ManagedProductDataPaths.RequireNoReparse(root);
            var info = new DriveInfo(Path.GetPathRoot(root));
            if (info.DriveType != DriveType.Fixed && info.DriveType != DriveType.Removable)
                throw new IOException("下载缓存所在位置不是可用的本机磁盘。");
            if (!info.IsReady) throw new DirectoryNotFoundException("下载缓存所在磁盘暂不可用。");
            ProbeDirectory(root);
            ProbeDirectory(Path.Combine(root, "downloads"));
            ProbeDirectory(Path.Combine(root, "downloads", "prerequisites"));
            ProbeDirectory(Path.Combine(root, "updates"));
        }

        /// <summary>
        /// CreateNew with a fresh GUID name means the probe never opens an existing file. One byte
        /// is written and read back to test both directions. The created flag makes the finally
        /// block delete the file only when the normal delete was not reached. Errors during that
        /// cleanup are swallowed so the first exception surfaces.
        /// </summary>
        static void ProbeDirectory(string directory)
        {
            ManagedProductDataPaths.RequireNoReparse(directory);
            Directory.CreateDirectory(directory);
            ManagedProductDataPaths.RequireNoReparse(directory);
            var probe = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            var created = false;
            try
            {
                using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    created = true;
                    stream.WriteByte(1);
                    stream.Position = 0;
                    if (stream.ReadByte() != 1) throw new IOException("下载缓存读写验证失败。");
                }
                ManagedProductDataPaths.RequireNoReparse(probe);
                File.Delete(probe);
                created = false;
            }
            finally { if (created) { ManagedProductDataPaths.RequireNoReparse(probe); try { File.Delete(probe); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
        }

        /// <summary>
        /// Thread-safe lazy default, built on the first call to Root, Prepare or BeginUse. Because
        /// followInstallationDrive is true, this default ignores the previous and saved roots.
        /// </summary>
        static readonly Lazy<Resolver> Default =
            new Lazy<Resolver>(() => new Resolver(PlatformLocations.LocalPlatformRoot, CandidateRoots, ProbeRoot, followInstallationDrive: true), true);

        /// <summary>
        /// Yields the per-user LocalApplicationData folder only when it is on the program's drive,
        /// then a folder on the program drive keyed by the user's SID. The realm segment keeps
        /// local-verification runs apart from normal ones. As an iterator, its throws happen only
        /// when Prepare enumerates it.
        /// </summary>
        static IEnumerable<string> CandidateRoots()
        {
            var programDrive = Path.GetPathRoot(PlatformLocations.ProgramRoot) ?? throw new IOException("无法确定安装盘，未创建下载缓存。");
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            using (var identity = WindowsIdentity.GetCurrent())
            {
                var user = identity.User?.Value ?? throw new InvalidOperationException("无法识别下载缓存的 Windows 用户。");
                var realm = PlatformRuntimeIdentity.IsLocalVerification ? "Platform.LocalVerification" : "Platform";
                if (programDrive.Equals(Path.GetPathRoot(localApp), StringComparison.OrdinalIgnoreCase))
                    yield return Path.Combine(localApp, "DalvoLor", "DownloadCache", realm);
                yield return Path.Combine(programDrive, "DalvoLorCache", user, realm);
            }
        }

        /// <summary>
        /// Holds the resolver's use count raised until disposed. Dispose swaps the release callback
        /// to null atomically, so a second or concurrent Dispose releases nothing.
        /// </summary>
        public sealed class UseScope : IDisposable
        {
            Action release;
            public string Root { get; }
            internal UseScope(string root, Action release) { Root = root; this.release = release; }
            public void Dispose() { System.Threading.Interlocked.Exchange(ref release, null)?.Invoke(); }
        }

        /// <summary>
        /// Every member takes gate, so selection, use counting and release cannot interleave.
        /// </summary>
        internal sealed class Resolver
        {
            readonly object gate = new object();
            readonly string platformRoot;
            readonly Func<IEnumerable<string>> candidates;
            readonly Action<string> probe;
            readonly bool followInstallationDrive;
            /// <summary>
            /// selected holds the last prepared root and is passed back as the current root;
            /// activeUses counts UseScopes that have not been disposed.
            /// </summary>
            string selected;
            int activeUses;
            internal Resolver(string platformRoot, Func<IEnumerable<string>> candidateProvider, Action<string> probe, string initialSelected = null, bool followInstallationDrive = false)
            { this.platformRoot = platformRoot; candidates = candidateProvider ?? throw new ArgumentNullException("candidateProvider"); this.probe = probe ?? throw new ArgumentNullException("probe"); selected = initialSelected; this.followInstallationDrive = followInstallationDrive; }
            /// <summary>
            /// Prepares only when nothing has been selected yet. After that it returns the cached
            /// root without probing again.
            /// </summary>
            internal string Root { get { lock (gate) { if (selected == null) selected = PrepareLocked(); ManagedProductDataPaths.RequireNoReparse(selected); return selected; } } }
            internal string Prepare() { lock (gate) return PrepareLocked(); }
            internal UseScope BeginUse()
            {
                lock (gate)
                {
                    var root = PrepareLocked();
                    // checked throws OverflowException instead of wrapping to a negative count,
                    // which would unfreeze the selection.
                    checked { activeUses++; }
                    return new UseScope(root, Release);
                }
            }
            /// <summary>
            /// While uses are active the root may not change. The selected root must still equal
            /// the saved setting and pass the probe, or an IOException stops the new task. Example:
            /// if the setting now names D:\Cache while C:\Cache is in use, the mismatch throws
            /// instead of moving. With no active uses, the full search runs.
            /// </summary>
            string PrepareLocked()
            {
                if (activeUses > 0)
                {
                    var active = NormalizeRoot(selected); var saved = ReadSavedRoot(platformRoot);
                    if (!active.Equals(saved, StringComparison.OrdinalIgnoreCase)) throw new IOException("正在使用的下载缓存位置已变化，已停止新任务；请结束当前安装或下载后重试。");
                    // IOException and UnauthorizedAccessException are wrapped with a message
                    // saying the in-use cache is unavailable, keeping the cause as the inner
                    // exception. InvalidDataException passes through unchanged.
                    try { probe(active); } catch (InvalidDataException) { throw; } catch (IOException e) { throw ActiveCacheUnavailable(e); } catch (UnauthorizedAccessException e) { throw ActiveCacheUnavailable(e); }
                    return active;
                }
                var root = DownloadCacheLocation.Prepare(platformRoot, candidates(), probe, selected, followInstallationDrive); selected = root; return root;
            }
            static IOException ActiveCacheUnavailable(Exception error) { return new IOException("正在使用的下载缓存暂不可用，已停止新任务；请结束当前安装或下载后重试，原缓存保持不变。", error); }
            void Release() { lock (gate) activeUses--; }
        }
    }
}
