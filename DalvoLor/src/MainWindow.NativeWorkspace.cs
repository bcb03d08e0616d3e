/*
 * Services requests from the native workspace window: CDR converter import, status and conversion,
 * feedback drafts, font window sessions, and organizer calls, plus opening the workspace itself.
 * Handlers capture the current account or session before awaiting and check it again afterward, so
 * a reply that arrives after a switch is dropped instead of touching the new workspace.
 * Long-running handlers bump activeWebOperations and decrement it in finally. Font commands follow
 * a fixed order: "open" reserves one window slot, sequenced commands run in the background and
 * store serialized replies in nativeFontResults, and the client then reads and releases them.
 * "close" retires the slot and starts core cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DalvoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Handles three paths. "import" only queues files, "status" opens the runtime and checks
        /// readiness, and any other operation converts the whole queue. After every await,
        /// IsCurrentWorkspace(owner) is checked so results from a stale workspace are discarded.
        /// Errors end up in converterMessage rather than propagating.
        /// </summary>
        private async Task RunNativeConverterAsync(
            string owner,
            string token,
            string operation,
            Dictionary<string, object> message,
            ProductViewState view)
        {
            // Balanced by the decrement in finally, so early returns and exceptions leave the
            // counter correct.
            Interlocked.Increment(ref activeWebOperations);
            var started = System.Diagnostics.Stopwatch.StartNew();
            // Set after the "start" usage record and cleared after "finish". If anything throws in
            // between, finally writes a failure "finish" so each start gets one finish.
            bool telemetry = false;
            // Shared by the start and finish usage records so they can be paired.
            string operationId = Guid.NewGuid().ToString("N");
            try
            {
                if (operation == "import")
                {
                    // message["paths"] must be an enumerable of strings. Any other element type
                    // fails the cast and is reported through the catch.
                    string[] paths = ((System.Collections.IEnumerable)message["paths"]).Cast<string>().ToArray();
                    var paired = await Task.Run(() => NativeConverterModel.Import(paths, lifetime.Token));
                    if (!IsCurrentWorkspace(owner)) return;
                    // Compares paths ignoring case against the existing queue, then Take limits
                    // the total to MaximumFiles. With 9,990 queued and 25 new paths, 10 are
                    // accepted, the queue reaches the cap, and the batch hint is appended.
                    var known = new HashSet<string>(converterFiles.Select(f => (string)f["path"]), StringComparer.OrdinalIgnoreCase);
                    var accepted = paired.Where(f => !known.Contains((string)f["path"]))
                        .Take(NativeConverterModel.MaximumFiles - converterFiles.Count).ToList();
                    converterFiles.AddRange(accepted);
                    converterMessage = string.Format(CultureInfo.CurrentCulture, "已加入 {0} 个 CDR 文件", accepted.Count)
                        + (converterFiles.Count == NativeConverterModel.MaximumFiles ? "，队列上限 10000 个，请分批转换。" : "。");
                    return;
                }
                // A null installed state means the converter is not installed. This same state is
                // compared again just before converting.
                var installed = new PlatformStateStore(null).Read("cdr-version-converter")
                    ?? throw new IOException("转换器尚未安装。");
                // ReleasePolicySnapshot.Require yields a file path, and that file's text is the
                // product envelope passed to CdrRuntime.Open.
                var releaseView = view.CatalogSnapshot ?? throw new InvalidDataException("请先刷新软件列表。");
                string productEnvelope = File.ReadAllText(
                    ReleasePolicySnapshot.Require(releaseView, view.Product));
                // catalog-source.json is read from the application base directory, not the working
                // directory.
                var trust = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<CatalogSource>(
                    File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog-source.json")));
                // The runtime is disposed when this block exits. Because warmupLimit is linked to
                // lifetime, app shutdown also cancels the status call.
                using (CdrRuntime runtime = await Task.Run(() => CdrRuntime.Open(productEnvelope, trust, installed)))
                using (var warmupLimit = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                {
                    // The 30-second cap applies only to the status call. The next line disarms the
                    // timer, and the later convert call uses lifetime.Token, so it has no cap.
                    warmupLimit.CancelAfter(TimeSpan.FromSeconds(30));
                    Dictionary<string, object> status = await runtime.CallAsync("status", new { }, warmupLimit.Token);
                    warmupLimit.CancelAfter(Timeout.InfiniteTimeSpan);
                    if (!IsCurrentWorkspace(owner)) return;
                    // Readiness needs authorizationMode "production" and a boxed boolean true.
                    // object.Equals fails for "true" or 1, so those count as not ready.
                    if (NativeConverterModel.Text(status, "authorizationMode") != "production"
                        || !status.TryGetValue("authorizationReady", out object ticketReady)
                        || !object.Equals(ticketReady, true))
                        throw new InvalidDataException("转换核心授权配置无效，请修复转换器。");
                    if (!status.TryGetValue("nativeCoreReady", out object engineReady) || !object.Equals(engineReady, true))
                        throw new InvalidDataException("转换核心自检未通过，请修复转换器。");
                    // Set before the operation split, so both status and convert refresh the
                    // engine label.
                    converterEngine = "就绪 · " + NativeConverterModel.Text(status, "resourceVersion");
                    if (operation == "status")
                    {
                        converterMessage = "选择版本后，添加文件开始转换";
                        return;
                    }
                    // Requests an access ticket tied to the installed version that opened the
                    // runtime.
                    SessionBrokerResponse access = await sessionBroker.ReadProductAccessAsync(
                        "cdr-version-converter", installed.Version, lifetime.Token);
                    if (!IsCurrentWorkspace(owner)) return;
                    // The ticket must be non-empty, and its ticketKeyId must equal the runtime's
                    // authorizationKeyId. If status lacks that key, the indexer throws
                    // KeyNotFoundException, which is handled by the catch.
                    if (!access.Ok || access.Ticket.Length == 0
                        || !access.Payload.TryGetValue(
                            "ticketKeyId", out object ticketKey)
                        || !object.Equals(ticketKey, status["authorizationKeyId"]))
                        throw new UnauthorizedAccessException(
                            access.Message.Length > 0 ? access.Message : "转换授权暂未就绪，请稍后重试。");
                    // Re-checks after the awaits that the product is still openable. With a null
                    // catalog, the null-conditional Count comparison is false, so a missing
                    // catalog does not block here.
                    if (!productStates.TryGetValue("cdr-version-converter", out ProductViewState current)
                        || !CanOpen(current) || catalog?.PlatformUpgradeRequirements.Count > 0)
                        throw new InvalidOperationException("软件版本已改变，请先更新。");
                    // Re-reads the install state and compares it with the one used to open the
                    // runtime. An uninstall or replacement during the awaits therefore stops the
                    // conversion.
                    ProcessPluginContract.ValidateUnchangedLaunch(
                        installed,
                        new PlatformStateStore(null).Read("cdr-version-converter")
                            ?? throw new IOException("转换器已卸载。"));
                    // Every queued path must still exist with a .cdr extension. A single bad path
                    // aborts the batch before any previous results are cleared.
                    string[] paths = converterFiles.Select(f => (string)f["path"]).ToArray();
                    if (paths.Any(p => !File.Exists(p) || !Path.GetExtension(p).Equals(".cdr", StringComparison.OrdinalIgnoreCase)))
                        throw new IOException("部分源文件已移动或删除，请重新添加。");
                    // Clears previous results so that a file missing from the returned rows is
                    // detected below by its absent "ok".
                    foreach (var file in converterFiles)
                    {
                        file.Remove("ok");
                        file.Remove("outputPath");
                        file.Remove("error");
                        file.Remove("warning");
                    }
                    sessionBroker.Usage.Record(token, "cdr-version-converter", "feature", "cdr.convert", "unknown", null, null, "start", operationId, "");
                    telemetry = true;
                    // Sends the whole queue in one call. Target version, output mode and directory
                    // come straight from the request message.
                    var result = await runtime.CallAsync("convert", new
                    {
                        sourcePaths = paths,
                        targetVersion = MessageString(message, "targetVersion"),
                        outputMode = MessageString(message, "outputMode"),
                        outputDirectory = MessageString(message, "outputDirectory"),
                        ticket = access.Ticket,
                        deviceId = access.DeviceId,
                        platformVersion = installed.Version
                    }, lifetime.Token);
                    if (!IsCurrentWorkspace(owner)) return;
                    // Maps each returned sourcePath back to its queued entry, ignoring case like
                    // the import deduplication.
                    Dictionary<string, Dictionary<string, object>> byPath =
                        converterFiles.ToDictionary(f => (string)f["path"], StringComparer.OrdinalIgnoreCase);
                    // Rows that are not dictionaries, or whose sourcePath is not queued, are
                    // skipped.
                    if (result.TryGetValue("files", out object returned)
                        && returned is System.Collections.IEnumerable rows)
                    {
                        foreach (Dictionary<string, object> output in rows.OfType<Dictionary<string, object>>())
                        {
                            if (!byPath.TryGetValue(NativeConverterModel.Text(output, "sourcePath"), out Dictionary<string, object> source))
                                continue;
                            // Only these four keys are copied. Strings over 4000 characters are
                            // cut to their first 4000, so a 5000-character error keeps 4000.
                            foreach (string key in new[] { "ok", "outputPath", "error", "warning" })
                                if (output.TryGetValue(key, out object value))
                                    source[key] = value is string text && text.Length > 4000
                                        ? text.Substring(0, 4000) : value;
                        }
                    }
                    // Only an "ok" that is exactly true counts. Files with no row are filled with
                    // ok=false below and so count as failures.
                    int successful = converterFiles.Count(f => f.TryGetValue("ok", out object ok) && object.Equals(ok, true));
                    foreach (Dictionary<string, object> file in converterFiles)
                        if (!file.ContainsKey("ok"))
                        {
                            file["ok"] = false;
                            file["error"] = "未收到此文件的转换结果，请检查输出后再重试。";
                        }
                    // For example, 10 queued and 7 with ok true gives 7 succeeded and 3 failed.
                    converterMessage = string.Format(
                        CultureInfo.CurrentCulture,
                        "转换完成：成功 {0} 个，失败 {1} 个。",
                        successful,
                        converterFiles.Count - successful);
                    // Records success only if every queued file succeeded. Clearing telemetry
                    // stops finally from writing a second finish.
                    sessionBroker.Usage.Record(token, "cdr-version-converter", "feature", "cdr.convert",
                        successful == converterFiles.Count ? "success" : "failure",
                        started.ElapsedMilliseconds, null, "finish", operationId, "");
                    telemetry = false;
                }
            }
            catch (Exception exception)
            {
                // Errors for a stale workspace are swallowed. For "status", the engine label is
                // also marked unavailable.
                if (IsCurrentWorkspace(owner))
                {
                    converterMessage = FriendlyError(exception, "RunNativeConverterAsync");
                    if (operation == "status") converterEngine = "内核不可用";
                }
            }
            finally
            {
                if (telemetry)
                    sessionBroker.Usage.Record(token, "cdr-version-converter", "feature", "cdr.convert", "failure",
                        started.ElapsedMilliseconds, null, "finish", operationId, "");
                // Runs on every exit, including stale early returns, so the busy flag is cleared
                // and the revision changes each time.
                converterBusy = false;
                converterRevision++;
                Interlocked.Decrement(ref activeWebOperations);
            }
        }
        /// <summary>
        /// Loads the saved draft for the product and posts a "native-feedback-state" snapshot. It
        /// carries sign-in state, draft fields, attachment preview paths, and the status or error
        /// text passed in.
        /// </summary>
        private void SendNativeFeedbackState(string key, string version, string requestId,
            string operation, string message = "", bool error = false, bool open = false)
        {
            FeedbackDraft draft = feedbackService.Load(key);
            PostWorkspaceJson(webSerializer.Serialize(new
            {
                type = "native-feedback-state",
                requestId,
                operation,
                open,
                productKey = key,
                productName = ProductName(key),
                version,
                signedIn = session != null,
                account = session == null ? "未登录" : CurrentAccountName(),
                description = draft.Description,
                contact = draft.Contact,
                includeDiagnostics = draft.IncludeDiagnostics,
                message = ErrorDiagnostic.DisplayMessage(message),
                error,
                attachments = draft.Attachments.Select(item => new
                {
                    id = item.Id,
                    name = item.Name,
                    previewPath = feedbackService.NativePreviewPath(key, item)
                }).ToArray()
            }));
        }
        /// <summary>
        /// Captures the account id before awaiting so the reply can be dropped after an account
        /// switch. The version is AppVersion for the platform key, otherwise the installed version,
        /// then the catalog version. An unknown product key throws here, before the try, so the
        /// caller sees that exception and no state is posted.
        /// </summary>
        private async Task ExecuteNativeFeedbackAsync(Dictionary<string, object> message)
        {
            string owner = NativeAccountId;
            string key = MessageString(message, "productKey");
            string requestId = MessageString(message, "feedbackRequestId");
            string operation = MessageString(message, "operation");
            string version = key == "dalvolor-platform" ? AppVersion
                : productStates.TryGetValue(key, out ProductViewState state)
                    ? state.InstallState.InstalledVersion ?? state.Product.Version : "";
            if (key != "dalvolor-platform" && !productStates.ContainsKey(key))
                throw new InvalidDataException("反馈软件不在当前软件列表中。");
            try
            {
                // Stays empty except after a successful submit. Unrecognised operations change
                // nothing and just echo the current state.
                string status = "";
                switch (operation)
                {
                    case "save":
                        SaveFeedback(message);
                        break;
                    case "add":
                    {
                        string inputId = MessageString(message, "inputId");
                        // The image is read by inputId from the native-feedback-input folder under
                        // LocalPlatformRoot as a JPEG data URL.
                        string dataUrl = NativeFeedbackInput.ReadJpegDataUrl(
                            Path.Combine(PlatformLocations.LocalPlatformRoot, "native-feedback-input"), inputId);
                        feedbackService.AddImage(key, MessageString(message, "name"), dataUrl, inputId);
                        break;
                    }
                    case "remove":
                        feedbackService.RemoveImage(key, MessageString(message, "id"));
                        break;
                    case "submit":
                    {
                        // Saving first makes sure the submitted draft includes the latest fields
                        // from this message.
                        AccountSession current = session ?? throw new InvalidOperationException("请先登录星图账号。");
                        SaveFeedback(message);
                        FeedbackDraft draft = feedbackService.Load(key);
                        string reference = await feedbackService.SubmitAsync(draft, ProductName(key), version, current, lifetime.Token);
                        // If the session changed during submission, no state is posted, even
                        // though the submission itself completed.
                        if (!ReferenceEquals(current, session)) return;
                        status = "反馈已提交，编号 " + reference;
                        break;
                    }
                }
                if (owner == NativeAccountId)
                    SendNativeFeedbackState(key, version, requestId, operation, status);
            }
            catch (Exception exception)
            {
                if (owner == NativeAccountId)
                    SendNativeFeedbackState(key, version, requestId, operation, FriendlyError(exception, "ExecuteNativeFeedbackAsync"), true);
            }
        }

        /// <summary>
        /// Runs synchronously and answers every request with a SessionBrokerResponse. Any exception
        /// becomes a "rejected" response. Apart from "open", operations must present the current
        /// windowId while the recorded owner window is still owned by the workspace.
        /// </summary>
        private SessionBrokerResponse DispatchNativeFont(string body)
        {
            try
            {
                string account = NativeAccountId;
                Dictionary<string, object> message = NativeFontRequest.Parse(
                    body, string.IsNullOrWhiteSpace(sessionStore.Load()) ? "" : account);
                string operation = (string)message["operation"];
                // During exit or another operation, "open" and "execute" are refused as busy.
                // Close, read and release still go through so existing sessions can wind down.
                if ((platformExitInProgress || operationInProgress)
                    && (operation == "open" || operation == "execute"))
                    return new SessionBrokerResponse { Status = "busy", Message = "正在维护字体服务，请稍后重试。" };
                if (operation == "open")
                {
                    // A new window cannot open until the previous core cleanup task has finished.
                    if (!nativeFontCleanup.IsCompleted)
                        return new SessionBrokerResponse { Status = "busy", Message = "正在结束上一字体会话，请稍后重试。" };
                    // An existing window whose owner is no longer owned by the workspace is
                    // retired and cleaned up. The client gets "busy" and is expected to retry.
                    if (nativeFontWindow.Length != 0 && nativeWorkspace?.OwnsWindow(nativeFontOwner) != true)
                    {
                        RetireNativeFontWindow();
                        nativeFontCleanup = CloseNativeFontCoreAsync();
                        return new SessionBrokerResponse { Status = "busy", Message = "正在结束上一字体窗口，请稍后重试。" };
                    }
                    // ownerWindow arrives as a decimal string and is parsed as a 64-bit handle
                    // with the invariant culture.
                    IntPtr owner = new IntPtr(long.Parse((string)message["ownerWindow"], CultureInfo.InvariantCulture));
                    if (nativeWorkspace?.OwnsWindow(owner) != true)
                        throw new UnauthorizedAccessException("字体窗口身份已改变。");
                    if (fontWindow != null)
                        return new SessionBrokerResponse { Status = "busy", Message = "请先关闭已打开的字体窗口。" };
                    // A re-open from the same account, owner and client window returns the
                    // existing windowId. A different client window retires the old session and
                    // asks for a retry.
                    if (nativeFontWindow.Length != 0)
                    {
                        if (nativeFontAccount != account || nativeFontOwner != owner)
                            return new SessionBrokerResponse { Status = "busy", Message = "请先关闭上一字体窗口。" };
                        if (nativeFontClientWindow != (string)message["clientWindowId"])
                        {
                            RetireNativeFontWindow();
                            nativeFontCleanup = CloseNativeFontCoreAsync();
                            return new SessionBrokerResponse { Status = "busy", Message = "正在结束上一字体会话，请稍后重试。" };
                        }
                    }
                    else
                    {
                        // Starts fresh session state: a target tracker, a cancellation source that
                        // RetireNativeFontWindow cancels, and the owner, account and client
                        // identifiers checked on later requests.
                        nativeFontTargets = new FontTargetTracker();
                        nativeFontCancellation = new CancellationTokenSource();
                        nativeFontOwner = owner;
                        nativeFontAccount = account;
                        nativeFontClientWindow = (string)message["clientWindowId"];
                        nativeFontWindow = nativeFontResults.Open(account);
                    }
                    return new SessionBrokerResponse { Ok = true, Status = "ready",
                        Payload = new Dictionary<string, object> { ["windowId"] = nativeFontWindow } };
                }
                string window = (string)message["windowId"];
                if (!nativeFontResults.Matches(account, window) || nativeWorkspace?.OwnsWindow(nativeFontOwner) != true)
                    throw new UnauthorizedAccessException("字体窗口或账号已改变，请重新打开。");
                if (operation == "close")
                {
                    RetireNativeFontWindow();
                    nativeFontCleanup = CloseNativeFontCoreAsync();
                    return new SessionBrokerResponse { Ok = true, Status = "closing" };
                }
                // sequence and offset must be boxed ints; any other numeric type fails the cast
                // and is rejected.
                int sequence = (int)message["sequence"];
                if (operation == "read")
                    return new SessionBrokerResponse { Ok = true, Status = "result",
                        Payload = nativeFontResults.Read(account, window, sequence, (int)message["offset"]) };
                if (operation == "release")
                {
                    nativeFontResults.Release(account, window, sequence);
                    return new SessionBrokerResponse { Ok = true, Status = "released" };
                }
                // Hashes method and params so Begin can classify a repeated sequence number. Any
                // state other than "new" is returned as-is, with Ok only for "accepted", and the
                // command is not started again.
                string fingerprint = NativeFontTransferStore.Hash(Encoding.UTF8.GetBytes(
                    fontSerializer.Serialize(new { method = message["method"], @params = message["params"] })));
                string state = nativeFontResults.Begin(account, window, sequence, fingerprint);
                if (state != "new")
                    return new SessionBrokerResponse { Ok = state == "accepted", Status = state };
                string method = (string)message["method"];
                // The font target is captured now, at dispatch time, and only for fonts.apply and
                // fonts.selection. Other methods get null.
                FontTargetSnapshot target = method == "fonts.apply" || method == "fonts.selection"
                    ? nativeFontTargets?.Capture() : null;
                Dictionary<string, object> execution = new Dictionary<string, object>
                {
                    ["id"] = "native-font-" + sequence.ToString(CultureInfo.InvariantCulture),
                    ["method"] = method,
                    ["params"] = message["params"]
                };
                // Not awaited. The reply is stored later and fetched with "read". Passing the
                // current owner and cancellation token lets retiring the window cancel this run.
                _ = RunNativeFontCommandAsync(account, window, sequence, execution, target, nativeFontOwner, nativeFontCancellation.Token);
                return new SessionBrokerResponse { Ok = true, Status = "accepted" };
            }
            catch (Exception exception)
            {
                return new SessionBrokerResponse { Status = "rejected", Message = FriendlyError(exception, "DispatchNativeFont") };
            }
        }

        /// <summary>
        /// Builds a reply object, handling preference operations locally and sending everything
        /// else to ExecuteFontCommandAsync, which reports the reply and host kind through
        /// callbacks. Unless cancelled, the reply is then serialized and stored under this sequence
        /// in nativeFontResults.
        /// </summary>
        private async Task RunNativeFontCommandAsync(
            string account,
            string window,
            int sequence,
            Dictionary<string, object> message,
            FontTargetSnapshot target,
            IntPtr owner,
            CancellationToken cancel)
        {
            Interlocked.Increment(ref activeWebOperations);
            string hostKind = "";
            object result = null;
            try
            {
                string operation = (string)message["method"];
                if (operation == "preferences.read" || operation == "preferences.save")
                {
                    // Preference operations check cancellation and that the account and window
                    // still match before touching stored preferences.
                    cancel.ThrowIfCancellationRequested();
                    if (NativeAccountId != account || !nativeFontResults.Matches(account, window))
                        throw new UnauthorizedAccessException("字体账号或窗口已改变。");
                    Dictionary<string, object> body = (Dictionary<string, object>)message["params"];
                    // A null state from read or save is reported as "migration-required". Save
                    // passes expectedRevision along with the new preferences.
                    Dictionary<string, object> state = operation == "preferences.read"
                        ? nativeFontPreferences.Read()
                        : SaveFontPreferences((Dictionary<string, object>)body["preferences"], (int)body["expectedRevision"], false);
                    result = new
                    {
                        ok = true,
                        result = new
                        {
                            status = state == null ? "migration-required" : "ready",
                            preferences = state
                        }
                    };
                }
                else
                {
                    await ExecuteFontCommandAsync(message, reply => result = reply, kind => hostKind = kind, target, owner, cancel);
                }
            }
            catch (Exception exception)
            {
                result = new
                {
                    ok = false,
                    error = new
                    {
                        code = "FONT_OPERATION_FAILED",
                        message = ErrorDiagnostic.DisplayMessage(FriendlyError(exception, "RunNativeFontCommandAsync"))
                    }
                };
            }
            finally
            {
                // Decremented before the reply is stored, so the counter does not cover
                // serialization.
                Interlocked.Decrement(ref activeWebOperations);
            }
            // A retired window gets no stored result. The cancellation check is repeated inside
            // the task in case retirement happens in between.
            if (cancel.IsCancellationRequested) return;
            try
            {
                await Task.Run(() =>
                {
                    if (cancel.IsCancellationRequested) return;
                    // Raises the serializer's default length and recursion limits for large font
                    // replies.
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer
                    {
                        MaxJsonLength = 33619968,
                        RecursionLimit = 40
                    };
                    // A null result gets a NO_RESULT envelope, for example when
                    // ExecuteFontCommandAsync returns without calling the reply callback.
                    object envelope = result ?? new
                    {
                        ok = false,
                        error = new { code = "NO_RESULT", message = "字体操作结果尚未确认。" }
                    };
                    nativeFontResults.Complete(account, window, sequence,
                        Encoding.UTF8.GetBytes(serializer.Serialize(new { reply = envelope, hostKind })));
                });
            }
            catch
            {
                // If serializing or storing fails, a fixed RESULT_UNAVAILABLE reply is stored so a
                // later "read" still gets an answer. This path does not re-check cancellation.
                nativeFontResults.Complete(account, window, sequence,
                    Encoding.UTF8.GetBytes("{\"reply\":{\"ok\":false,\"error\":{\"code\":\"RESULT_UNAVAILABLE\",\"message\":\"字体结果暂不可用，请重试读取。\"}}}"));
            }
        }
        /// <summary>
        /// Logs only the exception type name, so the task kept in nativeFontCleanup never faults
        /// and its IsCompleted check in "open" simply waits for it.
        /// </summary>
        private async Task CloseNativeFontCoreAsync()
        {
            try { await ReleaseFontSessionAsync(false); }
            catch (Exception exception) { Trace.TraceWarning("Native font cleanup: " + exception.GetType().Name); }
        }

        /// <summary>
        /// Saves the window id before clearing the session fields so the workspace can still be
        /// told which window closed. Cancelling and disposing the saved source stops pending font
        /// commands started for this window.
        /// </summary>
        private void RetireNativeFontWindow()
        {
            string closing = nativeFontWindow;
            nativeFontWindow = nativeFontAccount = nativeFontClientWindow = "";
            nativeFontOwner = IntPtr.Zero;
            nativeFontResults.Close();
            nativeFontTargets?.Dispose();
            nativeFontTargets = null;
            CancellationTokenSource limits = nativeFontCancellation;
            nativeFontCancellation = null;
            if (limits != null)
            {
                limits.Cancel();
                limits.Dispose();
            }
            if (closing.Length != 0)
                PostWorkspaceJson(webSerializer.Serialize(new { type = "native-font-closed", windowId = closing }));
        }
        /// <summary>
        /// current() requires the same non-null session object and unchanged account id. It is
        /// checked after each await and also passed to OrganizerClient.
        /// </summary>
        private async Task ExecuteNativeOrganizerAsync(Dictionary<string, object> message)
        {
            AccountSession owner = session;
            string account = NativeAccountId;
            string requestId = MessageString(message, "organizerRequestId");
            string operation = MessageString(message, "operation");
            Func<bool> current = () => ReferenceEquals(owner, session)
                && account == NativeAccountId && owner != null;
            // Captured before any await, so usage is recorded for the owner at request time.
            string usageOwner = sessionBroker.Usage.CaptureOwner();
            try
            {
                if (owner == null || string.IsNullOrEmpty(account)) throw new UnauthorizedAccessException("请先登录星图。");
                Dictionary<string, object> result;
                if (operation == "open")
                {
                    await EnsureOrganizerAsync(false);
                    if (!current()) return;
                    result = new Dictionary<string, object>();
                    // Polls settings up to 20 times, 250 ms apart (about 5 seconds), while the
                    // error text is exactly the not-ready message. Success or any other error
                    // stops the loop.
                    for (int attempt = 0; attempt < 20; attempt++)
                    {
                        if (!current()) return;
                        result = await OrganizerClient.RequestAsync("organizer-settings", null, lifetime.Token, current);
                        if ((result.TryGetValue("ok", out object ready) && object.Equals(ready, true))
                            || !result.TryGetValue("error", out object error)
                            || Convert.ToString(error) != "整理服务暂未就绪，请稍后重试") break;
                        await Task.Delay(250, lifetime.Token);
                    }
                    if (current() && result.TryGetValue("ok", out object opened) && object.Equals(opened, true))
                        sessionBroker.Usage.Record(usageOwner, "receive-assistant", "launch", "", "success");
                }
                else if (operation == "organizer-open-folder")
                {
                    result = await OrganizerClient.RequestAsync("organizer-settings", null, lifetime.Token, current);
                    if (!current()) return;
                    // The saved settings must contain an "output" string naming an existing
                    // directory, which is then opened through the shell.
                    if (result.TryGetValue("ok", out object ready) && object.Equals(ready, true)
                        && result.TryGetValue("settings", out object settings)
                        && settings is Dictionary<string, object> values
                        && values.TryGetValue("output", out object output) && output is string folder
                        && Directory.Exists(folder))
                    {
                        Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
                    }
                    else throw new IOException("保存位置暂不可用，请检查整理设置。");
                }
                else
                {
                    if (!current()) return;
                    message.TryGetValue("payload", out object payload);
                    result = await OrganizerClient.RequestAsync(operation, payload, lifetime.Token, current);
                    if (!current()) return;
                    // Maps the operation to a usage feature name by replacing hyphens with dots,
                    // so "a-b" becomes "a.b". Only names the contract recognises are recorded.
                    string feature = operation == "organizer-save" ? "organizer.save"
                        : operation.Replace('-', '.');
                    if (PlatformUsageContract.IsFeature("receive-assistant", feature))
                        sessionBroker.Usage.Record(usageOwner, "receive-assistant", "feature", feature,
                            result.TryGetValue("ok", out object featureOk) && object.Equals(featureOk, true) ? "success" : "failure");
                    // After a successful change other than save or settings, the reply is replaced
                    // with fresh settings so the client sees the updated state. Usage above was
                    // recorded from the original reply.
                    if (operation != "organizer-save" && operation != "organizer-settings"
                        && result.TryGetValue("ok", out object ok) && object.Equals(ok, true))
                        result = await OrganizerClient.RequestAsync("organizer-settings", null, lifetime.Token, current);
                }
                if (IsCurrentWorkspace(account)) SendNativeOrganizerResult(requestId, result);
            }
            catch (Exception exception)
            {
                // Failures are reported with disconnected set to true, and only while the
                // workspace for this account is still current.
                if (IsCurrentWorkspace(account))
                    SendNativeOrganizerResult(requestId, new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["error"] = FriendlyError(exception, "ExecuteNativeOrganizerAsync"),
                        ["disconnected"] = true
                    });
            }
        }

        /// <summary>
        /// Queued on the dispatcher and waits for initialization. The bridge is created once and
        /// sends each request to DispatchNativeWorkspaceAsync on the UI thread, with Unwrap
        /// flattening the nested task. Show runs on the thread pool, and the catalog is refreshed
        /// afterwards. Failures bring the broker window back and show a notice.
        /// </summary>
        internal void OpenNativeWorkspace()
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await initialized.Task;
                if (lifetime.IsCancellationRequested) return;
                try
                {
                    if (nativeWorkspace == null)
                    {
                        nativeWorkspace = new NativeWorkspaceBridge(request =>
                            Dispatcher.InvokeAsync(() => DispatchNativeWorkspaceAsync(request)).Task.Unwrap());
                    }
                    await Task.Run(nativeWorkspace.Show, lifetime.Token);
                    await RefreshCatalogFromWebAsync();
                }
                catch (Exception exception)
                {
                    ShowFromBroker(false);
                    ShowNotice("软件中心暂未就绪", FriendlyError(exception, "OpenNativeWorkspace"));
                }
            }));
        }
    }
}
