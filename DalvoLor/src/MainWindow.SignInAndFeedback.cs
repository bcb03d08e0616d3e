/*
 * Bridges account, feedback, sign-in and payment actions between the window and the embedded
 * workspace page. Request handlers read loosely typed message dictionaries, check them, call
 * `accountApi` or `feedbackService`, and post JSON replies through `PostWorkspaceJson`. The shared
 * `session` field is captured as an owner before each await and compared by reference afterwards,
 * so late results from a replaced or cleared session are dropped. Login and logout both cancel
 * pending update and seat work first. Both swap the session before refreshing the UI, and leave
 * network cleanup until after the local state is switched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalvoLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Captures the current session as the owner before any await. Signed-out users are sent to
        /// account settings, and blank input gets an error. Codes starting with "P011-"
        /// (case-insensitive, after trimming) get an error message and are never sent to the
        /// server.
        /// </summary>
        private async Task RedeemAccountCodeAsync(string code)
        {
            var owner = session;
            if (owner == null) { OpenAccountSettings(); return; }
            if (string.IsNullOrWhiteSpace(code)) { await SendAccountCenterAsync("请输入礼品码。", true); return; }
            if (code.Trim().StartsWith("P011-", StringComparison.OrdinalIgnoreCase))
            {
                await SendAccountCenterAsync("邀请码无需在这里兑换，请通过朋友的专属安装包新注册。", true);
                return;
            }
            try
            {
                // The code is trimmed before it is serialized, so stray whitespace from pasting
                // does not reach the server. The request is cancelled through `lifetime.Token`.
                await accountApi.ProductApiRequestAsync(owner.Token, "POST", "app/account/codes/redeem", webSerializer.Serialize(new { code = code.Trim(), app = "photo-layout-tool" }), lifetime.Token);
                // If the user logged out or switched accounts during the request, `session` is no
                // longer the same object and no message is shown.
                if (ReferenceEquals(session, owner)) await SendAccountCenterAsync("兑换成功，权益已更新。", false);
            }
            catch (Exception exception)
            {
                if (ReferenceEquals(session, owner)) await SendAccountCenterAsync(FriendlyError(exception), true);
            }
        }

        /// <summary>
        /// Drops the update silently while the workspace client is not ready. The same text is sent
        /// both as the display message and as the source for the diagnostic field.
        /// </summary>
        private void SendAuthState(string message, bool error, bool busy = false, bool success = false, string requestId = "")
        {
            if (!WorkspaceClientReady) return;
            PostWorkspaceJson(webSerializer.Serialize(new { type = "account-auth-state", requestId, message = ErrorDiagnostic.DisplayMessage(message), diagnostic = ErrorDiagnostic.ForMessage(message), error, busy, success }));
        }

        private static object DictionaryValue(Dictionary<string, object> source, string key)
        {
            return source.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// Keeps a single pending slot, so a second request made before the workspace is ready
        /// replaces the first one rather than queueing behind it.
        /// </summary>
        private void OpenSharedModule(string kind, string productKey, string version)
        {
            pendingSharedModule = (kind, productKey, version);
            FlushPendingSharedModule();
        }

        private void FlushPendingSharedModule()
        {
            // The slot is cleared before posting, so a later flush cannot deliver the same request
            // twice; `is not { } module` both null-checks and unwraps the nullable tuple.
            if (!WorkspaceClientReady || pendingSharedModule is not { } module) return;
            pendingSharedModule = null;
            var name = ProductName(module.productKey);
            // Only the kind "about" opens the about panel; every other kind opens feedback, in the
            // native workspace if it is running, otherwise as web feedback state.
            if (module.kind == "about")
            {
                PostWorkspaceJson(webSerializer.Serialize(new { type = "open-about", productKey = module.productKey, productName = name, version = module.version }));
                return;
            }
            if (nativeWorkspace?.IsRunning == true) SendNativeFeedbackState(module.productKey, module.version, "", "read"); else SendFeedbackState(module.productKey, name, module.version);
        }

        /// <summary>
        /// Posts the stored draft for the product together with account info and attachment
        /// previews. When signed out and no message is given, a sign-in prompt is forced as an
        /// error. An explicit message, such as a submit result, takes its place.
        /// </summary>
        private void SendFeedbackState(string productKey, string productName, string version, string message = "", bool error = false)
        {
            if (!WorkspaceClientReady) return;
            var draft = feedbackService.Load(productKey);
            if (session == null && string.IsNullOrWhiteSpace(message)) { message = "请先登录印广云账号后再提交反馈。"; error = true; }
            PostWorkspaceJson(webSerializer.Serialize(new { type = "feedback-state", productKey, productName, version, account = session == null ? "未登录" : CurrentAccountName(), signedIn = session != null, description = draft.Description, contact = draft.Contact, includeDiagnostics = draft.IncludeDiagnostics, message = ErrorDiagnostic.DisplayMessage(message), diagnostic = ErrorDiagnostic.ForMessage(message), error, attachments = draft.Attachments.Select(item => new { id = item.Id, name = item.Name, preview = feedbackService.PreviewDataUrl(productKey, item) }).ToArray() }));
        }

        /// <summary>
        /// Only description, contact and the diagnostics flag are overwritten; attachments stay as
        /// they are in the draft. Missing keys become "" and false through `MessageString` and
        /// `MessageBool`, and nothing is posted back to the page.
        /// </summary>
        private void SaveFeedback(Dictionary<string, object> message)
        {
            var key = MessageString(message, "productKey");
            var draft = feedbackService.Load(key);
            draft.Description = MessageString(message, "description");
            draft.Contact = MessageString(message, "contact");
            draft.IncludeDiagnostics = MessageBool(message, "includeDiagnostics");
            feedbackService.Save(draft);
        }

        /// <summary>
        /// The full state is re-sent after adding the image so the page gets the new attachment
        /// list with its preview data URLs.
        /// </summary>
        private void AddFeedbackImage(Dictionary<string, object> message)
        {
            var key = MessageString(message, "productKey");
            feedbackService.AddImage(key, MessageString(message, "name"), MessageString(message, "dataUrl"));
            SendFeedbackState(key, ProductName(key), MessageString(message, "version"));
        }

        private void RemoveFeedbackImage(Dictionary<string, object> message)
        {
            var key = MessageString(message, "productKey");
            feedbackService.RemoveImage(key, MessageString(message, "id"));
            SendFeedbackState(key, ProductName(key), MessageString(message, "version"));
        }

        /// <summary>
        /// Fills the draft from the message like `SaveFeedback` but does not call `Save`; the
        /// filled draft goes straight to `SubmitAsync`. Success and failure are both reported
        /// through `SendFeedbackState`, with the server id appended when one is returned.
        /// </summary>
        private async Task SubmitFeedbackAsync(Dictionary<string, object> message)
        {
            var key = MessageString(message, "productKey"); var version = MessageString(message, "version");
            if (session == null) { SendFeedbackState(key, ProductName(key), version, "请先登录印广云账号。", true); return; }
            var draft = feedbackService.Load(key);
            draft.Description = MessageString(message, "description");
            draft.Contact = MessageString(message, "contact");
            draft.IncludeDiagnostics = MessageBool(message, "includeDiagnostics");
            try
            {
                var id = await feedbackService.SubmitAsync(draft, ProductName(key), version, session, lifetime.Token);
                SendFeedbackState(key, ProductName(key), version, string.IsNullOrWhiteSpace(id) ? "反馈已提交。" : $"反馈已提交，编号 {id}");
            }
            catch (Exception exception)
            {
                SendFeedbackState(key, ProductName(key), version, FriendlyError(exception), true);
            }
        }

        /// <summary>
        /// One fixed platform key maps to the platform display name. Any other key is matched
        /// case-insensitively against the catalog, and the key itself is returned when the catalog
        /// is null or has no match: "unknown-key" returns "unknown-key".
        /// </summary>
        private string ProductName(string productKey)
        {
            return string.Equals(productKey, "dalvolor-platform", StringComparison.OrdinalIgnoreCase) ? "印广云" : (catalog?.Products.FirstOrDefault(item => string.Equals(item.ProductKey, productKey, StringComparison.OrdinalIgnoreCase))?.Name ?? productKey);
        }

        /// <summary>
        /// `UseShellExecute` lets the OS open the URL with its default handler; a failure becomes a
        /// notice instead of an exception.
        /// </summary>
        private void OpenExternal(string url, string errorTitle)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception exception) { ShowNotice(errorTitle, FriendlyError(exception)); }
        }

        /// <summary>
        /// Being `async void`, this method must catch everything itself. The `operationInProgress`
        /// flag makes a second call while one is running return at once, and `finally` always
        /// clears it and re-enables actions.
        /// </summary>
        private async void OpenPrerequisiteHelp(string prerequisiteId)
        {
            if (operationInProgress) return;
            operationInProgress = true;
            SetActionsEnabled(false);
            try
            {
                // Installs just the one requirement built from the given id, and mirrors each
                // progress report into the failure detail text.
                await new SystemPrerequisiteInstaller().InstallAsync(new[] { new SystemPrerequisiteRequirement { Id = prerequisiteId } }, new Progress<InstallProgressInfo>(item =>
                {
                    SetSummary(item.Label, item.Detail);
                    WebViewFailureDetail.Text = $"{item.Label}\n{item.Detail}";
                }), lifetime.Token);
                ShowNotice("系统组件已就绪", "可以继续安装软件；界面组件修复后请重新打开印广云。");
            }
            catch (Exception exception)
            {
                // On failure a diagnostic is built and a log is saved to the desktop, and the
                // notice text for the saved log is appended. If `From` returns null,
                // `?.ToString()` yields null and only the log notice is shown.
                var diagnostic = ErrorDiagnostic.From(exception, "INSTALL", "安装系统组件", "platform-prerequisite");
                var notice = diagnostic?.ToString() + InstallationFailureLogExporter.Notice(InstallationFailureLogExporter.SaveToDesktop("dalvolor-platform", AppVersion, diagnostic));
                WebViewFailureDetail.Text = notice;
                ShowNotice("系统组件安装未完成", notice);
            }
            finally
            {
                operationInProgress = false;
                SetActionsEnabled(true);
            }
        }

        /// <summary>
        /// Update and seat work are cancelled first. The session is then cleared in memory and in
        /// `sessionStore` before the UI switches, so the refresh that follows runs as signed out.
        /// </summary>
        private async Task LogoutAsync()
        {
            workspaceRestoring = false; ResetPreparedPlatformUpdate();
            automaticSoftwareUpdate?.Cancel(); updateAudienceResolved = true; productSeatCancellation?.Cancel();
            var currentSession = session;
            CancelQqLogin();
            session = null;
            sessionStore.Clear();
            ShowSignedOut();
            await ReleaseOrganizerSessionAsync();
            await ReleaseFontSessionAsync(true);
            ShowWorkspaceLayout();
            foregroundRefresh.Request(); await foregroundRefresh.RefreshAsync();
            await SendAccountCenterAsync("", false);
            // The server logout comes last with its token captured beforehand, and its errors are
            // ignored so local sign-out completes even offline.
            if (currentSession != null) { try { await accountApi.LogoutAsync(currentSession.Token); } catch { } }
        }

        /// <summary>
        /// Mirrors `LogoutAsync` on the way in: pending update and seat work are cancelled, then
        /// the new session is installed, stored and shown before background work starts.
        /// </summary>
        private async Task CompleteLoginAsync(AccountSession newSession)
        {
            workspaceRestoring = false;
            ResetPreparedPlatformUpdate();
            automaticSoftwareUpdate?.Cancel(); updateAudienceResolved = true; productSeatCancellation?.Cancel();
            var previousToken = session?.Token;
            // Invite package preparation is only reset when `SameInviteOwner` says the previous
            // and new sessions differ.
            if (!SameInviteOwner(session, newSession)) ResetInvitePackagePreparation();
            // Organizer and font sessions are released only when an earlier token exists and
            // differs from the new one; logging in again with the same token keeps them.
            if (!string.IsNullOrWhiteSpace(previousToken) && !string.Equals(previousToken, newSession.Token, StringComparison.Ordinal))
            {
                await ReleaseOrganizerSessionAsync();
                await ReleaseFontSessionAsync(true);
            }
            session = newSession;
            sessionStore.Save(newSession);
            sessionBroker.PrepareLocalAccessAsync(lifetime.Token);
            sessionOffline = false;
            ShowSignedIn();
            ShowWorkspaceLayout();
            if (!WorkspaceIsBackground) await EnsureProductsWebViewAsync();
            CancelQqLogin();
            StartInvitePackagePreparation(newSession);
            // These tasks are started without awaiting; each receives `newSession` as its owner so
            // it can stop if the session changes while it runs.
            _ = ClaimDeviceAfterLoginAsync(newSession);
            _ = SyncLegacyRewardsAsync(newSession);
            if (OrganizerState() != null) _ = EnsureOrganizerAfterLoginAsync();
            _ = WarmFontCoreAsync();
            // The previous token is retired only after the new session is active, and not awaited,
            // so a slow server logout does not delay login.
            if (!string.IsNullOrWhiteSpace(previousToken) && !string.Equals(previousToken, newSession.Token, StringComparison.Ordinal)) _ = RetirePreviousSessionAsync(previousToken);
            deferredForegroundTimer.Stop();
            // The network-ready message is posted at most once; the flag set on the next line
            // suppresses it on later logins.
            if (!foregroundNetworkReady) PostWorkspaceJson("{\"type\":\"workspace-network-ready\"}");
            foregroundNetworkReady = true;
            foregroundRefresh.Request();
            _ = RefreshAfterLoginAsync(newSession);
        }

        /// <summary>
        /// Failures are traced by exception type name only, without the message text.
        /// </summary>
        private async Task RetirePreviousSessionAsync(string token)
        {
            try { await accountApi.LogoutAsync(token); }
            catch (Exception exception) { Trace.TraceWarning("Previous session retirement deferred: " + exception.GetType().Name); }
        }

        /// <summary>
        /// Skips the refresh if another login or a logout has replaced `owner`, or the window
        /// lifetime is ending.
        /// </summary>
        private async Task RefreshAfterLoginAsync(AccountSession owner)
        {
            try { if (ReferenceEquals(session, owner) && !lifetime.IsCancellationRequested) await foregroundRefresh.RefreshAsync(); }
            catch (Exception exception) { Trace.TraceWarning("Post-login refresh deferred: " + exception.GetType().Name); }
        }

        /// <summary>
        /// Returns at once under local verification. The device context is built on the thread
        /// pool, and a 404 reply is ignored silently. Other errors go to `ErrorDiagnostic.From`
        /// without any user-facing notice.
        /// </summary>
        private async Task SyncLegacyRewardsAsync(AccountSession owner)
        {
            if (PlatformRuntimeIdentity.IsLocalVerification) return;
            try
            {
                var device = await Task.Run(() => new AccountDeviceContext());
                if (!ReferenceEquals(session, owner) || lifetime.IsCancellationRequested) return;
                await accountApi.ProductApiRequestAsync(owner.Token, "POST", "app/account/invite/claim-on-login",
                    webSerializer.Serialize(new { app = "photo-layout-tool", deviceId = device.DeviceId, installProof = device.InstallProof, appVersion = typeof(AccountApi).Assembly.GetName().Version?.ToString() }), lifetime.Token);
            }
            catch (OperationCanceledException) { }
            catch (AccountApiException exception) when (exception.StatusCode == 404) { }
            catch (Exception exception) { ErrorDiagnostic.From(exception, "AUTH", "legacy-rewards-sync"); }
        }

        /// <summary>
        /// `deviceClaimGate` allows one device claim at a time. `entered` makes sure `Release` only
        /// runs when `WaitAsync` succeeded, because a wait cancelled at shutdown never took a slot.
        /// </summary>
        private async Task ClaimDeviceAfterLoginAsync(AccountSession owner)
        {
            if (PlatformRuntimeIdentity.IsLocalVerification) return;
            var entered = false;
            try
            {
                await deviceClaimGate.WaitAsync(lifetime.Token);
                entered = true;
                if (!ReferenceEquals(session, owner)) return;
                // The predicate lets the claim check whether `owner` is still the current session
                // while it runs.
                var claim = await accountApi.ClaimCurrentDeviceAsync(owner, () => ReferenceEquals(session, owner), lifetime.Token);
                if (!ReferenceEquals(session, owner) || lifetime.IsCancellationRequested) return;
                RememberAccountInviteCode(owner, claim);
                // Waits for initialization before touching the account center, so the update is
                // not posted into a page that is not set up yet.
                await initialized.Task;
                if (!ReferenceEquals(session, owner) || lifetime.IsCancellationRequested) return;
                await SendAccountCenterAsync("", false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested || !ReferenceEquals(session, owner)) { }
            catch (Exception exception)
            {
                await initialized.Task;
                if (!ReferenceEquals(session, owner) || lifetime.IsCancellationRequested) return;
                ErrorDiagnostic.From(exception, "AUTH", "refresh-account-rights");
                SendAccountNotice("账号已登录，权益正在同步。", false);
            }
            finally
            {
                if (entered) deviceClaimGate.Release();
            }
        }

        /// <summary>
        /// The signed-in layout is also used while a saved session is being restored. The window is
        /// resized only when that choice changes, so repeated calls keep a size the user set.
        /// Signed in gives 460×920 with a 460×640 minimum; signed out gives 440×620 with a 360×480
        /// minimum.
        /// </summary>
        private void ShowWorkspaceLayout()
        {
            WorkspaceSurface.Visibility = Visibility.Visible;
            SetProductsWebVisibility(true);
            var showSignedIn = session != null || workspaceRestoring;
            if (workspaceSignedIn == showSignedIn) return;
            workspaceSignedIn = showSignedIn;
            ResizeMode = showSignedIn ? ResizeMode.CanResize : ResizeMode.CanMinimize;
            if (showSignedIn) ResizeAndCenter(460, 920, 460, 640);
            else ResizeAndCenter(440, 620, 360, 480);
        }

        private void ResizeAndCenter(double width, double height, double minWidth, double minHeight)
        {
            // The window is returned to Normal first so the size and position set below apply to
            // its normal bounds.
            if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
            var area = SystemParameters.WorkArea;
            // Every size is clamped to the work area. With a 1366×728 area, a 460×920 request
            // becomes 460×728, Left = area.Left + (1366−460)/2 = area.Left + 453, and Top =
            // area.Top + 0.
            MinWidth = Math.Min(minWidth, area.Width);
            MinHeight = Math.Min(minHeight, area.Height);
            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;
            width = Math.Min(width, area.Width);
            height = Math.Min(height, area.Height);
            Width = width;
            Height = height;
            Left = area.Left + Math.Max(0, (area.Width - width) / 2);
            Top = area.Top + Math.Max(0, (area.Height - height) / 2);
        }

        /// <summary>
        /// Clears the field before cancelling, so repeated calls cancel at most once. Exceptions
        /// from `Cancel`, such as on an already disposed source, are swallowed.
        /// </summary>
        private void CancelQqLogin()
        {
            var cancellation = qqLoginCancellation;
            qqLoginCancellation = null;
            if (cancellation == null) return;
            try { cancellation.Cancel(); }
            catch { }
        }

        private void ShowSignedIn() { InvalidateCatalogForCurrentAccount(); ShowWorkspaceLayout(); SendProductsToWeb(); }
        /// <summary>
        /// Unlike `ShowSignedIn`, also resets invite package preparation.
        /// </summary>
        private void ShowSignedOut()
        {
            ResetInvitePackagePreparation();
            InvalidateCatalogForCurrentAccount(); ShowWorkspaceLayout(); SendProductsToWeb();
        }

        private void SetSummary(string title, string detail)
        {
        }

        private void SetActionsEnabled(bool enabled) => SendProductsToWeb();

        /// <summary>
        /// The web view stays collapsed unless the workspace surface is visible too, and does
        /// nothing before the view exists.
        /// </summary>
        private void SetProductsWebVisibility(bool visible)
        {
            if (productsWebView == null) return;
            productsWebView.Visibility = visible && WorkspaceSurface.Visibility == Visibility.Visible
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Takes the first non-blank of name, QQ nickname, phone and username, with a different
        /// placeholder for signed-out and signed-in users.
        /// </summary>
        private string CurrentAccountName()
        {
            var account = session?.Account;
            return FirstNonEmpty(account?.Name, account?.QqNickname, account?.Phone, account?.Username, session == null ? "登录账号" : "印广云用户");
        }

        /// <summary>
        /// A null message or a missing key gives ""; `Convert.ToString` also turns a null value
        /// into "".
        /// </summary>
        private static string MessageString(Dictionary<string, object> message, string key)
        {
            return message != null && message.TryGetValue(key, out var value) ? Convert.ToString(value) ?? "" : "";
        }

        /// <summary>
        /// A null message, a missing key or a null value gives false. Strings go through
        /// `Convert.ToBoolean`, so "true" and "false" parse and any other text throws
        /// `FormatException`.
        /// </summary>
        private static bool MessageBool(Dictionary<string, object> message, string key)
        {
            return message != null && message.TryGetValue(key, out var value) && Convert.ToBoolean(value);
        }

        /// <summary>
        /// A snapshot counts as verified only when it has a non-blank release policy envelope path.
        /// </summary>
        private static bool HasVerifiedProductSnapshot(ProductViewState state)
        {
            return !string.IsNullOrWhiteSpace(state.CatalogSnapshot?.ReleasePolicyEnvelopePath);
        }

        private static bool RequiresPlatformUpgrade(ProductViewState state)
        {
            var catalog = state.CatalogSnapshot;
            // Compares product keys with ordinal, case-sensitive equality, unlike the
            // case-insensitive lookup in `ProductName`.
            return catalog != null && catalog.PlatformUpgradeRequirements.Any(item => item.ProductKey == state.Product.ProductKey);
        }

        /// <summary>
        /// A product that can open and needs no platform upgrade is always actionable. Anything
        /// else needs a live, non-cached, verified catalog whose owner token matches the current
        /// one ("" when signed out). It then also needs either a platform upgrade or a route with
        /// status "ready" in any casing.
        /// </summary>
        private bool CanAct(ProductViewState state)
        {
            if (!RequiresPlatformUpgrade(state) && ShouldOpen(state)) return true;
            var verifiedForSession = !catalogIsCached && HasVerifiedProductSnapshot(state) && catalogOwnerToken == (session?.Token ?? "");
            return verifiedForSession && (RequiresPlatformUpgrade(state) || state.Route != null && string.Equals(state.Product.Status, "ready", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Precedence is platform upgrade, then mandatory update, then open, then update or install
        /// depending on whether the product is installed.
        /// </summary>
        private static string ActionLabel(ProductViewState state) => RequiresPlatformUpgrade(state)
            ? "更新平台并继续" : RequiresMandatoryUpdate(state) ? "必须更新" : ShouldOpen(state) ? "打开" : (state.InstallState.IsInstalled ? "更新" : "安装");
        /// <summary>
        /// Checks run in order: lifecycle residue first, then mandatory update, then update
        /// available, then installed, then bundled, then installable. A count suffix is added only
        /// when more than one install is detected, e.g. 3, and the paused-updates note is appended
        /// to the same suffix.
        /// </summary>
        private static string ProductStateLabel(ProductViewState state)
        {
            var installed = FirstNonEmpty(state.InstallState.InstalledVersion, "未知版本");
            if (state.InstallState.IsLifecycleResidue) return "检测到旧插件 · 可更新至 " + FirstNonEmpty(state.Product.Version, "最新版");
            var multiple = state.InstallState.DetectedInstallCount > 1 ? $" · 检测到 {state.InstallState.DetectedInstallCount} 套" : "";
            if (ProductAutomaticUpdatesPaused(state)) multiple += " · 自动更新已暂停";
            if (RequiresMandatoryUpdate(state)) return "已装 " + installed + multiple + " · 必须更新至 " + FirstNonEmpty(state.Product.MinimumAllowedVersion, state.Product.Version, "新版本");
            if (state.InstallState.IsInstalled && !ShouldOpen(state)) return "已装 " + installed + multiple + " · 可更新至 " + FirstNonEmpty(state.Product.Version, "新版本");
            if (state.InstallState.IsInstalled) return ProductRegistrationManager.IsStandaloneApplication(state.Product) ? "已安装 · " + installed + multiple : "已添加到印广云 · " + installed + multiple;
            if (state.Product.Status == "bundled") return "首次使用需联网安装";
            return "可安装 · " + FirstNonEmpty(state.Product.Version, "最新版");
        }

        /// <summary>
        /// The first matching substring wins and matching is case-sensitive, so "photo-print" gets
        /// the photo glyph, and a key with no match gets the default glyph.
        /// </summary>
        private static string ProductGlyph(string key) => key.Contains("photo") ? "照" : key.Contains("print") ? "印" : key.Contains("font") ? "字" : key.Contains("cdr") ? "图" : key.Contains("receive") ? "收" : key.Contains("share") ? "享" : key.Contains("distribution") ? "销" : "云";
        /// <summary>
        /// Returns "" when every value is null or whitespace.
        /// </summary>
        private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
        /// <summary>
        /// `CallerMemberName` fills `operation` with the calling method's name, so the category
        /// depends on who called; a call from `RedeemAccountCodeAsync` is categorized "AUTH".
        /// Session expiry, cancellation and 4xx API errors are checked first and never reach the
        /// category lookup. The `InvalidOperationException` check uses the exact type, so
        /// subclasses fall through to the diagnostic.
        /// </summary>
        private static string FriendlyError(Exception exception, [System.Runtime.CompilerServices.CallerMemberName] string operation = "")
        {
            if (exception is AccountSessionExpiredException) return "账号登录已失效，请登录后使用在线功能。";
            if (exception is OperationCanceledException) return "操作已取消。";
            if (exception is AccountApiException apiException && apiException.StatusCode >= 400 && apiException.StatusCode < 500) return ErrorDiagnostic.Clean(apiException.Message);
            if (exception.GetType() == typeof(InvalidOperationException) && exception.Message.StartsWith("请")) return ErrorDiagnostic.Clean(exception.Message);
            var category = (operation == nameof(ExecuteProductActionAsync) || operation == nameof(UninstallAsync)) ? "INSTALL" :
                (operation is nameof(ResumeProductUpgradeAsync) or nameof(CheckPlatformUpdateAsync) or nameof(ApplyPreparedPlatformUpdateAsync) or nameof(UpgradePlatformForProductAsync)) ? "UPDATE" :
                operation == nameof(DownloadPhotoModelFromBrokerAsync) ? "DOWNLOAD" :
                (operation is nameof(ImportPhotoModelFromBrokerAsync) or nameof(ImportPhotoModelWithoutPlatformWindowAsync) or nameof(EnsureProductsWebViewAsync)) ? "RUNTIME" :
                (operation is nameof(AuthenticateFromWebAsync) or nameof(StartQqLoginFromWebAsync) or nameof(ResetPasswordByEmailFromWebAsync) or nameof(ClaimDeviceAfterLoginAsync) or nameof(SendRegistrationEmailVerificationCodeFromWebAsync) or nameof(SendPasswordResetEmailCodeFromWebAsync) or nameof(RestoreSessionAsync) or nameof(RedeemAccountCodeAsync)) ? "AUTH" : "PLATFORM";
            return ErrorDiagnostic.From(exception, category, operation).UserMessage();
        }

        /// <summary>
        /// The request id must be a 32-hex-digit GUID in "N" format for native callers, or 1 to 12
        /// digits for the web page. Anything else returns without posting a reply.
        /// </summary>
        private async Task HandlePaymentRequestAsync(Dictionary<string, object> message, bool native = false)
        {
            var requestId = MessageString(message, "requestId");
            if (native ? !Guid.TryParseExact(requestId, "N", out _) : !Regex.IsMatch(requestId, @"\A[0-9]{1,12}\z")) return;
            var operation = MessageString(message, "operation");
            var current = session;
            var ownsCreation = false;
            try
            {
                if (current == null) throw new InvalidOperationException("请先登录印广云。");
                var method = "GET"; string path; string body = "";
                // Each operation maps to a fixed GET path except "create", which becomes a POST
                // with a body. Validation failures throw so they reach the catch and are reported
                // with the same request id.
                switch (operation)
                {
                    case "products": path = "payments/products"; break;
                    case "history": path = "payments/credits/history?page=1&pageSize=50"; break;
                    case "active": path = "payments/orders/active"; break;
                    case "order":
                        var orderNo = MessageString(message, "orderNo");
                        // An order number is "YGY" followed by 14 digits and 12 uppercase letters
                        // or digits, 29 characters in total.
                        if (!Regex.IsMatch(orderNo, @"\AYGY\d{14}[A-Z0-9]{12}\z")) throw new InvalidOperationException("订单编号无效。");
                        path = "payments/orders/" + orderNo;
                        break;
                    case "create":
                        // The flag blocks a concurrent create. A rejected duplicate throws before
                        // `ownsCreation` is set, so its `finally` does not clear the flag owned by
                        // the request still running.
                        if (paymentOrderCreating) throw new InvalidOperationException("正在创建订单，请勿重复点击。");
                        var productCode = MessageString(message, "productCode");
                        if (!Regex.IsMatch(productCode, @"\A[A-Za-z0-9_]{1,64}\z")) throw new InvalidOperationException("商品编号无效。");
                        var provider = MessageString(message, "provider");
                        if (provider != "wechat" && provider != "alipay") throw new InvalidOperationException("支付方式无效。");
                        paymentOrderCreating = ownsCreation = true;
                        method = "POST"; path = "payments/orders";
                        if (productCode == "ai_credits_custom")
                        {
                            var cents = MessageString(message, "amountFen");
                            // The amount is in fen and must be 100 to 1,000,000 and a multiple of
                            // 10. 1230 (12.30 yuan) passes, while 1234 and 50 are rejected; the
                            // digit regex also rules out signs and overflow before parsing.
                            if (!Regex.IsMatch(cents, @"\A[0-9]{1,7}\z") || !int.TryParse(cents, out var amountFen) || amountFen < 100 || amountFen > 1000000 || amountFen % 10 != 0) throw new InvalidOperationException("充值金额须为 1 至 10000 元，支持一位小数。");
                            body = webSerializer.Serialize(new { productCode, provider, amountFen });
                        }
                        else
                        {
                            body = webSerializer.Serialize(new { productCode, provider });
                        }
                        break;
                    // Opens the checked gateway URL in the browser and replies with `landed =
                    // true` without any API call. The `return` skips the request below, but
                    // `finally` still runs.
                    case "open-alipay":
                        if (!TryAlipayGatewayUrl(MessageString(message, "url"), out var gatewayUrl)) throw new InvalidOperationException("支付宝支付链接不受信任。");
                        Process.Start(new ProcessStartInfo(gatewayUrl) { UseShellExecute = true });
                        PostWorkspaceJson(webSerializer.Serialize(new { type = "payment-result", requestId, native, operation, payload = new { landed = true }, error = false }));
                        return;
                    default: throw new InvalidOperationException("不支持的支付操作。");
                }
                // The linked source cancels on shutdown, and only the "products" request also gets
                // a 20-second timeout.
                using var requestLimit = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                if (operation == "products") requestLimit.CancelAfter(TimeSpan.FromSeconds(20));
                var response = await accountApi.ProductApiRequestAsync(current.Token, method, path, body, requestLimit.Token);
                // The result is dropped when the session changed, unless `SameInviteOwner` treats
                // the old and new sessions as matching.
                if (!ReferenceEquals(current, session) && !SameInviteOwner(current, session)) return;
                PostWorkspaceJson(webSerializer.Serialize(new { type = "payment-result", requestId, native, operation, payload = response.Payload, error = false }));
            }
            catch (Exception exception)
            {
                if (!ReferenceEquals(current, session) && !SameInviteOwner(current, session)) return;
                // A cancellation of "products" while the lifetime is still live can only come from
                // the 20-second timeout, so it gets a timeout message instead of the generic one.
                var errorMessage = operation == "products" && exception is OperationCanceledException && !lifetime.IsCancellationRequested ? "读取充值商品超时，请重试。" : FriendlyError(exception);
                PostWorkspaceJson(webSerializer.Serialize(new { type = "payment-result", requestId, native, operation, error = true, message = errorMessage }));
            }
            finally { if (ownsCreation) paymentOrderCreating = false; }
        }

        /// <summary>
        /// Accepts only https on one of the two gateway hosts, the default port and path
        /// "/gateway.do", with no user info, no fragment, a non-empty query and at most 16000
        /// characters. An http URL or one on port 8443 is rejected. `normalized` stays "" on
        /// rejection and becomes `AbsoluteUri` on success.
        /// </summary>
        private static bool TryAlipayGatewayUrl(string value, out string normalized)
        {
            normalized = "";
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
                (uri.Host != "openapi.alipay.com" && uri.Host != "openapi-sandbox.dl.alipaydev.com") || !uri.IsDefaultPort || uri.AbsolutePath != "/gateway.do" ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) || string.IsNullOrEmpty(uri.Query) || value.Length > 16000) return false;
            normalized = uri.AbsoluteUri;
            return true;
        }
    }
}
