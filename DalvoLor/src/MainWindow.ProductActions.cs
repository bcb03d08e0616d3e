/*
 * Drives the main window's product cards. It builds each card's size labels and decides whether
 * the card opens, installs, updates or repairs its product, then runs that action through the
 * lifecycle service while posting progress JSON to the web workspace. ExecuteProductActionAsync is
 * the central path. It may defer to a platform upgrade, which UpgradePlatformForProductAsync saves
 * as a pending record that ResumeProductUpgradeAsync reads back and replays. The
 * operationInProgress flag, set and cleared around each transaction, makes
 * ExecuteProductActionAsync, ResumeProductUpgradeAsync, CreateDesktopShortcut and
 * OpenInstalledProduct drop requests while busy. Session-token and catalog-ownership checks stop
 * installs against a cached or foreign catalog.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace DalvoLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Checks in priority order. A card that opens, or has no route or components, gets an
        /// empty label. Next, an automatic-update status for the product overrides everything else.
        /// After that come the unavailable flag, an unknown size, zero bytes and finally a
        /// formatted size. Installed products get update wording and others get install wording.
        /// For example, an installed product needing 5242880 bytes reads as the update prefix plus
        /// "5 MB".
        /// </summary>
        private string ProductDownloadSizeLabel(ProductViewState state)
        {
            if (ShouldOpen(state) || state.Route == null || state.Route.Components.Count == 0) return string.Empty;
            string productStatus;
            if (automaticUpdateStatus.TryGetValue(state.Product.ProductKey, out productStatus)) return productStatus;
            if (state.DownloadSizeUnavailable) return "下载量暂不可用";
            // A null size reads as "still being checked" for installed products. For uninstalled
            // ones it is deferred to install time, when ExecuteProductActionAsync computes the
            // exact size itself.
            if (!state.RequiredDownloadBytes.HasValue) return state.InstallState.IsInstalled ? "更新量核对中" : "安装时核对下载量";
            long bytes = state.RequiredDownloadBytes.Value;
            if (bytes == 0) return state.InstallState.IsInstalled ? "更新无需下载" : "安装无需下载";
            return (state.InstallState.IsInstalled ? "更新需下载 " : "安装需下载 ") + FormatCardBytes(bytes);
        }

        /// <summary>
        /// Only installed products with a route qualify, and only when their action label is the
        /// update label or a mandatory update is required. All candidates are queried concurrently
        /// through Task.WhenAll.
        /// </summary>
        private async Task RefreshProductDownloadSizesAsync(ProductViewState[] states, SoftwareCatalog snapshot)
        {
            ProductViewState[] candidates = states.Where(state => state.InstallState.IsInstalled && state.Route != null && (ActionLabel(state) == "更新" || RequiresMandatoryUpdate(state))).ToArray();
            if (candidates.Length == 0) return;
            await Task.WhenAll(candidates.Select(async state =>
            {
                try
                {
                    long productBytes = await lifecycleService.RequiredDownloadBytesAsync(state.Route, lifetime.Token, state.Product.ProductKey);
                    long runtimeBytes = await lifecycleService.RequiredRuntimePackDownloadBytesAsync(snapshot, state.Route, lifetime.Token);
                    // The product payload and the runtime-pack payload for the same snapshot are
                    // added with overflow checking. An overflow therefore lands in the handler
                    // below, which marks the size unavailable instead of storing a wrapped value.
                    state.RequiredDownloadBytes = checked(productBytes + runtimeBytes);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception)
                {
                    // Any non-cancellation error only flags this one state; the other candidates
                    // keep their results. Cancellation is rethrown and surfaces from WhenAll.
                    Trace.TraceWarning("Product download size unavailable for " + state.Product.ProductKey + ": " + exception.Message);
                    state.DownloadSizeUnavailable = true;
                }
            }));
            // The web is refreshed only if the catalog is still the snapshot these sizes were
            // computed for and every state is still the current object for its key. If a refresh
            // replaced either while awaiting, the results went to stale states and the newer view
            // is left alone.
            if (object.ReferenceEquals(snapshot, catalog)
                && states.All(state => productStates.TryGetValue(state.Product.ProductKey, out ProductViewState current)
                    && object.ReferenceEquals(state, current)))
                SendProductsToWeb();
        }

        /// <summary>
        /// content-v1 components contribute their file objects, deduplicated case-insensitively by
        /// download hash, so an object shared by several files or components counts once. Other
        /// components are deduplicated by their own hash. For example, two content-v1 files
        /// referencing the same 1048576-byte object, plus one 2048-byte archive listed twice, total
        /// 1050624 bytes, shown as "1 MB". The sum is checked, so overflow throws.
        /// </summary>
        private static string ProductPackageSizeLabel(ProductViewState state)
        {
            var route = state.Route;
            if (route == null || route.Components.Count == 0) return "软件包大小未知";
            long bytes = checked(
                route.Components.Where(component => component.ArchiveType == "content-v1")
                    .SelectMany(component => component.Files).SelectMany(file => file.Objects)
                    .GroupBy(item => item.DownloadSha256, System.StringComparer.OrdinalIgnoreCase)
                    .Sum(group => group.First().DownloadSizeBytes)
                + route.Components.Where(component => component.ArchiveType != "content-v1")
                    .GroupBy(component => component.Sha256, System.StringComparer.OrdinalIgnoreCase)
                    .Sum(group => group.First().SizeBytes));
            return "软件包 " + FormatCardBytes(bytes);
        }

        /// <summary>
        /// Chooses the unit by thresholds: below 1024 stays in bytes, below 1024² in KB, below
        /// 1024³ in MB, otherwise GB. Each uses at most two decimals in the current culture's
        /// number format. For example, 1536 becomes "1.5 KB" under a dot-decimal culture, and
        /// 1073741824 becomes "1 GB".
        /// </summary>
        private static string FormatCardBytes(long bytes)
        {
            if (bytes < 1024L * 1024 * 1024) return bytes < 1024L * 1024 ? bytes < 1024L ? bytes + " B" :
                (bytes / 1024.0).ToString("0.##") + " KB" : (bytes / 1024.0 / 1024).ToString("0.##") + " MB";
            return (bytes / 1024.0 / 1024 / 1024).ToString("0.##") + " GB";
        }

        /// <summary>
        /// ExecuteProductActionAsync hides a card's bar by sending visible false with zero percent.
        /// Until the workspace client is ready, messages are dropped rather than queued.
        /// </summary>
        private void SendProductProgress(string productKey, bool visible, double percent, string label, string detail)
        {
            if (!WorkspaceClientReady) return;
            PostWorkspaceJson(webSerializer.Serialize(new { type = "product-progress", productKey, visible, percent, label, detail }));
        }

        /// <summary>
        /// Decodes as UTF-8 unless a byte-order mark says otherwise. A missing resource throws with
        /// the resource name in the message.
        /// </summary>
        private static string ReadEmbeddedText(string resourceName)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName) ?? throw new InvalidOperationException("缺少界面资源：" + resourceName))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true)) return reader.ReadToEnd();
        }

        /// <summary>
        /// The title bar is re-themed first. The window icon is then chosen from pack resources:
        /// the orange logo in Orange mode, the regular icon in every other mode.
        /// </summary>
        private void ApplyThemeIcon()
        {
            ApplyTitleBarTheme();
            Icon = BitmapFrame.Create(new Uri("pack://application:,,,/" + (themeService.Mode == AppearanceMode.Orange ? "app-logo-orange.png" : "app-icon.png")));
        }

        private static string ReadPhotoIconDataUri()
        {
            return ReadProductIconDataUri("DalvoLor.photo-product-icon.png");
        }

        /// <summary>
        /// Copies the whole manifest resource into memory and returns a base64 data URI the web
        /// page can use as an image source. The MIME type is always PNG, whatever the bytes are.
        /// </summary>
        private static string ReadProductIconDataUri(string resourceName)
        {
            using (var stream = typeof(MainWindow).Assembly.GetManifestResourceStream(resourceName) ?? throw new InvalidOperationException("缺少产品图标资源。"))
            using (var output = new MemoryStream())
            {
                stream.CopyTo(output);
                return "data:image/png;base64," + Convert.ToBase64String(output.ToArray());
            }
        }

        /// <summary>
        /// Returns the Value of the orange or blue logo holder depending on the flag; blue is the
        /// default.
        /// </summary>
        private static string ReadLogoDataUri(bool orange = false)
        {
            return orange ? OrangeLogoDataUri.Value : BlueLogoDataUri.Value;
        }

        /// <summary>
        /// Reads app-logo-orange.png or app-logo.png through the WPF application resource lookup
        /// and encodes it as a PNG data URI. A null lookup result throws before any stream is
        /// touched.
        /// </summary>
        private static string LoadLogoDataUri(bool orange)
        {
            using (var stream = (Application.GetResourceStream(new Uri(orange ? "app-logo-orange.png" : "app-logo.png", UriKind.Relative)) ?? throw new InvalidOperationException("缺少应用图标资源。")).Stream)
            using (var output = new MemoryStream())
            {
                stream.CopyTo(output);
                return "data:image/png;base64," + Convert.ToBase64String(output.ToArray());
            }
        }

        /// <summary>
        /// Prepares the platform upgrade a product needs before its own install can run. The
        /// catalog must be live, owned by the current session token and verified for this state;
        /// otherwise the user is asked to refresh. After the platform update check, it continues
        /// only if the session is unchanged and the prepared update meets the product's minimum
        /// platform version. It then saves the pending-upgrade record. Automatic runs stop there,
        /// while interactive runs apply the prepared update immediately.
        /// </summary>
        private async Task UpgradePlatformForProductAsync(ProductViewState state, bool repair, bool automatic)
        {
            if (catalogIsCached || catalogOwnerToken != (session?.Token ?? "") || !HasVerifiedProductSnapshot(state))
            {
                ShowNotice("请先刷新软件列表", "取得最新版本信息后，将先更新平台，再继续安装或更新软件。");
                return;
            }
            // First throws if the snapshot lists no requirement for this product key.
            PlatformUpgradeRequirement required = state.CatalogSnapshot.PlatformUpgradeRequirements.First(item => item.ProductKey == state.Product.ProductKey);
            // Captured before any await, so a sign-out or account switch during the check is
            // detected afterwards.
            string owner = session?.Token ?? "";
            platformUpdateStatus = state.Product.Name + " 需要平台 v" + required.MinimumPlatformVersion +
                "，正在准备先更新平台";
            SendProductsToWeb();
            if (!await CheckPlatformUpdateAsync(!automatic, true, automatic)) return;

            // If no update was prepared, or its version compares lower than the required minimum,
            // nothing is recorded. The product simply waits for a later attempt.
            if (owner != (session?.Token ?? "") || preparedPlatformUpdate == null ||
                PlatformUpdatePolicy.CompareVersion(preparedPlatformUpdate.Update.Version,
                    required.MinimumPlatformVersion) < 0)
                return;
            // Saves the product key, minimum version, session token, channel and repair flag.
            // ResumeProductUpgradeAsync reads the record back using the then-current token and
            // channel.
            PendingProductUpgrade.Save(PendingProductUpgradePath, state.Product.ProductKey,
                required.MinimumPlatformVersion, owner, catalogChannel, repair);
            if (automatic) return;
            // If applying fails, the installed product is left untouched. The saved record lets
            // the action continue once the platform does update.
            if (!await ApplyPreparedPlatformUpdateAsync(false))
                ShowNotice("平台更新尚未完成", "原软件仍保留。请在平台更新就绪后重试，更新平台后会继续处理此软件。");
        }

        /// <summary>
        /// Runs only when the window is idle: no exit, no workspace restore, no cached catalog, and
        /// no operation or refresh in progress. The resumingProductUpgrade flag blocks reentry
        /// while the replay is awaited.
        /// </summary>
        private async Task ResumeProductUpgradeAsync()
        {
            if (resumingProductUpgrade || exitRequested || workspaceRestoring || catalogIsCached ||
                catalog == null || operationInProgress || catalogRefreshInProgress) return;
            resumingProductUpgrade = true;
            try
            {
                PendingProductUpgrade pending = PendingProductUpgrade.Read(PendingProductUpgradePath, session?.Token ?? "", catalogChannel);
                // Nothing happens until the running AppVersion meets the record's minimum. At that
                // point the file is deleted before acting, so a replay that fails is not picked up
                // again.
                if (pending == null || PlatformUpdatePolicy.CompareVersion(AppVersion, pending.MinimumPlatformVersion) < 0) return;
                File.Delete(PendingProductUpgradePath);
                // A product missing from the current states, or one still needing a newer
                // platform, ends with a notice instead of starting another upgrade.
                if (!productStates.TryGetValue(pending.ProductKey, out ProductViewState state) || RequiresPlatformUpgrade(state))
                {
                    ShowNotice("平台已更新", "此软件当前没有可用更新，请刷新列表后重试。");
                    return;
                }
                // A non-repair record whose product already opens has nothing left to do, so it
                // ends quietly.
                if (!pending.Repair && ShouldOpen(state)) return;
                await ExecuteProductActionAsync(state, repair: pending.Repair);
            }
            catch (Exception exception) { ShowNotice("继续更新未完成", FriendlyError(exception, "ResumeProductUpgradeAsync")); }
            finally { resumingProductUpgrade = false; }
        }

        /// <summary>
        /// Installs, updates or repairs one product, or opens it when that is all that is needed.
        /// The guards run in order. Platform requirements come first, either confirmed with the
        /// user or handed to UpgradePlatformForProductAsync. Repair then re-detects the install and
        /// checks CanRepair. An openable product is opened. A live, verified, session-owned catalog
        /// is required before login and adapter-target redirects. The transaction itself resolves
        /// the download size, installs missing runtime packs, then prerequisites, then the product.
        /// </summary>
        private async Task ExecuteProductActionAsync(ProductViewState state, string corelDrawTargetId = "",
            bool forceCloseCorelDraw = false, bool repair = false, bool automatic = false,
            bool platformUpgradeConfirmed = false)
        {
            if (operationInProgress || catalog == null) return;
            if (RequiresPlatformUpgrade(state))
            {
                if (!automatic && !platformUpgradeConfirmed)
                {
                    PlatformUpgradeRequirement requirement = state.CatalogSnapshot.PlatformUpgradeRequirements
                        .First(item => item.ProductKey == state.Product.ProductKey);
                    // Records the key, repair flag, session token and channel in force now, for
                    // the confirm-product-platform-upgrade action attached to the notice below.
                    productUpgradeConfirmation = (state.Product.ProductKey, repair, session?.Token ?? "", catalogChannel);
                    ShowNotice("需要一起更新印广云平台", state.Product.Name + " v" + requirement.Version +
                        " 需要印广云平台 v" + requirement.MinimumPlatformVersion + " 或更高版本。确认后先更新并重启平台，再继续" +
                        (repair ? "修复" : state.InstallState.IsInstalled ? "更新" : "安装") +
                        "此软件。" + (CanOpen(state) ? "暂不更新时，仍可打开已安装的版本。" : "暂不更新时，软件卡片仍会保留。"),
                        "更新平台并继续", "confirm-product-platform-upgrade");
                    return;
                }
                await UpgradePlatformForProductAsync(state, repair, automatic);
                return;
            }
            // The transaction uses the catalog snapshot bound to this state. Reassigning the
            // catalog field during the install does not change the data used here.
            SoftwareCatalog transactionCatalog = state.CatalogSnapshot;
            // Automatic runs use their own cancellation token, which only the main install call
            // receives; the other awaits here use the lifetime token.
            CancellationToken cancellationToken = automatic ? automaticSoftwareUpdate.Token : lifetime.Token;
            // Captured before any await. The automatic continue callback compares it with the live
            // session, so an account switch stops an automatic update.
            string updateOwner = session?.Token ?? "";
            // Repair re-detects from disk so CanRepair judges the actual install rather than the
            // card's earlier state.
            if (repair) state.InstallState = catalogService.DetectInstalled(state.Product, false);
            if (repair && !CanRepair(state))
            {
                ShowNotice("暂时无法修复", "请先在当前印广云中安装软件，并刷新可用的软件版本后重试。");
                return;
            }
            // Repair explicitly reruns the lifecycle path, even when the current product is launchable.
            if (!repair && ShouldOpen(state)) { OpenInstalledProduct(state); return; }
            // Checked only after the open shortcut, so a launchable product still opens from a
            // cached or foreign catalog.
            if (catalogIsCached || catalogOwnerToken != (session?.Token ?? "") || !HasVerifiedProductSnapshot(state))
            {
                ShowNotice("软件列表正在后台刷新", "可先打开已安装的软件，取得最新版本信息后再安装或更新。");
                return;
            }
            if (state.Route == null) return;
            // Login-only products without a session go to account settings. Products using the
            // coreldraw-addon-v1 adapter without a chosen target post the target list and stop
            // until called with a target id.
            if (state.Product.RequiresLogin && session == null) { OpenAccountSettings(); return; }
            if (string.Equals(state.Product.LifecycleAdapter, "coreldraw-addon-v1", StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrWhiteSpace(corelDrawTargetId)) { SendCorelDrawTargets(state, repair); return; }
            // One id links the start and finish usage records, which differ only by suffix. The
            // outcome stays unknown unless a handler below sets it. Automatic runs record nothing.
            string usageOperation = Guid.NewGuid().ToString("N");
            string usageAction = repair ? "repair" : state.InstallState.IsInstalled ? "update" : "install";
            string usageOutcome = "unknown";
            Stopwatch usageStarted = Stopwatch.StartNew();
            if (!automatic) sessionBroker.Usage.Record(updateOwner, "dalvolor-platform",
                "feature", usageAction, "unknown", null, usageOperation + "-start", "start", usageOperation, state.Product.ProductKey);
            // Set before the first await and cleared in the finally block. Every exit after this
            // point, including the early return in the runtime-pack handler, re-enables actions
            // and hides the card progress.
            operationInProgress = true; SetActionsEnabled(false);
            SendProductProgress(state.Product.ProductKey, true, 0, "正在准备", "正在检查组件与安装环境…");
            try
            {
                ReleasePolicySnapshot.Require(transactionCatalog, state.Product);
                await RequireFontStoppedForMaintenanceAsync(state.Product.ProductKey);
                // Progress<T> posts each report to the synchronization context captured at
                // construction, so summary and card updates run on the UI thread.
                var progress = new Progress<InstallProgressInfo>(item =>
                {
                    SetSummary(item.Label, item.Detail);
                    SendProductProgress(state.Product.ProductKey, true, item.Percent, item.Label, item.Detail);
                });
                long? expectedDownloadBytes = state.RequiredDownloadBytes;
                if (repair || !expectedDownloadBytes.HasValue)
                {
                    // Repair and a card that has not yet received its compact
                    // delivery manifest cannot rely on an advisory UI size: both must
                    // calculate the exact payload that this transaction will request.
                    SendProductProgress(state.Product.ProductKey, true, 1,
                        "正在核对下载量",
                        repair
                            ? "按可用版本 " + state.Product.Version + " 修复，保留业务数据。"
                            : "正在校验可复用文件，仅下载所需内容。");
                    expectedDownloadBytes = await lifecycleService.RequiredDownloadBytesAsync(
                        state.Route, lifetime.Token, state.Product.ProductKey);
                }

                // Computed against the current machine profile. After installing, the same check
                // runs again and throws if anything is still missing, so the product install never
                // starts on an unmet route.
                IReadOnlyList<string> missingRuntimePacks = ProductRoutePolicy.MissingRuntimePacks(state.Route, PlatformSystemProfile.Current());
                if (missingRuntimePacks.Count > 0)
                {
                    // The route is already bound to an exact runtime-pack release. Platform
                    // can prepare any missing verified shared component inside the same
                    // product transaction, so ordinary consumers never see an internal
                    // configuration step and the runtime cache serves the next consumer.
                    SendProductProgress(state.Product.ProductKey, true, 2, "正在准备共享内核",
                        "缺失组件将自动下载、验签并安装，同一精确版本以后直接复用。");
                    try
                    {
                        await lifecycleService.EnsureRuntimePacksAsync(transactionCatalog,
                            missingRuntimePacks, state.Route.Channel,
                            progress, lifetime.Token);
                    }
                    catch (Exception exception) when (!(exception is OperationCanceledException))
                    {
                        // Runtime-pack failures are handled here rather than by the outer handler.
                        // This handler logs, saves a diagnostic log to the desktop, asks consent
                        // before submitting a report, shows a runtime-pack notice and returns.
                        // Cancellation is excluded by the filter and reaches the outer
                        // cancellation handler.
                        PlatformDiagnosticLog.WriteUser("runtime-pack-auto-install-failed", "ensure-runtime-packs",
                            "install", string.Join(",", missingRuntimePacks), exception);
                        ErrorDiagnostic ed = ErrorDiagnostic.From(exception, "INSTALL", "安装共享运行包", "platform-lifecycle");
                        string exp = InstallationFailureLogExporter.SaveToDesktop(state.Product.ProductKey, AppVersion, ed);
                        string bundle = (ed?.ToString() ?? "") + InstallationFailureLogExporter.Notice(exp);
                        bool submit = FailureReportConsentDialog.Ask(this, state.Product.Name, bundle);
                        // An empty id from the submission is shown as a send failure. A declined
                        // consent never calls the feedback service.
                        string id = submit ? await feedbackService.SubmitAutomaticFailureAsync(state.Product, "安装共享运行包", exception, lifetime.Token) : "";
                        string notice = submit
                            ? (id.Length == 0 ? "\n错误报告发送失败。" : "\n错误报告已发送，反馈编号：" + id)
                            : "\n已选择不发送错误报告。";
                        ShowRuntimePackNotice(missingRuntimePacks, FriendlyError(exception, "ExecuteProductActionAsync") + notice);
                        SetSummary("共享内核自动安装未完成", FriendlyError(exception, "ExecuteProductActionAsync"));
                        return;
                    }
                    if (ProductRoutePolicy.MissingRuntimePacks(state.Route, PlatformSystemProfile.Current()).Count > 0)
                        throw new InvalidOperationException("共享内核自动安装后仍未满足产品路线，已停止软件安装。");
                }

                await new SystemPrerequisiteInstaller().InstallAsync(state.Route.Prerequisites, progress, lifetime.Token);
                // Externally managed installs pass their state root, but only on non-repair runs;
                // otherwise the root is empty. For automatic runs, the callback runs on the UI
                // dispatcher and returns true only while auto update is still enabled, the session
                // is unchanged and the target is not running.
                await lifecycleService.InstallOrRepairAsync(transactionCatalog, state.Product, state.Route, repair,
                    progress, cancellationToken, corelDrawTargetId, forceCloseCorelDraw,
                    !repair && state.InstallState.IsExternalManaged ? state.InstallState.ManagedStateRoot : "",
                    expectedDownloadBytes, automatic
                        ? () => Dispatcher.Invoke(() => preferences.AutoUpdateSoftware && updateOwner == (session?.Token ?? "") && !AutomaticTargetIsRunning(state))
                        : null);
                SetSummary(state.Product.Name + " 已完成", "组件已校验、装配并切换到当前有效版本。");
                usageOutcome = "success";
                RenderProducts();
                // The font manager is warmed up in the background after a successful install; the
                // call is not awaited.
                if (state.Product.ProductKey == "erp-font-manager") WarmFontCoreAsync();
                if (repair) ShowNotice("修复完成", state.Product.Name + " 已按可用版本 " + state.Product.Version + " 修复，业务数据已保留。请重新打开软件使用。");
                // Interactive installs and updates then launch the product if it was installed
                // beforehand, is an on-demand workspace, or is receive-assistant. Platform plugins
                // qualify only when they are process plugins. A launch failure becomes a notice
                // and leaves the success outcome intact.
                if (!automatic && !repair && (state.InstallState.IsInstalled || ProductRegistrationManager.IsOnDemandWorkspace(state.Product) || state.Product.ProductKey == "receive-assistant") && (!state.Product.IsPlatformPlugin || state.Product.IsProcessPlugin))
                {
                    try
                    {
                        if (state.Product.ProductKey == "receive-assistant") await OpenOrganizerAsync();
                        else lifecycleService.Launch(catalogService.DetectInstalled(state.Product, false), state.Product.ProductKey);
                        SetSummary(state.Product.Name + " 已就绪", "已打开，可以开始使用。");
                    }
                    catch (Exception launchException) { ShowNotice("更新已完成，自动打开失败", FriendlyError(launchException, "ExecuteProductActionAsync"), "", ""); }
                }
            }
            catch (OperationCanceledException cancelled)
            {
                usageOutcome = "cancelled";
                string title = repair ? "修复已取消" : "安装已取消";
                // When the cancellation wraps a Win32Exception with native code 1223, its own
                // message is shown. Otherwise the summary says partial downloads are kept for
                // resuming.
                SetSummary(title, cancelled.InnerException is Win32Exception win32 && win32.NativeErrorCode == 1223
                    ? cancelled.Message : "保留的断点文件可在下次继续下载。");
            }
            catch (Exception exception)
            {
                // Follows the same export and consent flow as runtime-pack failures. Automatic
                // runs still see the consent dialog but skip the final notice, so only the summary
                // changes.
                usageOutcome = "failure";
                string title = repair ? "修复未完成" : "安装未完成";
                string operationName = repair ? "修复" : "安装";
                ErrorDiagnostic diagnostic = ErrorDiagnostic.From(exception, "INSTALL", operationName, "platform-lifecycle");
                string path = InstallationFailureLogExporter.SaveToDesktop(state.Product.ProductKey, AppVersion, diagnostic);
                // A null diagnostic concatenates as empty, leaving just the export notice.
                string bundle = diagnostic?.ToString() + InstallationFailureLogExporter.Notice(path);
                bool submit = FailureReportConsentDialog.Ask(this, state.Product.Name, bundle);
                string reportID = submit ? await feedbackService.SubmitAutomaticFailureAsync(state.Product, operationName, exception, lifetime.Token) : "";
                string reportNotice = submit
                    ? (reportID.Length == 0 ? "\n错误报告发送失败。" : "\n错误报告已发送，反馈编号：" + reportID)
                    : "\n已选择不发送错误报告。";
                string message = FriendlyError(exception, "ExecuteProductActionAsync") + reportNotice;
                SetSummary(title, message);
                if (!automatic) ShowNotice(title, message);
            }
            finally
            {
                if (!automatic) sessionBroker.Usage.Record(updateOwner, "dalvolor-platform",
                    "feature", usageAction, usageOutcome, usageStarted.ElapsedMilliseconds,
                    usageOperation + "-finish", "finish", usageOperation, state.Product.ProductKey);
                operationInProgress = false; SendProductProgress(state.Product.ProductKey, false, 0, "", ""); SetActionsEnabled(true);
            }
            // Successful, cancelled and failed runs all reach this cleanup, because the handlers
            // do not rethrow. The early returns above, including the runtime-pack failure, skip
            // it.
            await CleanupInstallationCacheAsync();
        }

        /// <summary>
        /// Discovery runs first, so the missing-target notice appears even before the workspace is
        /// ready. Otherwise the targets are posted, each with id, display name, detail and running
        /// flag, together with the product and the repair flag.
        /// </summary>
        private void SendCorelDrawTargets(ProductViewState state, bool repair = false)
        {
            var targets = new CorelDrawInstallDetector().Discover();
            if (targets.Count == 0) { ShowNotice("未检测到 CorelDRAW", "请先安装受支持的 64 位 CorelDRAW，再从印广云安装 CDR 插件。"); return; }
            if (!WorkspaceClientReady) return;
            PostWorkspaceJson(webSerializer.Serialize(new { type = "coreldraw-targets", productKey = state.Product.ProductKey, productName = state.Product.Name, repair, targets = targets.Select(item => new { id = item.Id, displayName = item.DisplayName, detail = item.Detail, running = item.IsRunning }).ToArray() }));
        }

        /// <summary>
        /// A lifecycle residue or a blank executable path means there is nothing to start, even
        /// though an install is detected.
        /// </summary>
        private static bool HasLaunchableEntry(ProductViewState state)
        {
            return state.InstallState.IsInstalled && !state.InstallState.IsLifecycleResidue &&
                !string.IsNullOrWhiteSpace(state.InstallState.ExecutablePath);
        }

        /// <summary>
        /// Mandatory whenever the admission check returns a non-empty required version for the
        /// installed version.
        /// </summary>
        private static bool RequiresMandatoryUpdate(ProductViewState state)
        {
            return MandatoryProductUpdateAdmission.RequiredVersion(state.Product, ToPlatformState(state)).Length != 0;
        }

        private static PlatformProductState ToPlatformState(ProductViewState state)
        {
            return new PlatformProductState { ProductKey = state.Product.ProductKey, Version = state.InstallState.InstalledVersion };
        }

        private static bool CanOpen(ProductViewState state)
        {
            return HasLaunchableEntry(state) && !RequiresMandatoryUpdate(state);
        }

        /// <summary>
        /// Externally managed installs use the launcher in the parent directory of
        /// ProductionAppsRoot; all others use the one in this application's base directory.
        /// </summary>
        private static string DesktopShortcutLauncher(ProductInstallState state)
        {
            return Path.Combine(state.IsExternalManaged
                ? Path.GetDirectoryName(PlatformLocations.ProductionAppsRoot)
                : AppDomain.CurrentDomain.BaseDirectory, "DalvoLorLauncher.exe");
        }

        private static bool IsFontShortcutProduct(string productKey)
        {
            return string.Equals(productKey, "erp-font-manager", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(productKey, "font-manager", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Font products never get shortcuts. The others must open normally and be managed by the
        /// platform.
        /// </summary>
        private static bool CanCreateDesktopShortcut(ProductViewState state)
        {
            return !IsFontShortcutProduct(state.Product.ProductKey) && CanOpen(state) && state.InstallState.IsManaged;
        }

        /// <summary>
        /// Repair needs the same live, verified, session-owned catalog as install. The install must
        /// be managed, not external, not a residue, with a route, a release id and a ready status.
        /// The catalog version must compare at least equal to the installed one, so repair never
        /// moves to an older release.
        /// </summary>
        private bool CanRepair(ProductViewState state)
        {
            return !catalogIsCached && HasVerifiedProductSnapshot(state)
                && catalogOwnerToken == (session?.Token ?? "")
                && state.InstallState.IsInstalled && state.InstallState.IsManaged
                && !state.InstallState.IsExternalManaged && !state.InstallState.IsLifecycleResidue
                && state.Route != null && !string.IsNullOrWhiteSpace(state.Product.ReleaseId)
                && string.Equals(state.Product.Status, "ready", StringComparison.OrdinalIgnoreCase)
                && CatalogService.CompareVersion(state.Product.Version, state.InstallState.InstalledVersion) >= 0;
        }

        private void CreateDesktopShortcut(ProductViewState state)
        {
            if (operationInProgress) return;
            if (IsFontShortcutProduct(state.Product.ProductKey)) return;
            // Re-detected from disk so the eligibility check and state root reflect the current
            // install.
            state.InstallState = catalogService.DetectInstalled(state.Product, false);
            if (!CanCreateDesktopShortcut(state))
            {
                ShowNotice("无法创建快捷方式", "请先在印广云中完成安装，并确认软件可以正常打开。");
                return;
            }
            ProductInstallState installState = state.InstallState;
            // Throws if the state record vanished between detection and this read.
            PlatformProductState platformState = new PlatformStateStore(installState.ManagedStateRoot).Read(state.Product.ProductKey)
                ?? throw new InvalidOperationException("软件安装状态已变化，请刷新后重试。");
            // The local-verification flag changes the shortcut name only for non-external
            // installs. The shortcut runs the launcher with a --product argument and also receives
            // the resolved executable.
            ProductDesktopShortcutManager.Create(
                ProductDesktopShortcutManager.DesktopProductName(state.Product.Name, PlatformRuntimeIdentity.IsLocalVerification && !installState.IsExternalManaged),
                DesktopShortcutLauncher(installState), "--product " + state.Product.ProductKey,
                ProductTransactionEngine.ResolveExecutable(platformState));
            ShowNotice("已发送到桌面", "已创建 " + state.Product.Name + " 的桌面快捷方式。");
        }

        /// <summary>
        /// Decides whether the card's primary action is open. This needs an openable install that
        /// is not older than the catalog. A newer install, or no route, opens directly. Without a
        /// release id, the route channel must match the installed channel and the catalog version
        /// must not exceed the installed one. With a release id, the stored release id must match
        /// exactly, so a different release with the same version number is offered instead of
        /// opened.
        /// </summary>
        private static bool ShouldOpen(ProductViewState state)
        {
            if (!CanOpen(state) || !IsInstalledVersionAtLeast(state)) return false;
            if (CatalogService.CompareVersion(state.InstallState.InstalledVersion, state.Product.Version) > 0 || state.Route == null) return true;
            if (string.IsNullOrEmpty(state.Product.ReleaseId))
                return string.Equals(state.Route.Channel, ReadInstalledChannel(state.Product.ProductKey, state.InstallState.ManagedStateRoot), StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrWhiteSpace(state.Product.Version) || CatalogService.CompareVersion(state.Product.Version, state.InstallState.InstalledVersion) <= 0);
            // An empty root is passed as null, matching the other state-store reads in this file.
            string stateRoot = string.IsNullOrEmpty(state.InstallState.ManagedStateRoot) ? null : state.InstallState.ManagedStateRoot;
            return string.Equals(state.Product.ReleaseId, new PlatformStateStore(stateRoot).Read(state.Product.ProductKey)?.ReleaseId, StringComparison.Ordinal);
        }

        /// <summary>
        /// A blank version on either side counts as satisfied. For example, with catalog 2.0,
        /// installed 2.1 passes and installed 1.9 fails.
        /// </summary>
        private static bool IsInstalledVersionAtLeast(ProductViewState state)
        {
            return string.IsNullOrWhiteSpace(state.Product.Version) || string.IsNullOrWhiteSpace(state.InstallState.InstalledVersion)
                || CatalogService.CompareVersion(state.Product.Version, state.InstallState.InstalledVersion) <= 0;
        }

        /// <summary>
        /// Any read failure falls back to "stable", as does a record without a channel.
        /// </summary>
        private static string ReadInstalledChannel(string productKey, string stateRoot)
        {
            try
            {
                string root = string.IsNullOrWhiteSpace(stateRoot) ? null : stateRoot;
                return new PlatformStateStore(root).Read(productKey)?.Channel ?? "stable";
            }
            catch { return "stable"; }
        }

        /// <summary>
        /// Requires a stored session, no mandatory update and a launchable entry, checked in that
        /// order so the most specific notice wins. Some product keys open in-platform workspaces
        /// instead of launching. The font manager does so only when its state record asks for the
        /// native workspace. Everything else launches through the lifecycle service, with failures
        /// shown as a notice.
        /// </summary>
        private void OpenInstalledProduct(ProductViewState state)
        {
            if (operationInProgress) return;
            if (string.IsNullOrWhiteSpace(sessionStore.Load())) { OpenAccountSettings(); return; }
            string requiredVersion = MandatoryProductUpdateAdmission.RequiredVersion(state.Product, ToPlatformState(state));
            if (requiredVersion.Length != 0)
            {
                ShowNotice("必须先更新软件", state.Product.Name + " 当前版本为 " + state.InstallState.InstalledVersion +
                    "，最低可运行版本为 " + requiredVersion + "。请先完成更新后再打开。");
                return;
            }
            if (!CanOpen(state))
            {
                ShowNotice("无法打开软件", "当前安装缺少可用入口，请先修复该软件。");
                return;
            }
            if (state.Product.ProductKey == "receive-assistant") { OpenOrganizerAsync(); return; }
            if (state.Product.ProductKey == "cdr-version-converter") { OpenConverterWorkspace(); return; }
            if (state.Product.ProductKey == "erp-font-manager" &&
                FontWorkspaceContract.UsesNativeWorkspace(new PlatformStateStore(null).Read("erp-font-manager")))
            {
                OpenFontWorkspaceAsync();
                return;
            }
            try { lifecycleService.Launch(state.InstallState, state.Product.ProductKey); }
            catch (Exception exception) { ShowNotice("无法打开软件", FriendlyError(exception, "OpenInstalledProduct")); }
        }

        /// <summary>
        /// A missing record, or a missing flag, counts as not paused.
        /// </summary>
        private static bool ProductAutomaticUpdatesPaused(ProductViewState state)
        {
            return new PlatformStateStore(null).Read(state.Product.ProductKey)?.AutomaticUpdatesPaused ?? false;
        }

        /// <summary>
        /// Supplies the product's record from the null-rooted state store to the two-argument
        /// overload.
        /// </summary>
        private string RollbackUnavailableReason(ProductViewState state)
        {
            return RollbackUnavailableReason(state, new PlatformStateStore(null).Read(state.Product.ProductKey));
        }
    }
}
