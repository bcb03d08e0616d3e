/*
 * Dispatches JSON messages posted by the products web page in WebView2 to MainWindow's account,
 * invite, update, feedback, theme and per-product handlers, chosen by the message's "action"
 * string. Each message raises a shared count of active web operations for as long as it is
 * handled. When the page sends a workspaceRequestId, a "workspace-host-operation-complete" reply
 * is posted back once handling ends, whether it succeeded or threw. Handler exceptions become a
 * user notice, so none escape this async void event handler.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using MessageBox = System.Windows.MessageBox;
using WpfApplication = System.Windows.Application;

namespace DalvoLor;

public partial class MainWindow : Window
{
    async void ProductsWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any CoreWebView2 other than the current products view are dropped, so a
        // replaced or torn-down view cannot drive actions.
        if (!ReferenceEquals(sender, productsWebView?.CoreWebView2)) return;
        // The view is captured before any await so the completion reply can check that the same
        // control is still the current one.
        var hostWebView = productsWebView;
        // Stays empty unless the page asked for a reply; an empty id suppresses the completion
        // message.
        var workspaceRequestId = "";
        // Incremented outside the try and decremented in the innermost finally, so the count stays
        // balanced even when parsing, a handler or the reply throws.
        activeWebOperations++;
        try
        {
            // The payload may deserialize to null (for a JSON null), so the code below guards each
            // direct dictionary access against a null message.
            var message = webSerializer.Deserialize<Dictionary<string, object?>>(e.WebMessageAsJson);
            workspaceRequestId = MessageString(message, "workspaceRequestId");
            // A missing or null action becomes "", which matches no named branch and falls through
            // to the product-key lookup at the end.
            var action = message != null && message.TryGetValue("action", out var value) ? Convert.ToString(value) ?? "" : "";
            if (string.Equals(action, "user-activity", StringComparison.Ordinal))
            {
                // A user-activity message logs a successful platform launch, marks the window as
                // requested to show, and stops background work: the automatic platform download
                // always, the software update only while it is prefetching.
                sessionBroker.Usage.Record(sessionBroker.Usage.CaptureOwner(), "dalvolor-platform", "launch", "", "success");
                showRequested = true;
                automaticPlatformDownload?.Cancel();
                if (softwareUpdatePrefetching) automaticSoftwareUpdate?.Cancel();
            }
            else if (string.Equals(action, "ready", StringComparison.Ordinal))
            {
                // Order matters here: the ready flag is set before rendering, then cached account
                // data (only when signed in), invite state, the deferred refresh and any pending
                // shared module follow.
                TraceWorkspaceStartup("page-ready");
                productsWebReady = true;
                RenderProducts();
                if (session is not null) SendCachedAccountCenter(session);
                SendInvitePackageState();
                ScheduleDeferredForegroundRefresh();
                FlushPendingSharedModule();
            }
            else if (string.Equals(action, "workspace-painted", StringComparison.Ordinal))
            {
                TraceWorkspaceStartup("page-painted");
                // A paint signal that arrives before "ready" is ignored, so the workspace is
                // presented only once the page has reported it is ready.
                if (productsWebReady) PresentWorkspace();
            }
            else if (string.Equals(action, "set-theme", StringComparison.Ordinal))
            {
                // An unknown or missing theme value falls back to System instead of failing the
                // request.
                var mode = Enum.TryParse<AppearanceMode>(MessageString(message, "value"), true, out var parsed)
                    ? parsed
                    : AppearanceMode.System;
                // The theme goes into the window's resources, then the icon and product data are
                // re-sent so native chrome and page agree on the new mode.
                themeService.Set(mode, Resources);
                ApplyThemeIcon();
                SendProductsToWeb();
            }
            else if (string.Equals(action, "organizer-command", StringComparison.Ordinal))
                await HandleOrganizerAsync(MessageString(message, "operation"), message ?? new Dictionary<string, object?>());
            else if (string.Equals(action, "set-preference", StringComparison.Ordinal)) SavePreference(message);
            else if (string.Equals(action, "set-product-order", StringComparison.Ordinal)) SaveProductOrder(message);
            else if (string.Equals(action, "check-platform-update", StringComparison.Ordinal)) await CheckPlatformUpdateAsync(true, true, false);
            else if (string.Equals(action, "update-platform-now", StringComparison.Ordinal)) await ApplyPreparedPlatformUpdateAsync(false);
            else if (string.Equals(action, "update-platform-next-start", StringComparison.Ordinal)) SchedulePreparedPlatformUpdate();
            else if (string.Equals(action, "refresh-software-catalog", StringComparison.Ordinal)) await RefreshCatalogFromWebAsync();
            else if (string.Equals(action, "product-seats", StringComparison.Ordinal)) await HandleProductSeatsAsync(message);
            else if (string.Equals(action, "refresh-account-center", StringComparison.Ordinal)) await SendAccountCenterAsync();
            else if (string.Equals(action, "purchase-membership", StringComparison.Ordinal)) await PurchaseMembershipAsync(message);
            else if (string.Equals(action, "partner-action", StringComparison.Ordinal)) await HandlePartnerActionAsync(message);
            else if (string.Equals(action, "refresh-activities", StringComparison.Ordinal)) await SendActivitiesAsync();
            else if (string.Equals(action, "account-auth", StringComparison.Ordinal)) await AuthenticateFromWebAsync(message);
            else if (string.Equals(action, "account-send-email-code", StringComparison.Ordinal)) await SendRegistrationEmailVerificationCodeFromWebAsync(message);
            else if (string.Equals(action, "account-send-password-reset-code", StringComparison.Ordinal)) await SendPasswordResetEmailCodeFromWebAsync(message);
            else if (string.Equals(action, "account-password-reset-email", StringComparison.Ordinal)) await ResetPasswordByEmailFromWebAsync(message);
            else if (string.Equals(action, "account-password-reset-qq", StringComparison.Ordinal)) StartQqPasswordResetFromWeb();
            else if (string.Equals(action, "account-qq-login", StringComparison.Ordinal)) await StartQqLoginFromWebAsync();
            else if (string.Equals(action, "account-redeem", StringComparison.Ordinal)) await RedeemAccountCodeAsync(MessageString(message, "code"));
            else if (string.Equals(action, "payment-request", StringComparison.Ordinal)) await HandlePaymentRequestAsync(message, false);
            else if (string.Equals(action, "open-online-photo", StringComparison.Ordinal)) OpenExternal("https://www.photo-portal.example/ai/", "无法打开在线证件照");
            else if (string.Equals(action, "copy-invite-code", StringComparison.Ordinal)) await CopyAccountInviteCodeAsync();
            else if (string.Equals(action, "retry-invite-package", StringComparison.Ordinal)) await RetryInvitePackageAsync();
            else if (string.Equals(action, "update-invite-package", StringComparison.Ordinal)) await UpdateAndCopyInvitePackageAsync(MessageString(message, "requestId"));
            else if (string.Equals(action, "cancel-invite-package-update", StringComparison.Ordinal))
            {
                // Only a matching request id clears the pending update; a cancel for request "a"
                // leaves a pending update "b" untouched.
                if (pendingInviteUpdate?.Id == MessageString(message, "requestId")) pendingInviteUpdate = null;
            }
            else if (string.Equals(action, "copy-invite-package", StringComparison.Ordinal)) await CopyAccountInviteCodeAsync();
            else if (string.Equals(action, "reuse-invite-package", StringComparison.Ordinal)) await CopyAccountInviteCodeAsync(selectLocal: true);
            else if (string.Equals(action, "copy-invite-website", StringComparison.Ordinal)) await CopyAccountInviteCodeAsync(includeWebsite: true);
            else if (string.Equals(action, "copy-activity-link", StringComparison.Ordinal)) await CopyAccountInviteCodeAsync(activityLink: true);
            else if (string.Equals(action, "invite-history", StringComparison.Ordinal)) await SendInviteHistoryAsync(message);
            else if (string.Equals(action, "open-prerequisite-help", StringComparison.Ordinal)) OpenPrerequisiteHelp(MessageString(message, "prerequisiteId"));
            else if (string.Equals(action, "notice-action", StringComparison.Ordinal))
            {
                // Any action id other than the platform-upgrade confirmation is treated as a
                // prerequisite help id.
                var actionId = MessageString(message, "actionId");
                if (actionId == "confirm-product-platform-upgrade")
                {
                    // The stored confirmation is taken and cleared before it is checked, so each
                    // confirmation can run at most once even if the checks fail.
                    var pending = productUpgradeConfirmation;
                    productUpgradeConfirmation = null;
                    // The upgrade runs only if the session token and catalog channel still match
                    // those recorded with the confirmation and the product is still known;
                    // otherwise it is discarded silently.
                    if (pending is { } upgrade
                        && upgrade.BaseSession == (session?.Token ?? "") && upgrade.CatalogChannel == catalogChannel
                        && productStates.TryGetValue(upgrade.ProductKey, out var upgradeState))
                        await ExecuteProductActionAsync(upgradeState, "", false, upgrade.Repair, false, true);
                }
                else OpenPrerequisiteHelp(actionId);
            }
            else if (string.Equals(action, "copy-text", StringComparison.Ordinal))
                System.Windows.Clipboard.SetText(MessageString(message, "value"));
            else if (string.Equals(action, "account-logout", StringComparison.Ordinal))
                await LogoutAsync();
            else if (string.Equals(action, "open-feedback", StringComparison.Ordinal)) OpenSharedModule("feedback", "dalvolor-platform", AppVersion);
            else if (string.Equals(action, "open-about", StringComparison.Ordinal)) OpenSharedModule("about", "dalvolor-platform", AppVersion);
            else if (string.Equals(action, "feedback-save", StringComparison.Ordinal)) SaveFeedback(message);
            else if (string.Equals(action, "feedback-add-image", StringComparison.Ordinal)) AddFeedbackImage(message);
            else if (string.Equals(action, "feedback-remove-image", StringComparison.Ordinal)) RemoveFeedbackImage(message);
            else if (string.Equals(action, "feedback-submit", StringComparison.Ordinal)) await SubmitFeedbackAsync(message);
            else if (string.Equals(action, "feedback-download-logs", StringComparison.Ordinal)) DownloadRuntimeLogs(MessageString(message, "productKey"), MessageString(message, "scope") == "all");
            else
            {
                // Every remaining action is product-scoped; an unknown or missing productKey, or
                // an unrecognised action on a known product, does nothing.
                var productKey = message != null && message.TryGetValue("productKey", out var productValue) ? Convert.ToString(productValue) ?? "" : "";
                if (productStates.TryGetValue(productKey, out var state))
                {
                    if (string.Equals(action, "resolve-install", StringComparison.Ordinal))
                    {
                        // resolve-install is ignored while another product operation or a catalog
                        // refresh is running.
                        if (!operationInProgress && !catalogRefreshInProgress)
                        {
                            // The session is captured so that a login or logout during the catalog
                            // reload discards the result instead of installing under a different
                            // account.
                            var resolutionSession = session;
                            // The reload is a single attempt tagged "install"; a failed reload
                            // does nothing and shows no notice.
                            if (await ReloadCatalogAsync(false, false, false, 1, "install") && ReferenceEquals(resolutionSession, session))
                            {
                                // The product is looked up again after the reload because the
                                // state object may have been replaced; installing needs a verified
                                // snapshot plus either a route or a required platform upgrade,
                                // otherwise the user gets a notice.
                                if (productStates.TryGetValue(productKey, out var current)
                                    && HasVerifiedProductSnapshot(current) && (current.Route is not null || RequiresPlatformUpgrade(current)))
                                    await ExecuteProductActionAsync(current);
                                else ShowNotice("暂时无法安装", "当前账号或电脑暂无此软件的可用安装版本，请稍后重试或联系支持。");
                            }
                        }
                    }
                    else if (string.Equals(action, "primary", StringComparison.Ordinal))
                        await ExecuteProductActionAsync(state);
                    else if (string.Equals(action, "enable", StringComparison.Ordinal) && ProductRegistrationManager.IsOnDemandWorkspace(state.Product))
                    {
                        // For on-demand workspaces, "enable" opens the product when it can already
                        // be opened and otherwise runs its primary action.
                        if (CanOpen(state)) OpenInstalledProduct(state);
                        else await ExecuteProductActionAsync(state);
                    }
                    else if (string.Equals(action, "open", StringComparison.Ordinal)) OpenInstalledProduct(state);
                    else if (string.Equals(action, "create-desktop-shortcut", StringComparison.Ordinal)) CreateDesktopShortcut(state);
                    else if (string.Equals(action, "repair", StringComparison.Ordinal)) await ExecuteProductActionAsync(state, "", repair: true);
                    else if (string.Equals(action, "confirm-clean-data", StringComparison.Ordinal)) await CleanProductDataAsync(state);
                    else if (string.Equals(action, "install-coreldraw", StringComparison.Ordinal)) await ExecuteProductActionAsync(
                        state, MessageString(message, "targetId"), MessageBool(message, "forceClose"), MessageBool(message, "repair"), false, false);
                    else if (string.Equals(action, "confirm-uninstall", StringComparison.Ordinal)) await UninstallAsync(state);
                    else if (string.Equals(action, "confirm-rollback", StringComparison.Ordinal)) await RollbackProductAsync(state);
                }
            }
        }
        catch (Exception ex)
        {
            // Any handler failure is reported as a notice tagged with this method's name; the
            // completion reply below is still sent.
            ShowNotice("软件操作未完成", FriendlyError(ex, "ProductsWebMessageReceived"));
        }
        finally
        {
            // Posting the reply can fail once the view is closing or its COM object is gone; only
            // those two exception types are swallowed.
            try
            {
                // The reply goes only to the view that sent the request; if productsWebView was
                // replaced during an await, no reply is sent.
                if (workspaceRequestId.Length > 0 && ReferenceEquals(hostWebView, productsWebView))
                    hostWebView?.CoreWebView2?.PostWebMessageAsJson(webSerializer.Serialize(new { type = "workspace-host-operation-complete", workspaceRequestId }));
            }
            catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
            finally { activeWebOperations--; }
        }
    }
}
