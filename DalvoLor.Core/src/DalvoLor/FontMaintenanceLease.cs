/*
 * Grants exclusive maintenance over the font manager's data only after its processes are gone.
 * Open finds processes whose image lies under the installed version directories or that carry the
 * manager's executable name, checks that each belongs to the current user and session, asks them
 * to close and polls until none remain. It then takes a machine-wide gate and opens the data-root
 * lock file with no sharing. AssertReady checks that three ledger files, where present, record
 * nothing outstanding, and keeps read handles on them. Dispose releases the ledger handles, the
 * lock file and the gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public sealed class FontMaintenanceLease : IDisposable
    {
        /// <summary>
        /// Identity captured for one process; RequestClose looks the pid up again and compares the
        /// creation time, path, SID and session, so a reused pid is not mistaken for the original.
        /// </summary>
        internal sealed class ProcessIdentity
        {
            internal int Pid;
            internal int SessionId;
            /// <summary>
            /// Creation time as returned by GetProcessTimes; it must be positive for
            /// ValidateProcessOwnership to accept the entry.
            /// </summary>
            internal long Created;
            internal string Path = "";
            internal string UserSid = "";
        }

        private readonly FontMaintenanceContext context;
        private readonly string[] roots;
        private readonly FileStream dataLock;
        private readonly IDisposable machineGate;
        /// <summary>
        /// Read handles on the ledger files opened by the latest AssertReady; they are held until
        /// the next AssertReady or Dispose.
        /// </summary>
        private readonly List<FileStream> metadata = new List<FileStream>();
        /// <summary>
        /// Process lookup kept from Open, so AssertReady reuses the same source, including an
        /// injected one.
        /// </summary>
        private readonly Func<string[], ProcessIdentity[]> snapshot;

        private FontMaintenanceLease(
            FontMaintenanceContext context,
            string[] roots,
            FileStream dataLock,
            IDisposable machineGate,
            Func<string[], ProcessIdentity[]> snapshot)
        {
            this.context = context;
            this.roots = roots;
            this.dataLock = dataLock;
            this.machineGate = machineGate;
            this.snapshot = snapshot;
        }

        /// <summary>
        /// Public entry point: any other product key yields null rather than a lease. A missing
        /// context falls back to the current user and process, and the real WMI snapshot, close
        /// request and machine gate are wired in.
        /// </summary>
        public static FontMaintenanceLease Open(
            string productKey,
            PlatformProductState installed,
            FontMaintenanceContext context = null)
        {
            if (productKey != "erp-font-manager") return null;
            return Open(productKey, installed,
                context ?? FontMaintenanceContext.Current(),
                Snapshot, RequestClose, FontMachineGate.Acquire);
        }

        internal static FontMaintenanceLease Open(
            string productKey,
            PlatformProductState installed,
            FontMaintenanceContext context,
            Func<string[], ProcessIdentity[]> snapshot,
            Action<ProcessIdentity> requestClose,
            Func<IDisposable> acquireMachineGate)
        {
            // Repeated here because this overload can also be called directly with injected
            // dependencies.
            if (productKey != "erp-font-manager") return null;
            context.ValidateCaller();
            // Roots come from the installed state. With no state the array is empty, so only
            // processes matched by executable name can be found, and ValidateProcessOwnership then
            // rejects them because their path lies under no root.
            var roots = OwnedRoots(installed);
            var before = snapshot(roots);
            // Ownership is checked before any close request, so nothing is asked to close if any
            // match belongs to another user or session or cannot be placed under a root.
            ValidateProcessOwnership(before, roots, context.UserSid, context.SessionId);
            foreach (var process in before) requestClose(process);
            var timeout = System.Diagnostics.Stopwatch.StartNew();
            // Polls every 150 ms for up to 6000 ms, about 40 rounds, and reruns the caller and
            // ownership checks each time; the loop ends early once the snapshot is empty.
            while (before.Length > 0 && timeout.ElapsedMilliseconds < 6000)
            {
                System.Threading.Thread.Sleep(150);
                context.ValidateCaller();
                before = snapshot(roots);
                ValidateProcessOwnership(before, roots, context.UserSid, context.SessionId);
            }
            // If processes are still running after the timeout, this fails before the gate or the
            // lock are taken, leaving the files untouched.
            if (before.Length > 0)
                throw new IOException("字体程序尚未完成清理，请正常退出后重试。程序和数据已保留。");
            // The gate is taken only after the processes are gone; from here every failure path
            // must release it, which the outer catch does.
            var gate = acquireMachineGate();
            FileStream dataLock = null;
            try
            {
                // The data root is checked for reparse points before it is created, and the lock
                // file path is checked again, so the lock cannot be redirected elsewhere.
                RequirePlainPath(context.DataRoot);
                Directory.CreateDirectory(context.DataRoot);
                var lockPath = Path.Combine(context.DataRoot, "font-session.lock");
                RequirePlainPath(lockPath);
                try
                {
                    // FileShare.None makes this open fail while another handle is open on the lock
                    // file; that IOException is reported as the data still being in use.
                    dataLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    throw new IOException("字体数据仍被其他字体程序使用，请正常退出后重试。");
                }
                // Once the lease exists it owns the lock and the gate, and its Dispose releases
                // them if the checks below fail.
                var lease = new FontMaintenanceLease(context, roots, dataLock, gate, snapshot);
                try
                {
                    // Confirms that the opened handle resolves to the expected path; AssertReady
                    // then runs the first process and ledger checks while both locks are held.
                    RequireHandlePath(dataLock, lockPath);
                    lease.AssertReady();
                    return lease;
                }
                catch
                {
                    lease.Dispose();
                    throw;
                }
            }
            catch
            {
                dataLock?.Dispose();
                gate.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Can be called again during maintenance. It fails if any matching process has started
        /// since the last check, and it swaps the held ledger handles for fresh ones, so writers
        /// stay excluded for as long as the lease lives.
        /// </summary>
        public void AssertReady()
        {
            context.ValidateCaller();
            var current = snapshot(roots);
            ValidateProcessOwnership(current, roots, context.UserSid, context.SessionId);
            if (current.Length > 0)
                throw new IOException("字体程序在维护期间重新启动，已保留现有安装，请退出后重试。");
            foreach (var stream in metadata) stream.Dispose();
            metadata.Clear();
            RequirePlainPath(context.DataRoot);
            // Ledgers live under DataRoot\font-manager. Each missing file is accepted; each
            // present one must parse and show no outstanding work.
            var oldRoot = Path.Combine(context.DataRoot, "font-manager");
            CheckFile(Path.Combine(oldRoot, "state.json"), "legacy-state");
            CheckFile(Path.Combine(oldRoot, "activation-journal-v1.json"), "legacy-journal");
            CheckFile(Path.Combine(oldRoot, "native-v1", "activation.json"), "native-journal");
        }

        private void CheckFile(string path, string kind)
        {
            RequirePlainPath(path);
            // A missing ledger counts as having nothing outstanding.
            if (!File.Exists(path)) return;
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The stream joins metadata before any check, so Dispose releases it even when a check
            // below throws.
            metadata.Add(stream);
            RequireHandlePath(stream, path);
            // Files over 4194304 bytes (4 MiB) are rejected before reading; the same bound serves
            // as the serializer's maximum length.
            if (stream.Length > 4194304)
                throw new InvalidDataException("字体台账过大，无法确认是否已清理。");
            // The reader uses strict UTF-8 with BOM detection, and leaveOpen keeps the handle held
            // in metadata after reading.
            using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true, 4096, true))
                ValidateLedger(kind, reader.ReadToEnd());
        }

        /// <summary>
        /// Duplicate keys are rejected on the raw text first, because the dictionary produced by
        /// deserialization could not show them. The version, the kind's list field and the
        /// kind-specific fields are checked after that.
        /// </summary>
        internal static void ValidateLedger(string kind, string text)
        {
            RejectDuplicateProperties(text);
            Dictionary<string, object> value;
            try
            {
                var serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = 4194304;
                serializer.RecursionLimit = 32;
                value = serializer.Deserialize<Dictionary<string, object>>(text);
            }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException)
            {
                // Parse failures are rethrown as InvalidDataException, so callers see a single
                // failure type.
                throw new InvalidDataException("字体台账无法读取，已停止维护并保留数据。", error);
            }
            // schemaVersion must be present and deserialize as an int; a value of any other type,
            // such as a string, is rejected.
            if (value == null || !value.TryGetValue("schemaVersion", out var versionValue) || !(versionValue is int))
                throw new InvalidDataException("字体台账版本无效，已停止维护。");
            var version = (int)versionValue;
            // Each kind maps to the list field that holds its records; an unknown kind maps to an
            // empty name and fails below.
            var field = kind == "legacy-state" ? "activations" :
                kind == "legacy-journal" ? "entries" :
                kind == "native-journal" ? "records" : "";
            // Allowed versions are 1 through 6 for legacy-state and exactly 1 for both journals.
            // For example, legacy-state version 7 or journal version 2 is rejected, as is a list
            // field that is missing or not an array.
            if (field.Length == 0 || version < 1 ||
                version > (kind == "legacy-state" ? 6 : 1) ||
                !value.TryGetValue(field, out var found) ||
                !(found is System.Collections.IList list))
                throw new InvalidDataException("字体台账格式无效，已停止维护。");
            // A non-empty list means resources the earlier program never released, so maintenance
            // stops instead of discarding them.
            if (list.Count > 0)
                throw new InvalidDataException("字体仍有未释放或待确认的临时资源，请先从原字体程序完成清理。");
            // The legacy journal's scope must read windows/, then a SID-shaped segment starting
            // S-1-, then two segments of 16 lowercase hex digits.
            if (kind == "legacy-journal" && !(value.TryGetValue("scope", out var scopeValue) &&
                    scopeValue is string scope &&
                    Regex.IsMatch(scope, "^windows/S-1-[0-9]+(-[0-9]+)+/[a-f0-9]{16}/[a-f0-9]{16}$")))
                throw new InvalidDataException("旧字体台账会话无效，已停止维护。");
            // pending must be present and be an empty string; a missing key fails as well.
            if (kind == "native-journal" && !(value.TryGetValue("pending", out var pendingValue) &&
                    pendingValue is string pending && pending.Length == 0))
                throw new InvalidDataException("字体仍有未确认的激活操作，请先从原字体程序完成清理。");
            // The native journal also needs a positive int ownerPid, ownerCreated as a positive
            // integer string, a sessionScope of the same shape as the legacy scope, scopeVersion
            // equal to the int 2, and an empty pendingOperation.
            if (kind == "native-journal" && !(
                value.TryGetValue("ownerPid", out var pidValue) && pidValue is int owner && owner > 0 &&
                value.TryGetValue("ownerCreated", out var createdValue) &&
                createdValue is string createdText &&
                long.TryParse(createdText, out var createdId) && createdId > 0 &&
                value.TryGetValue("sessionScope", out var sessionScopeValue) &&
                sessionScopeValue is string currentScope &&
                Regex.IsMatch(currentScope, "^windows/S-1-[0-9]+(-[0-9]+)+/[a-f0-9]{16}/[a-f0-9]{16}$") &&
                value.TryGetValue("scopeVersion", out var scopeVersionValue) &&
                Equals(scopeVersionValue, 2) &&
                value.TryGetValue("pendingOperation", out var operationValue) &&
                operationValue is string operation && operation.Length == 0))
                throw new InvalidDataException("字体台账身份或未完成操作无效，已停止维护。");
        }

        private static void RejectDuplicateProperties(string text)
        {
            var objects = new System.Collections.Generic.Stack<
                System.Collections.Generic.HashSet<string>>();
            var deserializer = new JavaScriptSerializer();
            for (var position = 0; position < text.Length; position++)
            {
                var character = text[position];
                if (character == '{')
                {
                    objects.Push(new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal));
                    continue;
                }
                if (character == '[')
                {
                    objects.Push(null);
                    continue;
                }
                if (character == '}' || character == ']')
                {
                    // The closing bracket must match the entry on top of the stack: ] needs an
                    // array entry and } an object set, so {] throws, as does any closer with
                    // nothing open.
                    if (objects.Count == 0 || (objects.Peek() == null) != (character == ']'))
                        throw new InvalidDataException("字体台账格式无效。");
                    objects.Pop();
                    continue;
                }
                // Outside strings a colon should only follow a key, and those colons are skipped
                // by jumping to cursor. Any other colon, or any single quote, is treated as
                // non-standard JSON.
                if (character == ':' || character == '\'')
                    throw new InvalidDataException("字体台账字段必须使用标准 JSON 格式。");
                if (character != '"') continue;
                var start = position++;
                while (position < text.Length)
                {
                    // A backslash skips the following character, so an escaped quote does not end
                    // the string.
                    if (text[position] == '\\') position++;
                    else if (text[position] == '"') break;
                    position++;
                }
                if (position >= text.Length)
                    throw new InvalidDataException("字体台账字符串不完整。");
                var end = position;
                var cursor = end + 1;
                while (cursor < text.Length && char.IsWhiteSpace(text[cursor])) cursor++;
                // A string not followed by a colon is a value and needs no key check.
                if (cursor >= text.Length || text[cursor] != ':') continue;
                string property;
                try
                {
                    // The serializer decodes the quoted text, so escaped and literal spellings of
                    // a key compare equal.
                    property = deserializer.Deserialize<string>(
                        text.Substring(start, end - start + 1));
                }
                catch (ArgumentException error)
                {
                    throw new InvalidDataException("字体台账字段无效。", error);
                }
                // Keys inside an array or outside any object are rejected, as are repeats within
                // the same object; the same name in different objects is allowed.
                if (objects.Count == 0 || objects.Peek() == null || !objects.Peek().Add(property))
                    throw new InvalidDataException("字体台账存在重复或无效字段，已停止维护。");
                // Moves to the colon; the loop increment then steps past it, so the colon check
                // above never sees it.
                position = cursor;
            }
            // Any object or array still open at the end of the text fails.
            if (objects.Count != 0) throw new InvalidDataException("字体台账格式不完整。");
        }

        /// <summary>
        /// Each process must have a positive pid and creation time, a non-blank path and SID, and a
        /// path under one of the roots. Only then is it compared with the expected SID and session,
        /// so unknown ownership and foreign users get different messages.
        /// </summary>
        internal static void ValidateProcessOwnership(
            IEnumerable<ProcessIdentity> processes,
            string[] roots,
            string sid,
            int session)
        {
            foreach (var process in processes)
            {
                if (process.Pid <= 0 || process.Created <= 0 ||
                    string.IsNullOrWhiteSpace(process.Path) ||
                    string.IsNullOrWhiteSpace(process.UserSid) ||
                    Array.Find(roots, root => IsUnder(process.Path, root)) == null)
                    throw new InvalidDataException("无法确认仍在运行的字体程序归属，已停止维护。请正常退出该字体程序后重试。");
                if (process.UserSid != sid || process.SessionId != session)
                    throw new InvalidDataException("其他 Windows 用户或会话仍在使用字体程序，请由该用户正常退出后重试。");
            }
        }

        /// <summary>
        /// Prefix test on full paths with a separator appended. For root C:\App\v1\, the prefix
        /// becomes C:\App\v1\ after trimming and appending, so C:\App\v1\bin\x.exe matches but
        /// C:\App\v10\x.exe and the root itself do not; case is ignored.
        /// </summary>
        private static bool IsUnder(string path, string root)
        {
            var exact = Path.GetFullPath(path);
            var container = Path.GetFullPath(root).TrimEnd('\\', '/');
            return exact.StartsWith(container +
                Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The active version directory pairs with InstallationRoot; the previous one pairs with
        /// PreviousInstallationRoot, or with InstallationRoot when that is blank. Blank directories
        /// are skipped, every other one passes ValidateOwnedVersion before being added, and
        /// duplicates are removed ignoring case.
        /// </summary>
        private static string[] OwnedRoots(PlatformProductState state)
        {
            if (state == null) return Array.Empty<string>();
            var roots = new List<string>();
            var paths = new[]
            {
                Tuple.Create(state.ActiveVersionDirectory, state.InstallationRoot),
                Tuple.Create(state.PreviousVersionDirectory, string.IsNullOrWhiteSpace(state.PreviousInstallationRoot) ? state.InstallationRoot : state.PreviousInstallationRoot)
            };
            foreach (var item in paths)
            {
                if (string.IsNullOrWhiteSpace(item.Item1)) continue;
                ProductTransactionEngine.ValidateOwnedVersion("erp-font-manager", item.Item1, item.Item2);
                roots.Add(Path.GetFullPath(item.Item1));
            }
            return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Lists every process through WMI and keeps those named obletix-font-manager.exe, ignoring
        /// case, or whose executable path lies under a root; a blank path can only match by name.
        /// </summary>
        private static ProcessIdentity[] Snapshot(string[] roots)
        {
            var found = new List<ProcessIdentity>();
            const string query = "SELECT ProcessId, Name, ExecutablePath FROM Win32_Process";
            using (var searcher = new ManagementObjectSearcher(query))
            using (var allProcesses = searcher.Get())
            foreach (ManagementObject process in allProcesses)
            using (process)
            {
                var name = Convert.ToString(process["Name"]) ?? "";
                var path = Convert.ToString(process["ExecutablePath"]) ?? "";
                if (!name.Equals("obletix-font-manager.exe", StringComparison.OrdinalIgnoreCase) &&
                    (path.Length == 0 || Array.Find(roots, root => IsUnder(path, root)) == null))
                    continue;
                var pid = Convert.ToInt32(process["ProcessId"]);
                // Inspect signals a process that has gone with ArgumentException, so that process
                // is dropped; any other failure stops maintenance.
                try { found.Add(Inspect(pid)); }
                catch (ArgumentException) { }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Reads the identity directly from a process handle: full image path, creation time,
        /// session id, and the user SID from the process token.
        /// </summary>
        private static ProcessIdentity Inspect(int pid)
        {
            const uint query = 0x1000;
            const uint tokenQuery = 0x0008;
            var handle = OpenProcess(query, false, pid);
            if (handle == IntPtr.Zero)
            {
                // Only this error code is mapped to ArgumentException, which Snapshot and
                // RequestClose swallow; any other open failure stops maintenance.
                if (Marshal.GetLastWin32Error() == 87) throw new ArgumentException("Process exited.");
                throw new IOException("无法核对字体程序身份，已停止维护。");
            }
            var token = IntPtr.Zero;
            try
            {
                // The buffer holds 32768 characters; size passes the capacity in and receives the
                // written length back.
                var path = new StringBuilder(32768);
                var size = path.Capacity;
                long creation, exit, kernel, user;
                // If any of the four queries fails, maintenance stops rather than leaving that
                // process unchecked.
                if (!QueryFullProcessImageName(handle, 0, path, ref size) ||
                    !GetProcessTimes(handle, out creation, out exit, out kernel, out user) ||
                    !ProcessIdToSessionId(pid, out uint sessionId) ||
                    !OpenProcessToken(handle, tokenQuery, out token))
                    throw new IOException("无法核对字体程序所属用户，已停止维护。");
                // WindowsIdentity reads the SID from the token; the finally block closes the token
                // and process handles whether or not this succeeds.
                using (var identity = new WindowsIdentity(token))
                    return new ProcessIdentity
                    {
                        Pid = pid,
                        Created = creation,
                        Path = path.ToString(),
                        SessionId = unchecked((int)sessionId),
                        UserSid = identity.User?.Value ?? throw new IOException("字体程序用户身份无效。")
                    };
            }
            finally
            {
                if (token != IntPtr.Zero) CloseHandle(token);
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Re-inspects the pid and requests a close only if the creation time, SID, session and
        /// path still match the snapshot, so a pid reused by another process is not closed; a
        /// mismatch stops maintenance.
        /// </summary>
        private static void RequestClose(ProcessIdentity expected)
        {
            try
            {
                var current = Inspect(expected.Pid);
                if (current.Created != expected.Created ||
                    current.UserSid != expected.UserSid ||
                    current.SessionId != expected.SessionId ||
                    !current.Path.Equals(expected.Path, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("字体进程身份发生变化，已停止维护。");
                // The process can exit between the check and this lookup; GetProcessById then
                // throws ArgumentException, which the catch below treats as an exit.
                using (var process = System.Diagnostics.Process.GetProcessById(expected.Pid))
                    ManagedProcessClose.Request(process);
            }
            catch (ArgumentException) { }
        }

        [DllImport("kernel32.dll", SetLastError=true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(
            IntPtr process, int flags, StringBuilder path, ref int size);

        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool GetProcessTimes(
            IntPtr process, out long creation, out long exit, out long kernel, out long user);

        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool ProcessIdToSessionId(int pid, out uint session);

        [DllImport("advapi32.dll", SetLastError=true)]
        static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Releases the ledger handles first, then the lock file, then the gate.
        /// </summary>
        public void Dispose()
        {
            foreach (var stream in metadata) stream.Dispose();
            metadata.Clear();
            dataLock.Dispose();
            machineGate.Dispose();
        }

        /// <summary>
        /// Walks from the full path up through each parent, for example C:\D\F\x.lock, C:\D\F,
        /// C:\D, C:\, and rejects any existing component marked as a reparse point. Components that
        /// do not exist yet are skipped, so the check also works before CreateDirectory.
        /// </summary>
        internal static void RequirePlainPath(string path)
        {
            for (var current = Path.GetFullPath(path);
                 !string.IsNullOrEmpty(current);
                 current = Path.GetDirectoryName(current))
                try
                {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidDataException("字体数据路径存在重定向，已停止维护。");
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// Compares the path the open handle actually resolves to with the expected full path,
        /// ignoring case.
        /// </summary>
        private static void RequireHandlePath(FileStream stream, string expected)
        {
            var actual = new StringBuilder(32768);
            var written = GetFinalPathNameByHandle(
                stream.SafeFileHandle.DangerousGetHandle(),
                actual,
                (uint)actual.Capacity,
                0);
            var resolved = actual.ToString();
            // Strips the extended-length prefix: \\?\C:\D\x.lock becomes C:\D\x.lock, and
            // \\?\UNC\srv\share\x becomes \\srv\share\x.
            if (resolved.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                resolved = @"\\" + resolved.Substring(8);
            else if (resolved.StartsWith(@"\\?\", StringComparison.Ordinal))
                resolved = resolved.Substring(4);
            // A zero return means the call failed, and a value at or above capacity means the
            // buffer was too small; either way the check fails.
            if (written == 0 || written >= actual.Capacity ||
                !Path.GetFullPath(expected).Equals(resolved, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("字体数据文件实际位置不匹配，已停止维护。");
            // The ancestors are checked again after the file has been opened.
            RequirePlainPath(expected);
        }

        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern uint GetFinalPathNameByHandle(
            IntPtr file, StringBuilder path, uint length, uint flags);
    }
}
