/*
 * Downloads a hash-checked model bundle in resumable form, then confirms the purchase, and
 * separately packages installation-failure diagnostics as a ZIP. RunAsync keeps a request id on
 * disk per token/device pair, so retries reuse the same server purchase and append to a ".part"
 * file. The bundle is renamed into place only after its size and SHA-256 match, is validated as an
 * import, and is then reported complete. The exporter builds one ZIP per diagnostic object and
 * caches it, so the upload and desktop-save paths share the same bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    /// <summary>Resumable portable-model download. The purchase row is created once; retries resume the same private object.</summary>
    internal static class HrModelDownload
    {
        /// <summary>
        /// Returns the local bundle path, or throws when a check fails; progress receives 0–85
        /// during the byte transfer only.
        /// </summary>
        internal static async Task<string> RunAsync(AccountApi api, string token, string device, string expectedHash,
            Action<int, string> progress, CancellationToken ct)
        {
            if (!Regex.IsMatch(expectedHash, "^[a-f0-9]{64}$")) throw new InvalidDataException("请重新确认模型下载信息。");
            string root = Path.Combine(PlatformLocations.LocalPlatformRoot, "hr-downloads");
            Directory.CreateDirectory(root);
            string key;
            // Hashing "token|device" gives a 64-character uppercase hex file name, so the token
            // never appears on disk; ForgetRequest must derive the same key.
            using (var sha = SHA256.Create()) key = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(token + "|" + device))).Replace("-", "");
            string requestFile = Path.Combine(root, key + ".request");
            // Reusing the stored id lets a retry address the same purchase; a fresh GUID is made
            // only when no record exists.
            string requestId = File.Exists(requestFile) ? File.ReadAllText(requestFile).Trim() : Guid.NewGuid().ToString();
            // Validation runs before the write below, so an unparsable id is never persisted.
            if (!Guid.TryParse(requestId, out _)) throw new InvalidDataException("下载恢复记录无效，请联系管理员。");
            if (!File.Exists(requestFile)) File.WriteAllText(requestFile, requestId);
            var request = await api.HrRequestAsync(token, device, "", new { deviceId = device, requestId, sha256 = expectedHash }, ct);
            string purchaseId = Convert.ToString(request["purchaseId"]) ?? "";
            string sha256 = Convert.ToString(request["sha256"]) ?? "";
            long size = Convert.ToInt64(request["sizeBytes"]);
            if (!Guid.TryParse(purchaseId, out _) || sha256 != expectedHash || size <= 0) throw new InvalidDataException("模型下载任务校验失败。");
            // The final file is keyed by purchaseId; if it already exists the download is skipped
            // and only re-verified.
            string file = Path.Combine(root, purchaseId + ".ygybundle");
            if (!File.Exists(file))
            {
                string part = file + ".part";
                // With the purchase already completed but the file gone, the record is dropped so
                // the next call gets a new request id.
                if (Convert.ToString(request["status"]) == "completed")
                {
                    File.Delete(requestFile);
                    throw new InvalidOperationException("上次下载已完成，但本地文件已移除；再次点击将新建 10 积分下载。");
                }
                // Resume point is the partial file length, e.g. a 3 MiB part yields a Range
                // starting at 3145728.
                long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A part larger than the expected size cannot be a prefix, so it is discarded and
                // the download restarts.
                if (offset > size) { File.Delete(part); offset = 0; }
                if (offset < size)
                {
                    // HttpClient's own timeout is disabled; the linked 60-second source below is
                    // the only time limit.
                    using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan })
                    using (HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Get, "https://www.platform.example/api/app/hr-downloads/" + purchaseId + "/file?deviceId=" + Uri.EscapeDataString(device)))
                    {
                        // The bearer token is fetched on each attempt rather than reused.
                        msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await api.OnlineTokenAsync(token, ct));
                        if (offset > 0) msg.Headers.Range = new RangeHeaderValue(offset, null);
                        using (CancellationTokenSource downloadTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                        {
                            downloadTimeout.CancelAfter(TimeSpan.FromSeconds(60));
                            using (HttpResponseMessage response = await http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, downloadTimeout.Token))
                            {
                                response.EnsureSuccessStatusCode();
                                // A resumed response must be 206 and start exactly at the local
                                // offset, or appending would corrupt the file.
                                if (offset > 0 && (response.StatusCode != HttpStatusCode.PartialContent || response.Content.Headers.ContentRange?.From != offset)) throw new InvalidDataException("服务器未确认续传位置，保留文件稍后重试。");
                                // The ETag must be the quoted hash and the body must hold the
                                // remaining bytes, e.g. size 10,000,000 at offset 4,000,000 needs
                                // 6,000,000.
                                if (response.Headers.ETag?.Tag != "\"" + sha256 + "\"" || response.Content.Headers.ContentLength != size - offset) throw new InvalidDataException("模型下载长度或版本不匹配。");
                                // Append continues an existing part; Create truncates any stale
                                // part when starting from zero.
                                using (Stream body = await response.Content.ReadAsStreamAsync())
                                using (FileStream output = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                                {
                                    byte[] buffer = new byte[65536];
                                    while (offset < size)
                                    {
                                        // Re-arming the timer each pass makes 60 seconds a
                                        // per-read idle limit, not a total limit.
                                        downloadTimeout.CancelAfter(TimeSpan.FromSeconds(60));
                                        // The read is capped at the remaining byte count, so no
                                        // more than size bytes are ever written.
                                        int read = await body.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, size - offset), downloadTimeout.Token);
                                        if (read == 0) throw new IOException("模型下载提前断开，重试将继续下载，不重复扣费。");
                                        await output.WriteAsync(buffer, 0, read, ct);
                                        offset += read;
                                        // Scales to 85, e.g. 5,000,000 of 10,000,000 bytes gives
                                        // 42 after integer division.
                                        progress((int)(offset * 85 / size), string.Format("正在下载 HR 模型 {0:0.0} / {1:0.0} MiB；本任务不重复扣费", offset / 1048576.0, size / 1048576.0));
                                    }
                                }
                            }
                        }
                    }
                }
                // A mismatched part is deleted, so the next retry starts over from offset zero.
                if (!Valid(part, size, sha256)) { File.Delete(part); throw new InvalidDataException("模型下载校验失败，重新下载本任务不重复扣费。"); }
                File.Move(part, file);
            }
            // Runs on both paths, so a completed file that has changed on disk is refused.
            if (!Valid(file, size, sha256)) throw new InvalidDataException("本地模型包已变化，请恢复原文件后重试。");
            var source = new JavaScriptSerializer().Deserialize<CatalogSource>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog-source.json")));
            // The bundle must also pass import inspection against the catalog source shipped
            // beside the executable.
            OptionalPhotoModel.ValidateImport(OfflineBundleImporter.Inspect(file, source));
            // Completion is reported only after every local check has passed.
            await api.HrRequestAsync(token, device, purchaseId + "/complete", new { deviceId = device, sha256 = sha256 }, ct);
            return file;
        }

        /// <summary>
        /// Deletes the stored request id so the next RunAsync starts a new request; the key
        /// derivation mirrors RunAsync.
        /// </summary>
        internal static void ForgetRequest(string token, string device)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                string key = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(token + "|" + device))).Replace("-", "");
                string file = Path.Combine(PlatformLocations.LocalPlatformRoot, "hr-downloads", key + ".request");
                if (File.Exists(file)) File.Delete(file);
            }
        }

        /// <summary>
        /// Length is checked first to avoid hashing a file of the wrong size; hex case is ignored.
        /// </summary>
        private static bool Valid(string path, long size, string hash)
        {
            if (!File.Exists(path) || new FileInfo(path).Length != size) return false;
            using (FileStream input = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) return string.Equals(BitConverter.ToString(sha.ComputeHash(input)).Replace("-", ""), hash, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class InstallationFailureLogExporter
    {
        /// <summary>
        /// Keyed by diagnostic instance, so each object gets one ZIP and the entry is released when
        /// the object is collected.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ErrorDiagnostic, byte[]> Bundles = new System.Runtime.CompilerServices.ConditionalWeakTable<ErrorDiagnostic, byte[]>();

        private static byte[] Capture(string productKey, string version, ErrorDiagnostic diagnostic)
        {
            // The factory runs only on the first call per diagnostic; later calls return cached
            // bytes even if productKey or version differ.
            return Bundles.GetValue(diagnostic, _ =>
            {
                // Unknown product keys fall back to the platform bundle.
                string resolvedProduct = RuntimeLogBundle.Products.ContainsKey(productKey) ? productKey : "dalvolor-platform";
                var runtimeLogs = new RuntimeLogBundle(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), PlatformLocations.LocalPlatformRoot, PlatformRuntimeIdentity.IsLocalVerification);
                PlatformStateStore states = new PlatformStateStore(null);
                // The platform reports the passed version; other items use their stored state
                // version, or empty when none.
                byte[] bundle = runtimeLogs.Build(resolvedProduct, false, item => item == "dalvolor-platform" ? version : states.Read(item)?.Version ?? "", false);
                // The bundle is copied into a growable stream and opened in Update mode with
                // leaveOpen, so ToArray after the archive is disposed includes the added JSON
                // entry.
                using (var stream = new MemoryStream()) { stream.Write(bundle, 0, bundle.Length); using (var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Update, true)) using (var writer = new StreamWriter(archive.CreateEntry("installation-failure.json").Open(), new System.Text.UTF8Encoding(false))) writer.Write(new JavaScriptSerializer().Serialize(diagnostic)); return stream.ToArray(); }
            });
        }

        /// <summary>
        /// Every entry is decoded as UTF-8 text and keyed by its full name.
        /// </summary>
        internal static Dictionary<string, string> CollectForUpload(string productKey, string version, ErrorDiagnostic diagnostic)
        {
            Dictionary<string, string> files = new Dictionary<string, string>();
            using (var stream = new MemoryStream(Capture(productKey, version, diagnostic)))
            using (var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    using (var reader = new StreamReader(entry.Open(), System.Text.Encoding.UTF8)) files[entry.FullName] = reader.ReadToEnd();
                }
                return files;
            }
        }

        /// <summary>
        /// Returns the saved path, or an empty string on any failure.
        /// </summary>
        internal static string SaveToDesktop(string productKey, string version, ErrorDiagnostic diagnostic)
        {
            string tempPath = "";
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (string.IsNullOrWhiteSpace(desktop)) return "";
                Directory.CreateDirectory(desktop);
                // Ids longer than eight characters are cut to their first eight.
                string shortId = diagnostic.diagnosticId.Length > 8 ? diagnostic.diagnosticId.Substring(0, 8) : diagnostic.diagnosticId;
                string path = Path.Combine(desktop, "平台安装错误日志-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + shortId + ".zip");
                // A same-second export for the same id reuses the existing file.
                if (File.Exists(path)) return path;
                // Writing to a unique temp name and moving it means no partial ZIP ever appears
                // under the final name.
                tempPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
                File.WriteAllBytes(tempPath, Capture(productKey, version, diagnostic));
                File.Move(tempPath, path);
                // Clearing the path tells the finally block not to delete the moved file.
                tempPath = "";
                return path;
            }
            catch (Exception ex)
            {
                PlatformDiagnosticLog.WriteUser("installation-failure-log-export-failed", "save-desktop", "export-installation-failure-log", productKey, ex);
                return "";
            }
            finally
            {
                // Removes a leftover temp file after a failed write or move; errors from the
                // delete are ignored.
                if (tempPath.Length > 0) { try { File.Delete(tempPath); } catch { } }
            }
        }

        /// <summary>
        /// An empty path selects the failure notice; otherwise only the file name is shown.
        /// </summary>
        internal static string Notice(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? "\n桌面错误日志保存失败，可复制上述诊断详情发送给客服。" : "\n错误日志已保存到桌面：" + Path.GetFileName(path) + "。可将该 ZIP 文件发送给客服。";
        }
    }
}
