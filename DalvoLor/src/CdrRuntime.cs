/*
 * Starts and talks to an external conversion host process, but only after checking the installed
 * component. `Open` checks the installed product's identity and launch record and reads the route
 * for its edition. It then SHA-256 hashes every listed component file, keeping a read-share handle
 * open on each, and confirms a fixed set of protocol files is among them. Next it acquires the
 * exact runtime pack, checks its executable against the recorded environment path and starts
 * `converter-host.cjs --persistent` with redirected streams. `CallAsync` then sends one JSON
 * request line and reads one response line. `Dispose` releases the process, the pack lease and the
 * file handles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    internal sealed class CdrRuntime : IDisposable
    {
        internal const string Product = "cdr-version-converter";
        /// <summary>
        /// Lease on the runtime pack that supplies the host executable, held for as long as this
        /// instance lives and released in `Dispose`.
        /// </summary>
        private RuntimePackUseLease? runtime;
        private Process? process;
        internal PlatformProductState Installed { get; private set; }
        /// <summary>
        /// The order matters: every identity, integrity and path check runs before `Process.Start`,
        /// so a failed check never launches the host.
        /// </summary>
        internal static CdrRuntime Open(string envelope, CatalogSource trust, PlatformProductState installed)
        {
            var instance = new CdrRuntime { Installed = installed };
            // On any exception the partly built instance is disposed and the exception rethrown,
            // so file handles, the pack lease or a started process are released.
            try
            {
                if (installed.ProductKey != Product) throw new InvalidDataException("转换组件身份无效。");
                ProcessPluginContract.ValidateLaunch(installed);
                ProcessPluginContract.ValidateOwnedExecutableLocation(installed, ProductTransactionEngine.ResolveExecutable(installed));
                // `Single` throws if no route, or more than one route, matches the installed
                // edition.
                var route = ProductRollback.ReadPreviousProduct(envelope, trust, installed).Routes.Single(r => r.Edition == installed.Edition);
                if (!ProductRoutePolicy.IsSystemCompatible(route, PlatformSystemProfile.Current()))
                    throw new InvalidDataException("此转换核心不支持当前系统，请使用支持的 Windows 版本。");
                // Case-insensitive set of forward-slash relative paths, used to reject duplicate
                // files across components and later to confirm the required protocol files.
                var required = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var asset in route.Components)
                {
                    if (asset.Files.Count == 0) throw new InvalidDataException("转换组件缺少签名文件清单。");
                    foreach (var file in asset.Files)
                    {
                        // A target of "." means the version root. For example, target "dist/" with
                        // file "a.js" gives "dist/a.js", and target "." with "native/x.node" gives
                        // "native/x.node".
                        var relative = (asset.TargetRelativePath == "." ? "" : asset.TargetRelativePath.TrimEnd('/', '\\') + "/") + file.Path;
                        if (!required.Add(relative.Replace('\\', '/'))) throw new InvalidDataException("转换组件文件重复。");
                        // Each stream is opened with `FileShare.Read` and kept in `held`, so other
                        // handles can read the file but not write or delete it while this instance
                        // lives.
                        var stream = new FileStream(Contained(installed.ActiveVersionDirectory, relative), FileMode.Open,
                            FileAccess.Read, FileShare.Read);
                        instance.held.Add(stream);
                        using var sha = System.Security.Cryptography.SHA256.Create();
                        // Length is compared first and `||` short-circuits, so a size mismatch
                        // skips hashing. The hash is compared as dash-free hex, ignoring case.
                        if (stream.Length != file.SizeBytes || !string.Equals(BitConverter.ToString(sha.ComputeHash(stream))
                            .Replace("-", ""), file.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("转换组件完整性校验失败，请在软件中心修复。");
                    }
                }
                // These files must appear among the hashed files above; a component set lacking
                // any of them is rejected even if every hash matched.
                foreach (var required_file in new[] { "converter-runtime/converter-host.cjs", "dist/cdrVersionConverterPlugin.js", "dist/cdrVersionConverterRunner.js", "dist/cdrVersionConverterWorker.js", "native/p013-native-core.node", "node_modules/adm-zip/package.json" })
                    if (!required.Contains(required_file)) throw new InvalidDataException("转换运行时协议不兼容。");
                var binding = route.RuntimePackBindings.Single(b => b.EnvironmentVariable == "YGY_CDR_CONVERTER_NODE" && b.MountMode == "reference");
                var packs = new RuntimePackStore();
                var pack = packs.ReadVerified(binding.PackId, trust) ?? throw new InvalidDataException("转换运行包未安装。");
                // The exact reference is built from every identifying field of the verified pack,
                // so a different version, ABI or tree hash is not accepted.
                instance.runtime = packs.AcquireExact(new RuntimePackExactReference { PackId = pack.PackId, Version = pack.Version, Abi = pack.Abi, TreeSha256 = pack.TreeSha256, ManifestSha256 = pack.ManifestSha256 }, trust);
                var node = Contained(instance.runtime.Root, binding.RelativePath);
                // The recorded environment value must resolve to the same full path as the
                // executable inside the acquired pack.
                if (!installed.RuntimeEnvironment.TryGetValue(binding.EnvironmentVariable, out var expected) || !string.Equals(Path.GetFullPath(expected), node, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("转换运行包版本与安装记录不一致，请先修复转换器。");
                // The state is re-read just before launch so the launch record is compared with
                // the current one.
                ProcessPluginContract.ValidateUnchangedLaunch(installed,
                    new PlatformStateStore().Read(Product) ?? throw new InvalidDataException("转换器已卸载。"));
                // The working directory is the version's "converter-runtime" folder, which lets
                // the bare script name resolve there.
                var start = new ProcessStartInfo(node, "converter-host.cjs --persistent")
                {
                    WorkingDirectory = Path.Combine(installed.ActiveVersionDirectory, "converter-runtime"), UseShellExecute = false,
                    CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8
                };
                // These variables are removed from the inherited environment so values set in the
                // parent do not reach the child.
                foreach (var forbidden in new[] { "NODE_OPTIONS", "NODE_PATH", "YGY_P013_NATIVE_CORE", "YGY_P013_TEST_NATIVE_POLICY" }) start.EnvironmentVariables.Remove(forbidden);
                start.EnvironmentVariables["NODE_ENV"] = "production";
                instance.process = Process.Start(start) ?? throw new IOException("转换核心启动失败。");
                instance.process.StandardInput.BaseStream.WriteByte((byte)'\n');
                instance.process.StandardInput.BaseStream.Flush();
                // Reading stderr asynchronously with an empty handler keeps its redirected pipe
                // drained without keeping the text.
                instance.process.ErrorDataReceived += delegate { };
                instance.process.BeginErrorReadLine();
                return instance;
            }
            catch { instance.Dispose(); throw; }
        }
        /// <summary>
        /// Rejects rooted paths, any colon, and "..", "." or empty segments, so "a//b" and a
        /// trailing slash both fail. It then requires the full path to stay under root and walks
        /// from the file up through every parent, rejecting any reparse point on the way.
        /// </summary>
        internal static string Contained(string root, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) ||
                relative.Contains(':') || relative.Split('/', '\\').Any(p => p == ".." || p == "." || p.Length == 0))
                throw new InvalidDataException("转换组件相对路径无效。");
            var combined = Path.GetFullPath(Path.Combine(root, relative));
            // The trailing separator keeps root "C:\app" from accepting "C:\app2\x".
            var prefix = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("转换组件路径越界。");
            System.IO.FileSystemInfo? node = new System.IO.FileInfo(combined);
            while (node != null)
            {
                if ((node.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("转换组件不能通过链接加载。");
                node = node is System.IO.FileInfo file ? file.Directory : ((System.IO.DirectoryInfo)node).Parent;
            }
            return combined;
        }
        private readonly List<FileStream> held = new();
        /// <summary>
        /// The 32 MiB limit matches the response size cap checked in `CallAsync`.
        /// </summary>
        private readonly JavaScriptSerializer json = new() { MaxJsonLength = 32 * 1024 * 1024 };
        /// <summary>
        /// Writes `{operation, payload}` as one UTF-8 JSON line, then reads output in chunks until
        /// one contains a newline. It deserializes everything read so far as the response.
        /// </summary>
        internal async System.Threading.Tasks.Task<Dictionary<string, object?>> CallAsync(string operation, object? payload, System.Threading.CancellationToken cancel)
        {
            if (process == null || process.HasExited) throw new IOException("转换核心已退出，请重试。");
            var bytes = System.Text.Encoding.UTF8.GetBytes(json.Serialize(new { operation, payload }) + "\n");
            await process.StandardInput.BaseStream.WriteAsync(bytes, 0, bytes.Length, cancel).ConfigureAwait(false);
            await process.StandardInput.BaseStream.FlushAsync(cancel).ConfigureAwait(false);
            // The read below is given no token, so cancellation kills the host. Its output then
            // closes and the read ends.
            using var registration = cancel.Register(() => { try { if (!process.HasExited) process.Kill(); } catch { } });
            var buffer = new char[4096]; var line = new System.Text.StringBuilder();
            while (true)
            {
                var count = await process.StandardOutput.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                // Zero characters means standard output closed before a newline arrived.
                if (count == 0) throw new IOException("转换核心未返回完整结果。");
                line.Append(buffer, 0, count);
                // The limit is counted in characters accumulated so far.
                if (line.Length > 32 * 1024 * 1024) throw new InvalidDataException("转换结果过大。");
                if (buffer.Take(count).Contains('\n')) break;
            }
            var response = json.Deserialize<Dictionary<string, object?>>(line.ToString()) ?? throw new InvalidDataException("转换结果无效。");
            // A response carrying a "runtimeError" key becomes an `InvalidOperationException` with
            // that value's text.
            if (response.TryGetValue("runtimeError", out var error)) throw new InvalidOperationException(Convert.ToString(error));
            return response;
        }
        /// <summary>
        /// Closing stdin first lets the host exit on its own within 2 seconds; otherwise it is
        /// killed and given 5 more seconds. The finally part always runs and nulls the fields, so a
        /// second call finds nothing left to release.
        /// </summary>
        public void Dispose()
        {
            try { if (process != null && !process.HasExited) { process.StandardInput.Close(); if (!process.WaitForExit(2000)) { process.Kill(); process.WaitForExit(5000); } } }
            finally { process?.Dispose(); process = null; runtime?.Dispose(); runtime = null; foreach (var file in held) file.Dispose(); held.Clear(); }
        }
    }
}
