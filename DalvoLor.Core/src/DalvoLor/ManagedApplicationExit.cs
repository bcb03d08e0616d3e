/*
 * Shuts down running processes that live under installed product folders, in the caller's Windows
 * session. Processes are found either through a WMI snapshot with parent links or by querying each
 * process's image path. Each process is identified by its id together with its start time in
 * microseconds, so a reused id is never mistaken for the original process. Close requests go
 * through a managed-exit path first, then a legacy path or a forced kill. Each stage waits with a
 * time budget and takes fresh snapshots, so processes started during shutdown are also caught.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoLor {
    public static class ManagedApplicationExit {
        [DllImport("kernel32.dll", SetLastError=true, EntryPoint="OpenProcess")] private static extern IntPtr OpenProcessImage(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode, EntryPoint="QueryFullProcessImageNameW")] private static extern bool QueryProcessImage(IntPtr process, int flags, System.Text.StringBuilder name, ref int size);
        [DllImport("kernel32.dll", EntryPoint="CloseHandle")] private static extern bool CloseProcessImage(IntPtr handle);
        /// <summary>
        /// The name lives in the session-local namespace and is built from the broker pipe name, so
        /// every component that uses the same pipe name sees the same exit gate.
        /// </summary>
        public static string GateName { get { return "Local\\" + SessionBrokerProtocol.PipeName + ".ExitAll"; } }
        public sealed class RunningProcess { public int Id { get; set; } public int ParentId { get; set; } public string Path { get; set; } = ""; public int SessionId { get; set; } public long Started { get; set; } }
        public sealed class VersionCloseResult {
            public IReadOnlyList<RunningProcess> Remaining { get; set; } = System.Array.Empty<RunningProcess>();
            public string LegacyShutdownStatus { get; set; } = "not-needed";
            public bool Succeeded { get { return Remaining.Count == 0; } }
            /// <summary>
            /// Only the first eight remaining processes are listed, each as id/start/file name,
            /// while the count covers all of them, which keeps the string bounded.
            /// </summary>
            public string DiagnosticContext() { return "stage=old-version-exit;remaining=" + string.Join(",", Remaining.Take(8).Select(item => item.Id + "/" + item.Started + "/" + Path.GetFileName(item.Path))) + ";remainingCount=" + Remaining.Count + ";legacyShutdown=" + LegacyShutdownStatus; }
        }
        /// <summary>
        /// Reports an exit as in progress only when the named gate mutex exists and another holder
        /// owns it. A zero-timeout wait that succeeds means nobody holds it, so the mutex is
        /// released again at once. An abandoned mutex also counts as acquired and is released the
        /// same way.
        /// </summary>
        public static bool IsInProgress() {
            Mutex gate;
            if (!Mutex.TryOpenExisting(ManagedApplicationExit.GateName, out gate)) return false;
            using (gate) { try { if (!gate.WaitOne(0)) return true; } catch (AbandonedMutexException) {} gate.ReleaseMutex(); return false; }
        }
        /// <summary>
        /// Keeps processes in the given session, excluding the caller, whose executable sits under
        /// one of the roots, plus all their descendants. A trailing separator is added to each root
        /// so that a root ending in "app" does not match "app2".
        /// </summary>
        public static IReadOnlyList<RunningProcess> SelectOwned(IEnumerable<RunningProcess> snapshot, IEnumerable<string> roots, int session, int self) {
            RunningProcess[] items = snapshot.Where(item => item.SessionId == session && item.Id != self).ToArray();
            string[] prefixes = roots.Select(root => Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar).ToArray();
            HashSet<int> owned = new HashSet<int>(items.Where(item => !string.IsNullOrWhiteSpace(item.Path) && prefixes.Any(root => item.Path.StartsWith(root, StringComparison.OrdinalIgnoreCase))).Select(item => item.Id));
            bool added;
            // Repeats until a full pass adds nothing, so chains of any depth are covered in
            // whatever order the snapshot lists them. A child is adopted only if its parent
            // started no later than it did, which rejects a parent id that was reused by a newer
            // process.
            do { added = false;
                foreach (RunningProcess child in items) { RunningProcess parent = items.FirstOrDefault(item => item.Id == child.ParentId); if (parent != null && parent.Started <= child.Started && owned.Contains(parent.Id)) added |= owned.Add(child.Id); }
            } while (added);
            return items.Where(item => owned.Contains(item.Id)).ToArray();
        }
        /// <summary>
        /// Derives each product root from the active version directory recorded in the state store,
        /// which must have the shape root\versions\version with the root named after the product
        /// key. When productKeys is given, only state files whose names are in that set are
        /// considered.
        /// </summary>
        public static IReadOnlyList<string> ProductRoots(PlatformStateStore store, IEnumerable<string> productKeys = null) {
            HashSet<string> allowed = productKeys == null ? null : new HashSet<string>(productKeys, StringComparer.Ordinal);
            List<string> result = new List<string>();
            if (!Directory.Exists(store.StateRoot)) return result;
            foreach (string path in Directory.GetFiles(store.StateRoot, "*.json")) {
                string key = Path.GetFileNameWithoutExtension(path);
                if (allowed != null && !allowed.Contains(key)) continue;
                PlatformProductState state = store.Read(key);
                if (state == null || string.IsNullOrWhiteSpace(state.ActiveVersionDirectory)) continue;
                DirectoryInfo version = new DirectoryInfo(Path.GetFullPath(state.ActiveVersionDirectory));
                if (version.Parent == null || version.Parent.Name != "versions") continue;
                DirectoryInfo productRoot = version.Parent.Parent;
                if (productRoot == null || !productRoot.Name.Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
                bool reparse = false;
                // Walks up from the product root while each ancestor exists, and skips the product
                // if any of them is a junction or symbolic link, so a redirected folder cannot
                // pull unrelated processes into the root set.
                for (DirectoryInfo current = productRoot; current != null && current.Exists; current = current.Parent) if ((current.Attributes & FileAttributes.ReparsePoint) != 0) { reparse = true; break; }
                if (reparse) continue;
                result.Add(productRoot.FullName);
            }
            return result;
        }
        /// <summary>
        /// Lists every process through WMI, including its parent id. A process whose fields cannot
        /// be converted is dropped instead of failing the whole snapshot.
        /// </summary>
        private static RunningProcess[] Snapshot() {
            List<RunningProcess> items = new List<RunningProcess>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, ExecutablePath, SessionId, CreationDate FROM Win32_Process"))
            using (ManagementObjectCollection processes = searcher.Get())
                foreach (ManagementObject process in processes) using (process) {
                    try {
                        int id = Convert.ToInt32(process["ProcessId"]);
                        // Start time is stored as UTC ticks divided by ten, which is microseconds.
                        // It must match the computation in TryStop and StillRunning, or identity
                        // checks would never succeed.
                        items.Add(new RunningProcess { Id = id, ParentId = Convert.ToInt32(process["ParentProcessId"]), Path = Convert.ToString(process["ExecutablePath"]) ?? "", SessionId = Convert.ToInt32(process["SessionId"]), Started = ManagementDateTimeConverter.ToDateTime(Convert.ToString(process["CreationDate"])).ToUniversalTime().Ticks / 10 });
                    } catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException || exception is Win32Exception) { }
                }
            return items.ToArray();
        }
        /// <summary>
        /// Finds the processes whose image path is under the version folder, using the image-name
        /// query instead of WMI. ParentId is left at zero, because this list is only used directly
        /// and never for ancestry.
        /// </summary>
        private static IReadOnlyList<RunningProcess> SnapshotVersion(string root, int session, int self) {
            string normalized = root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            List<RunningProcess> result = new List<RunningProcess>();
            foreach (Process process in Process.GetProcesses()) {
                using (process) {
                    IntPtr handle = IntPtr.Zero;
                    try {
                        if (process.Id == self) continue;
                        // Processes that cannot be opened, such as protected or already-exited
                        // ones, are skipped.
                        handle = OpenProcessImage(0x1000u, false, process.Id);
                        if (handle == IntPtr.Zero) continue;
                        System.Text.StringBuilder name = new System.Text.StringBuilder(32768);
                        // On input size is the buffer capacity in characters. The call overwrites
                        // it with the length written.
                        int size = name.Capacity;
                        if (!QueryProcessImage(handle, 0, name, ref size) || !name.ToString().StartsWith(normalized, StringComparison.OrdinalIgnoreCase)) continue;
                        if (process.SessionId != session) continue;
                        result.Add(new RunningProcess { Id = process.Id, SessionId = session, Path = name.ToString(), Started = process.StartTime.ToUniversalTime().Ticks / 10 });
                    } catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException || exception is Win32Exception) { } finally { if (handle != IntPtr.Zero) CloseProcessImage(handle); }
                }
            }
            return result;
        }
        /// <summary>
        /// Acts only if the process with that id still has the recorded start time. force kills the
        /// process outright. Otherwise a graceful close is requested, and allowWindowClose is
        /// passed through to control whether window closing may be used.
        /// </summary>
        private static void TryStop(RunningProcess target, bool force, bool allowWindowClose = true) {
            try {
                using (Process process = Process.GetProcessById(target.Id)) {
                    if (process.StartTime.ToUniversalTime().Ticks / 10 != target.Started) return;
                    if (force) process.Kill();
                    else ManagedProcessClose.Request(process, allowWindowClose);
                }
            } catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException || exception is Win32Exception) { Trace.TraceWarning("Exit process {0}: {1}", target.Id, exception.Message); }
        }
        public static IReadOnlyList<string> IntegratedPluginRoots(PlatformStateStore store) { return ProductRoots(store, new[] { "receive-assistant", "cdr-version-converter", "file-print-assistant" }); }
        public static async Task<bool> CloseVersionAsync(string productKey, string versionDirectory, string installationRoot) { return (await CloseVersionDetailedAsync(productKey, versionDirectory, installationRoot).ConfigureAwait(false)).Succeeded; }
        internal static bool HasManagedExitListener(int pid) {
            // A named event for the pid marks a process that listens for managed exit requests.
            // Access denied still proves the event exists, so it counts as a listener.
            try { using (EventWaitHandle.OpenExisting("Local\\DalvoLor.ManagedExit." + pid.ToString())) return true; }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return true; }
        }
        /// <summary>
        /// A process that is gone or cannot be found is dropped. Access denied while reading its
        /// start time keeps it in the list, because its exit cannot be confirmed.
        /// </summary>
        private static IReadOnlyList<RunningProcess> StillRunning(IReadOnlyList<RunningProcess> targets) {
            return targets.Where(target => { try { using (Process process = Process.GetProcessById(target.Id)) return !process.HasExited && process.StartTime.ToUniversalTime().Ticks / 10 == target.Started; } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; } catch (Win32Exception) { return true; } }).ToArray();
        }
        /// <summary>
        /// Validates the version first, then runs three stages. A managed or graceful request is
        /// followed by polling. Processes that are still alive after that receive a legacy shutdown
        /// request. A final short wait follows, and for banner-print a per-process stop is added.
        /// Remaining comes from a last fresh snapshot.
        /// </summary>
        public static async Task<VersionCloseResult> CloseVersionDetailedAsync(string productKey, string versionDirectory, string installationRoot) {
            ProductTransactionEngine.ValidateOwnedVersion(productKey, versionDirectory, installationRoot);
            string previousRoot = Path.GetFullPath(versionDirectory).TrimEnd('\\', '/');
            Process self = Process.GetCurrentProcess();
            try {
                IReadOnlyList<RunningProcess> targets = SnapshotVersion(previousRoot, self.SessionId, self.Id);
                // Maps each (id, start) identity to whether it had a managed listener when it was
                // last asked to close.
                Dictionary<Tuple<int, long>, bool> requested = new Dictionary<Tuple<int, long>, bool>();
                Func<RunningProcess, Tuple<int, long>> key = target => Tuple.Create(target.Id, target.Started);
                Func<IReadOnlyList<RunningProcess>, IReadOnlyList<RunningProcess>> request = current => {
                    foreach (RunningProcess target in current) {
                        Tuple<int, long> identity = key(target); bool managed = HasManagedExitListener(target.Id); bool already;
                        // Each identity is asked once. It is asked again only if a managed
                        // listener has appeared since an earlier non-managed request. For
                        // banner-print, a request is sent only to processes with a listener, and
                        // never by closing windows. The identity is still recorded either way.
                        if (!requested.TryGetValue(identity, out already) || (managed && !already)) { if (productKey != "banner-print" || managed) TryStop(target, false, productKey != "banner-print"); requested[identity] = managed; }
                    }
                    return current;
                };
                // Processes that acknowledge managed exit get a 15 second budget. Otherwise the
                // budget is 6 seconds.
                Func<long> normalLimit = () => requested.Values.Any(managed => managed) ? 15000 : 6000;
                targets = request(targets);
                Stopwatch normalWait = Stopwatch.StartNew();
                long nextDiscovery = 1000;
                while (targets.Count != 0 && normalWait.ElapsedMilliseconds < normalLimit()) {
                    // Sleeps at most 300 ms and never past the budget. For example, with 6000 ms
                    // allowed and 5900 elapsed, it sleeps 100 ms.
                    await Task.Delay((int)Math.Max(1, Math.Min(300, normalLimit() - normalWait.ElapsedMilliseconds))).ConfigureAwait(false);
                    IReadOnlyList<RunningProcess> current = StillRunning(targets);
                    // A cheap liveness check is used while the count is unchanged. A full rescan
                    // happens when some process has exited or a second has passed since the last
                    // scan, which picks up children launched during shutdown.
                    if (current.Count == targets.Count && normalWait.ElapsedMilliseconds < nextDiscovery) targets = current; else { targets = SnapshotVersion(previousRoot, self.SessionId, self.Id); nextDiscovery = normalWait.ElapsedMilliseconds + 1000; }
                    targets = request(targets);
                }
                targets = SnapshotVersion(previousRoot, self.SessionId, self.Id);
                targets = request(targets);
                VersionCloseResult result = new VersionCloseResult { Remaining = targets };
                if (targets.Count == 0) return result;
                // The dictionary lookup is always present here, because request has just recorded
                // every target. Legacy shutdown is used only for processes that have never shown a
                // managed listener.
                RunningProcess[] legacyTargets = targets.Where(item => !requested[key(item)] && !HasManagedExitListener(item.Id)).ToArray();
                result.LegacyShutdownStatus = productKey == "banner-print" ? "banner-submission-guard" : legacyTargets.Length == 0 ? "managed-listener-pending" : LegacyProcessShutdown.Request(legacyTargets, previousRoot, self.SessionId);
                targets = StillRunning(targets);
                Stopwatch legacyWait = Stopwatch.StartNew();
                // Every poll in this stage rescans and re-requests, so new processes are still
                // asked to close during the three second legacy wait.
                while (targets.Count != 0 && legacyWait.ElapsedMilliseconds < 3000) { await Task.Delay((int)Math.Max(1, Math.Min(300, 3000 - legacyWait.ElapsedMilliseconds))).ConfigureAwait(false); targets = SnapshotVersion(previousRoot, self.SessionId, self.Id); targets = request(targets); }
                // For banner-print, each survivor's stop outcome is appended to the status as
                // ";id:outcome".
                if (productKey == "banner-print") foreach (RunningProcess target in targets) result.LegacyShutdownStatus += ";" + target.Id + ":" + LegacyBannerExit.TryStop(productKey, target, previousRoot);
                result.Remaining = SnapshotVersion(previousRoot, self.SessionId, self.Id);
                return result;
            }
            finally { self.Dispose(); }
        }
        /// <summary>
        /// Returns true when there is no previous version, or when it is the same folder as the
        /// active one. Otherwise it uses the previous installation root, falling back to the
        /// current root when none is recorded.
        /// </summary>
        public static Task<bool> ClosePreviousVersionAsync(PlatformProductState state) {
            if (string.IsNullOrWhiteSpace(state.PreviousVersionDirectory)) return Task.FromResult(true);
            string previous = Path.GetFullPath(state.PreviousVersionDirectory);
            if (string.Equals(previous, Path.GetFullPath(state.ActiveVersionDirectory), StringComparison.OrdinalIgnoreCase)) return Task.FromResult(true);
            string root = string.IsNullOrWhiteSpace(state.PreviousInstallationRoot) ? state.InstallationRoot : state.PreviousInstallationRoot;
            return CloseVersionAsync(state.ProductKey, previous, root);
        }
        /// <summary>
        /// The roots are resolved before closing, then all three plugin products are closed
        /// concurrently. The result lists the processes still running whose own executable is under
        /// a plugin root. Descendants located elsewhere are excluded by the final path filter.
        /// </summary>
        public static async Task<IReadOnlyList<RunningProcess>> CloseIntegratedPluginsAsync(PlatformStateStore store) {
            IReadOnlyList<string> roots = IntegratedPluginRoots(store);
            Process self = Process.GetCurrentProcess();
            try {
                await Task.WhenAll(new[] { "receive-assistant", "cdr-version-converter", "file-print-assistant" }.Select(store.Read).Where(state => state != null && !string.IsNullOrWhiteSpace(state.ActiveVersionDirectory)).Select(state => CloseVersionDetailedAsync(state.ProductKey, state.ActiveVersionDirectory, state.InstallationRoot))).ConfigureAwait(false);
                return SelectOwned(Snapshot(), roots, self.SessionId, self.Id)
                    .Where(item => roots.Any(root => item.Path.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
                    .ToArray();
            }
            finally { self.Dispose(); }
        }
        /// <summary>
        /// Same root-based filtering as above, but it also covers the font manager product.
        /// </summary>
        public static IReadOnlyList<RunningProcess> SnapshotExitPlugins(PlatformStateStore store) { IReadOnlyList<string> roots = ProductRoots(store, new[] { "receive-assistant", "cdr-version-converter", "file-print-assistant", "erp-font-manager" }); using (Process self = Process.GetCurrentProcess()) return SelectOwned(Snapshot(), roots, self.SessionId, self.Id).Where(item => roots.Any(root => item.Path.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))).ToArray(); }
        public static async Task<IReadOnlyList<RunningProcess>> ForceCloseExitPluginsAsync(PlatformStateStore store, IReadOnlyList<RunningProcess> approved) {
            IReadOnlyList<RunningProcess> before = ManagedApplicationExit.SnapshotExitPlugins(store);
            // Only processes the caller approved are killed, and each must still match on id,
            // start time and path, so nothing that started after the approval is touched.
            foreach (RunningProcess target in before.Where(item => approved.Any(old => old.Id == item.Id && old.Started == item.Started && string.Equals(old.Path, item.Path, StringComparison.OrdinalIgnoreCase)))) ManagedApplicationExit.TryStop(target, true);
            if (before.Count != 0) await Task.Delay(400).ConfigureAwait(false);
            return ManagedApplicationExit.SnapshotExitPlugins(store);
        }
        /// <summary>
        /// Closes everything under every product root and the platform root. Font manager processes
        /// are asked to close gracefully but are never killed.
        /// </summary>
        public static async Task<IReadOnlyList<RunningProcess>> CloseAllAsync(PlatformStateStore store, string platformRoot) {
            string[] roots = ProductRoots(store).Concat(new[] { platformRoot }).ToArray();
            IReadOnlyList<string> fontRoots = ProductRoots(store, new[] { "erp-font-manager" });
            Process self = Process.GetCurrentProcess();
            try {
                RunningProcess[] initial = Snapshot();
                IReadOnlyList<RunningProcess> current = SelectOwned(initial, roots, self.SessionId, self.Id);
                List<RunningProcess> retained = current.ToList();
                List<RunningProcess> protectedFonts = SelectOwned(initial, fontRoots, self.SessionId, self.Id).ToList();
                foreach (RunningProcess target in current) TryStop(target, false);
                // The 1.8 second grace period is skipped when nothing was found.
                if (current.Count != 0) await Task.Delay(1800).ConfigureAwait(false);
                // retained only grows, so a process stays tracked after its parent exits and it no
                // longer links to a root. The returned list holds only retained identities that
                // are still in the latest snapshot. Protected font processes are gathered the same
                // way, so new font processes are exempt too.
                Func<IReadOnlyList<RunningProcess>> refreshRetained = () => { RunningProcess[] latest = Snapshot(); protectedFonts.AddRange(SelectOwned(latest, fontRoots, self.SessionId, self.Id).Where(item => !protectedFonts.Any(old => old.Id == item.Id && old.Started == item.Started))); IReadOnlyList<RunningProcess> owned = SelectOwned(latest, roots, self.SessionId, self.Id); retained.AddRange(owned.Where(item => !retained.Any(previous => previous.Id == item.Id && previous.Started == item.Started))); return latest.Where(item => retained.Any(previous => previous.Id == item.Id && previous.Started == item.Started)).ToArray(); };
                for (int attempt = 0; attempt < 2; attempt++) {
                    current = refreshRetained(); if (current.Count == 0) return current;
                    // Kills in reverse snapshot order, skipping protected font identities, which
                    // may therefore remain in the returned list.
                    foreach (RunningProcess target in current.Reverse()) if (!protectedFonts.Any(font => font.Id == target.Id && font.Started == target.Started)) TryStop(target, true);
                    await Task.Delay(400).ConfigureAwait(false);
                }
                return refreshRetained();
            } finally { self.Dispose(); }
        }
    }
}
