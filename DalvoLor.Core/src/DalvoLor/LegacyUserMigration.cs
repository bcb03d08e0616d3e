/*
 * Guards the hand-over from an older machine-wide install to a per-user install. LegacyBannerExit
 * confirms that a banner-print executable belongs to the current user and sits in the expected
 * version folder. It then takes an exclusive submission lock, checks the process again through a
 * handle, asks it to close and terminates it if it stays. LegacyProcessShutdown runs the same kind
 * of identity checks and asks Restart Manager to shut down GUI processes one by one, returning
 * status strings instead of throwing. LegacyUserMigrationBridge validates a JSON handoff marker
 * and keeps a DPAPI-protected per-user record named after the marker's fingerprint.
 * LocalAccessRevision keeps 32-hex GUID revision files that are always rewritten through a temp
 * file and then replaced or moved into place.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    internal static class LegacyBannerExit
    {
        /// <summary>
        /// Win32 access rights that are requested together on a single handle at the OpenProcess
        /// call, so the process that was checked is the same one that gets terminated.
        /// </summary>
        const uint ProcessQueryLimitedInformation = 0x1000;
        const uint ProcessTerminate = 0x0001;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessTimes(IntPtr process, out long created,
            out long exited, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(
            IntPtr process, int flags, StringBuilder path, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool TerminateProcess(IntPtr process, uint exitCode);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Stops an idle banner-print process owned by the current user. Only the exact
        /// DalvoLor.BannerPrint.exe of product "banner-print" is handled; every outcome is returned
        /// as a status string instead of an exception.
        /// </summary>
        internal static string TryStop(string productKey, ManagedApplicationExit.RunningProcess target,
            string versionRoot)
        {
            // Cheap name checks run before any WMI or handle work, so a process that is not
            // banner-print is never touched.
            if (productKey != "banner-print"
                || !string.Equals(Path.GetFileName(target.Path),
                    "DalvoLor.BannerPrint.exe", StringComparison.OrdinalIgnoreCase)) return "not-banner";
            // A process whose exit is handled through the managed listener is left for that path.
            if (ManagedApplicationExit.HasManagedExitListener(target.Id)) return "managed-listener-pending";
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                using (var owner = new ManagementObject(
                    "Win32_Process.Handle='" + target.Id + "'"))
                using (var sid = owner.InvokeMethod("GetOwnerSid", null, null))
                {
                    // A nonzero WMI ReturnValue means the owner lookup failed. If the call returns
                    // nothing, Convert.ToString yields an empty string, which never equals the
                    // current user's SID, so the result is "different-user".
                    if (Convert.ToUInt32(sid?["ReturnValue"]) != 0
                        || !string.Equals(Convert.ToString(sid?["Sid"]), identity.User?.Value,
                            StringComparison.Ordinal)) return "different-user";
                    string local = Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData);
                    // The trailing separator stops the prefix test from accepting a sibling folder
                    // such as "versions2".
                    string root = Path.Combine(local, "Programs", "DalvoLor",
                        "Standalone", "banner-print", "Apps", "banner-print",
                        "versions") + Path.DirectorySeparatorChar;
                    // Chooses the data folder that owns the lock. A version root under
                    // LocalAppData\Programs\DalvoLor\Standalone\banner-print\Apps\banner-print\versions
                    // maps to LocalAppData\DalvoLor\Standalone\banner-print\Data. Any other
                    // version root maps to LocalAppData\DalvoLor\BannerPrint.
                    string owning = Path.GetFullPath(versionRoot).StartsWith(root,
                        StringComparison.OrdinalIgnoreCase)
                        ? Path.Combine(local, "DalvoLor", "Standalone", "banner-print", "Data")
                        : Path.Combine(local, "DalvoLor", "BannerPrint");
                    // The lock path becomes <owning>\submissions\active-submission.lock.
                    return StopWithSubmissionLock(target, versionRoot,
                        Path.Combine(owning, "submissions", "active-submission.lock"));
                }
            }
            catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException
                || ex is ManagementException || ex is System.ComponentModel.Win32Exception
                || ex is ArgumentException || ex is InvalidOperationException)
            { return "guard-" + ex.GetType().Name; }
        }

        /// <summary>
        /// Must be called with a lock path whose folders already exist, because nothing here
        /// creates them. The exclusive lock stays held while the process is checked and stopped.
        /// </summary>
        internal static string StopWithSubmissionLock(
            ManagedApplicationExit.RunningProcess target, string versionRoot, string lockPath)
        {
            // Walks every ancestor up to the drive root. Any missing folder or any reparse point
            // yields "data-unavailable" before the lock file is opened.
            var directory = new DirectoryInfo(Path.GetDirectoryName(lockPath));
            while (directory != null)
            {
                if (!directory.Exists || (directory.Attributes
                    & FileAttributes.ReparsePoint) != 0) return "data-unavailable";
                directory = directory.Parent;
            }
            // An existing lock file that is itself a link is refused in the same way.
            if (File.Exists(lockPath) && (File.GetAttributes(lockPath)
                & FileAttributes.ReparsePoint) != 0) return "data-unavailable";
            // FileShare.None makes this open fail with IOException while anyone else holds the
            // lock; TryStop reports that as "guard-IOException". A missing lock file is created
            // empty and left in place.
            using (var lockSource = new FileStream(lockPath, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None))
            using (Process process = Process.GetProcessById(target.Id))
            using (Process current = Process.GetCurrentProcess())
            {
                // Started is compared in microseconds, meaning ticks divided by 10 (for example
                // 637000000000000005 ticks becomes 63700000000000000). The process must also be in
                // this process's session. The listener is checked again now that the lock is held.
                if (process.StartTime.ToUniversalTime().Ticks / 10L != target.Started
                    || process.SessionId != current.SessionId
                    || ManagedApplicationExit.HasManagedExitListener(target.Id))
                    return "identity-changed";
                // From here on, time, path and termination all go through this handle. A reused
                // pid therefore cannot redirect the kill, because the handle's creation time is
                // checked again below.
                IntPtr handle = OpenProcess(ProcessQueryLimitedInformation | ProcessTerminate,
                    false, target.Id);
                if (handle == IntPtr.Zero) return "identity-unavailable";
                try
                {
                    // 32768 characters allows long paths. On success, size is updated to the
                    // length that was written.
                    var path = new StringBuilder(32768);
                    int size = path.Capacity;
                    long created, exited, kernel, user;
                    // Checks the process again through the handle: the creation FILETIME at the
                    // same microsecond scale, the exact image path, and that the path is exactly
                    // versionRoot\DalvoLor.BannerPrint.exe.
                    if (!GetProcessTimes(handle, out created, out exited, out kernel, out user)
                        || DateTime.FromFileTimeUtc(created).Ticks / 10L != target.Started
                        || !QueryFullProcessImageName(handle, 0, path, ref size)
                        || !string.Equals(path.ToString(), target.Path,
                            StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(Path.GetFullPath(target.Path),
                            Path.Combine(Path.GetFullPath(versionRoot),
                            "DalvoLor.BannerPrint.exe"), StringComparison.OrdinalIgnoreCase))
                        return "identity-changed";
                    // Tries a graceful close first. CloseMainWindow returns false when there is no
                    // main window, so that case goes straight to termination.
                    if (process.CloseMainWindow() && process.WaitForExit(1500))
                        return "idle-banner-closed";
                    // Terminates with exit code 0 only after the graceful attempt failed or timed
                    // out after 1.5 s.
                    if (!TerminateProcess(handle, 0)) return "exit-denied";
                    // "exit-pending" means TerminateProcess succeeded but the process had not
                    // exited within 3 s.
                    return process.WaitForExit(3000) ? "idle-banner-exited" : "exit-pending";
                }
                finally { CloseHandle(handle); }
            }
        }
    }

    internal static class LegacyProcessShutdown
    {
        const uint ProcessQueryLimitedInformation = 0x1000;
        /// <summary>
        /// Mirrors the native RM_UNIQUE_PROCESS structure. Pack = 4 matches the native layout, in
        /// which the FILETIME is two DWORDs, so Created needs no 8-byte alignment.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct UniqueProcess { public uint Pid; public long Created; }
        /// <summary>
        /// Mirrors RM_PROCESS_INFO. The application name has 255 characters plus a terminator and
        /// the service name has 63 plus a terminator. ApplicationType uses the RM_APP_TYPE values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        struct ProcessInfo {
            public UniqueProcess Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string ApplicationName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ServiceName;
            public int ApplicationType;
            public uint Status;
            public uint SessionId;
            [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessTimes(IntPtr process, out long created, out long exit,
            out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags,
            StringBuilder path, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ProcessIdToSessionId(int pid, out uint session);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmStartSession(out uint session, uint flags, StringBuilder key);
        [DllImport("rstrtmgr.dll")]
        static extern int RmRegisterResources(uint session, uint files, IntPtr filenames,
            uint applications, [In] UniqueProcess[] processes, uint services, IntPtr serviceNames);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmGetList(uint session, out uint needed, ref uint count,
            [In, Out] ProcessInfo[] processes, ref uint rebootReasons);
        [DllImport("rstrtmgr.dll")] static extern int RmShutdown(uint session, uint flags, IntPtr callback);
        [DllImport("rstrtmgr.dll")] static extern int RmCancelCurrentTask(uint session);
        [DllImport("rstrtmgr.dll")] static extern int RmEndSession(uint session);

        /// <summary>
        /// Produces a comma-joined "pid:status" list, for example
        /// "1234:shutdown-0,5678:identity-changed". After eight entries it appends "more-targets"
        /// and stops. An empty target list gives "".
        /// </summary>
        internal static string Request(
            IReadOnlyList<ManagedApplicationExit.RunningProcess> targets, string oldVersionRoot,
            int sessionId)
        {
            var result = new List<string>();
            foreach (var target in targets)
            {
                if (result.Count >= 8) { result.Add("more-targets"); break; }
                result.Add(target.Id + ":" + RequestOne(target, oldVersionRoot, sessionId));
            }
            return string.Join(",", result);
        }

        /// <summary>
        /// Reports every outcome as a string. The query handle is closed in the finally block on
        /// every path after it was opened.
        /// </summary>
        static string RequestOne(ManagedApplicationExit.RunningProcess expected,
            string oldVersionRoot, int sessionId)
        {
            // Limited query rights are enough for process times, image path and session lookups.
            IntPtr process = OpenProcess(ProcessQueryLimitedInformation,
                false, expected.Id);
            if (process == IntPtr.Zero) return "identity-unavailable";
            try
            {
                if (ManagedApplicationExit.HasManagedExitListener(expected.Id))
                    return "managed-listener-pending";
                var path = new StringBuilder(32768);
                int size = path.Capacity;
                long created, exited, kernel, user;
                uint processSession;
                // A failure of any of the three native lookups counts as "identity-unavailable"
                // and not as a mismatch.
                if (!GetProcessTimes(process, out created, out exited, out kernel, out user)
                    || !QueryFullProcessImageName(process, 0, path, ref size)
                    || !ProcessIdToSessionId(expected.Id, out processSession)) return "identity-unavailable";
                // Both the live session and the recorded session must equal sessionId. The image
                // must sit under oldVersionRoot with exactly one trailing separator, so C:\App\1.0
                // does not match C:\App\1.0.1\x.exe.
                if (DateTime.FromFileTimeUtc(created).Ticks / 10L != expected.Started
                    || processSession != sessionId || expected.SessionId != sessionId
                    || !string.Equals(path.ToString(), expected.Path, StringComparison.OrdinalIgnoreCase)
                    || !path.ToString().StartsWith(Path.GetFullPath(oldVersionRoot)
                        .TrimEnd('\\', '/') + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)) return "identity-changed";
                // Uses the raw FILETIME from the handle so that Restart Manager targets exactly
                // this process instance.
                var identity = new UniqueProcess { Pid = (uint)expected.Id, Created = created };
                uint session;
                // 33 characters hold the 32-character session key plus its terminator.
                var key = new StringBuilder(33);
                // A nonzero Win32 error code is reported as, for example, "start-5".
                int status = RmStartSession(out session, 0, key);
                if (status != 0) return "start-" + status;
                try
                {
                    // Registers only this one process, with no files or services.
                    status = RmRegisterResources(session, 0, IntPtr.Zero, 1,
                        new[] { identity }, 0, IntPtr.Zero);
                    if (status != 0) return "register-" + status;
                    // actual is the one-slot capacity on input and the count on output. More than
                    // one affected application, any reboot reason, or an error such as
                    // ERROR_MORE_DATA all produce a "scope-<status>" result, which can be
                    // "scope-0".
                    uint needed = 0, actual = 1, reasons = 0;
                    var row = new ProcessInfo[1];
                    status = RmGetList(session, out needed, ref actual, row, ref reasons);
                    if (status != 0 || actual != 1 || needed > 1 || reasons != 0) return "scope-" + status;
                    ProcessInfo observed = row[0];
                    // The row Restart Manager returns must describe the same pid, start time and
                    // session as the registered process.
                    if (observed.Process.Pid != identity.Pid || observed.Process.Created != identity.Created
                        || observed.SessionId != sessionId) return "scope-changed";
                    // Only main-window (1) and other-window (2) applications go on. For example, a
                    // console process gives "no-gui-5".
                    if (observed.ApplicationType != 1 && observed.ApplicationType != 2)
                        return "no-gui-" + observed.ApplicationType;
                    // Last listener check before the irreversible shutdown request.
                    if (ManagedApplicationExit.HasManagedExitListener(expected.Id))
                        return "managed-listener-pending";
                    // A one-shot 12 s timer sets the flag and cancels the running shutdown, so
                    // RmShutdown returns instead of blocking.
                    int timedOut = 0;
                    using (var finished = new ManualResetEvent(false))
                    using (var timeout = new Timer(_ =>
                    { Interlocked.Exchange(ref timedOut, 1); RmCancelCurrentTask(session); },
                        null, 12000, Timeout.Infinite))
                    {
                        // Dispose(WaitHandle) signals finished only after any running timer
                        // callback has completed. Waiting on it ensures RmCancelCurrentTask cannot
                        // run after RmEndSession ends the session.
                        try { status = RmShutdown(session, 0, IntPtr.Zero); }
                        finally { timeout.Dispose(finished); finished.WaitOne(); }
                    }
                    // The "timeout-" prefix is used whenever the timer fired, whatever status
                    // RmShutdown returned. The volatile read pairs with the Interlocked write in
                    // the callback.
                    return (Volatile.Read(ref timedOut) != 0 ? "timeout-" : "shutdown-") + status;
                }
                finally { RmEndSession(session); }
            }
            catch (Exception ex) when (ex is DllNotFoundException
                || ex is EntryPointNotFoundException || ex is System.ComponentModel.Win32Exception
                || ex is ArgumentException) { return "unavailable-" + ex.GetType().Name; }
            finally { CloseHandle(process); }
        }
    }

    public static class LegacyProductIdentity
    {
        static readonly Regex VersionSuffix = new Regex(
            @"^\d+\.\d+\.\d+(?:\.\d+)?$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// True only for the two photo-layout-tool keys, compared without regard to case.
        /// </summary>
        public static bool CoexistsIndependently(SoftwareProduct product)
        {
            return string.Equals(product.ProductKey, "photo-layout-tool",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(product.ProductKey, "photo-layout-tool-beta",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches a trimmed display name either exactly or as a configured name followed by a
        /// version. Null or blank configured names are skipped.
        /// </summary>
        public static bool MatchesDisplayName(SoftwareProduct product,
            string displayName)
        {
            if (product == null) throw new ArgumentNullException("product");
            if (string.IsNullOrWhiteSpace(displayName)) return false;
            string actual = displayName.Trim();
            foreach (string configuredName in product.LegacyInstalledDisplayNames)
            {
                string expected = (configuredName ?? string.Empty).Trim();
                if (expected.Length == 0) continue;
                if (string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                    return true;
                // At least one space must follow the configured name. For "Sample App  1.2.3"
                // against "Sample App", the rest is " 1.2.3", which trims to "1.2.3" and matches
                // the pattern.
                if (actual.StartsWith(expected + " ",
                        StringComparison.OrdinalIgnoreCase)
                    && VersionSuffix.IsMatch(
                        actual.Substring(expected.Length + 1).Trim()))
                    return true;
            }
            return false;
        }
    }

    public static class LegacyUserMigrationBridge
    {
        /// <summary>
        /// The marker must lie directly in the legacy root. RecordArgument is the command-line
        /// switch name used for recording the handoff.
        /// </summary>
        public const string MarkerName = "legacy-current-user-handoff.json";
        public const string RecordArgument =
            "--record-current-user-migration-handoff";

        /// <summary>
        /// The lowercase property names are the JSON keys. ScriptIgnore keeps Fingerprint out of
        /// the JSON; Read fills it from the marker text.
        /// </summary>
        public sealed class Handoff
        {
            public int schemaVersion { get; set; }
            public string sourceProgram { get; set; } = "";
            public string fromVersion { get; set; } = "";
            public string version { get; set; } = "";
            public string installerSha256 { get; set; } = "";
            [ScriptIgnore]
            public string Fingerprint { get; set; } = "";
        }

        /// <summary>
        /// Stored as JSON inside a DPAPI-protected file. CanContinueAutomatically compares every
        /// identifying field against the live values.
        /// </summary>
        public sealed class UserRecord
        {
            public int SchemaVersion { get; set; } = 1;
            public string Fingerprint { get; set; } = "";
            public string UserSid { get; set; } = "";
            public string AccessRevision { get; set; } = "";
            public string Account { get; set; } = "";
            public bool OriginalUserApproved { get; set; }
            public bool Prompted { get; set; }
            public bool Attempted { get; set; }
            public bool Retired { get; set; }
        }

        /// <summary>
        /// Derives from InvalidOperationException, so handlers for that type also catch it.
        /// </summary>
        public sealed class TargetRetiredException : InvalidOperationException
        {
            public TargetRetiredException()
                : base("更新目标已推进或撤回，原迁移交接已停止；可继续检查最新版本。") { }
        }

        /// <summary>
        /// A new serializer is created for each call, with a cap of 65536 characters on the JSON
        /// length.
        /// </summary>
        static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 65536 };
        }

        /// <summary>
        /// Returns null when the app is not running from the expected legacy root or when there is
        /// no marker. Any malformed or inconsistent marker throws InvalidDataException.
        /// </summary>
        public static Handoff Read(string runningRoot, string expectedLegacyRoot,
            string currentVersion)
        {
            if (!SamePath(runningRoot, expectedLegacyRoot)) return null;
            string path = Path.Combine(expectedLegacyRoot, MarkerName);
            if (!File.Exists(path)) return null;
            // The link check runs before the size check and the read, so a reparse point anywhere
            // on the path is never followed.
            NoLinks(path);
            // Markers larger than 16 KiB are refused.
            if (new FileInfo(path).Length > 16384)
                throw new InvalidDataException("旧版更新交接记录过大，当前系统安装可继续使用。");
            string text = File.ReadAllText(path);
            var value = Json().Deserialize<Handoff>(text)
                ?? throw new InvalidDataException("旧版更新交接记录无效。");
            Version ignored;
            // Rules: schema 1, sourceProgram the same rooted path as the legacy root, both
            // versions parseable, fromVersion older than version, version equal to currentVersion,
            // and installerSha256 of exactly 64 hex characters.
            if (value.schemaVersion != 1 || !SamePath(value.sourceProgram, expectedLegacyRoot)
                || !Version.TryParse(value.fromVersion, out ignored)
                || !Version.TryParse(value.version, out ignored)
                || PlatformUpdatePolicy.CompareVersion(value.fromVersion, value.version) >= 0
                || PlatformUpdatePolicy.CompareVersion(value.version,
                    currentVersion) != 0
                || value.installerSha256.Length != 64
                || value.installerSha256.Any(c => !Uri.IsHexDigit(c)))
                throw new InvalidDataException("旧版更新交接与当前安装不一致，已保留系统安装。");
            // Each of the four binaries must exist, contain no links, and carry a file version
            // equal to the handoff version. For example, a DalvoLor.exe that is still at
            // fromVersion stops the migration.
            foreach (string name in new[] {
                "DalvoLor.exe", "DalvoLor.Core.dll",
                "DalvoLorLauncher.exe", "DalvoLorMaintenance.exe" })
            {
                string candidate = Path.Combine(expectedLegacyRoot, name);
                NoLinks(candidate);
                if (File.Exists(candidate)
                    && PlatformUpdatePolicy.CompareVersion(
                        FileVersionInfo.GetVersionInfo(candidate).FileVersion ?? "",
                        value.version) == 0) continue;
                throw new InvalidDataException("系统平台更新尚未形成完整版本，未开始用户安装迁移。");
            }
            // The fingerprint is computed from the exact marker text. It names the per-user record
            // file.
            value.Fingerprint = ReleasePolicySnapshot.Hash(text);
            return value;
        }

        /// <summary>
        /// Retired records never continue. Every other field must match exactly, and the caller
        /// must be elevated with the original user's approval recorded.
        /// </summary>
        public static bool CanContinueAutomatically(UserRecord record,
            Handoff handoff, string sid, string revision, string account,
            bool elevated)
        {
            if (record == null || handoff == null) return false;
            if (record.Retired) return false;
            return record.SchemaVersion == 1
                && record.Fingerprint == handoff.Fingerprint
                && record.UserSid == sid
                && record.AccessRevision == revision
                && record.Account == account
                && elevated && record.OriginalUserApproved;
        }

        /// <summary>
        /// Builds a silent per-user installer command line. Each variable value goes through
        /// PlatformLaunchRouting.Quote, and /DIR sets the per-user target.
        /// </summary>
        public static string InstallerArguments(string legacyRoot,
            string userRoot, string version, string handoffHash)
        {
            return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /CURRENTUSER /YGYUPDATE=0 /YGYCURRENTUSERMIGRATION=1 /YGYLEGACYSOURCE="
                + PlatformLaunchRouting.Quote(legacyRoot)
                + " /YGYLEGACYVERSION=" + PlatformLaunchRouting.Quote(version)
                + " /YGYBRIDGEHASH=" + PlatformLaunchRouting.Quote(handoffHash)
                + " /DIR=" + PlatformLaunchRouting.Quote(userRoot);
        }

        /// <summary>
        /// Gives one record file per marker fingerprint under the local root.
        /// </summary>
        static string RecordPath(string localRoot, Handoff handoff)
        {
            return Path.Combine(localRoot, "legacy-user-migration-"
                + handoff.Fingerprint + ".dat");
        }
        /// <summary>
        /// The entropy binds the protected bytes to the upper-cased full local root. Unprotect then
        /// fails with a CryptographicException if the file is read under a different root or by
        /// another Windows user.
        /// </summary>
        static byte[] Entropy(string localRoot)
        {
            return Encoding.UTF8.GetBytes(
                "OBLETIX.LegacyUserMigration.v1|" + Path.GetFullPath(localRoot).ToUpperInvariant());
        }
        /// <summary>
        /// Returns null when no record exists. It throws on links, on files over 64 KiB, or on a
        /// schema or fingerprint mismatch; decryption errors propagate.
        /// </summary>
        public static UserRecord ReadUserRecord(string localRoot, Handoff item)
        {
            string path = RecordPath(localRoot, item);
            if (!File.Exists(path)) return null;
            NoLinks(path);
            if (new FileInfo(path).Length > 65536)
                throw new InvalidDataException("用户迁移交接记录过大。");
            byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(localRoot),
                DataProtectionScope.CurrentUser);
            var record = Json().Deserialize<UserRecord>(
                new UTF8Encoding(false).GetString(clear));
            if (record == null || record.SchemaVersion != 1
                || record.Fingerprint != item.Fingerprint)
                throw new InvalidDataException("用户迁移交接记录不匹配。");
            return record;
        }
        /// <summary>
        /// Writes to a uniquely named temp file, then replaces or moves it into place, so readers
        /// never see a half-written record. Leftover temp files are deleted in the finally block.
        /// </summary>
        public static void SaveUserRecord(string localRoot, Handoff item,
            UserRecord value)
        {
            // Requires a 64-hex-character fingerprint that the record shares. This keeps the file
            // name fixed-form and ties the record to its handoff.
            if (item.Fingerprint.Length != 64
                || item.Fingerprint.Any(c => !Uri.IsHexDigit(c))
                || value.Fingerprint != item.Fingerprint)
                throw new InvalidDataException("用户迁移交接指纹无效。");
            string path = RecordPath(localRoot, item);
            // Runs before CreateDirectory, so only path parts that already exist are checked for
            // links.
            NoLinks(path);
            Directory.CreateDirectory(localRoot);
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                byte[] clear = new UTF8Encoding(false).GetBytes(Json().Serialize(value));
                File.WriteAllBytes(temp, ProtectedData.Protect(clear, Entropy(localRoot),
                    DataProtectionScope.CurrentUser));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// The left path must be non-blank and rooted. Trailing separators and letter case are
        /// ignored, so "C:\Old\" equals "c:\old".
        /// </summary>
        static bool SamePath(string left, string right)
        {
            return !string.IsNullOrWhiteSpace(left) && Path.IsPathRooted(left)
                && string.Equals(Path.GetFullPath(left).TrimEnd(
                    '\\', '/'), Path.GetFullPath(right).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Walks from the full path up through each ancestor until GetDirectoryName returns null at
        /// the root. Parts that do not exist are skipped, and any existing reparse point throws.
        /// </summary>
        static void NoLinks(string path)
        {
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current);
                current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current))
                    && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("用户迁移交接路径包含链接。");
            }
        }
    }

    /// <summary>
    /// Each revision file holds a 32-hex GUID. Writing a new GUID marks a change of revision.
    /// </summary>
    public static class LocalAccessRevision
    {
        /// <summary>
        /// 43200 seconds is 12 hours.
        /// </summary>
        public const int RefreshSeconds = 43200;
        public const string FileName = "access-revision.txt";
        public const string AccountFileName = "account-access-revision.txt";
        /// <summary>
        /// Serializes the account and product updates within this process only.
        /// </summary>
        static readonly object revisionGate = new object();
        public static string Read(string root)
        {
            return ReadFile(Path.Combine(root, FileName));
        }
        public static string ReadAccount(string root)
        {
            return ReadFile(Path.Combine(root, AccountFileName));
        }
        public static string ReadProduct(string root, string product)
        {
            return ReadFile(ProductPath(root, product));
        }
        /// <summary>
        /// A missing file, an unreadable file, or content that is not an "N"-format GUID all read
        /// as "".
        /// </summary>
        private static string ReadFile(string path)
        {
            try
            {
                string value = File.ReadAllText(InstallationIoPath.ForIo(path, false), Encoding.UTF8).Trim();
                Guid ignored;
                return Guid.TryParseExact(value, "N", out ignored) ? value : "";
            }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }
        /// <summary>
        /// Creates the root revision only when it is absent or invalid.
        /// </summary>
        public static void Ensure(string root)
        {
            if (Read(root).Length == 0) Change(root);
        }
        /// <summary>
        /// Returns the existing account revision if present, or writes a new one. In both cases it
        /// makes sure the root revision exists.
        /// </summary>
        public static string EnsureAccount(string root)
        {
            lock (revisionGate)
            {
            string existing = ReadAccount(root);
            if (existing.Length != 0)
            {
                if (Read(root).Length == 0) Change(root);
                return existing;
            }
            string value = Guid.NewGuid().ToString("N");
            WriteFile(Path.Combine(root, AccountFileName), value);
            if (Read(root).Length == 0) Change(root);
            return value;
            }
        }
        /// <summary>
        /// The account file and the root file receive the same new GUID.
        /// </summary>
        public static void ChangeAccount(string root)
        {
            lock (revisionGate)
            {
            string value = Guid.NewGuid().ToString("N");
            WriteFile(Path.Combine(root, AccountFileName), value);
            WriteFile(Path.Combine(root, FileName), value);
            }
        }
        public static void ChangeProduct(string root, string product)
        {
            ChangeProduct(root, product, null);
        }
        /// <summary>
        /// A supplied generation must be an "N"-format GUID; null means a new one is generated. The
        /// root revision is also rotated after the product file is written.
        /// </summary>
        public static void ChangeProduct(string root, string product, string generation)
        {
            lock (revisionGate)
            {
            if (generation != null)
            {
                Guid ignored;
                if (!Guid.TryParseExact(generation, "N", out ignored))
                    throw new ArgumentException("Invalid product revision.", "generation");
            }
            string path = ProductPath(root, product), value = generation ?? Guid.NewGuid().ToString("N");
            WriteFile(path, value);
            Change(root);
            }
        }
        public static string ProductFilePath(string root, string product)
        {
            return ProductPath(root, product);
        }
        /// <summary>
        /// Hashes the product key with SHA-256 into a 64-character lowercase hex file name under
        /// product-access-revisions. Keys are limited to 128 characters, and blank keys are
        /// refused.
        /// </summary>
        static string ProductPath(string root, string product)
        {
            if (string.IsNullOrWhiteSpace(product) || product.Length > 128)
                throw new ArgumentException("Product scope is invalid.", "product");
            using (var sha = SHA256.Create())
            {
                string digest = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(product)))
                    .Replace("-", "").ToLowerInvariant();
                return Path.Combine(root, "product-access-revisions", digest + ".txt");
            }
        }
        /// <summary>
        /// Holds no lock itself. Inside this class it is called from within revisionGate by the
        /// account and product updates, and without the lock by Ensure.
        /// </summary>
        public static void Change(string root)
        {
            WriteFile(Path.Combine(root, FileName), Guid.NewGuid().ToString("N"));
        }
        /// <summary>
        /// Creates the folder, writes the value as UTF-8 without BOM to a uniquely named temp file,
        /// then replaces or moves it into place. The temp file is removed if the swap fails.
        /// </summary>
        static void WriteFile(string path, string value)
        {
            Directory.CreateDirectory(InstallationIoPath.ForIo(Path.GetDirectoryName(path), true));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            string finalPath = InstallationIoPath.ForIo(path, false);
            string tempPath = InstallationIoPath.ForIo(temp, false);
            File.WriteAllText(tempPath, value, new UTF8Encoding(false));
            try
            {
                if (File.Exists(finalPath)) File.Replace(tempPath, finalPath, null);
                else File.Move(tempPath, finalPath);
            }
            finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
        }
    }
}
