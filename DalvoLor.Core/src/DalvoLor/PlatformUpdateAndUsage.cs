/*
 * Checks whether an installation may update itself and finds or closes processes running from
 * product directories by reading each process's image path through Win32. It validates the target
 * directory and the running, installed and update versions, builds silent installer command lines,
 * and opens an installer file only after its length and SHA-256 match the release entry.
 * PlatformUpdatePolicy picks the catalog's platform release after checking version, architecture,
 * manifest fields, HTTPS host allow-list and Windows version. It also supplies the dotted-version
 * comparison used by the other version checks. PlatformUsageContract holds the per-product feature
 * lists, validates usage events and turns a JSON feature batch into events that must each pass
 * IsValid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    /// <summary>
    /// Stateless helpers; each process scan allocates one 32768-character buffer and reuses it for
    /// every process it queries.
    /// </summary>
    public static class PlatformUpdateGuard
    {
        /// <summary>
        /// The narrow query right that QueryFullProcessImageName needs, so the path can be read
        /// without asking for broader access to other processes.
        /// </summary>
        private const int ProcessQueryLimitedInformation = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int desiredAccess, bool inheritHandle, int processId);

        /// <summary>
        /// Flags 0 asks for the Win32 path form; size goes in as the buffer capacity in characters
        /// and comes back as the length written.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Self-update is allowed when neither identity marker file is present, or when
        /// PlatformRecoveryLocator accepts the directory as a preserved legacy online-test install.
        /// For example, a directory holding only online-test.identity returns false unless the
        /// locator accepts it.
        /// </summary>
        public static bool SupportsSelfUpdate(string installationDirectory)
        {
            string verification = Path.Combine(installationDirectory, "local-verification.identity");
            string onlineTest = Path.Combine(installationDirectory, "online-test.identity");
            return (!File.Exists(verification) && !File.Exists(onlineTest))
                    || PlatformRecoveryLocator.IsPreservedLegacyOnlineTest(installationDirectory);
        }

        /// <summary>
        /// Automatic install needs a resolved audience, no operation in progress and no running
        /// products. The policy hash must also be exactly 64 characters, all hex digits in either
        /// case. A 64-character hash containing 'g' passes the length test but fails the All check
        /// and returns false.
        /// </summary>
        public static bool CanInstallAutomatically(SoftwareCatalog catalog, bool audienceResolved, bool operationInProgress, bool productsRunning)
        {
            if (!audienceResolved || operationInProgress || productsRunning || catalog.PolicySha256.Length != 64)
            {
                return false;
            }
            return catalog.PolicySha256.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Only inverts the flag: non-interactive callers are told to wait, interactive callers are
        /// not.
        /// </summary>
        public static bool ShouldWaitForRunningProducts(bool interactive)
        {
            return !interactive;
        }

        /// <summary>
        /// Returns true as soon as one process image path equals a worker path or lies under an
        /// installation root. Roots that are not absolute are dropped rather than resolved.
        /// Processes whose path cannot be read produce "" and are skipped, and all matching ignores
        /// case.
        /// </summary>
        public static bool HasRunningProductProcesses(IEnumerable<string> installationRoots, IEnumerable<string> platformWorkerPaths = null)
        {
            string[] roots = installationRoots
                .Where(Path.IsPathRooted)
                .Select(delegate(string value)
                {
                    // Trims any trailing separators and adds back exactly one, so "C:\Tools\App"
                    // becomes "C:\Tools\App\" and no longer prefix-matches
                    // "C:\Tools\AppData\x.exe".
                    return Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                })
                .ToArray();
            // Worker paths are compared as full paths ignoring case; a null list means no workers.
            HashSet<string> workerPaths = new HashSet<string>(
                    (platformWorkerPaths ?? Array.Empty<string>()).Select(Path.GetFullPath),
                    StringComparer.OrdinalIgnoreCase);
            StringBuilder buffer = new StringBuilder(32768);
            Process[] processes = Process.GetProcesses();
            for (int index = 0; index < processes.Length; index++)
            {
                using (Process process = processes[index])
                {
                    // A failure on one process, such as one that exits mid-scan, skips only that
                    // process and the scan goes on.
                    try
                    {
                        string path = ReadProcessPath(process.Id, buffer);
                        if (path.Length > 0 && (workerPaths.Contains(path)
                                || roots.Any(delegate(string root) { return path.StartsWith(root, StringComparison.OrdinalIgnoreCase); })))
                        {
                            return true;
                        }
                    }
                    catch (Win32Exception) { }
                    catch (InvalidOperationException) { }
                }
            }
            return false;
        }

        /// <summary>
        /// Closes every other process whose image is the platform executable or lies under a
        /// product root. Each one gets a close request and 5000 ms to exit, then a kill and another
        /// 5000 ms. If it is still running after that, an IOException is thrown.
        /// </summary>
        public static void CloseProcessesForInstall(IEnumerable<string> productRoots, string platformExecutable)
        {
            string[] roots = productRoots.ToArray();
            // Checked before normalizing so relative paths are rejected instead of being resolved
            // against the current directory.
            if (!Path.IsPathRooted(platformExecutable) || roots.Any(delegate(string root) { return !Path.IsPathRooted(root); }))
            {
                throw new InvalidDataException("安装目标必须是绝对路径。");
            }
            // Uses the same one-trailing-separator form as HasRunningProductProcesses and drops
            // duplicate roots ignoring case.
            string[] normalized = roots
                .Select(delegate(string value) { return Path.GetFullPath(value).TrimEnd('\\', '/') + Path.DirectorySeparatorChar; })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // A root like "C:\" equals its own Path.GetPathRoot and would match every process on
            // that drive, so it is refused.
            if (normalized.Any(delegate(string root) { return string.Equals(root, Path.GetPathRoot(root), StringComparison.OrdinalIgnoreCase); }))
            {
                throw new InvalidDataException("不能使用磁盘根目录关闭安装进程。");
            }
            string executable = Path.GetFullPath(platformExecutable);
            int currentProcessId;
            // The caller's own process is excluded, so it is never closed even if it runs from a
            // product root or is the platform executable.
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                currentProcessId = currentProcess.Id;
            }
            StringBuilder buffer = new StringBuilder(32768);
            Process[] processes = Process.GetProcesses();
            for (int index = 0; index < processes.Length; index++)
            {
                using (Process process = processes[index])
                {
                    if (process.Id == currentProcessId)
                    {
                        continue;
                    }
                    // An empty path means the process could not be opened or queried; such
                    // processes are left alone.
                    string processExecutable = ReadProcessPath(process.Id, buffer);
                    if (processExecutable.Length == 0 || (!string.Equals(processExecutable, executable, StringComparison.OrdinalIgnoreCase)
                        && !normalized.Any(delegate(string root) { return processExecutable.StartsWith(root, StringComparison.OrdinalIgnoreCase); })))
                    {
                        continue;
                    }
                    try
                    {
                        // The kill is only a fallback when the process is still running after the
                        // close request and the first wait.
                        ManagedProcessClose.Request(process);
                        if (!process.WaitForExit(5000))
                        {
                            process.Kill();
                            if (!process.WaitForExit(5000))
                            {
                                // This IOException is not caught below, so one process that
                                // refuses to exit ends the loop and later processes are not
                                // examined.
                                throw new IOException("相关软件尚未退出，请稍后重试安装。");
                            }
                        }
                    }
                    catch (InvalidOperationException) { }
                }
            }
        }

        /// <summary>
        /// Public entry that allocates a fresh 32768-character buffer; the scanning methods pass a
        /// shared buffer instead.
        /// </summary>
        public static string ReadProcessPath(int processId)
        {
            return ReadProcessPath(processId, new StringBuilder(32768));
        }

        /// <summary>
        /// Returns "" instead of throwing when the process cannot be opened or the query fails. The
        /// handle is closed in finally either way.
        /// </summary>
        private static string ReadProcessPath(int processId, StringBuilder path)
        {
            IntPtr process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
            if (process == IntPtr.Zero)
            {
                return "";
            }
            try
            {
                path.Clear();
                // Size is reset to the full capacity on each call because the API overwrites it
                // with the length of the previous result.
                int size = path.Capacity;
                return QueryFullProcessImageName(process, 0, path, ref size) ? path.ToString() : "";
            }
            finally
            {
                CloseHandle(process);
            }
        }

        /// <summary>
        /// Returns the directory in full form without a trailing separator, after every check has
        /// passed. The checks are: self-update is supported, legacy online-test installs pass the
        /// recovery candidate check, and the running executable is DalvoLor.exe in that directory.
        /// That file must exist, and the running, installed and update versions must agree.
        /// </summary>
        public static string ValidateInstallation(string installationDirectory, string runningExecutablePath, string runningVersion, string updateVersion)
        {
            string normalized = Path.GetFullPath(installationDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!SupportsSelfUpdate(normalized))
            {
                throw new InvalidOperationException("本地验证或旧测试平台不能安装统一平台更新。请从正式印广云入口更新。");
            }
            if (PlatformRecoveryLocator.IsPreservedLegacyOnlineTest(normalized))
            {
                PlatformRecoveryContract.RequireCandidate(updateVersion, runningVersion, true);
            }
            string expectedExecutable = Path.Combine(normalized, "DalvoLor.exe");
            // The running executable must be DalvoLor.exe inside the target directory, so the
            // updater cannot overwrite an install other than its own.
            if (!string.Equals(Path.GetFullPath(runningExecutablePath), expectedExecutable, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("印广云运行路径与更新目标目录不一致，已停止更新。");
            }
            if (!File.Exists(expectedExecutable))
            {
                throw new InvalidDataException("当前印广云安装不完整，请重新安装正式版。");
            }
            // A missing FileVersion becomes "", which ValidateVersions then rejects as unparsable.
            string installedVersion = FileVersionInfo.GetVersionInfo(expectedExecutable).FileVersion ?? "";
            ValidateVersions(runningVersion, installedVersion, updateVersion);
            return normalized;
        }

        public static void ValidateVersions(string runningVersion, string installedVersion, string updateVersion)
        {
            Version running;
            Version installed;
            Version update;
            if (!Version.TryParse(runningVersion, out running)
                || !Version.TryParse(installedVersion, out installed)
                || !Version.TryParse(updateVersion, out update))
            {
                throw new InvalidDataException("无法确认印广云实际安装版本，已停止更新。");
            }
            if (PlatformUpdatePolicy.CompareVersion(runningVersion, installedVersion) != 0)
            {
                throw new InvalidOperationException("印广云安装已被其他更新修改，请重新打开印广云后检查更新。");
            }
            if (PlatformUpdatePolicy.CompareVersion(updateVersion, installedVersion) <= 0)
            {
                throw new InvalidOperationException("当前已安装相同或更高版本，已停止重复或降级更新。");
            }
        }

        /// <summary>
        /// Builds the silent installer command line for a normal update. A quote character in the
        /// directory is refused because every path value is embedded inside double quotes.
        /// </summary>
        public static string InstallerArguments(string installationDirectory, string runningVersion)
        {
            string normalized = Path.GetFullPath(installationDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            Version parsedVersion;
            if ((normalized.IndexOf('"') >= 0) || !Version.TryParse(runningVersion, out parsedVersion))
            {
                throw new InvalidDataException("印广云更新目标或版本无效。");
            }
            // Legacy online-test installs are re-inspected as machine scope, must still have the
            // running version, and get recovery arguments that keep their identity.
            if (PlatformRecoveryLocator.IsPreservedLegacyOnlineTest(normalized))
            {
                PlatformRecoveryInstallation target = PlatformRecoveryLocator.Inspect(normalized, "machine");
                if (PlatformUpdatePolicy.CompareVersion(runningVersion, target.Version) != 0)
                {
                    throw new InvalidDataException("旧测试平台的原安装版本已变化，请重新检查更新。");
                }
                return RecoveryInstallerArguments(
                        target.Root, target.Scope, target.Version, target.Architecture,
                        target.SnapshotSha256, true) + InstallerDiagnosticArguments();
            }
            // For a regular install, the scope switch follows
            // PlatformInstallationScope.IsCurrentUser, and the expected directory and version go
            // in as /YGYEXPECTED switches next to /DIR.
            string scopeArgument = PlatformInstallationScope.IsCurrentUser ? " /CURRENTUSER" : " /ALLUSERS";
            return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS /SP- /YGYUPDATE=1" + scopeArgument
                + " /YGYEXPECTEDDIR=\"" + normalized + "\" /YGYEXPECTEDVERSION=\"" + runningVersion + "\""
                + " /DIR=\"" + normalized + "\"" + InstallerDiagnosticArguments();
        }

        /// <summary>
        /// Each call creates a new GUID in 32-hex-digit "N" form, so every command line built gets
        /// a distinct diagnostic ID; the attempt number is always 1.
        /// </summary>
        private static string InstallerDiagnosticArguments()
        {
            return " /YGYDIAGNOSTICID=" + Guid.NewGuid().ToString("N") + " /YGYDIAGNOSTICATTEMPT=1";
        }

        /// <summary>
        /// Checks the release against the current process and system through
        /// PlatformArchitecture.RequireCompatibleUpdate before verifying the file.
        /// </summary>
        public static FileStream OpenVerifiedInstaller(string path, PlatformUpdateRelease update)
        {
            PlatformArchitecture.RequireCompatibleUpdate(update);
            return OpenVerifiedInstallerCore(path, update);
        }

        /// <summary>
        /// This variant checks the release against the given installation and system architecture
        /// strings instead of the current process.
        /// </summary>
        public static FileStream OpenVerifiedInstaller(string path, PlatformUpdateRelease update, string installationArchitecture, string systemArchitecture)
        {
            if (!PlatformArchitecture.MatchesPlatformUpdate(update.Architecture, installationArchitecture, systemArchitecture))
            {
                throw new InvalidDataException("平台恢复包与原安装架构不一致。");
            }
            return OpenVerifiedInstallerCore(path, update);
        }

        /// <summary>
        /// Same as the full overload with the legacy identity preservation flag off.
        /// </summary>
        public static string RecoveryInstallerArguments(string installationDirectory, string scope, string version, string architecture, string snapshotSha256)
        {
            return RecoveryInstallerArguments(installationDirectory, scope, version, architecture, snapshotSha256, false);
        }

        /// <summary>
        /// Checks every value that goes into the command line: no quote in the directory, and scope
        /// exactly "user" or "machine". The version must parse, architecture must be "x64" or
        /// "x86", and the snapshot hash must be 64 hex digits. Preserving the legacy identity is
        /// allowed only with machine scope. The values are then passed as /YGYEXPECTED switches,
        /// with /YGYRECOVERYSHA256 for the hash.
        /// </summary>
        public static string RecoveryInstallerArguments(string installationDirectory, string scope, string version, string architecture, string snapshotSha256, bool preserveLegacyOnlineTestIdentity)
        {
            string normalized = Path.GetFullPath(installationDirectory).TrimEnd('\\', '/');
            Version parsedVersion;
            if (normalized.IndexOf('"') >= 0
                    || (scope != "user" && scope != "machine")
                    || !Version.TryParse(version, out parsedVersion)
                    || (architecture != "x64" && architecture != "x86")
                    || snapshotSha256.Length != 64
                    || snapshotSha256.Any(delegate(char value) { return !Uri.IsHexDigit(value); })
                    || (preserveLegacyOnlineTestIdentity && scope != "machine"))
            {
                throw new InvalidDataException("平台恢复请求的安装范围、架构或快照无效。");
            }
            string scopeArgument = scope == "user" ? " /CURRENTUSER" : " /ALLUSERS";
            string preserveArgument = preserveLegacyOnlineTestIdentity ? " /YGYKEEPLEGACYONLINETEST=1" : "";
            return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS /SP- /YGYRECOVERY=1"
                    + preserveArgument
                    + scopeArgument
                    + " /YGYEXPECTEDDIR=\"" + normalized + "\" /YGYEXPECTEDVERSION=\"" + version + "\""
                    + " /YGYEXPECTEDARCH=" + architecture + " /YGYEXPECTEDSCOPE=" + scope
                    + " /YGYRECOVERYSHA256=" + snapshotSha256 + " /DIR=\"" + normalized + "\"";
        }

        /// <summary>
        /// Opened with FileShare.Read, so other handles may read but not write while the returned
        /// stream is held. The bytes hashed are therefore the bytes the caller reads afterwards.
        /// The caller owns the returned stream.
        /// </summary>
        private static FileStream OpenVerifiedInstallerCore(string path, PlatformUpdateRelease update)
        {
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                // A disabled release, a non-positive size or a length mismatch fails before any
                // hashing.
                if (!update.Enabled || update.SizeBytes <= 0 || stream.Length != update.SizeBytes)
                {
                    throw new InvalidDataException("印广云更新包长度与签名清单不一致。");
                }
                using (SHA256 algorithm = SHA256.Create())
                {
                    // BitConverter gives uppercase hex with dashes; with dashes removed it is
                    // compared ignoring case, so the manifest hash may use either case.
                    string actual = BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "");
                    if (!string.Equals(actual, update.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("印广云更新包完整性校验失败，请重新下载。");
                    }
                    // Rewinds after hashing so the caller reads from the first byte.
                    stream.Position = 0;
                    return stream;
                }
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }
    }

    public static class PlatformUpdatePolicy
    {
        /// <summary>
        /// Normal update selection: the release must be strictly newer than currentVersion.
        /// </summary>
        public static PlatformUpdateRelease Select(SoftwareCatalog catalog, string currentVersion, Version windowsVersion,
                                                   string processArchitecture = null, string systemArchitecture = null)
        {
            return SelectVersioned(catalog, currentVersion, windowsVersion, processArchitecture, systemArchitecture, false);
        }

        /// <summary>
        /// Recovery first requires currentVersion to parse, then by default also accepts a release
        /// with the same version, so an install can be reinstalled at its own version.
        /// </summary>
        public static PlatformUpdateRelease SelectRecovery(SoftwareCatalog catalog, string currentVersion, Version windowsVersion,
                                                            string processArchitecture = null, string systemArchitecture = null, bool allowSameVersion = true)
        {
            Version parsedCurrent;
            if (!Version.TryParse(currentVersion, out parsedCurrent))
            {
                throw new InvalidDataException("无法确认原安装版本，已停止恢复。");
            }
            return SelectVersioned(catalog, currentVersion, windowsVersion, processArchitecture, systemArchitecture, allowSameVersion);
        }

        /// <summary>
        /// Order matters. An absent or disabled release, an older one, an equal one when not
        /// allowed, or an architecture mismatch returns null. Only then do malformed sequence,
        /// size, hash, non-HTTPS or non-allowed hosts throw, so a bad manifest raises errors only
        /// for a release that would otherwise apply. Windows incompatibility returns null last.
        /// </summary>
        private static PlatformUpdateRelease SelectVersioned(SoftwareCatalog catalog, string currentVersion, Version windowsVersion,
                                                             string processArchitecture, string systemArchitecture, bool allowSameVersion)
        {
            Uri parsed;
            PlatformUpdateRelease candidate = catalog.PlatformUpdate;
            if (candidate == null || !candidate.Enabled)
            {
                return null;
            }
            // Uses zero-padded comparison, so candidate "3.2" against current "3.2.0" gives 0.
            int comparison = CompareVersion(candidate.Version, currentVersion);
            if (comparison < 0 || (comparison == 0 && !allowSameVersion))
            {
                return null;
            }
            // Null architecture arguments fall back to the current process and operating system
            // architectures.
            if (!PlatformArchitecture.MatchesPlatformUpdate(
                candidate.Architecture,
                processArchitecture ?? PlatformArchitecture.ProcessArchitecture,
                systemArchitecture ?? PlatformArchitecture.OperatingSystemArchitecture))
            {
                return null;
            }
            if (candidate.ReleaseSequence < 1 || candidate.SizeBytes <= 0 || candidate.Sha256.Length != 64
                || candidate.Sha256.Any(delegate(char character) { return !Uri.IsHexDigit(character); }))
            {
                throw new InvalidDataException("印广云更新清单缺少有效版本、序列、长度或 SHA-256。");
            }
            if (!Uri.TryCreate(candidate.Url, UriKind.Absolute, out parsed) || parsed.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidDataException("印广云更新只允许 HTTPS 地址。");
            }
            // The host must equal an allowed host exactly, ignoring case; a subdomain of an
            // allowed host does not match.
            if (!catalog.AllowedDownloadHosts.Any(delegate(string allowedHost) { return parsed.Host.Equals(allowedHost, StringComparison.OrdinalIgnoreCase); }))
            {
                throw new InvalidDataException("印广云更新地址不在允许列表中。");
            }
            if (!IsWindowsCompatible(candidate, windowsVersion))
            {
                return null;
            }
            return candidate;
        }

        /// <summary>
        /// Returns whichever of minimumVersion and catalog.RequiredPlatformVersion is higher and
        /// above currentVersion, or "" if neither is above it. Example: with current 1.5 and
        /// minimum 1.6, a catalog value of 1.8 gives "1.8". A catalog value of 1.4 gives "1.6".
        /// </summary>
        public static string RequiredBeforeProduct(SoftwareCatalog catalog, string currentVersion, string minimumVersion, Version windowsVersion,
                                                    string processArchitecture = null, string systemArchitecture = null)
        {
            string required = !string.IsNullOrEmpty(minimumVersion) && CompareVersion(minimumVersion, currentVersion) > 0
                    ? minimumVersion : "";
            if (!string.IsNullOrEmpty(catalog.RequiredPlatformVersion) && CompareVersion(catalog.RequiredPlatformVersion, currentVersion) > 0
                    && (required.Length == 0 || CompareVersion(catalog.RequiredPlatformVersion, required) > 0))
            {
                required = catalog.RequiredPlatformVersion;
            }
            return required;
        }

        public static int CompareVersion(string left, string right)
        {
            int[] leftParts = ParseVersion(left);
            int[] rightParts = ParseVersion(right);
            for (int index = 0; index < Math.Max(leftParts.Length, rightParts.Length); index++)
            {
                int leftPart = index < leftParts.Length ? leftParts[index] : 0;
                int rightPart = index < rightParts.Length ? rightParts[index] : 0;
                if (leftPart != rightPart)
                {
                    return leftPart.CompareTo(rightPart);
                }
            }
            return 0;
        }

        /// <summary>
        /// Each dot-separated part keeps only its leading digits. "2.5-beta" becomes [2,5], "v3"
        /// becomes [0], and null or "" becomes [0]. A run of digits too large for int also gives 0.
        /// </summary>
        private static int[] ParseVersion(string value)
        {
            return (value ?? "").Split('.')
                .Select(delegate(string part)
                {
                    return int.TryParse(new string(part.TakeWhile(char.IsDigit).ToArray()), out int parsed) ? parsed : 0;
                })
                .ToArray();
        }

        /// <summary>
        /// Unknown frameworks and negative build bounds throw; the other checks return false.
        /// Windows 6.1 below build 7601 is refused. For net48, Windows 6.2 and Windows 10 builds
        /// below 14393 are also refused. The version must then lie within the release's minimum and
        /// maximum bounds. A Version with no build part has Build -1, and the build &gt;= 0 tests
        /// let it pass these exclusions.
        /// </summary>
        public static bool IsWindowsCompatible(PlatformUpdateRelease update, Version windows)
        {
            if (update.Framework != "net48" && update.Framework != "net461")
            {
                throw new InvalidDataException("平台更新引用了未知 Framework 运行配置。");
            }
            if (update.MinimumWindowsBuild < 0 || update.MaximumWindowsBuild < 0)
            {
                throw new InvalidDataException("平台更新的系统构建号无效。");
            }
            if (windows.Major == 6 && windows.Minor == 1 && windows.Build >= 0 && windows.Build < 7601)
            {
                return false;
            }
            if (update.Framework == "net48")
            {
                if ((windows.Major == 6 && windows.Minor == 2) || (windows.Major == 10 && windows.Build >= 0 && windows.Build < 14393))
                {
                    return false;
                }
            }
            // WindowsCompatibility.Compare below zero means the version is under the release
            // minimum; at or under zero against the maximum means it is within range.
            if (WindowsCompatibility.Compare(windows, update.MinimumWindowsMajor, update.MinimumWindowsMinor, update.MinimumWindowsBuild) < 0)
            {
                return false;
            }
            return WindowsCompatibility.Compare(windows, update.MaximumWindowsMajor, update.MaximumWindowsMinor, update.MaximumWindowsBuild) <= 0;
        }
    }

    /// <summary>
    /// Defaults give a new event a 32-character id and a UTC round-trip timestamp that already pass
    /// IsValid's id and time checks. Outcome and audience default to "unknown", which IsValid
    /// accepts.
    /// </summary>
    public sealed class PlatformUsageEvent
    {
        public string eventId { get; set; } = Guid.NewGuid().ToString("N");
        public string occurredAt { get; set; } = DateTimeOffset.UtcNow.ToString("O");
        public string productKey { get; set; } = "";
        public string version { get; set; } = "";
        public string eventType { get; set; } = "";
        public string featureKey { get; set; } = "";
        public string outcome { get; set; } = "unknown";
        public string audience { get; set; } = "unknown";
        public long? durationMs { get; set; }
        public string phase { get; set; } = "";
        public string operationId { get; set; } = "";
        public string errorCode { get; set; } = "";
        public string targetProductKey { get; set; } = "";
        public string[] capabilities { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Null unless set; IsValid does not inspect it.
        /// </summary>
        public Dictionary<string, long> health { get; set; }
    }

    public static class PlatformUsageContract
    {
        /// <summary>
        /// Only this product key may send health events, per IsValid.
        /// </summary>
        public const string PlatformKey = "dalvolor-platform";
        public static IEnumerable<string> Products { get { return Features.Keys; } }

        /// <summary>
        /// An unknown product yields an empty array, not null.
        /// </summary>
        public static string[] FeatureKeys(string product)
        {
            string[] value;
            return Features.TryGetValue(product, out value) ? value : Array.Empty<string>();
        }

        /// <summary>
        /// Deterministic event id: SHA-256 of product, operation and receipt id joined with
        /// newlines, as 64 lowercase hex digits. The same triple always gives the same id, and the
        /// length fits IsValid's 16–80 eventId pattern. The newline separators keep ("a","bc")
        /// distinct from ("ab","c").
        /// </summary>
        public static string ReceiptEventId(string product, string operation, string receiptId)
        {
            using (SHA256 algorithm = SHA256.Create())
            {
                string source = product + "\n" + operation + "\n" + receiptId;
                return BitConverter.ToString(algorithm.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", "").ToLowerInvariant();
            }
        }

        public static bool IsFeature(string product, string feature)
        {
            string[] value;
            return Features.TryGetValue(product, out value) && Array.IndexOf(value, feature) >= 0;
        }

        /// <summary>
        /// The product must be known and the version must have 3 or 4 numeric parts of up to 5
        /// digits. The timestamp must be strict and fall between 30 days before now and 5 minutes
        /// after. Duration must be 0–86400000 ms. Outcome, audience and errorCode must come from
        /// fixed sets. A non-empty phase must be "start" or "finish" on a feature event and needs a
        /// 16–80 character operationId. A "start" must keep outcome "unknown", so "start" with
        /// "success" fails.
        /// </summary>
        public static bool IsValid(PlatformUsageEvent item, DateTimeOffset now)
        {
            DateTimeOffset occurredAt;
            if (!Features.ContainsKey(item.productKey)
                || !Regex.IsMatch(item.version, @"^\d{1,5}\.\d{1,5}\.\d{1,5}(?:\.\d{1,5})?$")
                || !Regex.IsMatch(item.eventId, "^[A-Za-z0-9_-]{16,80}$")
                || !TryReadTimestamp(item.occurredAt, out occurredAt)
                || occurredAt < now.AddDays(-30) || occurredAt > now.AddMinutes(5)
                || (item.durationMs != null && (item.durationMs < 0 || item.durationMs > 86400000))
                || (item.outcome != "success" && item.outcome != "failure" && item.outcome != "unknown" && item.outcome != "cancelled")
                || (item.audience != "stable" && item.audience != "test" && item.audience != "unknown")
                || ((item.phase != "") && (((item.phase != "start" && item.phase != "finish") || item.eventType != "feature"
                    || !Regex.IsMatch(item.operationId, "^[A-Za-z0-9_-]{16,80}$")) || (item.phase == "start" && item.outcome != "unknown")))
                || !new[] { "", "operation_failed", "cancelled", "network", "integrity", "authorization", "unknown" }
                    .Contains(item.errorCode))
            {
                return false;
            }
            // A feature event needs a feature listed for its product. Inventory, launch and health
            // events need an empty featureKey, and health is accepted only from the platform key.
            return item.eventType == "feature" ? IsFeature(item.productKey, item.featureKey) :
                    (item.eventType == "inventory" || item.eventType == "launch" || item.eventType == "health") && item.featureKey.Length == 0
                        && (item.eventType != "health" || item.productKey == PlatformKey);
        }

        /// <summary>
        /// Ordinal comparison, so product keys and feature names match case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, string[]> Features = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["dalvolor-platform"] = new[] { "install", "update", "repair" },
            ["erp-font-manager"] = new[] {
                "fonts.apply", "fonts.import", "fonts.importFolder", "fonts.favorite",
                "categories.create", "categories.rename", "categories.delete", "categories.assign", "settings.save"
            },
            ["receive-assistant"] = new[] { "organizer.save", "receiver.start", "receiver.stop", "receiver.recover" },
            ["file-print-assistant"] = new[] { "print.report" },
            ["photo-layout-tool"] = new[] { "photo.layout", "photo.crop", "photo.export", "photo.print", "photo.ai.local", "photo.ai.online" },
            ["photo-layout-tool-beta"] = new[] { "photo.layout", "photo.crop", "photo.export", "photo.print", "photo.ai.local", "photo.ai.online" },
            ["cdr-export-plugin"] = new[] { "cdr.export" },
            ["cdr-version-converter"] = new[] { "cdr.convert" },
            ["valtatix-erp"] = new[] {
                "order.create", "order.complete", "quote.create", "print.complete", "customer.create"
            }
        };

        /// <summary>
        /// Accepts at most 32768 characters of JSON with exactly the keys expectedAccountId and
        /// events. The account id must be a string of 1–100 characters and is checked but not
        /// stored. Product and version come from the parameters, and every event is forced to type
        /// "feature". Between 1 and 100 events are returned; any invalid event rejects the whole
        /// batch.
        /// </summary>
        public static List<PlatformUsageEvent> ParseFeatures(string body, string product, string version)
        {
            if (string.IsNullOrWhiteSpace(body) || body.Length > 32768)
            {
                throw new InvalidDataException("使用统计请求大小无效。");
            }
            Dictionary<string, object> envelope = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
            object rawAccountId;
            string expectedAccountId;
            object eventValues;
            System.Collections.IEnumerable values;
            // A string is itself enumerable, so it is excluded explicitly to insist that events is
            // a real collection.
            if (envelope == null || envelope.Count != 2
                || !envelope.TryGetValue("expectedAccountId", out rawAccountId)
                || !((expectedAccountId = rawAccountId as string) != null) || expectedAccountId.Length == 0 || expectedAccountId.Length > 100
                || !envelope.TryGetValue("events", out eventValues)
                || !((values = eventValues as System.Collections.IEnumerable) != null) || eventValues is string)
            {
                throw new InvalidDataException("使用统计仅接受功能事件。");
            }
            List<PlatformUsageEvent> results = new List<PlatformUsageEvent>();
            foreach (object value in values)
            {
                Dictionary<string, object> item = value as Dictionary<string, object>;
                // Any key outside the eight allowed event fields rejects the batch, which keeps
                // product, version and other data out of the body.
                if (item == null || item.Keys.Any(delegate(string key) { return !new[] { "eventId", "occurredAt", "featureKey", "outcome", "durationMs", "phase", "operationId", "errorCode" }.Contains(key); }))
                {
                    throw new InvalidDataException("使用统计不能包含账号、设备、版本或业务内容。");
                }
                // These three fields, if present, must be strings; a number or JSON null throws
                // here instead of silently becoming "".
                if (new[] { "phase", "operationId", "errorCode" }.Any(delegate(string key)
                    {
                        object fieldValue;
                        return item.TryGetValue(key, out fieldValue) && !(fieldValue is string);
                    }))
                {
                    throw new InvalidDataException("使用统计阶段字段无效。");
                }
                // Missing or non-string fields become "". A missing outcome overrides the
                // "unknown" default with "" and so fails IsValid.
                PlatformUsageEvent payload = new PlatformUsageEvent
                {
                    productKey = product,
                    version = version,
                    eventType = "feature",
                    eventId = (item.TryGetValue("eventId", out eventValues) && eventValues as string != null) ? eventValues as string : "",
                    occurredAt = (item.TryGetValue("occurredAt", out eventValues) && eventValues as string != null) ? eventValues as string : "",
                    featureKey = (item.TryGetValue("featureKey", out eventValues) && eventValues as string != null) ? eventValues as string : "",
                    outcome = (item.TryGetValue("outcome", out eventValues) && eventValues as string != null) ? eventValues as string : "",
                    phase = (item.TryGetValue("phase", out eventValues) && eventValues as string != null) ? eventValues as string : "",
                    operationId = (item.TryGetValue("operationId", out eventValues) && eventValues as string != null) ? eventValues as string : "",
                    errorCode = (item.TryGetValue("errorCode", out eventValues) && eventValues as string != null) ? eventValues as string : "",
                };
                // The duration's invariant string form must parse as a non-negative long, so both
                // 1500 and "1500" pass. The upper bound is left to IsValid.
                if (item.TryGetValue("durationMs", out eventValues) && eventValues != null)
                {
                    long parsedDuration;
                    if (!long.TryParse(Convert.ToString(eventValues, System.Globalization.CultureInfo.InvariantCulture), out parsedDuration) || parsedDuration < 0)
                    {
                        throw new InvalidDataException("使用统计耗时无效。");
                    }
                }
                if (item.TryGetValue("durationMs", out eventValues) && eventValues != null)
                {
                    payload.durationMs = Convert.ToInt64(eventValues, System.Globalization.CultureInfo.InvariantCulture);
                }
                if (!IsValid(payload, DateTimeOffset.UtcNow))
                {
                    throw new InvalidDataException("使用统计事件无效。");
                }
                // Checked after validation, so a batch of 101 valid events fails on the 101st,
                // while an earlier invalid event fails first with its own check.
                if (results.Count >= 100)
                {
                    throw new InvalidDataException("使用统计事件无效。");
                }
                results.Add(payload);
            }
            // An events array that is present but empty is rejected.
            return results.Count == 0 ? throw new InvalidDataException("使用统计事件为空。") : results;
        }

        /// <summary>
        /// Accepts only ISO 8601 text with seconds, an optional 1–9 digit fraction and either Z or
        /// a ±hh:mm offset. A fraction longer than 7 digits is cut to 7 because FFFFFFF parses at
        /// most 7. For example, "…:05.123456789Z" becomes "…:05.1234567Z". The lookahead keeps the
        /// zone designator in place.
        /// </summary>
        private static bool TryReadTimestamp(string value, out DateTimeOffset timestamp)
        {
            timestamp = default;
            if (!Regex.IsMatch(value, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,9})?(?:Z|[+-]\d{2}:\d{2})$",
                               RegexOptions.CultureInvariant))
            {
                return false;
            }
            string normalized = Regex.Replace(value, @"(\.\d{7})\d{1,2}(?=Z|[+-])", "$1");
            return DateTimeOffset.TryParseExact(normalized, new[] { "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK" },
                                                 System.Globalization.CultureInfo.InvariantCulture,
                                                 System.Globalization.DateTimeStyles.None,
                                                 out timestamp);
        }
    }
}
