/*
 * Keeps per-product feedback drafts with screenshot attachments on disk and posts them, with
 * optional redacted log tails, as multipart forms to one HTTP endpoint. Drafts live as draft.json
 * plus an attachments folder under a root chosen in the constructor. Load, Save, AddImage and
 * RemoveImage each reload or rewrite that JSON, so callers always work from disk state.
 * SubmitAsync saves first and deletes the product folder only after a well-formed reference number
 * comes back. SubmitAutomaticFailureAsync sends a consent-based install failure report without a
 * draft and never throws, and Diagnostics gathers the bounded log tails both paths attach.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace DalvoLor {
/// <summary>
/// Owns one HttpClient, so instances should be disposed; the serializer and root folder are fixed
/// at construction.
/// </summary>
public sealed class FeedbackService : IDisposable {
    /// <summary>
    /// Single upload target shared by the user submit path and the automatic failure path.
    /// </summary>
    private const string Endpoint = "https://www.feedback-portal.example/api/public/v1/feedback/desktop";
    /// <summary>
    /// Redirects are turned off, so a 3xx answer comes back as a non-success response and fails the
    /// submit instead of being followed.
    /// </summary>
    private readonly HttpClient http;
    private readonly JavaScriptSerializer json;
    /// <summary>
    /// Base folder for drafts and for last-transport-error.txt, which Diagnostics later reads back
    /// from the same root.
    /// </summary>
    private readonly string root;
    public FeedbackService(bool isolated = false) {
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(90) };
        // The 12 MB cap is above the 5 MB report limit and the 6 MB image limit, so large
        // diagnostics and server replies still serialize and parse.
        json = new JavaScriptSerializer { MaxJsonLength = 12 * 1024 * 1024 };
        root = Path.Combine(PlatformLocations.LocalPlatformRoot, "feedback");
        // An isolated instance gets a fresh GUID folder, so its drafts and transport error file
        // never mix with the shared feedback folder or other isolated instances.
        if (isolated) root = Path.Combine(PlatformLocations.LocalPlatformRoot, "feedback-product-drafts", Guid.NewGuid().ToString("N"));
    }
    /// <summary>
    /// Never throws for a missing or unreadable draft: both cases yield an empty draft with
    /// diagnostics switched on.
    /// </summary>
    public FeedbackDraft Load(string productKey) {
        string path = DraftPath(productKey);
        if (!File.Exists(path)) return new FeedbackDraft { ProductKey = SafeKey(productKey), IncludeDiagnostics = true };
        try {
            // A null result or a parse failure both fall back to a fresh draft, and the stored
            // ProductKey is replaced with the sanitized argument so a file cannot redirect later
            // paths.
            FeedbackDraft value = json.Deserialize<FeedbackDraft>(File.ReadAllText(path, Encoding.UTF8)) ?? new FeedbackDraft();
            value.ProductKey = SafeKey(productKey);
            if (value.Attachments == null) value.Attachments = new List<FeedbackAttachmentDraft>();
            return value;
        } catch { return new FeedbackDraft { ProductKey = SafeKey(productKey), IncludeDiagnostics = true }; }
    }
    /// <summary>
    /// Normalizes the draft in place before writing and returns the same object; every mutating
    /// method ends here.
    /// </summary>
    public FeedbackDraft Save(FeedbackDraft draft) {
        draft.ProductKey = SafeKey(draft.ProductKey);
        string description = (draft.Description ?? "").Trim();
        // Description is trimmed and silently cut to 4000 characters, e.g. 4500 characters become
        // the first 4000.
        draft.Description = description.Length > 4000 ? description.Substring(0, 4000) : description;
        draft.Contact = (draft.Contact ?? "").Trim();
        // Unlike the description, an over-long contact (over 120 characters after trimming) is
        // rejected rather than truncated, and nothing is written.
        if (draft.Contact.Length > 120) throw new InvalidOperationException("联系方式不能超过 120 字。");
        Directory.CreateDirectory(ProductRoot(draft.ProductKey));
        // Writes UTF-8 without a byte order mark, replacing any earlier draft.json for the
        // product.
        File.WriteAllText(DraftPath(draft.ProductKey), json.Serialize(draft), new UTF8Encoding(false));
        return draft;
    }
    /// <summary>
    /// Accepts a base64 data URL, stores the decoded bytes as &lt;id&gt;&lt;ext&gt; in the
    /// attachments folder, and records the entry in the draft.
    /// </summary>
    public FeedbackDraft AddImage(string productKey, string name, string dataUrl, string inputId = "") {
        FeedbackDraft draft = Load(productKey);
        string value = dataUrl ?? "";
        int comma = value.IndexOf(',');
        // The comma must sit after at least one character; e.g. "data:image/png;base64,AAAA" has
        // its comma at index 21 and passes.
        if (comma < 1 || !value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("图片内容无效。");
        string header = value.Substring(0, comma).ToLowerInvariant();
        // Only the header before the comma picks the type; anything other than png, webp or jpeg
        // leaves the extension empty and is refused below.
        string extension = header.Contains("image/png") ? ".png" : header.Contains("image/webp") ? ".webp" : header.Contains("image/jpeg") ? ".jpg" : "";
        if (extension.Length == 0 || !header.Contains(";base64")) throw new InvalidDataException("只支持 PNG、JPEG 或 WebP 图片。");
        // Invalid base64 lets FormatException escape; the size check then rejects empty payloads
        // and anything over 6 MB.
        byte[] bytes = Convert.FromBase64String(value.Substring(comma + 1));
        if (bytes.Length < 1 || bytes.Length > 6 * 1024 * 1024) throw new InvalidDataException("单张图片不能超过 6 MB。");
        // A caller-supplied id must be a 32-hex-digit GUID in "N" form, which also keeps it usable
        // as a file name.
        if (inputId.Length != 0 && !Guid.TryParseExact(inputId, "N", out _)) throw new InvalidDataException("截图编号无效。");
        string id = inputId.Length == 0 ? Guid.NewGuid().ToString("N") : inputId;
        // Re-adding an existing id is treated as a retry: identical stored bytes return the draft
        // unchanged, while different or unreadable content is an error.
        FeedbackAttachmentDraft duplicate = draft.Attachments.FirstOrDefault(item => item.Id == id);
        if (duplicate != null) {
            string duplicatePath = NativePreviewPath(productKey, duplicate);
            if (duplicatePath.Length == 0 || !File.ReadAllBytes(duplicatePath).SequenceEqual(bytes)) throw new InvalidDataException("截图编号与内容不一致。");
            return draft;
        }
        // The six-image limit is checked after the retry branch, so resending an already-stored
        // image still succeeds on a full draft.
        if (draft.Attachments.Count >= 6) throw new InvalidOperationException("最多添加 6 张图片。");
        Directory.CreateDirectory(AttachmentRoot(draft.ProductKey));
        string fileName = id + extension;
        File.WriteAllBytes(Path.Combine(AttachmentRoot(draft.ProductKey), fileName), bytes);
        // The display name keeps only the file-name part of the given name; the stored file name
        // is always id plus extension.
        draft.Attachments.Add(new FeedbackAttachmentDraft { Id = id, Name = SafeName(name, extension), FileName = fileName, MimeType = Mime(extension) });
        return Save(draft);
    }
    /// <summary>
    /// An unknown id is not an error; the draft is still re-saved and returned.
    /// </summary>
    public FeedbackDraft RemoveImage(string productKey, string id) {
        FeedbackDraft draft = Load(productKey);
        FeedbackAttachmentDraft item = draft.Attachments.FirstOrDefault(value => string.Equals(value.Id, id, StringComparison.Ordinal));
        if (item != null) {
            // Path.GetFileName strips any directory part recorded in the draft before the file is
            // deleted.
            string path = Path.Combine(AttachmentRoot(draft.ProductKey), Path.GetFileName(item.FileName));
            if (File.Exists(path)) File.Delete(path);
            draft.Attachments.Remove(item);
        }
        return Save(draft);
    }
    /// <summary>
    /// Returns an empty string when the file is gone; otherwise the MIME type comes from the draft
    /// entry, not from the file bytes.
    /// </summary>
    public string PreviewDataUrl(string productKey, FeedbackAttachmentDraft item) {
        string path = Path.Combine(AttachmentRoot(productKey), Path.GetFileName(item.FileName));
        if (!File.Exists(path)) return "";
        return "data:" + item.MimeType + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
    }
    /// <summary>
    /// Returns the on-disk path only when the id, file name and extension all look like AddImage
    /// output and no part of the path is a reparse point; otherwise returns "".
    /// </summary>
    public string NativePreviewPath(string productKey, FeedbackAttachmentDraft item) {
        Guid guid;
        // Rejects ids that are not "N" GUIDs, file names containing directory parts, and
        // extensions outside .jpg, .png and .webp, compared case-insensitively.
        if (!Guid.TryParseExact(item.Id, "N", out guid) || Path.GetFileName(item.FileName) != item.FileName || !new[] { ".jpg", ".png", ".webp" }.Contains(Path.GetExtension(item.FileName).ToLowerInvariant())) return "";
        string path = Path.Combine(AttachmentRoot(productKey), item.FileName);
        // Walks from the file through each parent directory up to the drive root, refusing the
        // path if any existing element is a symbolic link or junction.
        for (FileSystemInfo current = new FileInfo(path); current != null; current = current is FileInfo ? ((FileInfo)current).Directory : ((DirectoryInfo)current).Parent) if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) return "";
        return File.Exists(path) ? path : "";
    }
    /// <summary>
    /// Returns the server's reference number; on any failure before that point the draft and
    /// screenshots stay on disk for another attempt.
    /// </summary>
    public async Task<string> SubmitAsync(FeedbackDraft draft, string productName, string appVersion, AccountSession account, CancellationToken cancellationToken) {
        // Saving first persists the trimmed, length-limited text and enforces the contact limit
        // before the empty-description check and the upload.
        Save(draft);
        if (string.IsNullOrWhiteSpace(draft.Description)) throw new InvalidOperationException("请先填写问题描述。");
        using (MultipartFormDataContent form = new MultipartFormDataContent()) {
            Add(form, "productKey", draft.ProductKey);
            Add(form, "productName", productName);
            Add(form, "appVersion", appVersion);
            // Local verification wins over online test; if neither flag is set the channel is
            // "stable".
            Add(form, "channel", PlatformRuntimeIdentity.IsLocalVerification ? "local" : PlatformRuntimeIdentity.IsOnlineTest ? "test" : "stable");
            Add(form, "accountId", account.Account.Id);
            // The display name is the first non-blank of the three account fields, falling back to
            // a fixed default label.
            Add(form, "accountName", First(account.Account.Name, account.Account.QqNickname, account.Account.Username));
            Add(form, "clientInstanceId", ClientInstanceId());
            Add(form, "description", draft.Description);
            Add(form, "contact", draft.Contact);
            // The diagnostics JSON is reparsed into a dictionary so the draft's AiContext can be
            // merged in as an extra top-level key before re-serializing.
            if (draft.IncludeDiagnostics) {
                Dictionary<string, object> diagnostics = Parse(Diagnostics(productName, appVersion));
                if (draft.AiContext != null) diagnostics["aiContext"] = draft.AiContext;
                byte[] diagnosticBytes = Encoding.UTF8.GetBytes(json.Serialize(diagnostics));
                Add(form, "diagnosticSummary", productName + " v" + appVersion + " · " + Environment.OSVersion.ToString());
                ByteArrayContent diagnosticsContent = new ByteArrayContent(diagnosticBytes);
                diagnosticsContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                form.Add(diagnosticsContent, "diagnostics", "diagnostics.json");
            }
            // At most six images are sent, and entries whose files have vanished are skipped
            // without error.
            foreach (FeedbackAttachmentDraft item in draft.Attachments.Take(6)) {
                string path = Path.Combine(AttachmentRoot(draft.ProductKey), Path.GetFileName(item.FileName));
                if (!File.Exists(path)) continue;
                ByteArrayContent content = new ByteArrayContent(File.ReadAllBytes(path));
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(item.MimeType);
                form.Add(content, "images", item.Name);
            }
            // SendFeedbackAsync turns transport failures and HttpClient timeouts into messages
            // that say the draft was kept.
            using (HttpResponseMessage response = await SendFeedbackAsync(form, cancellationToken).ConfigureAwait(false)) {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Dictionary<string, object> data = Parse(body);
                object envelope;
                // Replies may wrap their fields in a "data" object; when present it replaces the
                // outer dictionary for the lookups below.
                if (data.TryGetValue("data", out envelope) && envelope is Dictionary<string, object>) data = (Dictionary<string, object>)envelope;
                // On an error status the server's "message" is shown if present, otherwise a
                // generic retry message; an unparseable body just yields the generic text.
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException(Read(data, "message", "反馈提交失败，请稍后重试。"));
                string referenceNo = Read(data, "referenceNo", "");
                // The reference must be exactly "FB-", 14 digits, "-", and 6 uppercase hex digits,
                // matched against the whole string.
                if (!Regex.IsMatch(referenceNo, @"\AFB-\d{14}-[A-F0-9]{6}\z")) throw new InvalidDataException("未收到有效反馈回执，草稿已保留。请稍后重试或联系管理员核对。");
                // The product folder, draft and attachments are deleted only after a valid
                // reference, so a success reply without one keeps the draft.
                Clear(draft.ProductKey);
                return referenceNo;
            }
        }
    }
    /// <summary>
    /// Best-effort report for a failed product operation: any exception, timeout or bad reply
    /// yields an empty string instead of throwing.
    /// </summary>
    public async Task<string> SubmitAutomaticFailureAsync(SoftwareProduct product, string operation, Exception error, CancellationToken cancellationToken) {
        try {
            ErrorDiagnostic diagnostic = ErrorDiagnostic.From(error, "INSTALL", operation, "platform-lifecycle");
            Dictionary<string, object> data = Parse(Diagnostics(product.Name, product.Version));
            data["automaticFailure"] = diagnostic;
            data["operation"] = operation;
            try {
                // Log collection failing does not stop the report; the status key records only the
                // exception type name.
                data["installationLogFiles"] = InstallationFailureLogExporter.CollectForUpload(product.ProductKey, typeof(FeedbackService).Assembly.GetName().Version?.ToString() ?? "", diagnostic);
                data["installationLogStatus"] = "desktop-snapshot-included";
            } catch (Exception archiveError) { data["installationLogStatus"] = "capture-failed:" + archiveError.GetType().Name; }
            data["notice"] = "客户已明确同意发送；仅包含脱敏诊断和固定日志尾部，不包含照片、账号密码或客户文件。";
            using (MultipartFormDataContent form = new MultipartFormDataContent()) {
                Add(form, "productKey", SafeKey(product.ProductKey));
                Add(form, "productName", product.Name);
                Add(form, "appVersion", string.IsNullOrWhiteSpace(product.Version) ? "unknown" : product.Version);
                Add(form, "channel", PlatformRuntimeIdentity.IsLocalVerification ? "local" : PlatformRuntimeIdentity.IsOnlineTest ? "test" : "stable");
                Add(form, "clientInstanceId", ClientInstanceId());
                Add(form, "description", "客户同意发送：" + product.Name + " " + operation + "失败；" + ErrorDiagnostic.Clean(error.Message, 8192));
                Add(form, "diagnosticSummary", product.Name + " " + operation + "失败 · " + diagnostic.code);
                // May throw when the report stays above 5 MB even after trimming, which the outer
                // catch turns into "".
                ByteArrayContent diagnosticsContent = new ByteArrayContent(EncodeAutomaticReport(data));
                diagnosticsContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                form.Add(diagnosticsContent, "diagnostics", "automatic-install-failure.json");
                // The linked source ends the request after 60 seconds or when the caller cancels,
                // whichever comes first.
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                    timeout.CancelAfter(TimeSpan.FromSeconds(60));
                    using (HttpResponseMessage response = await http.PostAsync(Endpoint, form, timeout.Token).ConfigureAwait(false)) {
                        // This path goes straight to the HttpClient, so failures here leave no
                        // transport error file behind.
                        if (!response.IsSuccessStatusCode) return "";
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        Dictionary<string, object> parsed = Parse(body);
                        object envelope;
                        if (parsed.TryGetValue("data", out envelope) && envelope is Dictionary<string, object>) parsed = (Dictionary<string, object>)envelope;
                        string reference = Read(parsed, "referenceNo", "");
                        return Regex.IsMatch(reference, @"\AFB-\d{14}-[A-F0-9]{6}\z") ? reference : "";
                    }
                }
            }
        } catch { return ""; }
    }
    /// <summary>
    /// Shrinks the report in up to three steps to fit 5 MB: the full serialization, then without
    /// the "logs" tails, then with each installation log file cut to its last 8192 characters.
    /// </summary>
    internal byte[] EncodeAutomaticReport(Dictionary<string, object> data) {
        const int limit = 5 * 1024 * 1024;
        byte[] encoded = Encoding.UTF8.GetBytes(json.Serialize(data));
        if (encoded.Length <= limit) return encoded;
        // Removing "logs" drops the tails Diagnostics added; the status key records why they are
        // absent.
        data.Remove("logs");
        data["installationLogStatus"] = "included-duplicate-tails-omitted";
        encoded = Encoding.UTF8.GetBytes(json.Serialize(data));
        if (encoded.Length <= limit) return encoded;
        object value;
        // The per-file cut only applies when the stored value is a Dictionary<string, string>; any
        // other shape skips straight to the final size check.
        if (data.TryGetValue("installationLogFiles", out value)) {
            Dictionary<string, string> files = value as Dictionary<string, string>;
            if (files != null) {
                List<string> truncated = new List<string>();
                // Keeps the end of each long file, e.g. a 20000-character log becomes its last
                // 8192 characters and its key is listed in uploadTruncatedFiles.
                foreach (string key in files.Keys.ToArray()) if (files[key].Length > 8192) { files[key] = files[key].Substring(files[key].Length - 8192); truncated.Add(key); }
                data["uploadTruncatedFiles"] = truncated;
                data["installationLogStatus"] = "upload-size-limited-desktop-retains-full-snapshot";
            }
        }
        encoded = Encoding.UTF8.GetBytes(json.Serialize(data));
        // When even the trimmed report is too large, the caller gets InvalidDataException.
        if (encoded.Length > limit) throw new InvalidDataException("安装诊断超过上传大小限制，桌面日志已保留。");
        return encoded;
    }
    /// <summary>
    /// Used only by SubmitAsync; wraps the POST so each failure type reaches the user as a message
    /// saying the draft was kept.
    /// </summary>
    private async Task<HttpResponseMessage> SendFeedbackAsync(HttpContent form, CancellationToken cancellationToken) {
        try {
            return await http.PostAsync(Endpoint, form, cancellationToken).ConfigureAwait(false);
        } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
            throw new TimeoutException("反馈上传超时，草稿已保留。请检查网络后重试；如已收到回执，请勿重复提交。");
        } catch (HttpRequestException error) {
            Exception inner = error.GetBaseException();
            string detail = inner is System.Net.WebException ? ((System.Net.WebException)inner).Status.ToString() : inner.GetType().Name;
            Directory.CreateDirectory(root);
            // Overwrites a single-line record of the most recent transport failure, which
            // Diagnostics attaches as "feedback-transport".
            File.WriteAllText(Path.Combine(root, "last-transport-error.txt"), DateTimeOffset.Now.ToString("O") + " " + detail + " HRESULT=" + inner.HResult.ToString("X8"), Encoding.UTF8);
            throw new InvalidOperationException("无法连接阿里反馈服务（" + detail + "）。请检查网络代理、系统时间及 HTTPS 连接；草稿和截图已保留。", error);
        }
    }
    /// <summary>
    /// Deletes the whole product folder recursively, removing draft.json and all attachments
    /// together.
    /// </summary>
    public void Clear(string productKey) {
        string folder = ProductRoot(productKey);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
    /// <summary>
    /// Builds a JSON string with environment details and redacted tails of a fixed set of log
    /// files, plus a status per file key.
    /// </summary>
    public string Diagnostics(string productName, string version) {
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Dictionary<string, string> logs = new Dictionary<string, string>(), statuses = new Dictionary<string, string>();
        List<string> unavailable = new List<string>();
        var candidates = new Dictionary<string, string> {
            { "photo-runtime-events", Path.Combine(roaming, @"DalvoLor\ManagedProducts\photo-layout-tool\diagnostics\runtime-events.jsonl") },
            { "photo-inference-runtime", Path.Combine(roaming, @"DalvoLor\ManagedProducts\photo-layout-tool\diagnostics\inference-runtime.json") },
            { "photo-beta-runtime-events", Path.Combine(roaming, @"DalvoLor\ManagedProducts\photo-layout-tool-beta\diagnostics\runtime-events.jsonl") },
            { "platform-runtime-events", Path.Combine(PlatformLocations.LocalPlatformRoot, @"diagnostics\runtime-events.jsonl") },
            { "platform-maintenance-events", Path.Combine(PlatformLocations.MachineDiagnosticsRoot, "maintenance-events.jsonl") },
            { "print-platform-access", Path.Combine(local, @"DalvoLor\PrintAssistant-Beta\logs\platform-access.jsonl") },
            { "organizer-channel", Path.Combine(local, @"OrganizerStandalone\channel.log") },
            { "organizer-diagnostic", Path.Combine(local, @"OrganizerStandalone\diagnostic.log") },
            { "photo-launcher", Path.Combine(local, @"DalvoLor\ManagedProducts\photo-layout-tool\launcher\launcher.log") },
            { "photo-bridge-bootstrap", Path.Combine(local, @"DalvoLor\PhotoLayoutTool-TauriPreview\logs\bridge-bootstrap.json") },
            { "photo-startup", Path.Combine(local, @"DalvoLor\PhotoLayoutTool-TauriPreview\logs\startup.jsonl") },
            { "photo-ui-error", Path.Combine(local, @"DalvoLor\PhotoLayoutTool-TauriPreview\logs\ui-runtime-error.json") },
            { "photo-rpc", Path.Combine(local, @"DalvoLor\PhotoLayoutTool-TauriPreview\logs\bridge-rpc-last.json") },
            { "photo-drag", Path.Combine(local, @"DalvoLor\PhotoLayoutTool-TauriPreview\logs\native-drag-drop-last.json") },
            { "platform-photo-launch", Path.Combine(PlatformLocations.LocalPlatformRoot, "startup-photo-layout-tool.log") },
            { "platform-webview-failure", Path.Combine(PlatformLocations.LocalPlatformRoot, @"diagnostics\webview-failure.txt") },
            { "photo-beta-bridge-bootstrap", Path.Combine(local, @"DalvoLor\PhotoLayoutTool-TauriBeta\logs\bridge-bootstrap.json") },
            { "photo-beta-startup", Path.Combine(local, @"DalvoLor\PhotoLayoutTool-TauriBeta\logs\startup.jsonl") },
            { "photo-beta-ui-error", Path.Combine(local, @"DalvoLor\PhotoLayoutTool-TauriBeta\logs\ui-runtime-error.json") },
            { "photo-beta-rpc", Path.Combine(local, @"DalvoLor\PhotoLayoutTool-TauriBeta\logs\bridge-rpc-last.json") },
            { "photo-beta-drag", Path.Combine(local, @"DalvoLor\PhotoLayoutTool-TauriBeta\logs\native-drag-drop-last.json") },
            { "feedback-transport", Path.Combine(root, "last-transport-error.txt") }
        };
        // Each known product except the platform entry contributes its startup log, later limited
        // to a 16 KB tail.
        foreach (string product in RuntimeLogBundle.Products.Keys.Where(item => item != "dalvolor-platform")) candidates["platform-startup-" + product] = Path.Combine(PlatformLocations.LocalPlatformRoot, "startup-" + product + ".log");
        string errorRoot = Path.Combine(local, @"DalvoLor\diagnostics\errors");
        // Adds the ten most recently written JSON error files; if listing the folder fails, only
        // "unified-errors" is marked unavailable.
        try { if (Directory.Exists(errorRoot)) foreach (FileInfo entry in new DirectoryInfo(errorRoot).GetFiles("*.json").OrderByDescending(item => item.LastWriteTimeUtc).Take(10)) candidates["unified-error-" + Path.GetFileNameWithoutExtension(entry.Name)] = entry.FullName; } catch { unavailable.Add("unified-errors"); }
        foreach (KeyValuePair<string, string> kv in candidates) {
            // In local verification mode every photo-, print- and organizer- key is skipped and
            // gets neither a status nor an unavailable entry.
            if (PlatformRuntimeIdentity.IsLocalVerification && (kv.Key.StartsWith("photo-", StringComparison.Ordinal) || kv.Key.StartsWith("print-", StringComparison.Ordinal) || kv.Key.StartsWith("organizer-", StringComparison.Ordinal))) continue;
            // Startup logs are capped at 16 KB each; every other file at 64 KB.
            int limit = kv.Key.StartsWith("platform-startup-", StringComparison.Ordinal) ? 16 * 1024 : 64 * 1024;
            string status;
            string value = TailStatus(kv.Value, limit, out status);
            statuses[kv.Key] = status;
            // Non-empty tails are stored cleaned: unified error files through
            // ErrorDiagnostic.Clean at 8192, the rest through Redact; empty results go to
            // unavailable alongside their status.
            if (value.Length > 0) logs[kv.Key] = kv.Key.StartsWith("unified-error-", StringComparison.Ordinal) ? ErrorDiagnostic.Clean(value, 8192) : Redact(value); else unavailable.Add(kv.Key);
        }
        // The anonymous object serializes with its property names as keys, giving the top-level
        // "logs" entry that EncodeAutomaticReport may remove.
        return json.Serialize(new {
            schema = 1, product = productName, productVersion = version, desktopVersion = typeof(FeedbackService).Assembly.GetName().Version?.ToString() ?? "",
            windows = Environment.OSVersion.ToString(), osx64 = Environment.Is64BitOperatingSystem, processx64 = Environment.Is64BitProcess,
            runtime = Environment.Version.ToString(), webView2 = WebViewVersion(), generatedAt = DateTimeOffset.Now.ToString("O"), logs, unavailable, statuses,
            notice = "仅导出固定诊断文件的有限尾部；unavailable 表示缺失、空文件或无法读取，不代表运行正常。未打包照片和账号配置。"
        });
    }
    /// <summary>
    /// Same read as TailStatus with the status discarded.
    /// </summary>
    internal static string Tail(string path, int limit) {
        string _;
        return TailStatus(path, limit, out _);
    }
    /// <summary>
    /// Reads up to the last limit bytes as UTF-8 text and reports one of ok, empty, truncated,
    /// no_complete_record, path_rejected, missing, access_denied or read_failed.
    /// </summary>
    internal static string TailStatus(string path, int limit, out string status) {
        try {
            status = "ok";
            // Checks the file and every ancestor up to the root; GetAttributes on a missing
            // element throws, which the catch blocks map to "missing".
            for (string current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) { status = "path_rejected"; return ""; }
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                if (stream.Length == 0) { status = "empty"; return ""; }
                bool truncated = stream.Length > limit;
                // For a 100 KB file and a 64 KB limit, reading starts 65536 bytes before the end;
                // shorter files are read from the start.
                if (truncated) stream.Seek(-limit, SeekOrigin.End);
                byte[] bytes = new byte[limit];
                int read = stream.Read(bytes, 0, bytes.Length);
                string text = Encoding.UTF8.GetString(bytes, 0, read);
                // A cut tail may start mid-record, so text up to the first newline is dropped; a
                // tail with no newline becomes empty and is reported as no_complete_record.
                if (truncated) { int newline = text.IndexOf('\n'); text = newline < 0 ? "" : text.Substring(newline + 1); }
                if (truncated) status = text.Length == 0 ? "no_complete_record" : "truncated";
                return text;
            }
        } catch (FileNotFoundException) { status = "missing"; return ""; }
        catch (DirectoryNotFoundException) { status = "missing"; return ""; }
        catch (UnauthorizedAccessException) { status = "access_denied"; return ""; }
        catch (IOException) { status = "read_failed"; return ""; }
    }
    /// <summary>
    /// Reports "unavailable" when the WebView2 runtime query throws.
    /// </summary>
    private static string WebViewVersion() { try { return CoreWebView2Environment.GetAvailableBrowserVersionString(null); } catch { return "unavailable"; } }
    /// <summary>
    /// Applies the replacements in a fixed order: bearer tokens, values of secret-like keys, URLs,
    /// drive-letter paths, email addresses, then the user profile folder.
    /// </summary>
    internal static string Redact(string value) {
        value = Regex.Replace(value, @"(?i)Bearer\s+[A-Za-z0-9._~+/=-]+", "Bearer [redacted]");
        // Any key whose name contains token, password, secret, installProof, authorization, cookie
        // or api key keeps its name; e.g. "password":"abc" becomes "password":"[redacted]".
        value = Regex.Replace(value, @"(?i)([""']?[\w-]*(?:token|password|secret|installProof|authorization|cookie|api[_-]?key)[\w-]*[""']?\s*[:=]\s*)(?:""(?:\\.|[^""\\])*""|'(?:\\.|[^'\\])*'|[^\s,}]+)", "$1\"[redacted]\"");
        value = Regex.Replace(value, @"(?i)https?://[^\s""<>]+", "[url]");
        // Runs from a drive letter to the next quote, angle bracket or line end, so the rest of
        // the line after a path is also replaced.
        value = Regex.Replace(value, @"[A-Za-z]:[\\/][^""\r\n<>]*", "[path]");
        value = Regex.Replace(value, @"[\w.+-]+@[\w.-]+\.[A-Za-z]{2,}", "[email]");
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Replaces the profile folder both as written and with doubled backslashes, covering
        // JSON-escaped paths.
        return string.IsNullOrEmpty(home) ? value : value.Replace(home, "%USERPROFILE%").Replace(home.Replace(@"\", @"\\"), "%USERPROFILE%");
    }
    /// <summary>
    /// Reuses one GUID stored under the platform root, shared by every instance including isolated
    /// ones; the first call creates and writes it.
    /// </summary>
    private string ClientInstanceId() {
        string file = Path.Combine(PlatformLocations.LocalPlatformRoot, "client-instance.id");
        Directory.CreateDirectory(PlatformLocations.LocalPlatformRoot);
        if (File.Exists(file)) return File.ReadAllText(file, Encoding.UTF8).Trim();
        string id = Guid.NewGuid().ToString("N"); File.WriteAllText(file, id, new UTF8Encoding(false)); return id;
    }
    /// <summary>
    /// Bad or null JSON yields an empty dictionary, so callers only see missing keys.
    /// </summary>
    private Dictionary<string, object> Parse(string text) {
        try { return json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>(); } catch { return new Dictionary<string, object>(); }
    }
    /// <summary>
    /// Values are turned into text with Convert.ToString, so numbers or booleans from the reply
    /// also come back as strings.
    /// </summary>
    private static string Read(Dictionary<string, object> value, string key, string fallback) { object raw; return value.TryGetValue(key, out raw) ? Convert.ToString(raw) ?? fallback : fallback; }
    private static void Add(MultipartFormDataContent form, string key, string value) { form.Add(new StringContent(value ?? "", Encoding.UTF8), key); }
    /// <summary>
    /// Used for the account name; all-blank input gives the fixed default label.
    /// </summary>
    private static string First(params string[] values) { return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "平台用户"; }
    private static string SafeKey(string value) { return PlatformStateStore.SafeProductKey(value); }
    private string ProductRoot(string key) { return Path.Combine(root, SafeKey(key)); }
    private string DraftPath(string key) { return Path.Combine(ProductRoot(key), "draft.json"); }
    private string AttachmentRoot(string key) { return Path.Combine(ProductRoot(key), "attachments"); }
    private static string Mime(string extension) { return extension == ".png" ? "image/png" : extension == ".webp" ? "image/webp" : "image/jpeg"; }
    /// <summary>
    /// Only the file-name part of the given name is kept; a blank result becomes a default label
    /// plus the image extension.
    /// </summary>
    private static string SafeName(string name, string extension) { string value = Path.GetFileName(name ?? ""); return string.IsNullOrWhiteSpace(value) ? "截图" + extension : value; }
    /// <summary>
    /// Only the HttpClient is released; files on disk are left as they are.
    /// </summary>
    public void Dispose() { http.Dispose(); }
}
}
