/*
 * Caches offline product authorizations and verifies the optional photo-matting model packs.
 * OfflineProductAccess.Publish encrypts a validated broker response together with the current
 * local access revision. Read returns it only while that revision, session.bin and the absence of
 * a denial all still hold. OptionalPhotoModel.Status is meant to be polled: it picks the installed
 * pack layout, starts one background verification per pack identity, and reports progress, timeout
 * or readiness through a status dictionary guarded by gate. Invalidate bumps the generation so
 * that a running check's results are discarded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public static class OfflineProductAccess
    {
        /// <summary>
        /// Used as DPAPI entropy; changing it makes every existing cache file fail to unprotect, so
        /// Read returns null for them.
        /// </summary>
        public const string EntropyText = "DalvoLor.OfflineProductAccess.v1";
        public const string RefreshMessage = "账号授权暂未就绪，请在软件账号窗口登录或联网后重试。";

        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(EntropyText);

        /// <summary>
        /// Each product gets one file,
        /// root\offline-product-access\&lt;SafeProductKey(product)&gt;.bin, so publishing again
        /// overwrites the previous entry.
        /// </summary>
        public static string FilePath(string root, string product)
        {
            return Path.Combine(root, "offline-product-access", PlatformStateStore.SafeProductKey(product) + ".bin");
        }

        /// <summary>
        /// Every precondition failure returns silently, so callers get no signal that nothing was
        /// written. Nothing is cached unless a session.bin and a non-empty revision already exist.
        /// An identical ticket, account and device skips the rewrite.
        /// </summary>
        public static void Publish(string root, string product, SessionBrokerResponse response)
        {
            if (!Valid(response, product) || ProductAccessDenial.Read(root, response.AccountId, product).Length != 0) return;
            var revision = LocalAccessRevision.Read(root);
            if (revision.Length == 0 || !File.Exists(Path.Combine(root, "session.bin"))) return;
            var current = Read(root, product);
            if (current?.Ticket == response.Ticket && current.AccountId == response.AccountId && current.DeviceId == response.DeviceId) return;
            var envelope = new Envelope { revision = revision, response = response };
            var path = FilePath(root, product);
            // The reparse check runs before creating the directory and again just before the swap,
            // narrowing the window between the temp write and the replace.
            ManagedProductDataPaths.RequireNoReparse(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(envelope)), Entropy, DataProtectionScope.CurrentUser);
            // A unique temp name in the same directory keeps Replace and Move on one volume; the
            // finally block removes the temp file if either of them throws.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, protectedData);
                ManagedProductDataPaths.RequireNoReparse(path);
                // File.Replace needs an existing destination, so the first publish for a product
                // uses Move instead.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Returns null rather than throwing for the listed I/O, crypto and JSON exception types;
        /// other exception types still propagate. The 256 KiB size cap is checked before any bytes
        /// are read.
        /// </summary>
        public static SessionBrokerResponse Read(string root, string product)
        {
            try
            {
                var revision = LocalAccessRevision.Read(root);
                if (revision.Length == 0 || !File.Exists(Path.Combine(root, "session.bin"))) return null;
                var path = FilePath(root, product);
                ManagedProductDataPaths.RequireNoReparse(path);
                if (!File.Exists(path) || new FileInfo(path).Length > 256 * 1024) return null;
                var data = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                var envelope = new JavaScriptSerializer().Deserialize<Envelope>(Encoding.UTF8.GetString(data));
                // The revision is read a second time after decryption, so a revision change while
                // the file was being read rejects the entry. Ticket validity is also rechecked
                // against the current clock, so an expired cached ticket yields null.
                if (envelope == null || envelope.schemaVersion != 1 || envelope.revision != revision ||
                    !Valid(envelope.response, product) || LocalAccessRevision.Read(root) != revision ||
                    ProductAccessDenial.Read(root, envelope.response.AccountId, product).Length != 0 || !File.Exists(Path.Combine(root, "session.bin"))) return null;
                // Cached responses are returned with TrustedUtcSeconds cleared, so a stored time
                // value never reaches the caller.
                envelope.response.TrustedUtcSeconds = 0;
                return envelope.response;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is CryptographicException || exception is ArgumentException || exception is InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Requires Ok, status "authorized", a matching product key and a payload value
        /// localAccessOnly equal to boolean true; a string "true" fails Equals. The ticket must
        /// also verify for the "offline" purpose with a positive result at the current Unix time.
        /// </summary>
        private static bool Valid(SessionBrokerResponse response, string product)
        {
            object offline;
            return response.Ok && response.Status == "authorized" && response.ProductKey == product &&
                response.Payload.TryGetValue("localAccessOnly", out offline) && Equals(offline, true) &&
                LocalAccessTicket.Verify(response.Ticket, product, response.AccountId, response.DeviceId, "offline", DateTimeOffset.UtcNow.ToUnixTimeSeconds()) > 0;
        }

        /// <summary>
        /// Lowercase property names are the JSON keys. A JSON body without schemaVersion still
        /// reads as 1 because the initializer runs before deserialization.
        /// </summary>
        public sealed class Envelope
        {
            public int schemaVersion { get; set; } = 1;
            public string revision { get; set; } = "";
            public SessionBrokerResponse response { get; set; } = new SessionBrokerResponse();
        }
    }

    public sealed class OptionalPhotoModel
    {
        public const string PackId = "p002-hr-matting-cpu-win-x64-v1";
        public const string Abi = "p002-hr-stdio-v1";
        public const string WeightsPackId = "p002-hr-birefnet-4fbfd04-v1";
        public const string WeightsAbi = "p002-birefnet-4fbfd04-v1";
        public const string Win10RuntimePackId = "p002-hr-runtime-win10-x64-v1";
        public const string Win7RuntimePackId = "p002-hr-runtime-win7-x64-v1";
        public const string DirectmlPackId = "p002-hr-directml-win10-x64-v1";
        public const string ImportFamily = "p002-hr-family";
        private readonly RuntimePackStore store;
        private readonly CatalogSource trust;
        /// <summary>
        /// Guards every mutable field below; progress callbacks from the background task take it
        /// too.
        /// </summary>
        private readonly object gate = new object();
        private Task verification;
        /// <summary>
        /// Captured by each verification run; any increment makes that run's progress and results
        /// be ignored.
        /// </summary>
        private int generation;
        /// <summary>
        /// The last pack identity string a verification was started for; clearing it forces the
        /// next Status call to verify again.
        /// </summary>
        private string identity = "";
        private CancellationTokenSource verificationCancellation;
        private readonly Stopwatch verificationClock = new Stopwatch();
        /// <summary>
        /// Time in milliseconds on verificationClock of the last progress callback; inactivity is
        /// measured from it.
        /// </summary>
        private long lastActivity;
        private bool timedOut;
        private readonly TimeSpan totalTimeout;
        private readonly TimeSpan inactivityTimeout;
        private Dictionary<string, object> status = Missing();

        public static string ParseImportPath(string bodyJson)
        {
            // A UTF-8 filesystem path is well below this bound; this avoids passing an unbounded IPC body to reflection-heavy JSON parsing.
            if (string.IsNullOrWhiteSpace(bodyJson) || bodyJson.Length > 32768) throw new InvalidDataException("请选择已下载的证件照模型包。");
            var request = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(bodyJson);
            // The pattern accepts drive paths like "D:\x" or "D:/x" and UNC paths
            // "\\server\share\…", where the server's first character may not be \, ? or ., which
            // rules out "\\?\" and "\\.\" prefixes. A relative path such as "a.ygybundle" is
            // rejected.
            if (request == null || !request.TryGetValue("bundlePath", out var value) ||
                !(value is string raw) ||
                !Regex.IsMatch(raw, @"^(?:[A-Za-z]:[\\/]|\\\\[^\\?.][^\\]*\\[^\\]+\\)")) {
                throw new InvalidDataException("模型包路径必须是完整的本地文件路径。");
            }
            // Normalization happens before the extension check, so segments like ".." are resolved
            // first.
            var path = Path.GetFullPath(raw);
            if (!string.Equals(Path.GetExtension(path), ".ygybundle", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("请选择证件照模型包（.ygybundle），无需解压。");
            if (!File.Exists(path)) throw new FileNotFoundException("所选模型包不存在或无法读取，请重新选择。");
            return path;
        }

        public static bool IsModelPack(string id) { return id == PackId || id == WeightsPackId || id == Win10RuntimePackId || id == Win7RuntimePackId || id == DirectmlPackId; }

        /// <summary>
        /// Accepts either a single runtime pack whose id is one of the five model pack ids, or the
        /// combined Win10 bundle with no prerequisites and exactly two runtime packs: the Win10
        /// runtime and the weights. No combined bundle is accepted for Win7.
        /// </summary>
        public static void ValidateImport(OfflineBundleInspection inspection)
        {
            if (inspection.Kind == "runtime-pack" && IsModelPack(inspection.BundleId)) return;
            if (inspection.Kind == "foundation-bundle" && inspection.BundleId == "p002-hr-models-win10-x64" &&
                inspection.PrerequisiteCount == 0 && inspection.RuntimePackCount == 2 && inspection.RuntimePackIds.Count == 2 &&
                inspection.RuntimePackIds.Contains(Win10RuntimePackId) && inspection.RuntimePackIds.Contains(WeightsPackId)) return;
            throw new InvalidDataException("请选择证件照 HR 模型包：支持原有运行包、权重包及 Win10/11 模型组合包，不能导入其他软件组件。");
        }

        public static string RuntimePackFor(Version windows)
        {
            // Only Windows 6.1 maps to the Win7 runtime; 6.2, 6.3 and 10 all get the Win10 id.
            return windows.Major == 6 && windows.Minor == 1 ? Win7RuntimePackId : Win10RuntimePackId;
        }

        public OptionalPhotoModel(RuntimePackStore store, CatalogSource trust) : this(store, trust, TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(60)) { }

        /// <summary>
        /// Both timeouts must be positive; the public constructor uses a 5-minute total limit and a
        /// 60-second inactivity limit.
        /// </summary>
        internal OptionalPhotoModel(RuntimePackStore store, CatalogSource trust, TimeSpan totalTimeout, TimeSpan inactivityTimeout)
        {
            if (totalTimeout <= TimeSpan.Zero || inactivityTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(totalTimeout));
            this.store = store; this.trust = trust; this.totalTimeout = totalTimeout; this.inactivityTimeout = inactivityTimeout;
        }
        public static bool Supports(string productKey) { return productKey == "photo-layout-tool" || productKey == "photo-layout-tool-beta"; }

        private static Dictionary<string, object> Missing()
        {
            return new Dictionary<string, object> { ["runtimeReady"] = false, ["busy"] = false, ["progress"] = 0, ["message"] = "尚未安装本地 HR 模型。可在本机处理中付费下载，也可免费拖入已有 .ygybundle 包，等待验签安装完成。本地使用免费，在线模式无需安装模型。" };
        }

        public Dictionary<string, object> Status()
        {
            lock (gate)
            {
                var selectedId = RuntimePackFor(PlatformSystemProfile.Current().WindowsVersion);
                var runtime = store.Read(selectedId);
                var weights = store.Read(WeightsPackId);
                // Either split pack being present selects the split layout; otherwise the legacy
                // single PackId is used. With only the weights installed, state is null and the
                // missing-runtime message is returned.
                var split = runtime != null || weights != null;
                var verifiedPackId = split ? selectedId : PackId;
                var state = split ? runtime : store.Read(PackId);
                if (split && (state == null || weights == null))
                {
                    generation++; identity = ""; status = Missing();
                    status["message"] = state == null ? "模型尚未安装完整：缺少 HR 推理运行包。请在证件照中拖入当前系统的运行包或完整模型组合包。" : "模型尚未安装完整：缺少 HR 模型权重。请在证件照中拖入权重包或完整模型组合包。";
                    return new Dictionary<string, object>(status);
                }
                if (state == null) { generation++; identity = ""; status = Missing(); return new Dictionary<string, object>(status); }
                // DirectML is only considered for the split Win10 layout.
                var graphics = split && selectedId == Win10RuntimePackId ? store.Read(DirectmlPackId) : null;
                // Any change to a manifest hash or an active root of the runtime, weights or
                // graphics pack yields a new id and triggers reverification.
                var id = state.ManifestSha256 + "|" + state.ActiveRoot + "|" + weights?.ManifestSha256 + "|" + weights?.ActiveRoot + "|" + graphics?.ManifestSha256 + "|" + graphics?.ActiveRoot;
                // Timeouts are evaluated only when Status is polled. With the defaults, a poll
                // arriving 60 seconds after the last callback (or after start, since lastActivity
                // is reset to 0) cancels the run. After Invalidate, a new verification cannot
                // start until the old task has completed.
                if (verification?.IsCompleted == false)
                {
                    if (!timedOut && (verificationClock.Elapsed >= totalTimeout || verificationClock.ElapsedMilliseconds - lastActivity >= inactivityTimeout.TotalMilliseconds))
                    {
                        timedOut = true; verificationCancellation?.Cancel();
                        status = new Dictionary<string, object> { ["runtimeReady"] = false, ["busy"] = false, ["progress"] = 0, ["errorCode"] = "MODEL_VERIFY_TIMEOUT", ["message"] = "模型校验超时，已停止等待。请检查模型所在磁盘是否可读取，然后重新检测；无需删除照片或模板。" };
                        PlatformDiagnosticLog.WriteUser("photo-model-verification-timeout", "verify", "photo-model", verifiedPackId);
                    }
                    // A copy is returned so that callers never mutate the shared dictionary.
                    return new Dictionary<string, object>(status);
                }
                // An unchanged identity returns the cached result, including a failure, until the
                // packs change or Invalidate is called.
                if (identity == id) return new Dictionary<string, object>(status);
                identity = id;
                var currentGeneration = generation;
                verificationCancellation?.Dispose();
                // The token also cancels itself after totalTimeout, even if nobody polls.
                verificationCancellation = new CancellationTokenSource(totalTimeout);
                var cancellation = verificationCancellation.Token;
                timedOut = false; lastActivity = 0; verificationClock.Restart();
                status = new Dictionary<string, object> { ["runtimeReady"] = false, ["busy"] = true, ["progress"] = 1, ["message"] = "正在后台校验模型包完整性" };
                verification = Task.Run(() =>
                {
                    try
                    {
                        // The scans run without holding gate; progress callbacks take it briefly.
                        var verified = store.ReadVerified(verifiedPackId, trust, percent => { lock (gate) { if (generation == currentGeneration && !timedOut) { lastActivity = verificationClock.ElapsedMilliseconds; status["progress"] = split ? percent / 2 : percent; } } }, cancellation);
                        if (verified == null || verified.Abi != Abi) throw new InvalidDataException("模型包协议不兼容，请安装对应版本。");
                        var verifiedWeights = split ? store.ReadVerified(WeightsPackId, trust, percent => { lock (gate) { if (generation == currentGeneration && !timedOut) { lastActivity = verificationClock.ElapsedMilliseconds; status["progress"] = 50 + percent / 2; } } }, cancellation) : null;
                        if (split && (verifiedWeights == null || verifiedWeights.Abi != WeightsAbi)) throw new InvalidDataException("模型权重协议不兼容。");
                        // Compares the verified manifests with those read under the lock, catching
                        // a pack that was replaced during the scan.
                        if (verified.ManifestSha256 != state.ManifestSha256 || (split && verifiedWeights.ManifestSha256 != weights.ManifestSha256)) throw new InvalidDataException("校验期间模型包发生变化，请重试。");
                        // The model files come from the weights pack when split, otherwise from
                        // the single legacy pack.
                        var modelRoot = Path.Combine(split ? verifiedWeights.ActiveRoot : verified.ActiveRoot, "models");
                        if (!File.Exists(Path.Combine(modelRoot, "model.safetensors"))) throw new InvalidDataException("模型权重缺失。");
                        var worker = Path.Combine(verified.ActiveRoot, "HrMattingWorker.exe");
                        if (!File.Exists(worker)) throw new InvalidDataException("专用模型包缺少处理程序。");
                        var graphicsRoot = ""; var graphicsIdentity = "";
                        // DirectML enhancement is optional; a failed check leaves it unused. Win7 has no graphics package.
                        if (graphics != null) { try { var verifiedGraphics = store.ReadVerified(DirectmlPackId, trust, percent => { lock (gate) { if (generation == currentGeneration && !timedOut) { lastActivity = verificationClock.ElapsedMilliseconds; status["progress"] = 99; } } }, cancellation); if (verifiedGraphics != null && verifiedGraphics.Version == verified.Version && verifiedGraphics.Abi == "p002-hr-directml-" + verified.Version && verifiedGraphics.ManifestSha256 == graphics.ManifestSha256) { graphicsRoot = verifiedGraphics.ActiveRoot; graphicsIdentity = verifiedGraphics.ManifestSha256; } } catch (InvalidDataException) { } catch (IOException) { } }
                        // A cancellation requested after the last scan becomes a timeout result
                        // instead of a ready status.
                        cancellation.ThrowIfCancellationRequested();
                        lock (gate)
                        {
                            // Stale runs (Invalidate called or timed out) discard their results.
                            if (generation != currentGeneration || timedOut) return;
                            // modelIdentity is the weights manifest when split, otherwise the
                            // runtime manifest.
                            status = new Dictionary<string, object> { ["runtimeReady"] = true, ["busy"] = false, ["progress"] = 100, ["message"] = "HR 专用模型包已就绪，CPU 本地处理", ["workerExecutable"] = worker, ["modelRoot"] = modelRoot, ["packId"] = verifiedPackId, ["version"] = verified.Version, ["modelIdentity"] = verifiedWeights?.ManifestSha256 ?? verified.ManifestSha256, ["runtimeIdentity"] = verified.ManifestSha256, ["directmlRoot"] = graphicsRoot, ["directmlIdentity"] = graphicsIdentity, ["splitPackages"] = split };
                        }
                    }
                    catch (Exception exception)
                    {
                        // Logging happens before the generation check, so stale runs are logged
                        // too.
                        PlatformDiagnosticLog.WriteUser("photo-model-verification-failed", "verify", "photo-model", verifiedPackId, exception);
                        lock (gate)
                        {
                            if (generation != currentGeneration || timedOut) return;
                            // OperationCanceledException covers both a poll-triggered cancel and
                            // the token's own total-timeout expiry.
                            status = new Dictionary<string, object> { ["runtimeReady"] = false, ["busy"] = false, ["progress"] = 0, ["errorCode"] = exception is OperationCanceledException ? "MODEL_VERIFY_TIMEOUT" : "MODEL_VERIFY_FAILED", ["message"] = exception is OperationCanceledException ? "模型校验超时，已停止等待，请重新检测。" : "模型包校验失败或版本不兼容，请重新导入专用模型包" };
                        }
                    }
                });
                return new Dictionary<string, object>(status);
            }
        }

        public void Invalidate()
        {
            lock (gate)
            {
                // Clearing identity makes the next completed-task poll start a fresh verification;
                // busy reports whether the cancelled task is still running.
                generation++; identity = ""; verificationCancellation?.Cancel();
                status = new Dictionary<string, object> { ["runtimeReady"] = false, ["busy"] = verification?.IsCompleted == false, ["progress"] = 0, ["message"] = "等待后台校验模型包" };
            }
        }
    }

    /// <summary>
    /// Holds preference data only, with defaults applied when values are absent.
    /// </summary>
    public sealed class OrganizerPreferences
    {
        public int SchemaVersion { get; set; } = 1;
        public string ReceiveSource { get; set; } = "none";
        public bool Autostart { get; set; } = true;
        public bool QqSettingsAvailable { get; set; } = true;
        public Dictionary<string, object> Settings { get; set; } = new Dictionary<string, object>();
    }
}
