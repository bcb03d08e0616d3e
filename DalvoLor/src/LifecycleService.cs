using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoLor
{
    /// <summary>
    /// The window's side of every product transaction. It sizes and fills the download cache that
    /// the maintenance program reads (downloads\&lt;sha256&gt;.ygypkg, .ygyobj and .ygybundle under
    /// the saved cache root), then runs DalvoLorMaintenance.exe beside DalvoLor.exe with the
    /// command line its Program parses and turns the exit code and result file into success or an
    /// exception.
    /// </summary>
    internal sealed class LifecycleService : IDisposable
    {
        private readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };

        public Task<long> RequiredDownloadBytesAsync(ProductRoute route, CancellationToken cancellationToken, string productKey)
        {
            return Task.Run(() => DownloadPlan(route, new PlatformStateStore().Read(productKey),
                Path.Combine(DownloadCacheLocation.Root, "downloads"), cancellationToken).Sum(item => item.SizeBytes), cancellationToken);
        }

        public Task<long> RequiredRuntimePackDownloadBytesAsync(SoftwareCatalog catalog, ProductRoute route, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                string downloads = Path.Combine(DownloadCacheLocation.Root, "downloads");
                // A bundle already verified in the cache costs nothing to install.
                return ProductRoutePolicy.MissingRuntimePacks(route, PlatformSystemProfile.Current())
                    .Select(packId => RuntimePackDownload(catalog, packId, downloads))
                    .Where(item => !Verified(item.Path, item.SizeBytes, item.Sha256)).Sum(item => item.SizeBytes);
            }, cancellationToken);
        }

        public async Task EnsureRuntimePacksAsync(SoftwareCatalog catalog, IReadOnlyList<string> missing, string channel,
            IProgress<InstallProgressInfo> progress, CancellationToken cancellationToken)
        {
            CatalogChannels.Require(channel);
            using (var cache = DownloadCacheLocation.BeginUse())
            {
                string downloads = Path.Combine(cache.Root, "downloads");
                foreach (string packId in missing)
                {
                    var item = RuntimePackDownload(catalog, packId, downloads);
                    await DownloadAllAsync(new[] { item }, "共享内核 " + packId, progress, 2, 60, cancellationToken).ConfigureAwait(false);
                    progress?.Report(new InstallProgressInfo { Percent = 65, Label = "正在安装共享内核 " + packId, Detail = "正在验签并装配共享内核…" });
                    await RunMaintenanceAsync(ImportArguments(item.Path, false), false, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task InstallOrRepairAsync(SoftwareCatalog catalog, SoftwareProduct product, ProductRoute route, bool repair,
            IProgress<InstallProgressInfo> progress, CancellationToken cancellationToken, string corelDrawTargetId,
            bool forceCloseCorelDraw, string externalStateRoot, long? expectedDownloadBytes, Func<bool> automaticStillAllowed)
        {
            RequireAutomaticAllowed(automaticStillAllowed);
            string policy = ReleasePolicySnapshot.Require(catalog, product);
            // The use scope keeps the cache root fixed until the maintenance program, which reads
            // the saved root, has finished with the downloaded files.
            using (var cache = DownloadCacheLocation.BeginUse())
            {
                string downloads = Path.Combine(cache.Root, "downloads");
                var items = await Task.Run(() => DownloadPlan(route, new PlatformStateStore().Read(product.ProductKey),
                    downloads, cancellationToken), cancellationToken).ConfigureAwait(false);
                // Space for the download this transaction requests and for the new version folder
                // is checked before anything is fetched; a system install cannot write the folder
                // from here, so only a per-user install probes write access.
                new ProductTransactionEngine(new InstallLocationSettings().LoadAppsRoot(), new PlatformStateStore())
                    .PreflightInstall(product, route, downloads, expectedDownloadBytes ?? items.Sum(item => item.SizeBytes),
                        PlatformInstallationScope.IsCurrentUser);
                await DownloadAllAsync(items, product.Name, progress, 5, 65, cancellationToken).ConfigureAwait(false);
                RequireAutomaticAllowed(automaticStillAllowed);
                progress?.Report(new InstallProgressInfo { Percent = 75, Label = (repair ? "正在修复 " : "正在安装 ") + product.Name, Detail = "正在校验组件并切换到当前有效版本…" });
                await RunMaintenanceAsync(InstallArguments(product, route, repair, policy, catalog.PolicySha256, corelDrawTargetId,
                    forceCloseCorelDraw, externalStateRoot, automaticStillAllowed != null), true, cancellationToken).ConfigureAwait(false);
            }
        }

        public void Launch(ProductInstallState state, string productKey)
        {
            // Products this platform manages start through the launcher, which checks the session,
            // the minimum version and the previous version exactly as a desktop shortcut does.
            if (state.IsManaged && !state.IsExternalManaged)
            {
                string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLorLauncher.exe");
                if (!File.Exists(launcher)) throw new FileNotFoundException("缺少示例平台统一启动代理。", launcher);
                Process.Start(new ProcessStartInfo(launcher, "--product " + productKey)
                {
                    UseShellExecute = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                })?.Dispose();
                return;
            }
            if (string.IsNullOrWhiteSpace(state.ExecutablePath) || !File.Exists(state.ExecutablePath))
                throw new FileNotFoundException("当前安装缺少可用入口，请先修复该软件。", state.ExecutablePath);
            Process.Start(new ProcessStartInfo(state.ExecutablePath)
            {
                UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(state.ExecutablePath)
            })?.Dispose();
        }

        public Task RollbackAsync(SoftwareCatalog catalog, SoftwareProduct product, string channel, CancellationToken cancellationToken)
        {
            return RunMaintenanceAsync(RollbackArguments(product.ProductKey, ReleasePolicySnapshot.Require(catalog, product),
                catalog.PolicySha256, channel), true, cancellationToken);
        }

        public Task UninstallAsync(string productKey, string managedStateRoot, CancellationToken cancellationToken)
        {
            return RunMaintenanceAsync(UninstallArguments(productKey, managedStateRoot), true, cancellationToken);
        }

        public Task UninstallLegacyAsync(string productKey, CancellationToken cancellationToken)
        {
            return RunMaintenanceAsync("--uninstall-legacy " + productKey, true, cancellationToken);
        }

        public async Task ImportRuntimeBundleAsync(string bundlePath, string channel, IProgress<InstallProgressInfo> progress,
            CancellationToken cancellationToken, string runtimeFamily)
        {
            CatalogChannels.Require(channel);
            progress?.Report(new InstallProgressInfo { Percent = 10, Label = "正在导入离线包", Detail = "正在验签并安装共享组件…" });
            // The photo model family is imported under the maintenance program's photo-model rules.
            await RunMaintenanceAsync(ImportArguments(bundlePath, runtimeFamily == OptionalPhotoModel.ImportFamily), false,
                cancellationToken).ConfigureAwait(false);
            progress?.Report(new InstallProgressInfo { Percent = 100, Label = "离线包已导入", Detail = "" });
        }

        public void Dispose()
        {
            http.Dispose();
        }

        internal static string InstallArguments(SoftwareProduct product, ProductRoute route, bool repair, string policyPath,
            string policySha256, string corelDrawTargetId, bool forceCloseCorelDraw, string externalStateRoot, bool automatic)
        {
            // Program reads the action, the product key and the route edition by position.
            return (repair ? "--repair " : "--install ") + product.ProductKey + " " + route.Edition
                + " --release-policy-b64 " + Encode(policyPath) + " --release-policy-sha256 " + policySha256
                + " --catalog-channel " + route.Channel
                + (string.IsNullOrWhiteSpace(corelDrawTargetId) ? "" : " --coreldraw-target-id " + corelDrawTargetId)
                + (forceCloseCorelDraw ? " --force-close-coreldraw" : "")
                + (string.IsNullOrWhiteSpace(externalStateRoot) ? "" : " --replace-state-root-b64 " + Encode(externalStateRoot))
                + (automatic ? " --automatic-software-update" : "");
        }

        internal static string RollbackArguments(string productKey, string policyPath, string policySha256, string channel)
        {
            return "--rollback " + productKey + " --release-policy-b64 " + Encode(policyPath)
                + " --release-policy-sha256 " + policySha256 + " --catalog-channel " + channel;
        }

        internal static string UninstallArguments(string productKey, string managedStateRoot)
        {
            return "--uninstall " + productKey
                + (string.IsNullOrWhiteSpace(managedStateRoot) ? "" : " --state-root-b64 " + Encode(managedStateRoot));
        }

        internal static string ImportArguments(string bundlePath, bool photoModelOnly)
        {
            return "--import-runtime-bundle " + Encode(bundlePath) + (photoModelOnly ? " --photo-model-only" : "");
        }

        /// <summary>
        /// Paths travel as base64 of their UTF-8 bytes, which is how Program decodes them, so
        /// spaces and non-ASCII names need no quoting.
        /// </summary>
        private static string Encode(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// Product actions carry the caller's process identity, from which the maintenance program
        /// finds this user's platform root even when it runs elevated. Exit code 0 is success; any
        /// other code turns the result (a diagnostic, asked for with --diagnostic-result-json)
        /// into the exception the window shows.
        /// </summary>
        private static async Task<string> RunMaintenanceAsync(string arguments, bool withCaller, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string maintenance = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLorMaintenance.exe");
            if (!File.Exists(maintenance)) throw new FileNotFoundException("缺少印广云维护程序，请修复平台安装。", maintenance);
            string result = Path.Combine(Path.GetTempPath(), "DalvoLor-maintenance-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                int exitCode;
                var start = new ProcessStartInfo(maintenance, arguments + (withCaller ? MaintenanceCallerContext.Arguments() : "")
                    + " --result-b64 " + Encode(result) + " --diagnostic-result-json")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                };
                // A per-user install runs the program without elevation; StartMaintenance decides.
                using (var process = InstallationProcess.StartMaintenance(start))
                {
                    // A started transaction is left to finish: cancelling now could leave the
                    // product half switched, so only the wait for it is not cancellable.
                    await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);
                    exitCode = process.ExitCode;
                }
                string text = File.Exists(result) ? File.ReadAllText(result, Encoding.UTF8) : "";
                if (exitCode != 0) throw ErrorDiagnostic.MaintenanceFailure(text, exitCode);
                return text;
            }
            finally { if (File.Exists(result)) File.Delete(result); }
        }

        private static void RequireAutomaticAllowed(Func<bool> automaticStillAllowed)
        {
            if (automaticStillAllowed != null && !automaticStillAllowed())
                throw new OperationCanceledException("软件已启动或需要人工确认，自动更新已暂缓。");
        }

        /// <summary>
        /// What the maintenance program will look for in the cache and does not find verified
        /// there: archives by their hash (skipped when the installed version already holds the
        /// component verified, as Program skips them), and the content objects that neither the
        /// cache nor the installed version can supply.
        /// </summary>
        private static List<Download> DownloadPlan(ProductRoute route, PlatformProductState installed, string downloads,
            CancellationToken cancellationToken)
        {
            var items = new List<Download>();
            foreach (var group in route.Components.Where(component => component.ArchiveType != ContentDownloadPlan.Format)
                .GroupBy(component => component.Sha256.ToLowerInvariant()))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (group.All(component => VerifiedComponentReuse.Find(component, installed) != null)) continue;
                var archive = new Download(group.First().Url, Path.Combine(downloads, group.Key + ".ygypkg"),
                    group.First().SizeBytes, group.Key);
                if (!Verified(archive.Path, archive.SizeBytes, archive.Sha256)) items.Add(archive);
            }
            var content = ContentDownloadPlan.Create(route,
                installed == null ? new PlatformProductState[0] : new[] { installed }, downloads, cancellationToken);
            items.AddRange(content.Downloads.Select(item => new Download(item.Url, ContentDownloadPlan.CachePath(downloads, item),
                item.DownloadSizeBytes, item.DownloadSha256)));
            return items;
        }

        private static Download RuntimePackDownload(SoftwareCatalog catalog, string packId, string downloads)
        {
            var pack = catalog.RuntimePacks.FirstOrDefault(item => string.Equals(item.PackId, packId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("软件目录缺少共享内核 " + packId + " 的下载定义。");
            RuntimePackReleasePolicy.Validate(pack);
            return new Download(pack.Url, Path.Combine(downloads, pack.Sha256.ToLowerInvariant() + ".ygybundle"), pack.SizeBytes, pack.Sha256);
        }

        private async Task DownloadAllAsync(IReadOnlyCollection<Download> items, string name, IProgress<InstallProgressInfo> progress,
            double from, double span, CancellationToken cancellationToken)
        {
            long total = items.Sum(item => item.SizeBytes), done = 0;
            int reported = -1;
            foreach (var item in items)
            {
                long before = done;
                await DownloadVerifiedFileAsync(http, item.Url, item.Path, item.Path + ".part", item.SizeBytes, item.Sha256, received =>
                {
                    // One report per whole percent keeps the page from being flooded.
                    double percent = from + span * (before + received) / total;
                    if ((int)percent == reported) return;
                    reported = (int)percent;
                    progress?.Report(new InstallProgressInfo
                    {
                        Percent = percent, Label = "正在下载 " + name,
                        Detail = ((before + received) / 1048576.0).ToString("0.0") + " MB / " + (total / 1048576.0).ToString("0.0") + " MB"
                    });
                }, cancellationToken).ConfigureAwait(false);
                done += item.SizeBytes;
            }
        }

        /// <summary>
        /// Fetches url into path only when the file ends with exactly size bytes of the given
        /// SHA-256; a verified file already there is kept. The part file survives a cancellation or
        /// a dropped connection and the next attempt continues it with a range request.
        /// </summary>
        internal static async Task DownloadVerifiedFileAsync(HttpClient http, string url, string path, string partial, long size,
            string sha256, Action<long> received, CancellationToken cancellationToken)
        {
            if (Verified(path, size, sha256)) { received(size); return; }
            CdnDownloadPolicy.Validate(url);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            long offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            if (offset >= size) { File.Delete(partial); offset = 0; }
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            using (var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
                try
                {
                    idle.CancelAfter(TimeSpan.FromSeconds(60));
                    using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        // Only a 206 that starts at the kept length continues the part file; any
                        // other answer is the whole file and rewrites it.
                        if (response.StatusCode != HttpStatusCode.PartialContent || response.Content.Headers.ContentRange?.From != offset) offset = 0;
                        using (var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(partial, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                        {
                            var buffer = new byte[65536];
                            while (true)
                            {
                                // The 60-second limit is re-armed on every read, so it bounds
                                // silence rather than the whole transfer.
                                idle.CancelAfter(TimeSpan.FromSeconds(60));
                                int read = await body.ReadAsync(buffer, 0, buffer.Length, idle.Token).ConfigureAwait(false);
                                if (read == 0) break;
                                if (read > size - offset) throw new InvalidDataException("下载内容超过发布清单长度，已停止下载。");
                                await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                                offset += read;
                                received(offset);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException("下载长时间没有响应，已保留断点，请检查网络后重试。");
                }
            }
            if (offset < size) throw new IOException("下载连接中断，重试时将从断点继续。");
            if (!Verified(partial, size, sha256))
            {
                File.Delete(partial);
                throw new InvalidDataException("下载内容校验失败，请重试。");
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(partial, path);
        }

        private static bool Verified(string path, long size, string sha256)
        {
            // The length is compared first, so a wrong-sized file is rejected without hashing it.
            return File.Exists(path) && new FileInfo(path).Length == size
                && string.Equals(ApprovedUpdateBatch.FileHash(path), sha256, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class Download
        {
            public Download(string url, string path, long sizeBytes, string sha256) { Url = url; Path = path; SizeBytes = sizeBytes; Sha256 = sha256; }
            public string Url { get; }
            public string Path { get; }
            public long SizeBytes { get; }
            public string Sha256 { get; }
        }
    }
}
