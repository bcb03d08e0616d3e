using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace DalvoLor {
    internal sealed class FontWorkspaceWindow : Window {
        /// <summary>
        /// Handler that runs page "font-command" messages against the browser; it is awaited inside
        /// the message handler, so any exception it throws is caught and traced there.
        /// </summary>
        private readonly Func<Microsoft.Web.WebView2.Wpf.WebView2, Dictionary<string, object>, Task> command;
        private readonly string html, cachedList;
        private readonly FontTargetTracker targets = new FontTargetTracker();
        internal FontTargetTracker Targets { get { return targets; } }
        private readonly WebViewBackgroundLifetime browserLifetime;
        internal Microsoft.Web.WebView2.Wpf.WebView2 Browser { get; } = new Microsoft.Web.WebView2.Wpf.WebView2 {
            DefaultBackgroundColor = System.Drawing.Color.FromArgb(245, 246, 248)
        };
        private readonly Func<Dictionary<string, object>, int, bool, Dictionary<string, object>> saveFontPreferences;
        private readonly Func<FontWorkspaceWindow, Dictionary<string, object>, bool> nativeSettings;
        private readonly Action<string> openSharedModule;
        /// <summary>
        /// Caps each message at 1 MiB of JSON and 40 levels of nesting, so page messages that
        /// exceed these limits fail to deserialize and are dropped by the catch in the message
        /// handler.
        /// </summary>
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 40 };
        private readonly NativeFontPreferences preferences = new NativeFontPreferences(Path.Combine(PlatformLocations.LocalPlatformRoot, "font-workspace-preferences.json"));
        /// <summary>
        /// closed marks a real close rather than a hide; nativeSettingsShown is true while the
        /// external settings handler owns the settings UI; preferencesReadable records whether the
        /// stored preferences could be read at startup.
        /// </summary>
        private bool closed, nativeSettingsShown, preferencesReadable;
        /// <summary>
        /// Revision of the stored preferences: 0 when none were found, then replaced by the
        /// revision returned from each successful save.
        /// </summary>
        private int preferencesRevision;
        private FontSettingsWindow settingsWindow;
        /// <summary>
        /// Latest known settings state from the page; it is copied into every native settings
        /// publish and used as the fallback when a save fails.
        /// </summary>
        private Dictionary<string, object> settingsSnapshot = new Dictionary<string, object> {["previewText"] = "", ["previewSize"] = 28, ["syncEnabled"] = false,
            ["globalHotkey"] = false, ["hotkey"] = "Alt+T", ["message"] = "已开启后台同步", ["busy"] = false, ["conflict"] = false };
        /// <summary>
        /// Random per-window identifier sent with each native publish; ApplyNativeSettings rejects
        /// messages that carry any other value.
        /// </summary>
        internal string NativeSettingsId { get; } = Guid.NewGuid().ToString("N");
        internal FontWorkspaceWindow(string html, Func<Microsoft.Web.WebView2.Wpf.WebView2, Dictionary<string, object>, Task> command,
            Func<Dictionary<string, object>, int, bool, Dictionary<string, object>> saveFontPreferences,
            Func<FontWorkspaceWindow, Dictionary<string, object>, bool> nativeSettings = null, Action<string> openSharedModule = null, string cachedList = null) {
            (this.html, this.command, this.saveFontPreferences, this.nativeSettings, this.openSharedModule, this.cachedList) =
                (html, command, saveFontPreferences, nativeSettings, openSharedModule, cachedList);
            Title = "星桥字体助手"; Width = 420; Height = Math.Min(840, SystemParameters.WorkArea.Height);
            MinWidth = 360; MinHeight = 540; ShowInTaskbar = true; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = System.Windows.Media.Brushes.WhiteSmoke; Content = Browser;
            // The predicate returns true only when no settings window is presented and the
            // external settings handler is not shown.
            browserLifetime = new WebViewBackgroundLifetime(this, Browser, () => (settingsWindow == null || !WebViewBackgroundLifetime.IsPresented(settingsWindow)) && !nativeSettingsShown);
            Loaded += async (_, __) => await InitializeAsync();
            // Unless closed was set first, a close request is cancelled and the window is only
            // hidden, so the browser and its state survive; CloseForShutdown sets closed to allow
            // a real close.
            Closing += (_, args) => { if (!closed) { args.Cancel = true; HideWorkspace(); } };
            PreviewKeyDown += (_, args) => { if (args.Key == System.Windows.Input.Key.W && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control) { HideWorkspace(); args.Handled = true; } };
            // PublishNativeSettings still runs here even though closed is already true, because it
            // makes an exception for the closed notice.
            Closed += (_, __) => { closed = true; PublishNativeSettings("native-font-settings-closed"); settingsWindow?.Close(); targets.Dispose(); browserLifetime.Dispose(); Browser.Dispose(); };
        }
        private async Task InitializeAsync() {
            try {
                var dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvoLor",
                    PlatformRuntimeIdentity.IsLocalVerification ? "Platform.LocalVerification/WebView2" : "PlatformWebView2");
                var environment = await CoreWebView2Environment.CreateAsync(null, dataRoot);
                // Every await may let the window close, so closed is checked after each one before
                // touching the browser.
                if (closed) return;
                await Browser.EnsureCoreWebView2Async(environment);
                if (closed) return;
                var core = Browser.CoreWebView2;
                object readiness;
                try {
                    var current = preferences.Read();
                    // The revision is read before the page loads so the first save can pass it
                    // back.
                    preferencesRevision = current == null ? 0 : (int)current["revision"];
                    preferencesReadable = true;
                    readiness = new { status = current == null ? "missing" : "ready", preferences = current == null ? null : current["preferences"] };
                } catch (Exception error) {
                    preferencesReadable = false;
                    readiness = new { status = "unavailable" };
                    Trace.TraceWarning("Font preferences read: " + error.GetType().Name);
                }
                // Injected before any document is created, so the page sees the preferences status
                // on its first load; the status is "missing", "ready" with the stored preferences,
                // or "unavailable" if reading threw.
                await core.AddScriptToExecuteOnDocumentCreatedAsync("window.ygyFontPreferences=" + serializer.Serialize(readiness) + ";");
                if (closed) return;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.NewWindowRequested += (_, args) => args.Handled = true;
                // Only navigations whose URI starts with the data-HTML or about:blank prefixes
                // proceed; any other link or redirect from the page is cancelled.
                core.NavigationStarting += (_, args) => { if (!args.Uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase) && !args.Uri.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase)) args.Cancel = true; };
                // Each message is a JSON object whose "action" field picks the case; messages
                // without it are ignored, every exception is traced, and the finally block
                // refreshes the browser lifetime unless the window has closed.
                core.WebMessageReceived += async (_, args) => {
                    try {
                        if (closed) return;
                        var message = serializer.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
                        if (message == null || !message.TryGetValue("action", out var actionObject)) return;
                        switch (Convert.ToString(actionObject)) {
                            case "font-settings-open": OpenSettings(message); break;
                            case "font-settings-state": {
                                RememberSettings(message);
                                var saved = SavePreferences(message);
                                // The external handler gets a state or an error notice depending
                                // on whether the save succeeded, echoing the page's request id
                                // only if it is at most 32 characters.
                                if (nativeSettingsShown) PublishNativeSettings(saved ? "native-font-settings-state" : "native-font-settings-error", ReadText(message, "nativeSettingsRequestId", 32));
                                settingsWindow?.UpdateSyncState(ReadText(message, "message", 180),
                                    message.TryGetValue("busy", out var busy) && busy is bool b && b,
                                    message.TryGetValue("conflict", out var conflict) && conflict is bool c && c);
                                // After a failed save the snapshot is used instead of the rejected
                                // message, since SavePreferences may have reset it to the stored
                                // values.
                                if (message.ContainsKey("previewText")) UpdateSettingsPreferences(saved ? message : settingsSnapshot);
                                break;
                            }
                            case "font-backup-state":
                                settingsWindow?.UpdateBackups(message.TryGetValue("backups", out var items) ? items as System.Collections.IEnumerable : null,
                                    ReadText(message, "message", 180),
                                    message.TryGetValue("busy", out var backupBusy) && backupBusy is bool b1 && b1,
                                    message.TryGetValue("ready", out var ready) && ready is bool b2 && b2);
                                break;
                            case "font-window-topmost":
                                if (!message.TryGetValue("enabled", out var topmost) || !(topmost is bool enabled)) break;
                                Topmost = enabled;
                                core.PostWebMessageAsJson(serializer.Serialize(new { type = "font-window-state", enabled = Topmost }));
                                break;
                            case "font-workspace-close":
                                HideWorkspace();
                                break;
                            case "font-shared-module":
                                var kind = ReadText(message, "kind", 16);
                                if (kind == "about" || kind == "feedback") openSharedModule?.Invoke(kind);
                                break;
                            case "font-ready":
                                browserLifetime.Refresh();
                                // cachedList is spliced in unescaped, so it must already be valid
                                // JSON text.
                                if (cachedList != null) core.PostWebMessageAsJson("{\"type\":\"font-cached-list\",\"result\":" + cachedList + "}");
                                if (IsVisible) core.PostWebMessageAsJson("{\"type\":\"font-open\"}");
                                break;
                            case "font-command": await command(Browser, message); break;
                        }
                    } catch (Exception error) { Trace.TraceWarning("Font window message: " + error.GetType().Name); }
                    finally { if (!closed) browserLifetime.Refresh(); }
                };
                // Cancelled navigations are excluded because the NavigationStarting handler
                // cancels disallowed URIs, and those must not replace the page with the failure
                // text.
                core.NavigationCompleted += (_, args) => { if (!args.IsSuccess && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) ShowFailure(); };
                core.ProcessFailed += (_, __) => ShowFailure();
                Browser.NavigateToString(html);
                browserLifetime.Refresh();
            } catch (Exception error) { Trace.TraceWarning("Font window initialization: " + error.GetType().Name); ShowFailure(); }
        }
        private void ShowFailure() {
            if (closed) return;
            // Swapping Content drops the browser from view; the window stays open so the user can
            // close and reopen it.
            Content = new TextBlock { Text = "字体界面暂时无法加载，请关闭此窗口后重新打开。", Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap };
        }
        private static string ReadText(Dictionary<string, object> message, string name, int limit) {
            // Oversized strings are rejected, not truncated: a 200-character message read with
            // limit 180 yields "", as do missing or non-string values.
            return message.TryGetValue(name, out var value) && value is string text && text.Length <= limit ? text : "";
        }
        private void UpdateSettingsPreferences(Dictionary<string, object> message) {
            // Out-of-range or unparsable sizes fall back to 28; for example "300" parses to 300,
            // fails the 8–200 check and becomes 28.
            var size = message.TryGetValue("previewSize", out var value) && int.TryParse(Convert.ToString(value), out var parsed) && parsed >= 8 && parsed <= 200 ? parsed : 28;
            // Sync counts as enabled unless the message carries an explicit false, so a missing
            // syncEnabled passes true; the hotkey flag is the reverse and needs an explicit true.
            settingsWindow?.UpdatePreferences(ReadText(message, "previewText", 120), size, !(message.TryGetValue("syncEnabled", out var sync) && sync is bool syncEnabled && !syncEnabled), message.TryGetValue("globalHotkey", out var enabled) && enabled is bool hotkeyEnabled && hotkeyEnabled, ReadText(message, "hotkey", 32));
        }
        private void OpenSettings(Dictionary<string, object> message) {
            RememberSettings(message);
            // When the external handler accepts the open request it takes over, and no WPF
            // settings window is created.
            if (PublishNativeSettings("native-font-settings-open")) { nativeSettingsShown = true; return; }
            if (settingsWindow != null) { settingsWindow.Activate(); return; }
            // The initial "", 28 and true are placeholders that UpdateSettingsPreferences
            // overwrites two lines later from the page's message.
            settingsWindow = new FontSettingsWindow(this, "", 28, true,
                (text, size, sync, hotkeyEnabled, shortcut) => SendSettingsMessage(new { type = "font-settings-changed", previewText = text, previewSize = size, syncEnabled = sync, globalHotkey = hotkeyEnabled, hotkey = shortcut }),
                (action, id, name, revision) => SendSettingsMessage(new { type = "font-backup-request", action, id, name, revision }));
            UpdateSettingsPreferences(message);
            // Clearing the field lets the next open create a new window, and the refresh
            // re-evaluates the lifetime predicate now that no settings window is presented.
            settingsWindow.Closed += (_, __) => { settingsWindow = null; browserLifetime.Refresh(); };
            settingsWindow.Show();
            // The new window starts empty, so the page is asked for the backup list, which comes
            // back as "font-backup-state".
            SendSettingsMessage(new { type = "font-backup-request", action = "list" });
        }
        private void SendSettingsMessage(object message) { if (!closed) Browser.CoreWebView2?.PostWebMessageAsJson(serializer.Serialize(message)); }
        private void RememberSettings(Dictionary<string, object> message) {
            if (message.ContainsKey("previewText")) settingsSnapshot["previewText"] = ReadText(message, "previewText", 120);
            // JavaScriptSerializer yields int for whole numbers that fit, so only an in-range int
            // between 8 and 200 updates the size; anything else keeps the previous value.
            if (message.TryGetValue("previewSize", out var size) && size is int previewSize && previewSize >= 8 && previewSize <= 200) settingsSnapshot["previewSize"] = previewSize;
            foreach (var name in new[] { "syncEnabled", "globalHotkey", "busy", "conflict" })
                if (message.TryGetValue(name, out var value) && value is bool b) settingsSnapshot[name] = b;
            if (message.ContainsKey("hotkey")) settingsSnapshot["hotkey"] = ReadText(message, "hotkey", 32);
            if (message.ContainsKey("message")) settingsSnapshot["message"] = ReadText(message, "message", 180);
        }
        private bool SavePreferences(Dictionary<string, object> message) {
            // Only a positive int request id is accepted; anything else becomes 0, which forces
            // the error path below.
            var id = message.TryGetValue("preferencesRequestId", out var value) && value is int requestId && requestId > 0 ? requestId : 0;
            try {
                // Saving requires that startup could read the stored file and that the page also
                // reports its preferences as readable, so neither side overwrites preferences it
                // never saw.
                if (id == 0 || !preferencesReadable || !message.TryGetValue("preferencesReadable", out var readable) || !Equals(readable, true)) throw new InvalidDataException("原字体偏好暂不可读取，请关闭后重试；自动同步已暂停。");
                var preferences = new Dictionary<string, object>();
                // All six fields must be present; one missing key aborts the whole save rather
                // than storing a partial set.
                foreach (var name in new[] { "previewText", "previewSize", "syncEnabled", "topmost", "globalHotkey", "hotkey" }) {
                    if (!message.TryGetValue(name, out var preferenceValue)) throw new InvalidDataException("字体偏好字段缺失。");
                    preferences[name] = preferenceValue;
                }
                // The current revision is passed along with a flag that is true only when no prior
                // preferences were found, and the returned revision replaces the local one for the
                // next save.
                var saved = saveFontPreferences(preferences, preferencesRevision, preferencesRevision == 0);
                preferencesRevision = (int)saved["revision"];
                SendSettingsMessage(new { type = "font-preferences-saved", nativeSettingsRequestId = id });
                return true;
            } catch (Exception error) {
                Trace.TraceWarning("Font preferences save: " + error.GetType().Name);
                settingsSnapshot["message"] = "字体设置尚未保存，请换一个快捷键或重试；自动同步已暂停。";
                // On failure the stored preferences are read again and pushed into the snapshot,
                // the page and the settings window so all three show what is actually saved; read
                // errors here are swallowed so the error notice below is still sent.
                try {
                    var current = preferences.Read();
                    if (current != null && current["preferences"] is Dictionary<string, object> existing) {
                        foreach (var name in new[] { "previewText", "previewSize", "syncEnabled", "topmost", "globalHotkey", "hotkey" })
                            settingsSnapshot[name] = existing[name];
                        SendSettingsMessage(new { type = "font-preferences-reverted", preferences = existing });
                        UpdateSettingsPreferences(existing);
                    }
                } catch { }
                SendSettingsMessage(new { type = "font-preferences-error", nativeSettingsRequestId = id, message = "字体设置尚未保存，请换一个快捷键或重试；自动同步已暂停。" });
                return false;
            }
        }
        private bool PublishNativeSettings(string type, string requestId = "") {
            // && binds tighter than ||, so this returns false when no handler exists, or when the
            // window is closed and the notice is anything but the closed notice.
            if (nativeSettings == null || closed && type != "native-font-settings-closed") return false;
            // A copy of the snapshot, so the added routing keys never leak into the stored state.
            var publish = new Dictionary<string, object>(settingsSnapshot);
            publish["type"] = type; publish["fontWindowId"] = NativeSettingsId; publish["requestId"] = requestId;
            // The owner window handle is sent as a culture-invariant decimal string.
            publish["ownerWindow"] = new System.Windows.Interop.WindowInteropHelper(this).Handle.ToInt64().ToString(System.Globalization.CultureInfo.InvariantCulture);
            return nativeSettings(this, publish);
        }
        internal void ApplyNativeSettings(Dictionary<string, object> message) {
            // Messages that arrive after a close, when the external handler is not shown, or that
            // carry another window's id throw instead of being applied.
            if (closed || !nativeSettingsShown || !Equals(message["fontWindowId"], NativeSettingsId)) {
                throw new InvalidOperationException("字体窗口已关闭，请重新打开设置。");
            }
            // "read" republishes the snapshot; "change" forwards edited values to the page;
            // "resolve" asks the page to sync; other operations do nothing.
            var requestId = (string)message["fontSettingsRequestId"];
            switch ((string)message["operation"]) {
                case "read":
                    PublishNativeSettings("native-font-settings-state", requestId);
                    break;
                case "change":
                    SendSettingsMessage(new { type = "font-settings-changed", previewText = message["previewText"], previewSize = message["previewSize"],
                        syncEnabled = message["syncEnabled"], nativeSettingsRequestId = requestId });
                    break;
                case "resolve":
                    // Resolving is only allowed while the snapshot shows a conflict and no busy
                    // sync, so a stale request throws instead of starting a sync.
                    if (!Equals(settingsSnapshot["conflict"], true) || Equals(settingsSnapshot["busy"], true))
                        throw new InvalidOperationException("同步状态已改变，请稍后重试。");
                    SendSettingsMessage(new { type = "font-sync-request", mode = message["mode"], nativeSettingsRequestId = requestId });
                    break;
            }
        }
        /// <summary>
        /// The restore and Show come before the "font-open" message so the page is told only once
        /// the window is visible again.
        /// </summary>
        internal void BringForward() {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            if (!IsVisible) Show();
            SendSettingsMessage(new { type = "font-open" });
            Activate();
        }

        /// <summary>
        /// The settings window and the external dialog are closed before hiding so they do not
        /// outlive their hidden owner.
        /// </summary>
        internal void HideWorkspace() { settingsWindow?.Close(); if (nativeSettingsShown) { PublishNativeSettings("native-font-settings-closed"); nativeSettingsShown = false; } SendSettingsMessage(new { type = "font-hide" }); Hide(); }
        /// <summary>
        /// closed is set before Close so the Closing handler lets this close go through instead of
        /// hiding.
        /// </summary>
        internal void CloseForShutdown() { closed = true; Close(); }
    }

    /// <summary>
    /// Runs a refresh callback on request, at most one run at a time, merging requests that arrive
    /// during a run into one more pass.
    /// </summary>
    public sealed class ForegroundRefreshCoordinator {
        private readonly Func<bool> canRefresh;
        private readonly Func<Task> refresh;
        /// <summary>
        /// Starts true so the first RefreshAsync runs a refresh without a prior Request.
        /// </summary>
        private bool pending = true;
        private Task inFlight = Task.CompletedTask;

        public ForegroundRefreshCoordinator(Func<bool> canRefresh, Func<Task> refresh) {
            this.canRefresh = canRefresh ?? throw new ArgumentNullException(nameof(canRefresh));
            this.refresh = refresh ?? throw new ArgumentNullException(nameof(refresh));
        }

        public void Request() { pending = true; }

        public Task RefreshAsync() {
            // Callers arriving while a run is active get the same task instead of starting a
            // second run.
            if (!inFlight.IsCompleted) return inFlight;
            if (!pending || !canRefresh()) return Task.CompletedTask;
            // RunContinuationsAsynchronously keeps awaiting callers' continuations from running
            // inline inside SetResult or SetException.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            inFlight = completion.Task;
            _ = RunAsync(completion);
            return completion.Task;
        }

        private async Task RunAsync(TaskCompletionSource<bool> completion) {
            try {
                // A Request made during a refresh sets pending again and triggers another pass, as
                // long as canRefresh still allows it; for example, two requests during one pass
                // still produce one extra pass.
                do { pending = false; await refresh(); } while (pending && canRefresh());
                completion.SetResult(true);
            } catch (Exception error) {
                // pending is cleared on failure so the next RefreshAsync does nothing until
                // Request is called again, and the exception reaches every caller awaiting this
                // run.
                pending = false;
                completion.SetException(error);
            }
        }
    }
}
