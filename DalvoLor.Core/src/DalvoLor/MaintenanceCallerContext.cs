/*
 * Carries the identity of the process that launched a maintenance run into the child process and
 * turns it back into that caller's platform root and font data location. The launcher appends
 * Arguments() (its PID and its creation time as a UTC file time) to the child's command line. The
 * child passes its args to ResolvePlatformRoot or ResolveFontContext, which reopen the caller by
 * PID and require the same creation time, session and executable. They then read the caller's
 * token to choose either the local platform root for the same Windows user, or one built from the
 * caller's local application data folder. ValidatePolicyPath then confines a policy file to that
 * root.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace DalvoLor
{
    public static class MaintenanceCallerContext
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(
            IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(
            IntPtr process, out long creation, out long exit, out long kernel, out long user);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(ref Guid folderId, uint flags,
            IntPtr token, out IntPtr path);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The leading space lets the result be appended directly to a command line. The start time
        /// is expressed as FILETIME ticks so it can be compared with the creation value returned by
        /// GetProcessTimes. Because a PID can be reused, the creation time pins the PID to one
        /// process instance.
        /// </summary>
        public static string Arguments()
        {
            using (var process = Process.GetCurrentProcess())
            {
                return " --caller-pid " +
                    process.Id.ToString(CultureInfo.InvariantCulture) +
                    " --caller-created " +
                    process.StartTime.ToUniversalTime().ToFileTimeUtc()
                        .ToString(CultureInfo.InvariantCulture);
            }
        }

        public static string ResolvePlatformRoot(string[] args, string platformExecutable)
        {
            int pidIndex = Array.IndexOf(args, "--caller-pid");
            int createdIndex = Array.IndexOf(args, "--caller-created");
            // With neither flag present, the current process's own local root is used.
            if (pidIndex < 0 && createdIndex < 0)
            {
                return PlatformLocations.LocalPlatformRoot;
            }
            // Having only one flag, a missing value, a non-numeric value or a PID of zero or less
            // is rejected.
            if (pidIndex < 0 || createdIndex < 0 ||
                pidIndex + 1 >= args.Length || createdIndex + 1 >= args.Length ||
                !int.TryParse(args[pidIndex + 1], out int pid) || pid <= 0 ||
                !long.TryParse(args[createdIndex + 1], out long created))
            {
                throw new InvalidDataException("安装发起进程信息无效，请重新打开平台后重试。");
            }
            return ResolvePlatformRoot(pid, created, platformExecutable);
        }

        public static FontMaintenanceContext ResolveFontContext(
            string[] args, string platformExecutable)
        {
            // This call has already validated both flags, so the parses below rely on its checks.
            // If it returned without a --caller-pid, --caller-created was absent as well.
            var platformRoot = ResolvePlatformRoot(args, platformExecutable);
            int pidIndex = Array.IndexOf(args, "--caller-pid");
            if (pidIndex < 0)
            {
                return FontMaintenanceContext.Current();
            }
            int pid = int.Parse(args[pidIndex + 1], CultureInfo.InvariantCulture);
            long created = long.Parse(
                args[Array.IndexOf(args, "--caller-created") + 1],
                CultureInfo.InvariantCulture);
            // The caller is reopened on its own here, separately from the root resolution done
            // above.
            var process = OpenProcess(0x1000, false, pid);
            if (process == IntPtr.Zero)
            {
                throw new IOException("安装发起进程已退出，未继续字体维护。");
            }
            IntPtr token = IntPtr.Zero;
            try
            {
                long start;
                long unusedExit;
                long unusedKernel;
                long unusedUser;
                // A different creation time means the PID now belongs to another process, and the
                // call throws.
                if (!GetProcessTimes(process, out start, out unusedExit, out unusedKernel, out unusedUser) ||
                    start != created || !OpenProcessToken(process, 0x0008, out token))
                {
                    throw new IOException("安装发起用户身份已变化。");
                }
                using (var identity = new WindowsIdentity(token))
                using (var caller = Process.GetProcessById(pid))
                {
                    string sid = identity.User?.Value ?? throw new IOException("无法确定字体维护用户。");
                    // The callback re-runs the full caller check and compares the result with the
                    // root resolved now. Each call to it therefore fails once the caller has
                    // exited or its root would resolve elsewhere.
                    return new FontMaintenanceContext(
                        FontDataRootFromPlatformRoot(platformRoot),
                        sid,
                        caller.SessionId,
                        () =>
                        {
                            if (!string.Equals(
                                ResolvePlatformRoot(pid, created, platformExecutable),
                                platformRoot,
                                StringComparison.OrdinalIgnoreCase))
                            {
                                throw new IOException("安装发起用户目录发生变化，未继续字体维护。");
                            }
                        },
                        "");
                }
            }
            finally
            {
                // The token and process handles are closed on every path, including when an
                // exception is thrown.
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
                CloseHandle(process);
            }
        }

        /// <summary>
        /// Accepts only roots shaped as ...\DalvoLor\Platform or
        /// ...\DalvoLor\Platform.LocalVerification; font data sits beside the DalvoLor folder, e.g.
        /// C:\Users\a\AppData\Local\com.dalvolor.font-manager.local.
        /// </summary>
        internal static string FontDataRootFromPlatformRoot(string verifiedPlatformRoot)
        {
            // The name comparisons are case-sensitive, so a folder named "platform" is rejected.
            var platform = new DirectoryInfo(Path.GetFullPath(verifiedPlatformRoot));
            if ((platform.Name != "Platform" && platform.Name != "Platform.LocalVerification") ||
                platform.Parent?.Name != "DalvoLor" || platform.Parent.Parent == null)
            {
                throw new IOException("原平台用户目录不符合字体数据合同。");
            }
            return Path.Combine(
                platform.Parent.Parent.FullName,
                "com.dalvolor.font-manager.local");
        }

        /// <summary>
        /// Resolves the caller's platform root only after the PID is confirmed to be the same live
        /// process, in the same session as this one, running platformExecutable.
        /// </summary>
        internal static string ResolvePlatformRoot(int pid, long created, string platformExecutable)
        {
            var process = OpenProcess(0x1000, false, pid);
            if (process == IntPtr.Zero)
            {
                throw new System.ComponentModel.Win32Exception(
                    Marshal.GetLastWin32Error(), "无法核对安装发起进程。");
            }
            IntPtr token = IntPtr.Zero;
            try
            {
                // The buffer holds 32768 characters so long image paths fit. The size is passed in
                // as the capacity and comes back as the length written.
                var path = new StringBuilder(32768);
                int size = path.Capacity;
                long start;
                long exitUnused;
                long kernelUnused;
                long userUnused;
                if (!QueryFullProcessImageName(process, 0, path, ref size) ||
                    !GetProcessTimes(process, out start, out exitUnused, out kernelUnused, out userUnused))
                {
                    throw new System.ComponentModel.Win32Exception(
                        Marshal.GetLastWin32Error(), "无法核对安装发起进程身份。");
                }
                using (var caller = Process.GetProcessById(pid))
                using (var current = Process.GetCurrentProcess())
                {
                    // Each of these checks throws on failure: creation time, whether the caller
                    // has exited, the session ID, and the executable path compared in full-path
                    // form without case.
                    if (start != created || caller.HasExited ||
                        caller.SessionId != current.SessionId ||
                        !string.Equals(
                            Path.GetFullPath(path.ToString()),
                            Path.GetFullPath(platformExecutable),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException(
                            "安装发起进程已变化或不属于当前平台，请重新打开平台后重试。");
                    }
                }
                if (!OpenProcessToken(process, 12, out token))
                {
                    throw new System.ComponentModel.Win32Exception(
                        Marshal.GetLastWin32Error(), "无法读取安装发起用户目录。");
                }
                using (var identity = new WindowsIdentity(token))
                using (var current = WindowsIdentity.GetCurrent())
                {
                    // Users are compared by SID. A token with no user SID counts as a different
                    // user.
                    bool sameUser = identity.User != null && identity.User.Equals(current.User);
                    string resolved;
                    // For the same Windows user the local root applies directly; otherwise the
                    // caller's local application data folder is resolved from its token.
                    if (sameUser)
                    {
                        resolved = PlatformLocations.LocalPlatformRoot;
                    }
                    else
                    {
                        Guid localAppData = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
                        IntPtr rawPath;
                        // Passing the caller's token makes the folder resolve for the caller's
                        // account rather than for this process's account.
                        int result = SHGetKnownFolderPath(
                            ref localAppData, 0x00004000, token, out rawPath);
                        try
                        {
                            if (result != 0)
                            {
                                Marshal.ThrowExceptionForHR(result);
                            }
                            var dataDirectory = Marshal.PtrToStringUni(rawPath);
                            if (string.IsNullOrWhiteSpace(dataDirectory))
                            {
                                throw new InvalidDataException("无法确定安装发起用户的数据目录。");
                            }
                            // The folder name follows this process's runtime identity, which
                            // yields the two shapes FontDataRootFromPlatformRoot accepts.
                            resolved = Path.Combine(
                                dataDirectory,
                                "DalvoLor",
                                PlatformRuntimeIdentity.IsLocalVerification
                                    ? "Platform.LocalVerification"
                                    : "Platform");
                        }
                        finally
                        {
                            // The buffer returned by the shell call is released even when the call
                            // failed or returned an empty path.
                            if (rawPath != IntPtr.Zero)
                            {
                                Marshal.FreeCoTaskMem(rawPath);
                            }
                        }
                    }
                    // Only whether the user matched is logged; the resolved paths are not.
                    PlatformDiagnosticLog.WriteMachine(
                        "maintenance-caller-resolved",
                        "caller-context",
                        "install",
                        "platform",
                        null,
                        "sameWindowsUser=" + sameUser + ";source=verified-process-token");
                    return resolved;
                }
            }
            finally
            {
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
                CloseHandle(process);
            }
        }

        public static void ValidatePolicyPath(string path, string platformRoot)
        {
            // The trailing separator is trimmed and then added back, so root C:\P accepts C:\P\x
            // but not C:\Plugins\x, and the root itself is not counted as under it.
            string root = Path.GetFullPath(platformRoot).TrimEnd(Path.DirectorySeparatorChar);
            string rootWithSlash = root + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            bool under = full.StartsWith(rootWithSlash, StringComparison.OrdinalIgnoreCase);
            bool expectedName = string.Equals(
                Path.GetFileName(full), "release-policy-envelope.json",
                StringComparison.OrdinalIgnoreCase);
            if (!under || !expectedName)
            {
                throw new InvalidDataException(
                    "更新策略文件不属于安装发起用户的平台目录，请在原 Windows 用户中重新打开平台并刷新软件列表。")
                {
                    Data = {
                        ["installationContext"] = "stage=policy-path;underCallerRoot=" + under +
                            ";expectedFileName=" + expectedName
                    }
                };
            }
            // Checks the file and each ancestor that is longer than the root. For root C:\R and
            // C:\R\a\release-policy-envelope.json, it checks the file and C:\R\a. A missing entry
            // makes File.GetAttributes throw.
            for (string ancestor = full; ancestor.Length >= rootWithSlash.Length;
                 ancestor = Path.GetDirectoryName(ancestor))
            {
                if ((File.GetAttributes(ancestor) &
                     FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException(
                        "更新策略路径包含重定向，已停止安装以保护现有软件。");
                }
            }
        }
    }
}
