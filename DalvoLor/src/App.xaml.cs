/*
 * Starts the WPF app as a single instance per logon session and manages the per-user Run-key entry
 * that relaunches it with --background. A named mutex decides ownership. A later process sends
 * ping and/or show requests to the running instance through the session broker, then exits. The
 * first process holds the mutex until it exits.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using System.IO;

namespace DalvoLor
{
    public partial class App : System.Windows.Application
    {
        private Mutex? instanceMutex;

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // The dispatcher handler records a diagnostic but does not set Handled.
            DispatcherUnhandledException += (_, args) => ErrorDiagnostic.From(args.Exception, "PLATFORM", "dispatcher", "unhandled");
            AppDomain.CurrentDomain.UnhandledException += (_, args) => { if (args.ExceptionObject is Exception ex) ErrorDiagnostic.From(ex, "PLATFORM", "process", "unhandled"); };
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            base.OnStartup(e);
            // --ensure-session counts as a background launch, so it never shows the main window.
            var requestedBackground = e.Args.Any(item =>
                item.Equals("--background", StringComparison.OrdinalIgnoreCase) ||
                item.Equals("--autostart", StringComparison.OrdinalIgnoreCase) ||
                item.Equals("--ensure-session", StringComparison.OrdinalIgnoreCase));
            var mutexName = @"Local\" + SessionBrokerProtocol.PipeName;
            // The Local\ prefix scopes the mutex to the current logon session, and its name is
            // tied to the broker pipe name.
            instanceMutex = new Mutex(true, mutexName, out var createdNew);
            if (!createdNew)
            {
                // Each broker call waits up to 2500 ms and ignores failures, so a second launch
                // exits even if the first instance does not answer.
                if (e.Args.Any(item => item.Equals("--ensure-session", StringComparison.OrdinalIgnoreCase)))
                {
                    try { new SessionBrokerClient().SendAsync(new SessionBrokerRequest { Operation = "ping" }, 2500, CancellationToken.None).GetAwaiter().GetResult(); }
                    catch { }
                }
                if (!requestedBackground)
                {
                    try { new SessionBrokerClient().SendAsync(new SessionBrokerRequest { Operation = "show-platform" }, 2500, CancellationToken.None).GetAwaiter().GetResult(); }
                    catch { }
                }
                Shutdown();
                return;
            }
            var main = new MainWindow(requestedBackground);
            MainWindow = main;
            if (requestedBackground) main.StartBackground();
            else main.Show();
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // ReleaseMutex can throw when this thread does not own the mutex. The catch lets
            // Dispose and base.OnExit still run.
            try { instanceMutex?.ReleaseMutex(); } catch { }
            instanceMutex?.Dispose();
            base.OnExit(e);
        }
    }

    internal static class AutoStartService
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Local verification uses a separate value name, so it does not overwrite the regular
        /// entry.
        /// </summary>
        private static string ValueName => PlatformRuntimeIdentity.IsLocalVerification ? "DalvoLor.LocalVerification" : "DalvoLor";
        internal static bool IsEnabled()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
            // The entry counts as enabled only when its command matches this install's path,
            // ignoring case. An entry pointing to another location counts as disabled.
            return string.Equals(key?.GetValue(ValueName) as string, Command, StringComparison.OrdinalIgnoreCase);
        }

        private static string Command => "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLor.exe") + "\" --background";

        internal static void EnsureEnabled() => SetEnabled(true);

        internal static void SetEnabled(bool enabled)
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath)
                ?? throw new InvalidOperationException("无法打开当前用户启动项设置。");
            // Disabling does nothing when the value is missing.
            if (!enabled) { key.DeleteValue(ValueName, false); return; }
            var executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLor.exe");
            // Refuses to register a startup command that points to a missing executable.
            if (!File.Exists(executable)) throw new FileNotFoundException("找不到印广云主程序，无法设置开机自动运行。", executable);
            key.SetValue(ValueName, Command, RegistryValueKind.String);
        }
    }
}
