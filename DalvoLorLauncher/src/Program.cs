/*
 * Launches an installed product named by its --product key. It reads the product's install state,
 * relaunches itself under a standard-user token when a process plugin would otherwise run
 * elevated, and blocks versions that need a mandatory update. It then makes sure the session
 * broker is running and signed in, and either asks the broker to show a built-in window or starts
 * the product executable with the remaining arguments. Install state is read again after the
 * sign-in wait and again after closing a previous version, and each copy is checked against the
 * one before it. StandardUserLaunch builds the non-administrator token and quotes command-line
 * arguments.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalvoLor.Launcher;

internal static class Program
{
    /// <summary>
    /// Returns 0 when the launch was handed off, deferred or ignored as a duplicate, and 1 on any
    /// error. Errors appear in a message box unless the call is a deferred background
    /// receive-assistant start, which only logs them.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        var startupWatch = Stopwatch.StartNew();
        // Computed before the try so the catch block can still tell whether this was a deferrable
        // start. Example: "--product receive-assistant" gives true, and adding "--show-settings"
        // gives false. The flag search ignores case but the key comparison does not.
        var productIndexForSignIn = Array.FindIndex(args, item => item.Equals("--product", StringComparison.OrdinalIgnoreCase));
        var deferIfCloudLoginRequired = productIndexForSignIn >= 0 && productIndexForSignIn + 1 < args.Length && args[productIndexForSignIn + 1] == "receive-assistant" && !args.Contains("--show-settings");
        try {
            var productIndex = Array.FindIndex(args, item => item.Equals("--product", StringComparison.OrdinalIgnoreCase));
            // The key is the argument right after --product. A trailing --product with nothing
            // after it counts as missing.
            if (productIndex < 0 || productIndex + 1 >= args.Length) throw new InvalidDataException("缺少产品标识。");
            var productKey = PlatformStateStore.SafeProductKey(args[productIndex + 1]);
            if (ManagedApplicationExit.IsInProgress()) throw new InvalidOperationException("印广云正在退出，请稍后重新打开软件。");
            // reset=true truncates the per-product startup log, so each log holds only the stages
            // of the latest launch.
            LogStartup(productKey, "launcher-start", startupWatch.ElapsedMilliseconds, true);
            var state = new PlatformStateStore(PlatformLocations.StateRoot).Read(productKey) ?? throw new InvalidOperationException("软件尚未由印广云安装，请先在软件中心完成安装或修复。");
            ProcessPluginContract.ValidateLaunch(state);
            // Process plugins that are not shown in the native font workspace must not run
            // elevated. An elevated launcher starts a copy of itself with the same arguments under
            // a standard-user token and exits with 0.
            if (ProcessPluginContract.IsProcessPlugin(state) && !FontWorkspaceContract.UsesNativeWorkspace(state)) {
                using var identity = WindowsIdentity.GetCurrent();
                if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) {
                    StandardUserLaunch.Restart(args);
                    return 0;
                }
            }
            // A non-empty result names the version the product must reach. The launcher's own
            // assembly version is passed in, or "0.0.0" when the assembly has none.
            var requiredVersion = MandatoryProductUpdateAdmission.ReadRequiredVersion(AppDomain.CurrentDomain.BaseDirectory, state, typeof(MandatoryProductUpdateAdmission).Assembly.GetName().Version?.ToString() ?? "0.0.0");
            // Background starts exit quietly. Interactive starts open the platform for the update
            // and then report the required version.
            if (requiredVersion.Length>0) {
                if(deferIfCloudLoginRequired){LogStartup(productKey,"background-deferred-required-update",startupWatch.ElapsedMilliseconds); return 0;}
                OpenPlatform();
                throw new InvalidOperationException($"当前版本 {state.Version} 已停止使用，必须先更新到 {requiredVersion} 或更高版本。印广云已打开，请完成更新后重试。");
            }
            // One launch request at a time per product. A second click while cloud checking,
            // a broker preparation, or process creation is still running is deliberately ignored.
            using var launchRequest = new Mutex(true, "Local\\" + SessionBrokerProtocol.PipeName + ".Launch." + productKey, out var launchRequestAcquired);
            // The mutex is requested as initially owned, so a launcher that gets it holds it until
            // Main returns and the using scope ends.
            if (!launchRequestAcquired) return 0;
            // Local verification skips the broker entirely. A deferred start checks sign-in
            // without showing the login window, and when not signed in it exits with 0.
            if (!PlatformRuntimeIdentity.IsLocalVerification && !EnsurePlatformSessionAsync(productKey, !deferIfCloudLoginRequired).GetAwaiter().GetResult()) { LogStartup(productKey, "background-deferred-session", startupWatch.ElapsedMilliseconds); return 0; }
            if(!PlatformRuntimeIdentity.IsLocalVerification) LogStartup(productKey,"session-ready",startupWatch.ElapsedMilliseconds);
            // The sign-in wait can last about ten minutes, so state is read again and checked
            // against the first copy before it is used.
            var initialState = state;
            state = new PlatformStateStore(PlatformLocations.StateRoot).Read(productKey) ?? throw new InvalidOperationException("软件安装状态已改变，请重新从印广云打开。");
            ProcessPluginContract.ValidateUnchangedLaunch(initialState, state);
            // Products hosted inside the platform are not started as processes. The broker is
            // asked, with a 3-second timeout, to show the matching window, and the launcher exits.
            if (FontWorkspaceContract.UsesNativeWorkspace(state)) {
                new SessionBrokerClient().SendAsync(new SessionBrokerRequest(){Operation="show-font-workspace",ProductKey=productKey},3_000).GetAwaiter().GetResult();
                return 0;
            }
            if (productKey == "cdr-version-converter") {
                new SessionBrokerClient().SendAsync(new SessionBrokerRequest(){Operation="show-converter",ProductKey=productKey},3_000).GetAwaiter().GetResult();
                return 0;
            }
            // A deferred receive-assistant start skips the organizer window and falls through to
            // starting the executable in the background.
            if (productKey=="receive-assistant" && !deferIfCloudLoginRequired) {
                new SessionBrokerClient().SendAsync(new SessionBrokerRequest(){Operation="show-organizer",ProductKey=productKey},3_000).GetAwaiter().GetResult();
                return 0;
            }
            var executable = ProductTransactionEngine.ResolveExecutable(state);
            LogStartup(productKey,"entry-resolved",startupWatch.ElapsedMilliseconds);
            // False means a previous version is still running. Its install and data are kept and
            // the launch stops.
            if (!ManagedApplicationExit.ClosePreviousVersionAsync(state).GetAwaiter().GetResult()) throw new InvalidOperationException("上一版软件仍在运行，请先正常退出后再从印广云打开。当前安装和数据已保留。");
            // Closing the old version can change install state, so it is read and compared a third
            // time.
            var postCloseState = new PlatformStateStore(PlatformLocations.StateRoot).Read(productKey) ?? throw new InvalidOperationException("软件安装状态已改变，请重新从印广云打开。");
            ProcessPluginContract.ValidateUnchangedLaunch(state, postCloseState);
            // Only the --product pair is removed, and every other argument keeps its order.
            // Example: [--product, x, --a, b] becomes [--a, b].
            var platformArguments = args.Where((_, index) => index != productIndex && index != productIndex + 1).ToArray();
            // A deferred start forces --background unless --background or --platform-service is
            // already present.
            if (deferIfCloudLoginRequired&&!platformArguments.Any(arg=>arg=="--background"||arg=="--platform-service")) platformArguments=platformArguments.Concat(new[]{"--background"}).ToArray();
            // Checked again here because the platform may have begun exiting during the waits
            // above.
            if (ManagedApplicationExit.IsInProgress()) throw new InvalidOperationException("印广云正在退出，请稍后重新打开软件。");
            // With UseShellExecute true, Process.Start may return null, which is why process is
            // tested before its Id is read.
            using var process = Process.Start(ProductSessionEnvironment.Configure(new ProcessStartInfo {
                FileName = executable, Arguments = string.Join(" ", platformArguments.Select(Quote)), UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(executable)!,
            }, state));
            LogStartup(productKey,"process-created",startupWatch.ElapsedMilliseconds);
            // Telemetry is sent only for foreground starts, with the new process id as the body
            // and a 500 ms timeout. Any failure is swallowed, so telemetry cannot fail the launch.
            if (process is not null && !platformArguments.Any(arg => arg is "--background" or "--platform-service") && !PlatformRuntimeIdentity.IsLocalVerification)
                try { new SessionBrokerClient().SendAsync(new SessionBrokerRequest { Operation = "telemetry-launch", ProductKey = productKey, BodyJson = process.Id.ToString(CultureInfo.InvariantCulture) }, 500).GetAwaiter().GetResult(); } catch { }
            return 0; // The launcher is intentionally transient after handoff.
        } catch (Exception exception)
        {
            // Deferral is only set for the receive-assistant key, so the log uses it directly,
            // even when the exception came before productKey was assigned. The stage then reads,
            // for example, background-deferred-TimeoutException.
            if (deferIfCloudLoginRequired) { LogStartup("receive-assistant", "background-deferred-" + exception.GetType().Name, startupWatch.ElapsedMilliseconds); return 1; }
            MessageBox.Show(exception.Message, "印广云", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }
    }

    /// <summary>
    /// Each line holds an ISO 8601 UTC timestamp, the stage and the elapsed milliseconds. Any I/O
    /// failure is ignored so logging cannot break a launch.
    /// </summary>
    private static void LogStartup(string productKey, string stage, long elapsedMs, bool reset = false) {
        try { var p = Path.Combine(PlatformLocations.LocalPlatformRoot, "startup-" + productKey + ".log"); var line = DateTimeOffset.UtcNow.ToString("O") + " stage=" + stage + " elapsedMs=" + elapsedMs + Environment.NewLine; if (reset) File.WriteAllText(p, line); else File.AppendAllText(p, line); } catch { }
    }

    /// <summary>
    /// Starts the platform executable that sits beside the launcher, or does nothing when that file
    /// is absent.
    /// </summary>
    private static void OpenPlatform()
    {
        var executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLor.exe");
        if (!File.Exists(executable)) return;
        Process.Start(new ProcessStartInfo {
            FileName = executable, UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
        });
    }

    /// <summary>
    /// Returns true once a ping reports signed_in. It throws when the platform file is missing, the
    /// broker never answers, or an interactive sign-in times out. A non-interactive call returns
    /// false instead of showing the login window.
    /// </summary>
    private static async Task<bool> EnsurePlatformSessionAsync(string productKey, bool interactive = true)
    {
        var client = new SessionBrokerClient();
        var session = await TryPingAsync(client).ConfigureAwait(false);
        if (session is null) {
            var platform = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLor.exe");
            if (!File.Exists(platform)) throw new FileNotFoundException("缺少印广云账号与软件中心。", platform);
            Process.Start(new ProcessStartInfo { FileName = platform, Arguments = "--background", UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(platform)! });
            // Polls 30 times at 500 ms, about 15 seconds plus ping time, for the
            // background-started platform to answer.
            for (var attempt = 0; attempt < 30 && session is null; attempt++) {
                await Task.Delay(500).ConfigureAwait(false);
                session = await TryPingAsync(client).ConfigureAwait(false);
            }
        }
        if (session is null) throw new InvalidOperationException("印广云账号服务未能启动，请先打开印广云。");
        if (session.Status == "signed_in") return true;
        if (!interactive) return false;
        await client.SendAsync(new SessionBrokerRequest { Operation = "show-login" }, 3_000).ConfigureAwait(false);
        // Polls 600 times at 1 second, about ten minutes for the user to sign in. A null ping just
        // keeps waiting.
        for (var attempt = 0; attempt < 600; attempt++) {
            await Task.Delay(1000).ConfigureAwait(false);
            session = await TryPingAsync(client).ConfigureAwait(false);
            if (session?.Status == "signed_in") return true;
        }
        throw new TimeoutException("等待印广云登录超时，请登录后重新打开软件。");
    }

    /// <summary>
    /// Any exception within the 1-second ping becomes null. The first check treats null as no
    /// broker running, and the polling loops treat it as not ready yet.
    /// </summary>
    private static async Task<SessionBrokerResponse?> TryPingAsync(SessionBrokerClient client)
    {
        try {
            return await client.SendAsync(new SessionBrokerRequest { Operation = "ping" }, 1_000).ConfigureAwait(false);
        } catch (Exception exception) {
            return null;
        }
    }

    /// <summary>
    /// Non-empty arguments without spaces, tabs or quotes are passed as they are. Everything else,
    /// the empty argument included, uses the full Windows quoting rules.
    /// </summary>
    private static string Quote(string value) => value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0
        ? value : StandardUserLaunch.QuoteArgument(value);
}

/// <summary>
/// Relaunches the current executable under a non-administrator token of the same user through Win32
/// token and process APIs.
/// </summary>
internal static class StandardUserLaunch
{
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CreateRestrictedToken(IntPtr token, uint flags, uint disableCount, SidAndAttributes[] disabled, uint deleteCount, IntPtr deleted, uint restrictCount, IntPtr restrictedSids, out IntPtr restricted);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSidToSidW(string sid, out IntPtr pointer);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int kind, ref SidAndAttributes label, int size);

    /// <summary>
    /// A second binding of SetTokenInformation that passes a pointer-sized value by reference. It
    /// writes the default DACL, whose information structure holds only a pointer to an ACL.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "SetTokenInformation", SetLastError = true)]
    private static extern bool SetTokenPointerInformation(IntPtr token, int kind, ref IntPtr data, int size);

    [DllImport("advapi32.dll")]
    private static extern uint GetLengthSid(IntPtr sid);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr pointer);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr data, int size, out int returned);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, int access, IntPtr attributes, int level, int type, out IntPtr duplicate);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUserW(IntPtr token, string? application, StringBuilder command, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, int flags, IntPtr environment, string? directory, ref StartupInfo startup, out ProcessInfo process);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessWithTokenW(IntPtr token, int logonFlags, string? application, StringBuilder command, int flags, IntPtr environment, string? directory, ref StartupInfo startup, out ProcessInfo process);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Quotes the executable path and every original argument with QuoteArgument, then starts the
    /// process on the interactive default desktop with the standard token's own environment block.
    /// CreateProcessAsUserW is tried first, with CreateProcessWithTokenW as the fallback. The
    /// child's handles are closed at once because nothing waits for it, and the token and
    /// environment block are freed on every path.
    /// </summary>
    internal static void Restart(string[] args)
    {
        using var current = WindowsIdentity.GetCurrent();
        var standard = FindStandardToken(current);
        if (standard == IntPtr.Zero) {
            throw new InvalidOperationException("版本转换等插件需要以 Windows 非管理员权限运行，与印广云账号等级无关。当前会话没有可用的普通权限，请关闭印广云并取消“以管理员身份运行”后重试；若仍失败，请用启用了 UAC 的 Windows 用户登录。");
        }
        try {
            var executable = Process.GetCurrentProcess().MainModule!.FileName!;
            var values = new[] { executable }.Concat(args).Select(QuoteArgument).ToArray();
            var command = new StringBuilder(string.Join(" ", values));
            var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
            if (!CreateEnvironmentBlock(out var environment, standard, false)) throw new Win32Exception(Marshal.GetLastWin32Error());
            try {
                // 0x400 is CREATE_UNICODE_ENVIRONMENT, which the Unicode block from
                // CreateEnvironmentBlock needs. The fallback gets a fresh StringBuilder because
                // CreateProcess may modify the command buffer it receives.
                if (!CreateProcessAsUserW(standard, executable, command, IntPtr.Zero, IntPtr.Zero, false, 0x400, environment, Path.GetDirectoryName(executable), ref startup, out var created)
                    && !CreateProcessWithTokenW(standard, 0, executable, new StringBuilder(string.Join(" ", values)), 0x400, environment, Path.GetDirectoryName(executable), ref startup, out created))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "无法以 Windows 普通权限启动插件，请正常打开印广云后重试。");
                CloseHandle(created.Thread);
                CloseHandle(created.Process);
            } finally { DestroyEnvironmentBlock(environment); }
        } finally { CloseHandle(standard); }
    }

    /// <summary>
    /// Returns a primary token for the same user without administrator membership, or IntPtr.Zero
    /// when none can be made, and the caller must close it. The UAC linked token (information class
    /// 19) is tried first. If it is unavailable or fails DuplicateStandardToken's checks, a
    /// restricted copy of the current token is built instead.
    /// </summary>
    private static IntPtr FindStandardToken(WindowsIdentity current)
    {
        const int TokenLinkedToken = 19;
        var memory = Marshal.AllocHGlobal(IntPtr.Size);
        try {
            if (GetTokenInformation(current.Token, TokenLinkedToken, memory, IntPtr.Size, out _)) {
                var linked = Marshal.ReadIntPtr(memory);
                try {
                    var duplicated = DuplicateStandardToken(linked, current);
                    if (duplicated != IntPtr.Zero) return duplicated;
                } finally { CloseHandle(linked); }
            }
        } finally { Marshal.FreeHGlobal(memory); }
        if (!ConvertStringSidToSidW("S-1-5-32-544", out var admins)) return IntPtr.Zero;
        try {
            var disabled = new[] { new SidAndAttributes { Sid = admins } };
            // S-1-5-32-544 is the built-in Administrators group, which the new token marks
            // deny-only. Flag 0x1 also removes every privilege except change-notify.
            if (!CreateRestrictedToken(current.Token, 0x1, 1, disabled, 0, IntPtr.Zero, 0, IntPtr.Zero, out var restricted)) return IntPtr.Zero;
            try {
                // S-1-16-8192 is the medium mandatory level. Class 25 sets the integrity label,
                // attribute 0x20 marks an integrity SID, and the size counts the structure plus
                // the SID bytes.
                if (!ConvertStringSidToSidW("S-1-16-8192", out var medium)) return IntPtr.Zero;
                try {
                    var integrity = new SidAndAttributes { Sid = medium, Attributes = 0x20 };
                    if (!SetTokenInformation(restricted, 25, ref integrity, Marshal.SizeOf<SidAndAttributes>() + (int)GetLengthSid(medium))) return IntPtr.Zero;
                    // Appending the user to the default DACL gives objects created under the
                    // restricted token an ACE that grants that user full access.
                    GrantUserDefaultAccess(restricted, current.User!);
                    return DuplicateStandardToken(restricted, current);
                } finally { LocalFree(medium); }
            } finally { CloseHandle(restricted); }
        } finally { LocalFree(admins); }
    }

    /// <summary>
    /// Reads the token's default DACL, copies its bytes, appends an access-allowed GenericAll ACE
    /// for the user at the end, and writes the new ACL back. It throws when the read or write fails
    /// or the token has no default DACL.
    /// </summary>
    private static void GrantUserDefaultAccess(IntPtr token, SecurityIdentifier user)
    {
        const int TokenDefaultDacl = 6;
        const int GenericAll = 0x10000000;
        // This first call has no buffer and only reports the needed length, so its failure is
        // expected and ignored.
        GetTokenInformation(token, TokenDefaultDacl, IntPtr.Zero, 0, out var length);
        var pointer = Marshal.AllocHGlobal(length);
        try {
            if (!GetTokenInformation(token, TokenDefaultDacl, pointer, length, out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
            var acl = Marshal.ReadIntPtr(pointer);
            if (acl == IntPtr.Zero) throw new InvalidOperationException("普通权限令牌缺少默认访问控制表。");
            // Offset 2 of an ACL header holds its total size as 16 bits. Casting to ushort keeps
            // sizes above 32767 from turning negative.
            var bytes = new byte[(ushort)Marshal.ReadInt16(acl, 2)];
            Marshal.Copy(acl, bytes, 0, bytes.Length);
            var rawAcl = new System.Security.AccessControl.RawAcl(bytes, 0);
            rawAcl.InsertAce(rawAcl.Count, new System.Security.AccessControl.CommonAce(System.Security.AccessControl.AceFlags.None, System.Security.AccessControl.AceQualifier.AccessAllowed, GenericAll, user, false, null));
            bytes = new byte[rawAcl.BinaryLength];
            rawAcl.GetBinaryForm(bytes, 0);
            var replacement = Marshal.AllocHGlobal(bytes.Length);
            try {
                Marshal.Copy(bytes, 0, replacement, bytes.Length);
                // SetTokenInformation copies the ACL into the token, so the buffer can be freed
                // once the call returns.
                if (!SetTokenPointerInformation(token, TokenDefaultDacl, ref replacement, IntPtr.Size)) throw new Win32Exception(Marshal.GetLastWin32Error());
            } finally { Marshal.FreeHGlobal(replacement); }
        } finally { Marshal.FreeHGlobal(pointer); }
    }

    /// <summary>
    /// Accepts the source only when it belongs to the current user and is not in the Administrators
    /// role. It then duplicates it as a primary token with query, duplicate and assign-primary
    /// rights, or returns IntPtr.Zero. The source handle stays owned by the caller.
    /// </summary>
    private static IntPtr DuplicateStandardToken(IntPtr source, WindowsIdentity current)
    {
        using var identity = new WindowsIdentity(source);
        if (identity.User != current.User || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return IntPtr.Zero;
        const int TokenQuery = 8, TokenDuplicate = 2, TokenAssignPrimary = 1;
        const int TokenPrimary = 1;
        const int SecurityImpersonation = 2;
        return DuplicateTokenEx(source, TokenQuery | TokenDuplicate | TokenAssignPrimary, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var duplicated) ? duplicated : IntPtr.Zero;
    }

    /// <summary>
    /// Always wraps the value in quotes, following the Windows rule that backslashes are literal
    /// unless they come before a quote. A run of n backslashes becomes 2n+1 before an inner quote,
    /// 2n before the closing quote, and stays n elsewhere. Example: ab\ becomes "ab\\", and an
    /// empty value becomes "".
    /// </summary>
    internal static string QuoteArgument(string value)
    {
        var result = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var character in value) {
            if (character == '\\') { backslashes++; continue; }
            result.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
            result.Append(character);
            backslashes = 0;
        }
        return result.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Managed layout of the Win32 SID_AND_ATTRIBUTES pair: a pointer to a SID plus its attribute
    /// flags.
    /// </summary>
    private struct SidAndAttributes
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    /// <summary>
    /// Follows the Win32 STARTUPINFOW field order. Size must hold the marshaled size, and only
    /// Desktop is filled in here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved;
        public string? Desktop;
        public string? Title;
        public int X; public int Y; public int XSize; public int YSize; public int XCountChars; public int YCountChars;
        public int FillAttribute; public int Flags; public short ShowWindow; public short ReservedSize;
        public IntPtr ReservedData; public IntPtr StdInput; public IntPtr StdOutput; public IntPtr StdError;
    }

    /// <summary>
    /// Receives the handles and ids of the created process and its first thread. Restart closes
    /// both handles right away.
    /// </summary>
    private struct ProcessInfo
    {
        public IntPtr Process; public IntPtr Thread; public int ProcessId; public int ThreadId;
    }
}
