/*
 * Verifies the files of a native helper program, launches it, and answers its requests over a
 * named pipe created for that launch. NativeWorkspaceIntegrity compares the manifest's SHA-256
 * with an embedded bindings resource, hashes the launcher and each listed component, and hands
 * back the open read-only streams. While those streams stay open, other openers can read the files
 * but cannot write or delete them. NativeWorkspaceBridge.Show restores the running helper's window
 * or starts a new helper, and DispatchAsync forwards only allowed operations that come from that
 * child process. One lock guards the child, the transport, the locked streams and the disposed
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    internal static class NativeWorkspaceIntegrity
    {
        internal const string ManifestName = "native-workspace.manifest";
        private const int MaximumManifest = 128 * 1024;
        internal static List<FileStream> VerifyAndLock(string root)
        {
            // Streams collect here so that the catch can close them all if any later step fails.
            var locks = new List<FileStream>();
            try
            {
                byte[] manifest = Read(root, ManifestName, MaximumManifest);
                using (Stream raw = typeof(NativeWorkspaceIntegrity).Assembly.GetManifestResourceStream("DalvoLor.native-workspace-bindings.json")
                    ?? throw new InvalidDataException("当前平台尚未包含原生软件中心。"))
                using (var reader = new StreamReader(raw, new UTF8Encoding(false, true)))
                {
                    // The bindings resource supplies the expected manifest and launcher hashes
                    // under fixed keys.
                    var expected = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
                    // Hashes are compared as lowercase hex with the dashes of BitConverter's
                    // output removed.
                    using (SHA256 sha = SHA256.Create())
                        if (BitConverter.ToString(sha.ComputeHash(manifest)).Replace("-", "").ToLowerInvariant() != expected["manifestSha256"])
                            throw new CryptographicException("原生软件中心清单与平台不匹配。");
                    // The launcher is opened before it is hashed, and the stream stays open, so
                    // the bytes checked are the bytes later started.
                    var bootstrap = new FileStream(Contained(root, "DalvoLorNative.exe"), FileMode.Open, FileAccess.Read, FileShare.Read);
                    locks.Add(bootstrap);
                    using (SHA256 sha = SHA256.Create())
                        if (BitConverter.ToString(sha.ComputeHash(bootstrap)).Replace("-", "").ToLowerInvariant() != expected["bootstrapSha256"])
                            throw new CryptographicException("原生软件中心入口已变化。");
                    // Decoding throws on invalid UTF-8. Lines are split on LF only, so a trailing
                    // CR would make the header checks below fail.
                    string[] lines = new UTF8Encoding(false, true).GetString(manifest).Split('\n');
                    // The header is a format tag, a version that must equal this assembly's
                    // informational version, and a runtime folder path relative to the root.
                    if (lines.Length < 10 || lines[0] != "YGY-NATIVE-WORKSPACE/1"
                        || lines[1] != "version\t" + typeof(NativeWorkspaceIntegrity).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion
                        || !lines[2].StartsWith("runtime\t", StringComparison.Ordinal)) throw new InvalidDataException("原生软件中心版本不匹配。");
                    // Substring(8) removes the eight characters of "runtime\t".
                    string runtime = Contained(root, lines[2].Substring(8));
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Each entry reads "file", then app or runtime, then a relative path, then 64
                    // lowercase hex digits, separated by tabs. The area and path pair must be
                    // unique, ignoring case, and at most 128 entries are allowed.
                    foreach (string line in lines.Skip(3))
                    {
                        if (line.Length == 0) continue;
                        string[] fields = line.Split('\t');
                        if (fields.Length != 4 || fields[0] != "file" || (fields[1] != "app" && fields[1] != "runtime")
                            || fields[3].Length != 64 || fields[3].Any(c => !((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                            || !seen.Add(fields[1] + ":" + fields[2]) || seen.Count > 128) throw new InvalidDataException("原生软件中心组件清单无效。");
                        // App paths resolve under the root and runtime paths under the runtime
                        // folder; each file stays open after hashing.
                        var component = new FileStream(Contained(fields[1] == "app" ? root : runtime, fields[2]), FileMode.Open, FileAccess.Read, FileShare.Read);
                        locks.Add(component);
                        using (SHA256 sha = SHA256.Create())
                            if (BitConverter.ToString(sha.ComputeHash(component)).Replace("-", "").ToLowerInvariant() != fields[3])
                                throw new CryptographicException("原生软件中心组件已变化，请修复后重试。");
                    }
                    // These five components must be listed even if the other entries pass.
                    foreach (string required in new[] { "app:native/DalvoLorWorkspace.dll", "runtime:bin/Qt5Core.dll",
                        "runtime:bin/Qt5Gui.dll", "runtime:bin/Qt5Widgets.dll", "runtime:plugins/platforms/qwindows.dll" })
                        if (!seen.Contains(required)) throw new InvalidDataException("原生软件中心组件清单不完整。");
                }
                // From here on, the caller owns these streams and must dispose them.
                return locks;
            }
            catch
            {
                foreach (FileStream stream in locks) stream.Dispose();
                throw;
            }
        }
        /// <summary>
        /// The size is checked before reading, so an oversized manifest is never loaded.
        /// </summary>
        private static byte[] Read(string root, string name, int limit)
        {
            string path = Contained(root, name);
            if (new FileInfo(path).Length > limit) throw new InvalidDataException("原生组件清单过大。");
            return File.ReadAllBytes(path);
        }
        /// <summary>
        /// Relative paths must use forward slashes and contain no drive colon, no empty, "." or
        /// ".." segments, and no segment ending in a dot or a space.
        /// </summary>
        private static string Contained(string root, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":") || relative.Contains("\\")
                || relative.Split('/').Any(p => p.Length == 0 || p == "." || p == ".." || p.EndsWith(".") || p.EndsWith(" ")))
                throw new InvalidDataException("原生组件路径无效。");
            string resolved = Path.GetFullPath(Path.Combine(root, relative));
            // Adding a trailing backslash means the root itself and a sibling such as "root2" both
            // fail the prefix test.
            if (!resolved.StartsWith(Path.GetFullPath(root).TrimEnd('\\', '/') + "\\", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("原生组件路径越界。");
            // The walk goes from the file up through every ancestor, including those above the
            // root, and rejects any reparse point it finds.
            FileSystemInfo info = new FileInfo(resolved);
            while (info != null)
            {
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("原生组件不允许路径重定向。");
                info = info is FileInfo file ? file.Directory : ((DirectoryInfo)info).Parent;
            }
            return resolved;
        }
    }

    internal sealed class NativeWorkspaceBridge : IDisposable
    {
        /// <summary>
        /// ShowWindowAsync command value that restores a minimized window.
        /// </summary>
        private const int ShowRestore = 9;
        /// <summary>
        /// Handles each request that passes the caller and operation checks.
        /// </summary>
        private readonly Func<SessionBrokerRequest, Task<SessionBrokerResponse>> dispatch;
        private SessionBrokerTransport transport;
        private Process child;
        private bool disposed;
        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        private static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
        private static extern bool ShowWindowAsync(IntPtr window, int command);
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr window);
        private readonly object gate = new object();
        /// <summary>
        /// Streams from VerifyAndLock, held from launch until ReleaseChild.
        /// </summary>
        private readonly List<FileStream> lockedFiles = new List<FileStream>();

        internal NativeWorkspaceBridge(Func<SessionBrokerRequest, Task<SessionBrokerResponse>> dispatch)
        {
            this.dispatch = dispatch;
        }

        internal bool IsRunning { get { lock (gate) return !disposed && child != null && !child.HasExited; } }

        internal void Show()
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(NativeWorkspaceBridge));
                // A live child is only brought forward. Refresh drops the cached window handle,
                // and a zero handle, before the window exists, does nothing.
                if (child != null && !child.HasExited)
                {
                    child.Refresh();
                    IntPtr window = child.MainWindowHandle;
                    if (window != IntPtr.Zero)
                    {
                        ShowWindowAsync(window, ShowRestore);
                        SetForegroundWindow(window);
                    }
                    return;
                }
                // Clears whatever an exited child left behind before verifying again.
                ReleaseChild();
                string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // If verification throws, VerifyAndLock has already closed its own streams, so
                // nothing is added here.
                lockedFiles.AddRange(NativeWorkspaceIntegrity.VerifyAndLock(appDirectory));
                try
                {
                    // A fresh GUID suffix gives each launch its own pipe name.
                    string pipe = SessionBrokerProtocol.PipeName + ".native." + Guid.NewGuid().ToString("N");
                    // The pipe server starts before the process, so it already exists when the
                    // child receives the name.
                    transport = new SessionBrokerTransport(pipe, DispatchAsync);
                    transport.Start();
                    // Starts the same launcher file that was hashed and is still locked, passing
                    // the pipe name and this process's id.
                    child = Process.Start(new ProcessStartInfo
                    {
                        FileName = Path.Combine(appDirectory, "DalvoLorNative.exe"),
                        Arguments = "--pipe " + pipe + " --server-pid " + Process.GetCurrentProcess().Id,
                        WorkingDirectory = appDirectory,
                        UseShellExecute = false
                    });
                    // Process.Start can return null, which counts as a failed launch.
                    if (child == null) throw new IOException("原生软件中心未能启动。");
                }
                catch
                {
                    // Failure releases the transport, the process object and the file locks before
                    // rethrowing.
                    ReleaseChild();
                    throw;
                }
            }
        }

        private Task<SessionBrokerResponse> DispatchAsync(SessionBrokerRequest request, uint pid, CancellationToken cancel)
        {
            lock (gate)
            {
                // Only the current child process, in this process's session, may call; the lock
                // covers the check alone, so dispatch runs without holding it.
                if (disposed || child == null || child.HasExited || child.Id != pid || child.SessionId != Process.GetCurrentProcess().SessionId)
                    throw new UnauthorizedAccessException("原生软件中心调用身份无效。");
            }
            cancel.ThrowIfCancellationRequested();
            // Only protocol version 1 and these seven operation names are forwarded.
            if (request.ProtocolVersion != 1 || (new[] { "workspace-status", "workspace-command", "workspace-open", "workspace-account", "workspace-legacy", "workspace-font", "workspace-converter" }).Contains(request.Operation) == false)
                throw new InvalidDataException("原生软件中心协议不兼容。");
            return dispatch(request);
        }

        internal bool OwnsWindow(IntPtr window)
        {
            // A window counts only while the child is alive and Windows reports the child as the
            // window's owner; GetWindowThreadProcessId returns 0 on failure.
            lock (gate) return !disposed && child != null && !child.HasExited && window != IntPtr.Zero && IsWindow(window)
                && GetWindowThreadProcessId(window, out uint owner) != 0 && owner == child.Id;
        }

        /// <summary>
        /// Callers hold the lock. Disposing the Process object frees its handle but leaves the
        /// helper running.
        /// </summary>
        private void ReleaseChild()
        {
            transport?.Dispose(); transport = null;
            child?.Dispose(); child = null;
            foreach (FileStream stream in lockedFiles) stream.Dispose();
            lockedFiles.Clear();
        }
        /// <summary>
        /// A second call returns at once. The first call asks the helper to close its main window,
        /// ignores any error, and does not wait for it to exit.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                try { if (child != null && !child.HasExited) child.CloseMainWindow(); } catch { }
                ReleaseChild();
            }
        }
    }
}
