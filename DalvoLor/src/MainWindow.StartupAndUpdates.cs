/*
 * Answers session-broker requests and runs startup, idle maintenance, the auto-start setting,
 * platform self-update and session restore for the main window. The broker requests cover showing
 * modules, reporting product update status, and downloading or importing the photo model. The
 * flags operationInProgress, runtimePackImporting, platformUpdateChecking and
 * catalogRefreshInProgress are shared busy markers: each path checks them before starting, sets
 * its own, and clears it in a finally block. Broker calls are marshalled onto the Dispatcher so
 * checking and setting a flag happen on the UI thread. Platform updates flow from
 * CheckPlatformUpdateAsync, which downloads and stores a prepared update, to
 * ApplyPreparedPlatformUpdateAsync, which reads it back, reverifies it and launches the installer.
 * Both capture the session token as owner and recheck it after each await.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Turns a broker request into a window action on the UI thread. The font-workspace and
        /// converter kinds open without showing the main workspace. Every other kind first shows,
        /// restores and prepares the workspace, then runs its action and activates the window.
        /// </summary>
        private void ShowSharedModuleFromBroker(string kind, string productKey, string version)
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                // Waiting for initialization means a request that arrives during startup does not
                // act on a session, preferences or catalog that have not been loaded yet.
                await initialized.Task;
                if (lifetime.IsCancellationRequested) return;
                if (kind == "font-workspace")
                {
                    await OpenFontWorkspaceAsync();
                    return;
                }
                if (kind == "converter")
                {
                    OpenConverterWorkspace();
                    return;
                }
                // showRequested records that something asked for the window to appear.
                // InitializeAsync reads it to choose between hiding and showing when the app
                // starts in the background.
                showRequested = true;
                PrepareVisibleWindow();
                if (!IsVisible) Show();
                ShowWorkspaceLayout();
                // The products WebView is ensured before either branch below, because both the
                // update path and the module paths push state to that page.
                await EnsureProductsWebViewAsync();
                if (kind == "product-update")
                {
                    // While another operation runs, the update is refused rather than queued. The
                    // queue flag is cleared so ReadProductUpdate stops reporting busy for this
                    // request.
                    if (operationInProgress)
                    {
                        productUpdateQueued = false;
                        ShowNotice("更新正在进行", "请等待当前操作完成。");
                        return;
                    }
                    try
                    {
                        // The catalog is refreshed first, then the status is read with ignoreQueue
                        // true. This keeps the queue flag set by this same request from turning
                        // the answer into busy.
                        await ReloadCatalogAsync(false, false, false, 1, "manual");
                        // The product action runs only when all of these hold: the status is
                        // update_available, the product has view state, it is installed, and
                        // either a platform upgrade is required or ShouldOpen returns false. Any
                        // other case shows the no-update notice.
                        if (ReadProductUpdate(productKey, version, true).Status == "update_available"
                            && productStates.TryGetValue(productKey, out var state)
                            && state.InstallState.IsInstalled
                            && (RequiresPlatformUpgrade(state) || !ShouldOpen(state)))
                            await ExecuteProductActionAsync(state, "", false, false, false, false);
                        else ShowNotice("暂无可用更新", "软件已是最新版本，或当前更新暂不可用。");
                    }
                    catch (Exception error) { ShowNotice("更新未完成", FriendlyError(error, nameof(ShowSharedModuleFromBroker))); }
                    finally { productUpdateQueued = false; }
                    // Activation happens after the finally block, so the window comes forward
                    // whether the update ran, was unavailable or ended in an error notice.
                    Activate();
                    return;
                }
                if (kind == "organizer") await OpenOrganizerAsync();
                else OpenSharedModule(kind, productKey, version);
                Activate();
            }));
        }

        /// <summary>
        /// Builds the broker's answer for a product update query. ProductUpdateAvailability.Status
        /// decides the base status from the catalog entry, the client version, the busy state and
        /// whether CatalogService.SelectRoute finds a route. A platform upgrade requirement that
        /// outranks the client version overrides the status to busy or update_available. Ok is
        /// false only for unavailable. Example: a requirement of 2.1.0 against a client 2.0.5, with
        /// nothing running, yields update_available even when the product entry offers nothing.
        /// </summary>
        private SessionBrokerResponse ReadProductUpdate(string productKey, string clientVersion, bool ignoreQueue = false)
        {
            // The catalog can still be null before its first load. Both lookups then give null,
            // and the status rests on ProductUpdateAvailability receiving a null product.
            var product = catalog?.Products.FirstOrDefault(item => item.ProductKey == productKey);
            var platformRequirement = catalog?.PlatformUpgradeRequirements.FirstOrDefault(item => item.ProductKey == productKey);
            var status = ProductUpdateAvailability.Status(
                product, clientVersion,
                operationInProgress || (!ignoreQueue && productUpdateQueued),
                product != null && CatalogService.SelectRoute(product) != null);
            // The override applies only when clientVersion parses as a Version. An unparsable
            // client version keeps the status computed above.
            if (platformRequirement != null && Version.TryParse(clientVersion, out _)
                && PlatformUpdatePolicy.CompareVersion(platformRequirement.Version, clientVersion) > 0)
                status = (operationInProgress || (!ignoreQueue && productUpdateQueued)) ? "busy" : "update_available";
            // The version in the payload comes from the catalog product first, then from the
            // platform requirement, and is an empty string when neither exists.
            return new SessionBrokerResponse
            {
                Ok = status != "unavailable",
                ProductKey = productKey,
                Status = status,
                Payload = new Dictionary<string, object>
                {
                    ["updateAvailable"] = status == "update_available",
                    ["version"] = product?.Version ?? platformRequirement?.Version ?? ""
                }
            };
        }

        /// <summary>
        /// Restores a minimized window and chooses the presentation mode. Once the workspace has
        /// been presented, the window gets a taskbar entry and the startup presentation ends.
        /// Before that, the startup presentation begins with no taskbar entry.
        /// </summary>
        private void PrepareVisibleWindow()
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            ShowActivated = true;
            ShowInTaskbar = workspacePresented;
            if (workspacePresented) EndStartupPresentation();
            else BeginStartupPresentation();
        }

        /// <summary>
        /// Starts a photo model download for a broker request. The busy test and the setting of
        /// operationInProgress run together inside one synchronous Dispatcher callback, so no other
        /// UI-thread handler can claim the operation between them. The response reports started at
        /// once while the download continues unawaited.
        /// </summary>
        private async Task<SessionBrokerResponse> DownloadPhotoModelFromBrokerAsync(
            string token, string device, string hash)
        {
            return await Dispatcher.InvokeAsync(() =>
            {
                if (runtimePackImporting || operationInProgress)
                    return new SessionBrokerResponse {
                        Ok = false, Status = "busy",
                        Message = "正在安装或导入组件，请等待当前操作完成后再下载模型。"
                    };
                // A token from an earlier session, or a request made with no session at all, is
                // refused as unauthenticated before any flag is set.
                if (session == null || token != session.Token)
                    return new SessionBrokerResponse {
                        Ok = false, Status = "unauthenticated",
                        Message = "账号状态已更新，请重新进入证件照。"
                    };
                    // The shared busy flag is claimed before the download starts, so a second
                    // broker request arriving now is answered with busy.
                    operationInProgress = true;
                    sessionBroker.SetPhotoModelImportStatus(true, -1, "正在下载证件照模型包…");
                    // The task is discarded, and the response goes back while the download is
                    // still running. Its payload therefore reports busy with runtimeReady false.
                    _ = DownloadPhotoModelWithoutPlatformWindowAsync(device, hash, token);
                    return new SessionBrokerResponse {
                        Ok = true, Status = "started",
                        Message = "正在下载证件照模型包…",
                        Payload = new Dictionary<string, object> {
                            ["runtimeReady"] = false,
                            ["busy"] = true,
                            ["message"] = "正在下载证件照模型包…"
                        }
                    };
            }).Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Starts a local model bundle import for a broker request. It follows the same pattern as
        /// the download: cancellation and busy checks run on the UI thread, then both
        /// runtimePackImporting and operationInProgress are set and an initial status is published.
        /// A null bundlePath means the user picks the file, which is reported as shown; a given
        /// path is reported as importing.
        /// </summary>
        private async Task<SessionBrokerResponse> ImportPhotoModelFromBrokerAsync(
            string bundlePath, CancellationToken requestToken)
        {
            return await Dispatcher.InvokeAsync(() =>
            {
                // Cancellation of either the request or the app lifetime is refused before any
                // flag is claimed, so nothing has to be released.
                if (requestToken.IsCancellationRequested || lifetime.IsCancellationRequested)
                    return new SessionBrokerResponse {
                        Ok = false, Status = "cancelled",
                        Message = "模型导入请求已取消，请重新选择。"
                    };
                if (runtimePackImporting || operationInProgress)
                    return new SessionBrokerResponse {
                        Ok = false, Status = "busy",
                        Message = "正在安装或导入组件，请等待当前操作完成后再选择模型包。"
                    };
                    runtimePackImporting = true;
                    operationInProgress = true;
                    var idleMessage = bundlePath == null
                    ? "请选择已下载的证件照 HR 模型包"
                    : "已选择模型包，正在准备校验";
                    sessionBroker.SetPhotoModelImportStatus(true, 0, idleMessage);
                // BeginInvoke queues the import to run after this callback returns. The broker
                // response is therefore delivered without waiting for the file dialog or the
                // import.
                _ = Dispatcher.BeginInvoke(new Action(async () =>
                    await ImportPhotoModelWithoutPlatformWindowAsync(bundlePath)));
                return new SessionBrokerResponse {
                    Ok = true, Status = bundlePath == null ? "shown" : "importing",
                    Message = idleMessage,
                    Payload = new Dictionary<string, object> {
                        ["runtimeReady"] = false,
                        ["busy"] = true,
                        ["progress"] = 0,
                        ["message"] = idleMessage
                    }
                    };
                }).Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Performs the import on the UI thread. It asks for a bundle file when none was given,
        /// forwards progress to the broker and signals completion. The finally block clears both
        /// flags claimed by ImportPhotoModelFromBrokerAsync on success, on a dismissed dialog and
        /// on every error. completed stops late progress reports from overwriting the final status.
        /// </summary>
        private async Task ImportPhotoModelWithoutPlatformWindowAsync(string bundlePath)
        {
            var completed = false;
            try
            {
                // This check runs before the dialog, so an app that is shutting down does not open
                // it.
                lifetime.Token.ThrowIfCancellationRequested();
                if (bundlePath == null)
                {
                    using (var dialog = new System.Windows.Forms.OpenFileDialog
                    {
                        Title = "证件照 · 选择本地 HR 模型包",
                        Filter = "证件照模型包 (*.ygybundle)|*.ygybundle",
                        Multiselect = false,
                        CheckFileExists = true
                    })
                    {
                        // A dismissed dialog completes the import with no error status. The busy
                        // flags are still cleared by the finally block.
                        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        {
                            sessionBroker.CompletePhotoModelImport();
                            return;
                        }
                        bundlePath = dialog.FileName;
                    }
                }
                // A Progress created on the UI thread posts its callbacks back through that
                // thread's context. A report can therefore arrive after the import has finished,
                // and the completed check drops it.
                var progress = new Progress<InstallProgressInfo>(value =>
                {
                    if (!completed)
                        sessionBroker.SetPhotoModelImportStatus(
                            true, (int)value.Percent, value.Label + " " + value.Detail);
                });
                // The import uses the app lifetime token, so closing the app ends it through the
                // OperationCanceledException branch.
                await lifecycleService.ImportRuntimeBundleAsync(bundlePath, "stable", progress, lifetime.Token, "p002-hr-family");
                completed = true;
                sessionBroker.CompletePhotoModelImport();
            }
            catch (OperationCanceledException)
            {
                sessionBroker.SetPhotoModelImportStatus(false, 0, "已停止等待模型导入，请稍后重新检测。");
            }
            catch (Win32Exception error) when (error.NativeErrorCode == 1223)
            {
                sessionBroker.SetPhotoModelImportStatus(false, 0, "已取消模型导入，请重新选择模型包后允许安装。");
            }
            catch (Exception error)
            {
                sessionBroker.SetPhotoModelImportStatus(false, 0, FriendlyError(error, nameof(ImportPhotoModelWithoutPlatformWindowAsync)));
            }
            finally
            {
                // completed is also set in finally, so progress callbacks still queued from before
                // a failure cannot replace the error status.
                completed = true;
                operationInProgress = false;
                runtimePackImporting = false;
            }
        }

        /// <summary>
        /// Runs the startup sequence. It loads the session and preferences, applies auto-start and
        /// hooks the idle timer. It then shows or hides the window depending on background start
        /// and showRequested, schedules a foreground refresh, starts the organizer when it has
        /// state, and finally warms the font core.
        /// </summary>
        private async Task InitializeAsync()
        {
            session = sessionStore.LoadSavedSession();
            // A saved session counts as offline until RestoreSessionAsync confirms it with the
            // server.
            sessionOffline = session != null;
            try { preferences = preferencesStore.Load(); }
            catch (Exception error)
            {
                // If loading preferences fails, startup falls back to auto-start off and
                // auto-update off. The error is kept for the settings page rather than stopping
                // startup.
                preferences = new PlatformPreferences { AutoStart = false, AutoUpdateSoftware = false };
                autoStartError = FriendlyError(error, nameof(InitializeAsync));
            }
            // The auto-start registration is brought in line with the stored preference on every
            // start. A failure is only recorded.
            try { AutoStartService.SetEnabled(preferences.AutoStart); }
            catch (Exception error) { autoStartError = "开机启动未设置成功：" + FriendlyError(error, nameof(InitializeAsync)); }
            // Every timer tick runs RunIdleMaintenanceAsync.
            idleMaintenanceTimer.Tick += async (_, __) => await RunIdleMaintenanceAsync();
            StartupUpdatePanel.Visibility = Visibility.Collapsed;
            // A visible start happens when the app is not starting in the background, or when a
            // broker has already requested the window. The workspace and WebView are prepared
            // here, before the final hide-or-show decision below.
            if (!startInBackground || showRequested)
            {
                PrepareVisibleWindow();
                ShowWorkspaceLayout();
                if (!IsVisible) Show();
                await EnsureProductsWebViewAsync();
            }
            // This second test settles final visibility. A background start with no request hides
            // the window. Otherwise PrepareVisibleWindow runs again, and can now end the startup
            // presentation if the workspace was presented in the meantime.
            if (startInBackground && !showRequested)
                Hide();
            else
            {
                PrepareVisibleWindow();
                if (!IsVisible) Show();
            }
            ScheduleDeferredForegroundRefresh();
            // A failure to start the organizer is only traced, so the rest of startup still
            // completes.
            if (OrganizerState() != null)
            {
                try { await EnsureOrganizerAsync(true); }
                catch (Exception error) { Trace.TraceWarning("Organizer startup deferred: " + error.Message); }
            }
            // Called without await, so font warm-up continues after InitializeAsync returns.
            WarmFontCoreAsync();
        }

        /// <summary>
        /// Gates all background work, and every condition must hold. There must be no font window
        /// and the workspace must be in the foreground. At least two minutes of foreground time and
        /// the startup grace period must have passed. The user must be idle, with no operation,
        /// import or catalog refresh running, and no exit or lifetime cancellation.
        /// </summary>
        private bool CanRunIdleMaintenance()
        {
            return fontWindow == null && !WorkspaceIsBackground && initialized.Task.IsCompleted
                && foregroundElapsed.Elapsed >= TimeSpan.FromMinutes(2)
                && PlatformIdleMaintenance.HasStartupGraceElapsed(startupElapsed.Elapsed)
                && PlatformIdleMaintenance.IsUserIdle() && !operationInProgress && !runtimePackImporting
                && !catalogRefreshInProgress && !exitRequested && !lifetime.IsCancellationRequested;
        }
        /// <summary>
        /// Handles each idle timer tick. A running software prefetch is cancelled as soon as the
        /// user becomes active. The automatic platform download is cancelled whenever the gate
        /// fails. idleMaintenanceRunning stops ticks from overlapping, and background reclaim is
        /// scheduled after each run.
        /// </summary>
        private async Task RunIdleMaintenanceAsync()
        {
            if (softwareUpdatePrefetching && !PlatformIdleMaintenance.IsUserIdle()) automaticSoftwareUpdate?.Cancel();
            // These cancellations come before the overlap check, so they take effect even while an
            // earlier tick's maintenance is still running.
            if (!CanRunIdleMaintenance()) { automaticPlatformDownload?.Cancel(); return; }
            if (idleMaintenanceRunning) return;
            idleMaintenanceRunning = true;
            try
            {
                await RefreshDesktopEntriesWhenIdleAsync();
                // The gate is checked again because the desktop-entry refresh awaited, and the
                // user or other operations may have changed state.
                if (CanRunIdleMaintenance()) await CleanupInstallationCacheAsync();
            }
            catch (Exception error) { Trace.TraceWarning("Idle platform maintenance deferred: " + error.Message); }
            finally { idleMaintenanceRunning = false; ScheduleBackgroundReclaim(); }
        }
        /// <summary>
        /// Cleans the installation cache at most once per UTC day and only while the idle gate
        /// holds. operationInProgress is held during the run, so other paths see it as busy. The
        /// timestamp is set before the run, so a failed or cancelled cleanup waits a full day
        /// before retrying. Example: after a run at 08:00, a tick at 07:59 the next day skips and
        /// one at 08:00 runs.
        /// </summary>
        private async Task CleanupInstallationCacheAsync()
        {
            if (!CanRunIdleMaintenance() || platformUpdateChecking || softwareUpdateChecking
                || DateTime.UtcNow - lastInstallationCacheCleanupUtc < TimeSpan.FromDays(1)) return;
            lastInstallationCacheCleanupUtc = DateTime.UtcNow;
            operationInProgress = true;
            try
            {
                // The catalog reference is captured before Task.Run, so the worker thread uses one
                // snapshot even if the catalog is replaced during cleanup.
                var snapshot = catalog;
                await Task.Run(() => InstallationCacheCleanup.Run(
                    PlatformLocations.CacheRoot, PlatformLocations.PlatformUpdateCache, snapshot,
                    AppVersion, DateTime.UtcNow, lifetime.Token), lifetime.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { Trace.TraceWarning("Installation cache cleanup deferred: " + error.Message); }
            finally { operationInProgress = false; }
        }

        /// <summary>
        /// An empty or whitespace install location counts as running and returns true without
        /// checking processes. Otherwise true means a process is running from that location.
        /// </summary>
        private static bool AutomaticTargetIsRunning(ProductViewState state)
        {
            return string.IsNullOrWhiteSpace(state.InstallState.InstallLocation) || PlatformUpdateGuard.HasRunningProductProcesses(
                new[] { state.InstallState.InstallLocation });
        }

        /// <summary>
        /// Saves the auto-start setting sent by the settings page. The registration changes first,
        /// then the new preferences are saved, and the in-memory preferences change only after both
        /// succeed. The new record copies AutoStart and ProductOrder and always writes
        /// AutoUpdateSoftware as false. Products are resent to the page whether or not the save
        /// worked.
        /// </summary>
        private void SavePreference(Dictionary<string, object> message)
        {
            var name = MessageString(message, "name");
            // A null message, a missing or non-bool enabled value, or any name other than
            // autoStart throws before anything is changed. That error reaches the caller rather
            // than SendSettingsError.
            if (message == null || !message.TryGetValue("enabled", out var enabled) || !(enabled is bool) || name != "autoStart")
                throw new InvalidDataException("设置参数无效。");
            var enabledValue = (bool)enabled;
            var original = preferences;
            var next = new PlatformPreferences
            {
                AutoStart = original.AutoStart,
                AutoUpdateSoftware = false,
                ProductOrder = original.ProductOrder
            };
            try
            {
                AutoStartService.SetEnabled(enabledValue);
                next.AutoStart = enabledValue;
                preferencesStore.Save(next);
                preferences = next;
                autoStartError = "";
                SendSettingsError("");
            }
            catch (Exception error)
            {
                // If persistence fails after the service change, restore the
                // previous registration.
                if (name == "autoStart")
                {
                    // If restoring the old registration also fails, a separate message is kept in
                    // autoStartError, because the registration may now differ from the saved
                    // preference.
                    try { AutoStartService.SetEnabled(original.AutoStart); }
                    catch { autoStartError = "启动项未能恢复，请重新设置。"; }
                }
                SendSettingsError(FriendlyError(error, "SavePreference"));
            }
            SendProductsToWeb();
        }

        /// <summary>
        /// Checks for a platform self-update and, when one exists, downloads and verifies it. It
        /// then reconfirms the account, channel and release and stores the result as the prepared
        /// update. A non-interactive call returns false immediately. The account token is captured
        /// as owner and compared after awaits; a change returns false or throws.
        /// platformUpdateChecking is held for the whole run.
        /// </summary>
        private async Task<bool> CheckPlatformUpdateAsync(bool interactive = false, bool refreshCatalog = true, bool downloadInBackground = false)
        {
            if (!interactive)
                return false;
            if (!interactive && WorkspaceIsBackground)
                return false;
            // With a saved token but an unresolved update audience, the check waits until the
            // account is restored.
            if (!updateAudienceResolved && !string.IsNullOrWhiteSpace(sessionStore.Load()))
            {
                if (interactive)
                    ShowNotice("账号正在恢复", "账号恢复后再检查更新，当前版本可继续使用。");
                return false;
            }
            // The check is refused while another update check, operation or catalog refresh is in
            // flight.
            if (platformUpdateChecking || operationInProgress || catalogRefreshInProgress
                || (!interactive && downloadInBackground && (!updateAudienceResolved || !CanRunIdleMaintenance())))
                return false;
            platformUpdateChecking = true;
            try
            {
                // Only an install directory that supports self-update can take the update.
                // Otherwise the available update is cleared and the user is told.
                if (!PlatformUpdateGuard.SupportsSelfUpdate(AppDomain.CurrentDomain.BaseDirectory))
                {
                    availablePlatformUpdate = null;
                    if (interactive) ShowNotice("请使用正式印广云入口", "本地验证和旧测试平台不能安装统一平台更新，请打开正式印广云后检查更新。");
                    return false;
                }
                if (interactive) SendSettingsUpdateProgress(true, 3, "正在检查更新…", "正在识别账号权限并验证更新策略。");
                var owner = session?.Token ?? "";
                var channel = await ResolveCatalogChannelAsync();
                // Resolving the channel awaited, so a changed session token, or a workspace that
                // went to the background on an automatic run, stops the check here.
                if (owner != (session?.Token ?? "") || (!interactive && WorkspaceIsBackground))
                    return false;
                // Without a refresh, the current catalog is used only if catalogIsCached is false
                // and it was loaded for the same owner and channel.
                if (!refreshCatalog && (catalogIsCached || catalogOwnerToken != owner || catalogChannel != channel))
                {
                    availablePlatformUpdate = null;
                    return false;
                }
                var snapshot = refreshCatalog
                    ? (await catalogService.LoadAsync(channel, owner)).Item1
                    : catalog;
                if (owner != (session?.Token ?? "") || (!interactive && WorkspaceIsBackground))
                    return false;
                // Only a catalog that carries a release policy envelope path can drive a platform
                // update. Any other throws into the general handler, which defers the update and
                // shows a notice when the call is interactive.
                if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.ReleasePolicyEnvelopePath))
                    throw new InvalidOperationException("平台更新必须使用已验签的新版 CDN 更新策略。");
                var update = PlatformUpdateService.SelectUpdate(snapshot, AppVersion);
                availablePlatformUpdate = update;
                // A prepared download for another owner or a different release is discarded, so it
                // cannot be installed under the wrong account or version.
                if (preparedPlatformUpdate != null
                    && (owner != preparedPlatformUpdateOwner || !PreparedPlatformUpdateStore.SameRelease(preparedPlatformUpdate.Update, update)))
                    ResetPreparedPlatformUpdate();
                SendProductsToWeb();
                if (update == null)
                {
                    if (interactive) ShowNotice("已是最新版本", "当前印广云版本为 v" + AppVersion + "。");
                    return false;
                }
                if (!interactive && !downloadInBackground)
                    return false;
                // If the same release is already prepared, staged files are trimmed and true is
                // returned with no new download. A trim failure discards the prepared update and
                // rethrows to the general handler.
                if (preparedPlatformUpdate != null)
                {
                    try { await Task.Run(() => preparedPlatformUpdates.TrimCommittedStagedFiles(), lifetime.Token); }
                    catch { ResetPreparedPlatformUpdate(); throw; }
                    if (owner != (session?.Token ?? ""))
                    {
                        ResetPreparedPlatformUpdate();
                        return false;
                    }
                    return true;
                }
                // Automatic prefetch only runs while the platform is idle.
                if (!interactive && !CanRunIdleMaintenance())
                    return false;
                // The linked source also cancels when the app lifetime ends. On automatic runs it
                // is published so idle maintenance and ResetPreparedPlatformUpdate can cancel it;
                // the finally block clears it.
                using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                {
                    if (!interactive)
                        automaticPlatformDownload = cancellation;
                    platformUpdateStatus = "正在下载平台更新，可继续使用";
                    SendProductsToWeb();
                    var lastPercent = -1;
                    // Reports are floored and clamped to 0–100, and one is passed on only when the
                    // whole number changes. For example, 41.2 sets 41, and a following 41.9 also
                    // floors to 41 and is dropped.
                    var progress = new Progress<double>(percent =>
                    {
                        var value = (int)Math.Floor(Math.Max(0, Math.Min(100, percent)));
                        if (value == lastPercent) return;
                        lastPercent = value;
                        if (interactive)
                            SendSettingsUpdateProgress(true, percent, update.Label,
                                "请稍候，下载和安装完成后会自动重新打开印广云。");
                    });
                    await Task.Run(() => platformUpdateService.DownloadVerifiedAsync(update, progress, cancellation.Token, AppVersion), cancellation.Token);
                    // After the download, the owner is checked and the channel is resolved again.
                    // A token change or a different channel throws, so nothing is stored for a
                    // stale account.
                    var expiredOwner = owner != (session?.Token ?? "");
                    if (!expiredOwner)
                    {
                        var confirmedChannel = channel;
                        var resolvedChannel = await ResolveCatalogChannelAsync();
                        expiredOwner = confirmedChannel != resolvedChannel;
                    }
                    if (expiredOwner || owner != (session?.Token ?? ""))
                        throw new InvalidOperationException("账号或更新权限已变化，请重新检查更新。");
                    // The catalog is reloaded and the update selected again. It must match the
                    // downloaded release exactly, or the installer is not stored.
                    var confirmedSnapshot = (await catalogService.LoadAsync(channel, owner)).Item1;
                    if (owner != (session?.Token ?? "")
                        || string.IsNullOrWhiteSpace(confirmedSnapshot.ReleasePolicyEnvelopePath)
                        || !PreparedPlatformUpdateStore.SameRelease(update,
                            PlatformUpdateService.SelectUpdate(confirmedSnapshot, AppVersion)))
                        throw new InvalidOperationException("更新策略或账号已变化，请重新检查更新。");
                    // The prepared update is persisted so ApplyPreparedPlatformUpdateAsync can
                    // read it later. The owner check afterwards discards it if the account changed
                    // during the store.
                    await Task.Run(() => preparedPlatformUpdates.Store(
                        owner, channel, platformUpdateService.CachedInstallerPath(update), update, AppVersion, DateTime.UtcNow), lifetime.Token);
                    if (owner != (session?.Token ?? ""))
                    {
                        ResetPreparedPlatformUpdate();
                        return false;
                    }
                    preparedPlatformUpdate = new PreparedPlatformUpdate(update, platformUpdateService.CachedInstallerPath(update), channel);
                    preparedPlatformUpdateOwner = owner;
                    platformUpdateStatus = "更新已下载，点击更新后安装";
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation, from app exit or the idle gate, leaves a paused status and shows
                // no notice.
                platformUpdateStatus = "更新下载已暂停，回到前台空闲时继续";
                return false;
            }
            catch (Exception error)
            {
                platformUpdateStatus = "更新暂缓，可继续使用当前版本";
                if (interactive) ShowNotice("检查更新失败", FriendlyError(error, nameof(CheckPlatformUpdateAsync)));
                return false;
            }
            finally
            {
                // The download handle and the checking flag are always released. The progress UI
                // is reset and products are resent only when the app is not exiting.
                automaticPlatformDownload = null;
                platformUpdateChecking = false;
                if (!exitRequested)
                {
                    SendSettingsUpdateProgress(false, 0, "", "");
                    SendProductsToWeb();
                }
            }
        }

        /// <summary>
        /// Cancels any automatic download, clears the in-memory prepared state and status, and
        /// deletes the stored prepared update. A failed deletion is only traced, so callers inside
        /// catch blocks do not throw again.
        /// </summary>
        private void ResetPreparedPlatformUpdate()
        {
            automaticPlatformDownload?.Cancel();
            preparedPlatformUpdate = null;
            preparedPlatformUpdateOwner = "";
            platformUpdateStatus = "";
            try { preparedPlatformUpdates.Clear(); }
            catch (Exception error) { Trace.TraceWarning("Prepared update cleanup deferred: " + error.Message); }
        }

        private void SchedulePreparedPlatformUpdate()
        {
            // The ready status is republished only when the prepared update belongs to the current
            // session token.
            if (preparedPlatformUpdate == null || preparedPlatformUpdateOwner != (session?.Token ?? ""))
                return;
            platformUpdateStatus = "更新已下载，点击更新后安装";
            SendProductsToWeb();
        }

        /// <summary>
        /// Installs a previously downloaded platform update. It reads the stored prepared update
        /// for the current owner and reverifies its channel and release against a freshly loaded
        /// catalog. It then waits out running platform workers, launches the installer and shuts
        /// the app down. A startup call returns false at once. Owner and busy flags are checked
        /// again after each await. ownsOperation makes the finally block release
        /// operationInProgress only when this call claimed it.
        /// </summary>
        private async Task<bool> ApplyPreparedPlatformUpdateAsync(bool startup = false)
        {
            if (startup)
                return false;
            if (!startup && !updateAudienceResolved && !string.IsNullOrWhiteSpace(sessionStore.Load()))
                return false;
            if (platformUpdateChecking || operationInProgress || runtimePackImporting || catalogRefreshInProgress ||
                !PlatformUpdateGuard.SupportsSelfUpdate(AppDomain.CurrentDomain.BaseDirectory))
                return false;
            platformUpdateChecking = true;
            var ownsOperation = false;
            try
            {
                var owner = startup ? (sessionStore.Load() ?? "") : (session?.Token ?? "");
                // The stored update is read for this owner, app version and current time. Null
                // means there is no usable prepared update, and any in-memory one is cleared too.
                var prepared = await Task.Run(() => preparedPlatformUpdates.Read(
                    owner, AppVersion, DateTime.UtcNow), lifetime.Token);
                if (prepared == null)
                {
                    ResetPreparedPlatformUpdate();
                    return false;
                }
                preparedPlatformUpdate = prepared;
                preparedPlatformUpdateOwner = owner;
                availablePlatformUpdate = prepared.Update;
                platformUpdateStatus = "更新已下载，点击更新后安装";
                if (!startup)
                {
                    // The channel and release are reverified. A mismatch throws, and the catch
                    // then deletes the prepared update and shows a notice.
                    var preparedChannel = await ResolveCatalogChannelAsync();
                    if (owner != (session?.Token ?? "") || preparedChannel != prepared.Channel)
                        throw new InvalidOperationException("账号或更新权限已变化，请重新检查更新。");
                    var refreshed = (await catalogService.LoadAsync(preparedChannel, owner)).Item1;
                    if (string.IsNullOrWhiteSpace(refreshed.ReleasePolicyEnvelopePath)
                        || !PreparedPlatformUpdateStore.SameRelease(prepared.Update,
                            PlatformUpdateService.SelectUpdate(refreshed, AppVersion)))
                        throw new InvalidOperationException("更新策略已变化，请重新检查更新。");
                }

                var expected = startup ? (sessionStore.Load() ?? "") : (session?.Token ?? "");
                if (owner != expected || operationInProgress || runtimePackImporting || catalogRefreshInProgress)
                    return false;
                // Running platform workers postpone the install but keep the prepared update for a
                // later try.
                if (await Task.Run(PlatformUpdateService.HasRunningPlatformWorkers, lifetime.Token))
                {
                    if (!startup) ShowNotice("稍后更新", "软件正在启动或维护，请等待完成后再更新印广云。");
                    return false;
                }
                // Recheck account state before launching the installer.
                var current = startup ? (sessionStore.Load() ?? "") : (session?.Token ?? "");
                if (owner != current || operationInProgress || runtimePackImporting)
                    return false;
                // The operation is claimed and actions are disabled before the installer starts.
                // exitRequested is set before shutdown, so the finally block skips re-enabling
                // actions and resetting progress.
                operationInProgress = true;
                ownsOperation = true;
                SetActionsEnabled(false);
                if (startup)
                {
                    PresentWorkspace();
                    StartupUpdatePanel.Visibility = Visibility.Visible;
                }
                SendSettingsUpdateProgress(true, 100, "正在应用已下载更新", "正在安装并重新打开印广云…");
                PlatformUpdateService.LaunchInstaller(prepared.InstallerPath, prepared.Update, AppVersion);
                exitRequested = true;
                Application.Current.Shutdown();
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception error)
            {
                ResetPreparedPlatformUpdate();
                if (!startup)
                    ShowNotice("更新暂未完成", FriendlyError(error, nameof(ApplyPreparedPlatformUpdateAsync)));
                return false;
            }
            finally
            {
                platformUpdateChecking = false;
                if (ownsOperation)
                {
                    operationInProgress = false;
                    if (!exitRequested) SetActionsEnabled(true);
                }
                if (!exitRequested)
                {
                    SendSettingsUpdateProgress(false, 0, "", "");
                    SendProductsToWeb();
                }
            }
        }

        /// <summary>
        /// Confirms the saved token with the account API. It returns true when there is no token
        /// (signed out) or the profile was refreshed. It returns false when the session expired,
        /// which clears the token and releases the organizer and font sessions, or when the service
        /// could not be reached. It returns null when the session or stored token changed during
        /// the call, so the result is ignored.
        /// </summary>
        private async Task<bool?> RestoreSessionAsync()
        {
            var restoringSession = session;
            var token = sessionStore.Load();
            if (string.IsNullOrWhiteSpace(token))
            {
                session = null;
                ShowSignedOut();
                return true;
            }
            try
            {
                var profile = await accountApi.MeAsync(token);
                // Comparing both the in-memory session reference and the stored token, ordinally,
                // detects a sign-in or sign-out that happened during the await.
                if (session != restoringSession || !string.Equals(token, sessionStore.Load(), StringComparison.Ordinal))
                    return null;
                var refreshedSession = new AccountSession { Token = token, Account = profile };
                // A false result from RefreshProfile is treated like a superseded session and
                // returns null without changing state.
                if (!sessionStore.RefreshProfile(refreshedSession))
                    return null;
                // Its result is not awaited, so local access preparation runs alongside the rest
                // of sign-in.
                sessionBroker.PrepareLocalAccessAsync(lifetime.Token);
                session = refreshedSession;
                sessionOffline = false;
                ShowSignedIn();
                StartInvitePackagePreparation(refreshedSession);
                return true;
            }
            catch (AccountSessionExpiredException)
            {
                if (session != restoringSession || !string.Equals(token, sessionStore.Load(), StringComparison.Ordinal))
                    return null;
                // The prepared platform update is discarded along with the token because it was
                // stored for that owner.
                ResetPreparedPlatformUpdate();
                sessionStore.Clear();
                session = null;
                ShowSignedOut();
                await ReleaseOrganizerSessionAsync();
                await ReleaseFontSessionAsync(closeWindow: true);
                return false;
            }
            catch
            {
                // A connectivity failure keeps only local cached access.
                if (session != restoringSession || !string.Equals(token, sessionStore.Load(), StringComparison.Ordinal))
                    return null;
                // The offline state follows whether an in-memory session remains. For example, a
                // session loaded in InitializeAsync stays signed in and usable offline.
                sessionOffline = session != null;
                if (session != null) ShowSignedIn();
                else ShowSignedOut();
                return false;
            }
        }
    }
}
