/*
 * Appends one JSON line per diagnostic event to a per-user or machine log, trimming the file once
 * it passes a size cap, and never lets a logging failure reach the caller. The same file also
 * decides what kind of installation a setup run should perform. The intent policy checks the
 * current-user program and state directories first, then the legacy ones, and turns what it finds
 * into an immutable intent with a reason code and a message. Read failures become a
 * repair-required intent instead of an exception, and the intent records whether existing
 * current-user state must be kept.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public static class PlatformDiagnosticLog
    {
        /// <summary>
        /// Checked before each append; once the file is larger than this, only the newest
        /// RetainedBytes are kept.
        /// </summary>
        private const long MaximumLogBytes = 1024 * 1024;
        private const int RetainedBytes = 512 * 1024;
        public static void WriteUser(string eventName, string stage = "", string operation = "", string target = "", Exception error = null, string detail = "")
        { Write(Path.Combine(PlatformLocations.LocalPlatformRoot, "diagnostics", "runtime-events.jsonl"), eventName, stage, operation, target, error, detail); }
        public static void WriteMachine(string eventName, string stage = "", string operation = "", string target = "", Exception error = null, string detail = "")
        { Write(Path.Combine(PlatformLocations.MachineDiagnosticsRoot, "maintenance-events.jsonl"), eventName, stage, operation, target, error, detail); }
        internal static void WriteMachineAt(string diagnosticsRoot, string eventName, string stage = "", string operation = "", string target = "", Exception error = null, string detail = "")
        { Write(Path.Combine(diagnosticsRoot, "maintenance-events.jsonl"), eventName, stage, operation, target, error, detail); }

        /// <summary>
        /// The directory is created and the file trimmed before the record is built, so one
        /// oversized log is cut down on the next write. Every exception, including serializer or
        /// disk errors, is swallowed by the empty catch, so a failed record is simply lost.
        /// </summary>
        private static void Write(string path, string eventName, string stage, string operation, string target, Exception error, string detail)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Trim(path);
                // The innermost exception is logged, so a wrapper's type and message are replaced
                // by those of its root cause.
                Exception root = error == null ? null : error.GetBaseException();
                var record = new Dictionary<string, object>
                {
                    { "timestamp", DateTimeOffset.Now.ToString("O") }, { "event", eventName ?? "" },
                    { "stage", stage ?? "" }, { "operation", operation ?? "" }, { "target", target ?? "" },
                    { "detail", detail ?? "" }, { "process", Process.GetCurrentProcess().ProcessName },
                    { "pid", Process.GetCurrentProcess().Id }, { "elevated", IsElevated() },
                    { "exceptionType", root == null ? "" : root.GetType().FullName },
                    { "hresult", root == null ? "" : "0x" + root.HResult.ToString("X8") },
                    { "nativeErrorCode", root is Win32Exception ? (int?)((Win32Exception)root).NativeErrorCode : null },
                    { "installationContext", root != null && root.Data.Contains("installationContext") ? ErrorDiagnostic.Clean(Convert.ToString(root.Data["installationContext"]), 8192) : "" },
                    { "message", root == null ? "" : root.Message ?? "" },
                    { "stackTrace", root == null ? "" : root.StackTrace ?? "" }
                };
                // A record longer than 1 MiB makes the serializer throw, and the catch below drops
                // it.
                string line = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 }.Serialize(record) + Environment.NewLine;
                byte[] bytes = new UTF8Encoding(false).GetBytes(line);
                // Append mode creates the file if missing and writes at the end; ReadWrite sharing
                // lets other writers and readers keep the file open.
                using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) stream.Write(bytes, 0, bytes.Length);
            }
            catch { }
        }
        /// <summary>
        /// Any failure while querying the token reports false rather than throwing.
        /// </summary>
        private static bool IsElevated()
        { try { using (WindowsIdentity current = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator); } catch { return false; } }
        /// <summary>
        /// Keeps the newest bytes and cuts at the first newline so the file restarts on a whole
        /// record. Example: a 1.5 MiB file is read from offset 1 MiB; if the first '\n' is at index
        /// 40, bytes 41 onward are rewritten. If no newline is found, or it is the last byte read,
        /// the file is left empty.
        /// </summary>
        private static void Trim(string path)
        {
            if (!File.Exists(path) || new FileInfo(path).Length <= MaximumLogBytes) return;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The file is already over 1 MiB here, so this is normally the full 512 KiB.
                int length = (int)Math.Min(RetainedBytes, stream.Length);
                stream.Position = stream.Length - length;
                byte[] buffer = new byte[length];
                int read = stream.Read(buffer, 0, buffer.Length);
                // The read handle is closed before FileMode.Create reopens and truncates the same
                // path.
                stream.Close();
                int boundary = Array.IndexOf(buffer, (byte)'\n', 0, read);
                using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    if (boundary >= 0 && boundary + 1 < read) output.Write(buffer, boundary + 1, read - boundary - 1);
            }
        }
    }

    /// <summary>
    /// Immutable result of Inspect; callers branch on Kind and on the two permission flags.
    /// </summary>
    public sealed class PlatformInstallationIntent
    {
        public PlatformInstallationIntentKind Kind { get; }
        public string ReasonCode { get; }
        public string Message { get; }
        public bool PreserveCurrentUserState { get; }
        public bool MayImportLegacy { get { return Kind == PlatformInstallationIntentKind.LegacyMigration; } }
        public bool MayRepairLegacy { get; }
        internal PlatformInstallationIntent(PlatformInstallationIntentKind kind, string reasonCode, string message, bool preserveCurrentUserState)
        {
            Kind = kind; ReasonCode = reasonCode; Message = message; PreserveCurrentUserState = preserveCurrentUserState;
            // Inspect builds that reason only with preserveCurrentUserState false, so this is true
            // exactly for the incomplete-legacy outcome.
            MayRepairLegacy = Kind == PlatformInstallationIntentKind.RepairRequired &&
                reasonCode == "legacy-installation-incomplete" &&
                !PreserveCurrentUserState;
        }
    }

    public static class PlatformInstallationIntentPolicy
    {
        /// <summary>
        /// The first entry is the main executable; its version is the reference in Current and its
        /// presence marks a legacy system install.
        /// </summary>
        private static readonly string[] ProgramNames = {
            "DalvoLor.exe", "DalvoLor.Core.dll",
            "DalvoLorLauncher.exe", "DalvoLorMaintenance.exe"
        };
        private const string ReceiptName = "current-user-migration-complete.json";
        /// <summary>
        /// Checks run in a fixed order and the first hit returns: migration receipt, current-user
        /// records, current-user marker or program files, legacy test identities, legacy main
        /// executable, legacy records or partial files, then a fresh install. Probe failures inside
        /// the try become "installation-state-unreadable"; argument errors from validation
        /// propagate.
        /// </summary>
        public static PlatformInstallationIntent Inspect(string legacyProgramRoot, string legacyStateRoot, string currentProgramRoot, string currentStateRoot, string candidateVersion = "", bool currentPayloadAlreadyPrepared = false)
        {
            legacyProgramRoot = FullRoot(legacyProgramRoot); legacyStateRoot = FullRoot(legacyStateRoot);
            currentProgramRoot = FullRoot(currentProgramRoot); currentStateRoot = FullRoot(currentStateRoot);
            string[] roots = { legacyProgramRoot, legacyStateRoot, currentProgramRoot, currentStateRoot };
            // Every pair of roots is compared both ways, so for example C:\A\Prog and
            // C:\A\Prog\state are rejected as nested.
            for (int left = 0; left < roots.Length; left++) for (int right = left + 1; right < roots.Length; right++)
                if (Inside(roots[left], roots[right]) || Inside(roots[right], roots[left]))
                    throw new ArgumentException("安装识别的程序与状态目录必须互相独立。");
            // An empty candidate version skips version comparison in Current; a non-empty one must
            // parse with at least three parts.
            if (candidateVersion.Length != 0 && ReadVersion(candidateVersion) == null)
                throw new ArgumentException("安装目标版本无效。", "candidateVersion");
            // legacyIdentified starts true so that a failure while probing the current-user side
            // still reports that state must be preserved; it is cleared only once legacy probing
            // begins.
            bool currentIdentified = false, legacyIdentified = true;
            try
            {
                RejectLinks(currentProgramRoot);
                RejectLinks(currentStateRoot);
                string receipt = Path.Combine(currentStateRoot, ReceiptName);
                if (FilePresent(receipt))
                {
                    currentIdentified = true;
                    // A receipt that fails validation leads to repair with current-user records
                    // kept, not to a fall-through into legacy detection.
                    try { PlatformLaunchRouting.RequireMigrationReceipt(receipt, legacyProgramRoot, currentProgramRoot, legacyStateRoot); }
                    catch (Exception error) when (ProbeFailure(error)) { return Required("invalid-migration-receipt", "当前用户迁移记录需要修复，现有安装记录已保留。", true); }
                    return Current(currentProgramRoot, candidateVersion, currentPayloadAlreadyPrepared, "completed-user-migration");
                }
                if (HasInstallationRecords(currentStateRoot))
                {
                    currentIdentified = true;
                    return Current(currentProgramRoot, candidateVersion, currentPayloadAlreadyPrepared, "current-user-records");
                }
                // When the caller has already staged the payload, files in the current program
                // root are not taken as evidence of an existing install.
                if (!currentPayloadAlreadyPrepared)
                {
                    string marker = Path.Combine(currentProgramRoot, PlatformInstallationScope.MarkerName);
                    bool hasMarker = FilePresent(marker);
                    bool hasPayload = AnyProgramFile(currentProgramRoot);
                    if (hasMarker || hasPayload)
                    {
                        currentIdentified = true;
                        // The marker is accepted only if it is at most 128 bytes and, after
                        // trimming, equals MarkerValue exactly.
                        if (hasMarker && (new FileInfo(marker).Length > 128 || File.ReadAllText(marker).Trim() != PlatformInstallationScope.MarkerValue))
                            return Required("invalid-current-user-identity", "当前用户安装标记需要修复，现有安装记录已保留。", true);
                        return Current(currentProgramRoot, candidateVersion, false, "current-user-program");
                    }
                }
                legacyIdentified = false;
                RejectLinks(legacyProgramRoot);
                RejectLinks(legacyStateRoot);
                // Test instances are routed to their own maintenance flow before any migration is
                // considered.
                if (FilePresent(Path.Combine(legacyProgramRoot, "local-verification.identity")) || FilePresent(Path.Combine(legacyProgramRoot, "online-test.identity")))
                    return Required("legacy-test-installation", "旧安装属于登记测试实例，请使用对应测试维护流程。原安装和数据已保留。", false);
                if (FilePresent(Path.Combine(legacyProgramRoot, ProgramNames[0])))
                    return new PlatformInstallationIntent(PlatformInstallationIntentKind.LegacyMigration, "legacy-system-installation", "发现旧系统安装，将保留原安装和数据并迁移当前用户。", false);
                // State records or stray program files without the main executable count as an
                // incomplete legacy install.
                if (HasInstallationRecords(legacyStateRoot) || AnyProgramFile(legacyProgramRoot))
                    return Required("legacy-installation-incomplete", "将修复平台并接回现有软件，原安装与数据保留。", false);
                return new PlatformInstallationIntent(PlatformInstallationIntentKind.Fresh, "no-installed-state", "安装印广云。", false);
            }
            catch (Exception error) when (ProbeFailure(error))
            { return Required("installation-state-unreadable", "现有安装状态暂时无法确认，请使用修复安装。原记录和数据已保留。", currentIdentified || legacyIdentified); }
        }
        private static PlatformInstallationIntent Current(string programRoot, string candidateVersion, bool prepared, string reason)
        {
            if (!prepared && candidateVersion.Length != 0)
            {
                bool complete = true; Version version = null;
                foreach (string name in ProgramNames)
                {
                    string path = Path.Combine(programRoot, name);
                    if (!FilePresent(path)) { complete = false; continue; }
                    Version file = ReadVersion(FileVersionInfo.GetVersionInfo(path).FileVersion ?? "");
                    if (name == ProgramNames[0]) version = file;
                    if (file == null || version == null || file != version) complete = false;
                }
                Version target = ReadVersion(candidateVersion);
                // The downgrade check uses the main executable's version even when other files are
                // missing or differ.
                if (version != null && target.CompareTo(version) < 0)
                    return Required("current-user-newer-version", "当前用户已安装更新版本，请使用相同或更新版本修复。原安装已保留。", true);
                if (complete && version != null && target.CompareTo(version) > 0)
                    return new PlatformInstallationIntent(PlatformInstallationIntentKind.Update, reason, "更新当前用户安装，保留现有软件记录和数据。", true);
            }
            return new PlatformInstallationIntent(PlatformInstallationIntentKind.Repair, reason, "修复当前用户安装，保留现有软件记录和数据。", true);
        }
        private static bool HasInstallationRecords(string stateRoot)
        {
            // Any top-level JSON under products counts, while runtime-packs also needs one that is
            // not a signed-hash file.
            return HasTopLevelRecord(Path.Combine(stateRoot, "products"), false) ||
                HasTopLevelRecord(Path.Combine(stateRoot, "runtime-packs"), true);
        }
        private static bool HasTopLevelRecord(string directory, bool runtime)
        {
            FileAttributes? attributes = Attributes(directory);
            if (!attributes.HasValue) return false;
            // A file standing where the directory should be throws, which Inspect treats as
            // unreadable state.
            if ((attributes.Value & FileAttributes.Directory) == 0)
                throw new InvalidDataException("安装状态目录被其他文件占用。");
            RejectLinks(directory);
            foreach (string path in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly))
            {
                // A name such as "signed-" plus 64 hex digits plus ".json" is skipped in
                // runtime-packs; any other JSON there, such as "pack.json", counts as a record.
                if (!runtime || !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(path),
                    @"\Asigned-[a-f0-9]{64}\.json\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                { RejectLinks(path); return true; }
            }
            return false;
        }
        private static bool AnyProgramFile(string root)
        {
            foreach (string name in ProgramNames) if (FilePresent(Path.Combine(root, name))) return true;
            return false;
        }
        /// <summary>
        /// A missing path is false; a directory at the path, or a reparse point anywhere up its
        /// chain, throws.
        /// </summary>
        private static bool FilePresent(string path)
        {
            FileAttributes? attributes = Attributes(path);
            if (!attributes.HasValue) return false;
            if ((attributes.Value & FileAttributes.Directory) != 0)
                throw new InvalidDataException("安装文件位置被目录占用。");
            RejectLinks(path);
            return true;
        }
        /// <summary>
        /// Only not-found errors become null; access and other I/O errors propagate to the caller's
        /// probe handling.
        /// </summary>
        private static FileAttributes? Attributes(string path)
        {
            try { return File.GetAttributes(path); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }
        /// <summary>
        /// At least three parts are required and a missing revision becomes 0, so "1.2" is rejected
        /// and "1.2.3" becomes 1.2.3.0.
        /// </summary>
        private static Version ReadVersion(string value)
        {
            Version version;
            if (!Version.TryParse(value.Trim(), out version) || version.Build < 0) return null;
            return new Version(version.Major, version.Minor, version.Build, Math.Max(version.Revision, 0));
        }
        private static PlatformInstallationIntent Required(string reason, string message, bool preserveCurrent)
        { return new PlatformInstallationIntent(PlatformInstallationIntentKind.RepairRequired, reason, message, preserveCurrent); }
        /// <summary>
        /// These exception types mean the state could not be read; other types, such as
        /// ArgumentException, escape Inspect.
        /// </summary>
        private static bool ProbeFailure(Exception error)
        { return error is IOException || error is InvalidDataException || error is UnauthorizedAccessException || error is System.Security.SecurityException || error is Win32Exception; }
        /// <summary>
        /// Blank, relative and UNC paths are rejected. A drive root is rejected too, because "C:\"
        /// trimmed to "C:" has length 2.
        /// </summary>
        private static string FullRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
                throw new ArgumentException("安装识别只接受明确的本机绝对目录。");
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (full.Length <= 3) throw new ArgumentException("安装识别不能使用磁盘根目录。");
            return full;
        }
        /// <summary>
        /// The appended separator keeps C:\App from counting as a parent of C:\Application.
        /// </summary>
        private static bool Inside(string path, string root) { return string.Equals(path, root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Walks from the path up through each parent to the drive, checking only levels that
        /// exist.
        /// </summary>
        private static void RejectLinks(string path)
        {
            for (string current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            { FileAttributes? attributes = Attributes(current); if (attributes.HasValue && (attributes.Value & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("安装识别目录不能经过链接。"); }
        }
    }
}
