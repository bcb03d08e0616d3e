/*
 * Handles product maintenance (undoing the latest update, uninstalling, wiping a product's own
 * user data) and the account side of the embedded workspace page: sign-in, registration, password
 * reset, QQ login, seats, membership renewal, balance, contact and invite data. The maintenance
 * actions share the operationInProgress flag, turn off the action buttons, stream progress for the
 * product key and reload the catalog, and their finally blocks restore the UI. Account handlers
 * capture the current session before any await and post JSON frames only while that same session
 * is still current, so a reply that arrives after a logout or account switch is dropped. Most
 * failures become notices or error frames built through FriendlyError and ErrorDiagnostic instead
 * of propagating.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using DalvoLor.Core;

namespace DalvoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns an empty string when rollback may proceed, otherwise the first blocking reason
        /// found. The checks run in order: the product must be platform-managed and not externally
        /// managed; ProductRollback must accept the installed state; the catalog must be fresh
        /// rather than cached, verified, and owned by the current session's token (a null session
        /// compares as ""); and the previous version must not fall under a mandatory minimum
        /// version.
        /// </summary>
        private string RollbackUnavailableReason(ProductViewState state, PlatformProductState installed)
        {
            if (!state.InstallState.IsManaged || state.InstallState.IsExternalManaged)
                return "该软件没有当前平台的恢复记录。";
            string reason = ProductRollback.UnavailableReason(installed);
            if (!string.IsNullOrEmpty(reason)) return reason;
            // A catalog loaded while signed in as another account, or loaded from cache, blocks
            // rollback until an online refresh.
            if (catalogIsCached || !HasVerifiedProductSnapshot(state) ||
                catalogOwnerToken != (session == null ? "" : session.Token ?? ""))
                return "请先联网刷新软件列表，再卸载最近更新。";
            // A non-empty required version means the rollback target is below the minimum allowed
            // to run, so restoring it is refused.
            if (!string.IsNullOrEmpty(MandatoryProductUpdateAdmission.RequiredVersion(
                state.Product, installed == null ? null : installed.RollbackState)))
                return "上一版低于当前最低可运行版本，无法恢复。";
            return "";
        }

        private async Task RollbackProductAsync(ProductViewState state)
        {
            // operationInProgress is shared with uninstall and data cleanup, so only one
            // maintenance action runs at a time; a second click is ignored silently.
            if (operationInProgress) return;
            string unavailable = RollbackUnavailableReason(state);
            if (unavailable.Length > 0) {
                ShowNotice("无法卸载最近更新", unavailable);
                return;
            }
            operationInProgress = true;
            // Any automatic update in flight is cancelled so it cannot race the rollback on the
            // same product.
            if (automaticSoftwareUpdate != null) automaticSoftwareUpdate.Cancel();
            SetActionsEnabled(false);
            SendProductProgress(state.Product.ProductKey, true, 5, "正在卸载最近更新", "正在验证上一版程序，请保持该软件关闭…");
            try {
                // The product must be stopped before its files are touched; if it is not, the
                // exception ends in the catch below.
                await RequireFontStoppedForMaintenanceAsync(state.Product.ProductKey);
                await lifecycleService.RollbackAsync(state.CatalogSnapshot, state.Product,
                    catalogChannel, lifetime.Token);
                // The catalog is reloaded so the view reflects the restored version and the paused
                // automatic updates.
                await ReloadCatalogAsync(false, false, false, 1, "manual");
                ShowNotice("已恢复上一版", "业务数据已保留，该软件自动更新已暂停。可重新打开使用，日后手动更新后恢复自动更新。");
            } catch (Exception ex) {
                ShowNotice("卸载最近更新未完成", FriendlyError(ex, "RollbackProductAsync"));
            } finally {
                operationInProgress = false;
                SendProductProgress(state.Product.ProductKey, false, 0, "", "");
                SetActionsEnabled(true);
            }
        }

        private async Task UninstallAsync(ProductViewState state)
        {
            // Does nothing when another operation is running or the product is not installed.
            if (operationInProgress || !state.InstallState.IsInstalled) return;
            operationInProgress = true;
            SetActionsEnabled(false);
            SendProductProgress(state.Product.ProductKey, true, 5, "正在卸载 " + state.Product.Name, "正在准备卸载…");
            // Awaiting an empty delegate at Background priority lets the dispatcher first handle
            // higher-priority pending work, such as rendering, so the 5% progress is shown before
            // the long work starts.
            await Dispatcher.InvokeAsync(delegate { }, DispatcherPriority.Background);
            try {
                SendProductProgress(state.Product.ProductKey, true, 20, "正在卸载 " + state.Product.Name, "正在请求系统权限并关闭相关组件…");
                await RequireFontStoppedForMaintenanceAsync(state.Product.ProductKey);
                // Managed installs are removed through their recorded state root; any other
                // install takes the legacy uninstall path.
                if (state.InstallState.IsManaged)
                    await lifecycleService.UninstallAsync(
                        state.Product.ProductKey, state.InstallState.ManagedStateRoot, lifetime.Token);
                else await lifecycleService.UninstallLegacyAsync(state.Product.ProductKey, lifetime.Token);
                SendProductProgress(state.Product.ProductKey, true, 85, "正在卸载 " + state.Product.Name, "程序文件已移除，正在刷新安装状态…");
                SetSummary(state.Product.Name + " 已卸载", "业务数据已按默认策略保留。");
                await ReloadCatalogAsync(false, false, false, 1, "manual");
                SendProductProgress(state.Product.ProductKey, true, 100, "卸载完成", "可随时重新在线安装");
                // Keeps the 100% progress visible for 350 ms before the finally block clears it;
                // lifetime cancellation here lands in the cancellation branch.
                await Task.Delay(350, lifetime.Token);
            } catch (OperationCanceledException) {
                SetSummary("卸载已取消", "软件仍保持原安装状态。");
            } catch (Exception ex) {
                // The failure is turned into a diagnostic and saved as a log on the desktop, and
                // the notice text from the exporter is appended to the message shown to the user.
                var diag = ErrorDiagnostic.From(ex, "INSTALL", "卸载", "platform-lifecycle");
                string message = diag +
                    InstallationFailureLogExporter.Notice(
                        InstallationFailureLogExporter.SaveToDesktop(state.Product.ProductKey, AppVersion, diag));
                SetSummary("卸载未完成", message);
                ShowNotice("卸载未完成", message);
            } finally {
                operationInProgress = false;
                SendProductProgress(state.Product.ProductKey, false, 0, "", "");
                SetActionsEnabled(true);
            }
        }
        private async Task CleanProductDataAsync(ProductViewState state)
        {
            // Only products that ProductUserDataCleanup supports can be cleaned; other calls
            // return without any feedback.
            if (operationInProgress || !ProductUserDataCleanup.IsSupported(state.Product.ProductKey)) return;
            // The install state is detected again here rather than taken from the cached view
            // state, so the running check below uses current data.
            state.InstallState = catalogService.DetectInstalled(state.Product, false);
            // Cleaning is refused while the installed product is running, and the flag is not yet
            // set at this point, so nothing needs undoing.
            if (state.InstallState.IsInstalled && AutomaticTargetIsRunning(state)) {
                ShowNotice("无法清理数据", state.Product.Name +
                    " 仍在运行。请先保存工作并正常关闭软件，再重新清理。");
                return;
            }
            operationInProgress = true;
            SetActionsEnabled(false);
            SendProductProgress(state.Product.ProductKey, true, 20, "正在清理 " + state.Product.Name, "正在删除软件设置、预设、模板和缓存…");
            await Dispatcher.InvokeAsync(delegate { }, DispatcherPriority.Background);
            try {
                // Clean runs on a thread-pool thread to keep the UI responsive. The token only
                // stops the work from starting; once Clean has begun, it is not interrupted.
                ProductUserDataCleanupResult result = await Task.Run(delegate {
                    return ProductUserDataCleanup.Clean(state.Product.ProductKey);
                }, lifetime.Token);
                // HadData chooses between the "cleaned" wording and the "already in initial state"
                // wording; both count as success.
                string message = result.HadData
                    ? "软件自有设置、预设、模板、缓存和本地登录状态已清理；原始文件、导出内容及外部业务数据未删除。"
                    : "未发现残留的软件数据，当前已经是初始状态。";
                SetSummary(state.Product.Name + " 数据已清理", message);
                SendProductProgress(state.Product.ProductKey, true, 100, "数据清理完成", "下次打开时将按首次使用状态初始化");
                ShowNotice("数据清理完成", message);
                await Task.Delay(250, lifetime.Token);
            } catch (OperationCanceledException) {
                SetSummary("数据清理已取消", "没有继续删除软件数据。");
            } catch (Exception ex) {
                SetSummary("数据清理未完成", FriendlyError(ex, "CleanProductDataAsync"));
                ShowNotice("数据清理未完成", FriendlyError(ex, "CleanProductDataAsync"));
            } finally {
                operationInProgress = false;
                SendProductProgress(state.Product.ProductKey, false, 0, "", "");
                SetActionsEnabled(true);
            }
        }

        /// <summary>
        /// Reads the assembly's informational version and drops any build metadata after '+', so
        /// "2.3.1+build5" becomes "2.3.1". A missing or blank attribute yields "0.0.0".
        /// </summary>
        private static string ReadApplicationVersion()
        {
            string value = Attribute.GetCustomAttribute(
                typeof(MainWindow).Assembly,
                typeof(System.Reflection.AssemblyInformationalVersionAttribute))
                as System.Reflection.AssemblyInformationalVersionAttribute != null
                ? ((System.Reflection.AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(typeof(MainWindow).Assembly, typeof(System.Reflection.AssemblyInformationalVersionAttribute))).InformationalVersion
                : null;
            return string.IsNullOrWhiteSpace(value) ? "0.0.0" : value.Split(new[] { '+' })[0];
        }
        /// <summary>
        /// Before the workspace page is ready, the notice falls back to the window summary. Once it
        /// is ready, the page receives both a display message and an error descriptor derived from
        /// the same detail text.
        /// </summary>
        private void ShowNotice(string title, string detail, string actionLabel = "", string actionId = "")
        {
            if (!WorkspaceClientReady) { SetSummary(title, detail); return; }
            PostWorkspaceJson(webSerializer.Serialize(new { type = "notice", title = title,
                detail = ErrorDiagnostic.DisplayMessage(detail),
                error = ErrorDiagnostic.ForMessage(detail),
                actionLabel = actionLabel, actionId = actionId }));
        }
        /// <summary>
        /// Joins the missing component names with the Chinese enumeration comma and appends the
        /// optional automatic-failure text before the retry advice.
        /// </summary>
        private void ShowRuntimePackNotice(IEnumerable<string> missing, string automaticFailure = "")
        {
            var names = string.Join("、", missing.ToArray());
            string detail = "共享核心自动安装未完成：" + names + "。" + automaticFailure +
                " 请刷新软件列表后重试安装；若仍失败，请反馈此错误。";
            ShowNotice("组件下载未完成", detail);
        }

        /// <summary>
        /// Settings errors are dropped, not queued, while the workspace page is not ready.
        /// </summary>
        private void SendSettingsError(string detail)
        {
            if (!WorkspaceClientReady) return;
            PostWorkspaceJson(webSerializer.Serialize(new { type = "settings-error",
                message = ErrorDiagnostic.DisplayMessage(detail),
                error = ErrorDiagnostic.ForMessage(detail) }));
        }

        /// <summary>
        /// The workspace layout is shown even when the page cannot yet receive the
        /// open-account-settings frame.
        /// </summary>
        private void OpenAccountSettings() { ShowWorkspaceLayout();
            if (!WorkspaceClientReady) return;
            PostWorkspaceJson(webSerializer.Serialize(new { type = "open-account-settings" }));
        }

        /// <summary>
        /// Runs a seat read, purchase, bind or unbind for the signed-in account and replies with a
        /// product-seats frame.
        /// </summary>
        private async Task HandleProductSeatsAsync(Dictionary<string, object> message)
        {
            // The session is captured once, and every reply is checked against it, so a result for
            // a previous account is never posted.
            AccountSession owner = session;
            if (owner == null) {
                PostWorkspaceJson(webSerializer.Serialize(new { type = "product-seats", error = true, message = "登录已失效，请重新登录后再购买名额。" }));
                ShowWorkspaceLayout();
                return;
            }
            // WaitAsync(0) tries to take the gate without waiting: a second seat request while one
            // is running is rejected at once, which guards against charging twice.
            if (!await productSeatGate.WaitAsync(0)) {
                PostWorkspaceJson(webSerializer.Serialize(new { type = "product-seats", error = true, message = "名额操作正在处理中，请稍后查看结果，勿重复扣款。" }));
                return;
            }
            // The linked source lets seat work be cancelled on its own through
            // productSeatCancellation or together with the window lifetime.
            var seatCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try {
                productSeatCancellation = seatCancellation;
                try {
                // Local verification builds refuse real credit purchases; the exception is
                // reported through the catch below like any other failure.
                if (PlatformRuntimeIdentity.IsLocalVerification)
                    throw new InvalidOperationException("隔离预览不连接真实积分购买，请使用测试数据验收。");
                var action = MessageString(message, "seatAction");
                // Only the four known actions are forwarded; anything else from the page is
                // rejected before a request is made.
                if (action != "read" && action != "purchase" && action != "bind" && action != "unbind")
                    throw new InvalidOperationException("名额操作无效。");
                int expectedAmount;
                // A missing or non-numeric expectedAmount leaves the value at 0.
                int.TryParse(MessageString(message, "expectedAmount"), out expectedAmount);
                // The delegate passed in reports whether the captured owner is still the current
                // session.
                var payload = await accountApi.ProductSeatsAsync(owner, action,
                    MessageString(message, "deviceId"), MessageString(message, "requestId"), expectedAmount,
                    delegate { return session == owner; }, seatCancellation.Token);
                // The inner finally still releases the gate when this early return is taken.
                if (session != owner) return;
                // The success text depends on the action; a plain read sends an empty message.
                PostWorkspaceJson(webSerializer.Serialize(new { type = "product-seats", seats = payload,
                    seatAction = action, error = false, requestId = MessageString(message, "requestId"),
                    message = action == "purchase" ? "购买成功，永久名额已增加。"
                        : action == "unbind" ? "已解绑，名额已释放。"
                        : action == "bind" ? "本机绑定成功。" : "" }));
                // Any change to seats refreshes the account center, and a purchase also refreshes
                // the catalog from the web.
                if (action != "read") await SendAccountCenterAsync("", false);
                if (action == "purchase") await RefreshCatalogFromWebAsync();
                } catch (Exception ex) {
                    // Errors are posted only to the same session; rejected tells the page whether
                    // the server refused the request.
                    if (session == owner) PostWorkspaceJson(webSerializer.Serialize(new { type = "product-seats",
                        error = true, requestId = MessageString(message, "requestId"),
                        rejected = IsAccountRequestRejected(ex),
                        message = ErrorDiagnostic.DisplayMessage(FriendlyError(ex, "HandleProductSeatsAsync")),
                        detail = ErrorDiagnostic.ForMessage(FriendlyError(ex, "HandleProductSeatsAsync")) }));
                } finally {
                    // Clearing the field and releasing the gate happen in the inner finally, so a
                    // thrown error or an early return cannot leave the gate held.
                    productSeatCancellation = null;
                    productSeatGate.Release();
                }
            } finally {
                // The outer finally disposes the linked source after the inner one has already
                // detached it from productSeatCancellation.
                if (seatCancellation != null) seatCancellation.Dispose();
            }
        }

        /// <summary>
        /// An expired session is rethrown so the caller can log out. Any other failure becomes an
        /// Ok=false response with status "unavailable" and an empty payload, so the account center
        /// still renders.
        /// </summary>
        private async Task<SessionBrokerResponse> ReadAccountBalanceAsync(AccountSession owner)
        {
            try { return await accountApi.ProductApiRequestAsync(owner.Token, "GET", "payments/balance", "", lifetime.Token); }
            catch (AccountSessionExpiredException) { throw; }
            catch (Exception ex) {
                ErrorDiagnostic.From(ex, "AUTH", "refresh-balance", "request");
                return new SessionBrokerResponse { Ok = false, Status = "unavailable", Payload = new Dictionary<string, object>() };
            }
        }

        private async Task SendAccountCenterAsync(string message = "", bool error = false)
        {
            // The counter of active web operations is raised here and lowered in the outer
            // finally, which also covers the early returns below.
            activeWebOperations += 1;
            try {
            if (!WorkspaceClientReady) return;
            var requestSession = session;
            if (requestSession == null) { PostWorkspaceJson(webSerializer.Serialize(new { type = "account-center", logged = false })); return; }
            // When offline, the cached account center is posted first, so the page shows something
            // while fresh data loads.
            if (sessionOffline) SendCachedAccountCenter(requestSession);
            try {
                // The entitlement query uses a fixed productKey, and the device id is URI-escaped
                // before being placed into the query string.
                var entitlementTask = accountApi.ProductApiRequestAsync(requestSession.Token, "GET",
                    "app/account/entitlement?productKey=photo-layout-tool&deviceId=" +
                    Uri.EscapeDataString(AccountDeviceContext.CurrentDeviceId()), "", lifetime.Token);
                var balanceTask = ReadAccountBalanceAsync(requestSession);
                // Membership and print quota are supplemental reads; a failure yields
                // null rather than failing the whole account center.
                var membershipTask = ReadAccountSupplementAsync(requestSession,
                    "account/membership?deviceId=" + Uri.EscapeDataString(AccountDeviceContext.CurrentDeviceId()));
                var printQuotaTask = ReadAccountSupplementAsync(requestSession, "print/quota");
                // The four requests run at the same time. The balance and supplement reads catch
                // their own failures (apart from session expiry from the balance read), so an
                // entitlement failure or expiry is what reaches the catch blocks.
                await Task.WhenAll(entitlementTask, balanceTask, membershipTask, printQuotaTask);
                // The tasks are already complete after WhenAll, so these awaits only unwrap
                // results.
                var entitlement = await entitlementTask;
                var balance = await balanceTask;
                // A logout or account switch during the requests discards the whole result.
                if (session != requestSession) return;
                RememberAccountInviteCode(requestSession, entitlement.Payload);
                var payload = entitlement.Payload ?? new Dictionary<string, object>();
                var balancePayload = balance.Payload ?? new Dictionary<string, object>();
                if (session != requestSession) return;
                var serializer = webSerializer;
                var accountName = CurrentAccountName();
                var accountIdentity = FirstNonEmpty(new[] { session.Account.Username, session.Account.Phone, session.Account.Id });
                // The invite code is included only when it was remembered for this same session;
                // otherwise an empty string is sent.
                var inviteCode = inviteCodeOwner == session ? accountInviteCode : "";
                var responseFrame = serializer.Serialize(new {
                    type = "account-center", logged = true,
                    name = accountName,
                    identity = accountIdentity,
                    inviteCode = inviteCode,
                    account = DictionaryValue(payload, "account"),
                    entitlement = DictionaryValue(payload, "entitlement"),
                    license = DictionaryValue(payload, "license"),
                    device = DictionaryValue(payload, "device"),
                    limitedCampaign = DictionaryValue(payload, "limitedCampaign"),
                    referral = DictionaryValue(payload, "referral"),
                    seats = DictionaryValue(payload, "seats"),
                    balance = balancePayload,
                    membership = await membershipTask,
                    printQuota = await printQuotaTask,
                    message = ErrorDiagnostic.DisplayMessage(message), detail = ErrorDiagnostic.ForMessage(message), error });
                // The serialized frame is cached under the session token so it can be replayed
                // when offline; a successful fetch also clears the offline flag.
                sessionStore.SaveAccountCenter(requestSession.Token, responseFrame);
                sessionOffline = false;
                PostWorkspaceJson(responseFrame);
                // The contact card is not awaited, so the account center returns without waiting
                // for it and the card arrives as a separate frame.
                SendPartnerContactAsync(requestSession);
                SendInvitePackageState();
            }
            catch (AccountSessionExpiredException) {
                // On expiry the local session is cleared: invite preparation, the stored session,
                // and the organizer and font sessions are released, the product list is resent,
                // and the page is told the user is logged out.
                if (session != requestSession) return;
                session = null; ResetInvitePackagePreparation(); sessionStore.Clear();
                await ReleaseOrganizerSessionAsync(); await ReleaseFontSessionAsync(true); SendProductsToWeb();
                PostWorkspaceJson(webSerializer.Serialize(new { type = "account-center", logged = false }));
            }
            catch (System.Exception ex)
            {
                if (session != requestSession) return;
                // If a cached account center exists for this session, it is shown instead of an
                // error frame.
                if (SendCachedAccountCenter(requestSession)) return;
                // Without a cache, the page gets a minimal logged-in frame; a caller-supplied
                // message takes precedence over the exception text.
                PostWorkspaceJson(webSerializer.Serialize(new { type = "account-center", logged = true,
                    name = CurrentAccountName(), identity = FirstNonEmpty(new[] { session.Account.Username, session.Account.Phone, session.Account.Id }),
                    message = ErrorDiagnostic.DisplayMessage(string.IsNullOrWhiteSpace(message) ? FriendlyError(ex, "SendAccountCenterAsync") : message),
                    detail = ErrorDiagnostic.ForMessage(string.IsNullOrWhiteSpace(message) ? FriendlyError(ex, "SendAccountCenterAsync") : message),
                    error = true }));
            }
            } finally { activeWebOperations -= 1; }
        }

        /// <summary>
        /// Supplemental paid-session fetch: any failure degrades to null so the
        /// account center can still render the balance and entitlement tables.
        /// </summary>
        private async Task<Dictionary<string, object>> ReadAccountSupplementAsync(AccountSession owner, string path)
        {
            // Returns null if the request fails or if the session changed while it was in flight.
            try {
                var response = await accountApi.ProductApiRequestAsync(owner.Token, "GET", path, "", lifetime.Token);
                return session == owner ? response.Payload : null;
            } catch (Exception ex) {
                ErrorDiagnostic.From(ex, "AUTH", "account-supplement", "request");
                return null;
            }
        }

        /// <summary>The invite-page contact card; on failure the contact is sent as null.</summary>
        private async Task SendPartnerContactAsync(AccountSession owner)
        {
            // Linked to the window lifetime with a 3-second limit, so a slow contact endpoint
            // cannot hold the invite page open.
            try {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
                    timeout.CancelAfter(TimeSpan.FromSeconds(3));
                    var response = await accountApi.ProductApiRequestAsync(owner.Token, "GET",
                        "account/contact", "", timeout.Token);
                    if (session == owner) PostWorkspaceJson(webSerializer.Serialize(new {
                        type = "partner-contact",
                        identity = FirstNonEmpty(new[] { owner.Account.Username, owner.Account.Phone, owner.Account.Id }),
                        contact = DictionaryValue(response.Payload ?? new Dictionary<string, object>(), "contact") }));
                }
            } catch (Exception) { if (session == owner) PostWorkspaceJson(webSerializer.Serialize(new {
                type = "partner-contact",
                identity = FirstNonEmpty(new[] { owner.Account.Username, owner.Account.Phone, owner.Account.Id }),
                contact = (Dictionary<string, object>)null })); }
        }

        /// <summary>
        /// Authenticated membership renewal paid with credits. The request id is
        /// generated by the page and the result is read back from the server.
        /// </summary>
        private async Task PurchaseMembershipAsync(Dictionary<string, object> message)
        {
            // Without a session, the request is dropped without a reply.
            var owner = session;
            if (owner == null) return;
            var period = MessageString(message, "period");
            var requestId = MessageString(message, "requestId");
            // Validated before any network work: a crafted WebView2 message must not
            // be able to send an arbitrary period or an empty request id to the server.
            if ((period != "month" && period != "year") ||
                !Regex.IsMatch(requestId, "^[a-f0-9]{32}$")) return;
            int expectedCredits;
            // A missing or unparsable expectedCredits is sent as 0.
            int.TryParse(MessageString(message, "expectedCredits"), out expectedCredits);
            try {
                var body = webSerializer.Serialize(new { requestId = requestId, expectedCredits = expectedCredits,
                    period = period, deviceId = AccountDeviceContext.CurrentDeviceId() });
                var response = await accountApi.ProductApiRequestAsync(
                    owner.Token, "POST", "account/membership/renew", body, lifetime.Token);
                if (session != owner) return;
                PostWorkspaceJson(webSerializer.Serialize(new { type = "membership-purchase", success = true,
                    requestId, membership = response.Payload }));
                // After a successful renewal, the account center is refreshed with a success
                // message so balance and membership reflect the charge.
                await SendAccountCenterAsync("会员购买成功，权益已更新。", false);
            } catch (Exception ex) {
                if (session != owner) return;
                PostWorkspaceJson(webSerializer.Serialize(new { type = "membership-purchase", success = false,
                    requestId, rejected = IsAccountRequestRejected(ex),
                    message = ErrorDiagnostic.DisplayMessage(FriendlyError(ex, "PurchaseMembershipAsync")) }));
            }
        }

        private async Task AuthenticateFromWebAsync(Dictionary<string, object> message, string nativeRequestId = "")
        {
            // Every auth state sent from this method carries the page's native request id so the
            // page can match replies to requests.
            void SendAuthResult(string text, bool error = false, bool busy = false, bool success = false) => SendAuthState(text, error, busy, success, nativeRequestId);
            var mode = MessageString(message, "mode");
            var username = MessageString(message, "username").Trim();
            var password = MessageString(message, "password");
            bool registration = string.Equals(mode, "register", StringComparison.OrdinalIgnoreCase);
            var email = MessageString(message, "email").Trim();
            var emailCode = MessageString(message, "emailVerificationCode").Trim();
            // Usernames must be 3 to 10 characters, each passing char.IsLetterOrDigit; for example
            // "ab" or "user_01" is rejected here.
            if (username.Length < 3 || username.Length > 10 || username.Any(delegate (char ch) { return !char.IsLetterOrDigit(ch); }))
            { SendAuthResult("账号请输入 3-10 位英文或数字。", true); return; }
            if (password.Length < 8) { SendAuthResult("密码至少需要 8 位。", true); return; }
            // The email and code checks apply only to registration; login skips them.
            if (registration && (!email.Contains('@') || email.Length > 254))
            { SendAuthResult("请输入有效的邮箱地址。", true); return; }
            // The registration code must be exactly six characters that are all digits.
            if (registration && (emailCode.Length != 6 || emailCode.Any(delegate (char ch) { return !char.IsDigit(ch); })))
            { SendAuthResult("请输入邮箱收到的 6 位验证码。", true); return; }
            // A busy state is sent before the network call so the page can show progress.
            SendAuthResult(registration ? "正在注册…" : "正在登录…", false, true);
            try {
                // Registration and login both return an authenticated result that goes through the
                // same completion path; any failure, including one from CompleteLoginAsync,
                // becomes an error state.
                var authenticated = registration
                    ? await accountApi.RegisterAsync(username, password, email, emailCode)
                    : await accountApi.LoginAsync(username, password);
                await CompleteLoginAsync(authenticated);
                SendAuthResult("登录成功。", false, false, true);
                await SendAccountCenterAsync("", false);
            } catch (Exception ex) { SendAuthResult(FriendlyError(ex, "AuthenticateFromWebAsync"), true); }
        }

        private async Task SendRegistrationEmailVerificationCodeFromWebAsync(Dictionary<string, object> message, string nativeRequestId = "")
        {
            void SendEmailCodeResult(string text, bool error = false, bool busy = false) => SendAuthState(text, error, busy, false, nativeRequestId);
            string email = MessageString(message, "email").Trim();
            // The email check is only the presence of '@' and a length of at most 254 characters.
            if (!email.Contains('@') || email.Length > 254)
            { SendEmailCodeResult("请输入有效的邮箱地址。", true); return; }
            SendEmailCodeResult("正在发送邮箱验证码…", false, true);
            try {
                await accountApi.SendRegistrationEmailVerificationCodeAsync(email);
                SendEmailCodeResult("验证码已发送，请在 5 分钟内完成注册。");
            } catch (Exception ex) { SendEmailCodeResult(FriendlyError(ex, "SendRegistrationEmailVerificationCodeFromWebAsync"), true); }
        }

        private async Task SendPasswordResetEmailCodeFromWebAsync(Dictionary<string, object> message, string nativeRequestId = "")
        {
            void SendPasswordResetEmailCodeResult(string text, bool error = false, bool busy = false) => SendAuthState(text, error, busy, false, nativeRequestId);
            string email = MessageString(message, "email").Trim();
            if (!email.Contains('@') || email.Length > 254)
            { SendPasswordResetEmailCodeResult("请输入有效的注册邮箱。", true); return; }
            SendPasswordResetEmailCodeResult("正在发送密码重置验证码…", false, true);
            try {
                await accountApi.SendPasswordResetEmailCodeAsync(email);
                // The same reply is sent whether or not the email is registered.
                SendPasswordResetEmailCodeResult("如果该邮箱已注册，验证码会在几分钟内送达。");
            } catch (Exception ex) { SendPasswordResetEmailCodeResult(FriendlyError(ex, "SendPasswordResetEmailCodeFromWebAsync"), true); }
        }

        /// <summary>
        /// Validates email, 6-digit code and new password locally, then resets the password and
        /// signs in with the returned session.
        /// </summary>
        private async Task ResetPasswordByEmailFromWebAsync(Dictionary<string, object> message, string nativeRequestId = "")
        {
            void SendPasswordResetSubmitResult(string text, bool error = false, bool busy = false, bool success = false) => SendAuthState(text, error, busy, success, nativeRequestId);
            string email = MessageString(message, "email").Trim();
            string code = MessageString(message, "code").Trim();
            string password = MessageString(message, "password");
            if (!email.Contains('@') || email.Length > 254)
            { SendPasswordResetSubmitResult("请输入有效的注册邮箱。", true); return; }
            if (code.Length != 6 || code.Any(delegate (char ch) { return !char.IsDigit(ch); }))
            { SendPasswordResetSubmitResult("请输入邮箱收到的 6 位验证码。", true); return; }
            if (password.Length < 8)
            { SendPasswordResetSubmitResult("新密码至少需要 8 位。", true); return; }
            SendPasswordResetSubmitResult("正在重置密码…", false, true);
            try {
                var authenticated = await accountApi.ResetPasswordByEmailAsync(email, code, password);
                await CompleteLoginAsync(authenticated);
                SendPasswordResetSubmitResult("密码已重置并登录。", false, false, true);
                await SendAccountCenterAsync("", false);
            } catch (Exception ex) { SendPasswordResetSubmitResult(FriendlyError(ex, "ResetPasswordByEmailFromWebAsync"), true); }
        }

        private void StartQqPasswordResetFromWeb(string nativeRequestId = "")
        {
            void SendPasswordResetSubmitResult(string text, bool error = false, bool busy = false, bool success = false) => SendAuthState(text, error, busy, success, nativeRequestId);
            // Opens the reset page in the browser and reports immediately; nothing waits for the
            // browser flow to finish.
            OpenExternal(AccountApi.QqPasswordResetUrl(), "无法打开 QQ 密码重置");
            SendPasswordResetSubmitResult("请在浏览器完成 QQ 验证和密码重置，然后返回客户端登录。", false, false);
        }

        private async Task StartQqLoginFromWebAsync(string nativeRequestId = "")
        {
            void SendAuthResult(string text, bool error = false, bool busy = false, bool success = false) => SendAuthState(text, error, busy, success, nativeRequestId);
            // Any earlier QQ attempt is cancelled first, and the new source is stored so it can be
            // cancelled from elsewhere.
            CancelQqLogin();
            var attempt = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            qqLoginCancellation = attempt;
            SendAuthResult("正在连接 QQ…", false, true);
            try {
                var desktop = await accountApi.StartQqLoginAsync();
                // StartQqLoginAsync takes no token, so cancellation is checked right after it,
                // before the browser is opened.
                attempt.Token.ThrowIfCancellationRequested();
                Process.Start(new ProcessStartInfo(desktop.AuthUrl) { UseShellExecute = true });
                SendAuthResult("请在浏览器完成 QQ 登录…", false, true);
                // Waits for the browser login to finish; cancelling the attempt ends in the
                // cancellation branch with a "cancelled" message.
                var authenticated = await accountApi.WaitForQqLoginAsync(desktop, attempt.Token);
                await CompleteLoginAsync(authenticated);
                SendAuthResult("登录成功。", false, false, true);
                await SendAccountCenterAsync("", false);
            } catch (OperationCanceledException) { SendAuthResult("已取消 QQ 登录。", true); }
            catch (Exception ex) { SendAuthResult(FriendlyError(ex, "StartQqLoginFromWebAsync"), true); }
            finally { if (qqLoginCancellation == attempt) qqLoginCancellation = null; attempt.Dispose(); }
        }

        /// <summary>
        /// Remembers the invite code together with the account it belongs to, so
        /// logout or account switching can never reuse another account's invitation.
        /// </summary>
        private void RememberAccountInviteCode(AccountSession owner, Dictionary<string, object> payload)
        {
            // A null payload leaves any previously remembered code untouched.
            if (payload == null) return;
            var entitlement = DictionaryValue(payload, "entitlement") as Dictionary<string, object>;
            var account = DictionaryValue(payload, "account") as Dictionary<string, object>;
            // The entitlement's invite code takes precedence over the account's.
            var code = FirstNonEmpty(new[]
            {
                entitlement == null ? "" : MessageString(entitlement, "inviteCode"),
                account == null ? "" : MessageString(account, "inviteCode")
            });
            // Only codes of 3 to 64 letters, digits or hyphens are kept; \A and \z anchor the
            // whole string. A code that fails the check leaves the earlier remembered code in
            // place.
            if (!Regex.IsMatch(code, @"\A[A-Za-z0-9-]{3,64}\z")) return;
            inviteCodeOwner = owner; accountInviteCode = code;
        }

        private void SendAccountNotice(string message, bool error = false)
        {
            // As in the account center, the invite code is included only when it belongs to the
            // current session.
            PostWorkspaceJson(webSerializer.Serialize(new { type = "account-notice", message = ErrorDiagnostic.DisplayMessage(message), detail = ErrorDiagnostic.ForMessage(message), error = error,
                inviteCode = inviteCodeOwner == session ? accountInviteCode : "" }));
        }
        private async Task SendActivitiesAsync()
        {
            // The activities list is requested with an empty token; failures post an error frame,
            // and nothing is posted if the page is not ready.
            try { var response = await accountApi.ProductApiRequestAsync("", "GET", "app/activities", "", lifetime.Token);
                if (WorkspaceClientReady) PostWorkspaceJson(webSerializer.Serialize(new { type = "activities", payload = response.Payload })); }
            catch (Exception) { if (WorkspaceClientReady) PostWorkspaceJson(webSerializer.Serialize(new { type = "activities", error = true })); }
        }

        /// <summary>Authenticated invitee history; the bearer token never enters WebView or page native calls.</summary>
        private async Task SendInviteHistoryAsync(Dictionary<string, object> message, bool native = false)
        {
            // Without a session, the user is sent to account settings instead of getting a history
            // frame.
            var current = session;
            if (current == null) { OpenAccountSettings(); return; }
            var requestId = MessageString(message, "requestId");
            int offset; int.TryParse(MessageString(message, "offset"), out offset);
            // A missing or non-numeric offset becomes 0, and the value is clamped to 0 through
            // 100000; for example, -5 becomes 0 and 250000 becomes 100000.
            offset = Math.Max(0, Math.Min(100000, offset));
            try {
                var result = await accountApi.ReadInviteHistoryAsync(current.Token, lifetime.Token, offset);
                if (session != current) return;
                // The requestId and native flag are echoed so the page can match the reply to the
                // call that asked for it.
                PostWorkspaceJson(webSerializer.Serialize(new { type = "invite-history", requestId = requestId, native = native,
                    items = DictionaryValue(result, "items"), summary = DictionaryValue(result, "summary"),
                    hasMore = DictionaryValue(result, "hasMore"), nextOffset = DictionaryValue(result, "nextOffset"),
                    error = false }));
            } catch (Exception) {
                // Failures are reported only to the session that asked, with a fixed retry message
                // instead of the exception text.
                if (session != current) return;
                PostWorkspaceJson(webSerializer.Serialize(new { type = "invite-history", requestId = requestId, native = native,
                    error = true, message = "邀请记录暂时无法读取，请稍后重试。" }));
            }
        }
    }
}
