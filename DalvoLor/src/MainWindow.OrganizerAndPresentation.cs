/*
 * Serves the embedded workspace page and runs the organizer helper process; `#define TRACE` makes
 * the `Trace.TraceWarning` calls here compile in. Broker requests are routed by operation name: a
 * few actions answer at once, and every other operation returns a full state snapshot with one
 * entry per product. The organizer is started as a separate process. A background loop then keeps
 * renewing its session ticket, sharing `organizerControl`, `organizerAccessEpoch` and
 * `organizerGrantCancel` with the release path so that a release cancels or voids any renewal
 * still in flight. The rest saves product order, handles partner requests, and controls how the
 * window is revealed at startup: cloaking or parking it, a logo window, and one-shot timers that
 * run the deferred refreshes.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace DalvoLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Handles one broker request by matching `request.Operation`. Font, converter, command,
        /// account, legacy and open requests return without loading the catalog. Any other
        /// operation, including an unknown one, falls through to the snapshot at the end. The
        /// session is read up front so the open checks can use it. The method throws
        /// `OperationCanceledException` once the app lifetime is cancelled.
        /// </summary>
        private async Task<SessionBrokerResponse> DispatchNativeWorkspaceAsync(SessionBrokerRequest request)
        {
            // Stops here on shutdown, before the session store or any product state is touched.
            lifetime.Token.ThrowIfCancellationRequested();
            AccountSession current = sessionStore.LoadSavedSession();
            string accountId = current?.Account?.Id ?? "";
            bool signedIn = !string.IsNullOrWhiteSpace(current?.Token);
            if (request.Operation == "workspace-font")
            {
                return DispatchNativeFont(request.BodyJson);
            }
            if (request.Operation == "workspace-converter")
            {
                return DispatchNativeConverter(request.BodyJson);
            }
            if (request.Operation == "workspace-command")
            {
                return AcceptNativeCommand(request.BodyJson);
            }
            if (request.Operation == "workspace-account")
            {
                // Account and legacy differ only in the flag passed to `ShowFromBroker`. The reply
                // says only that the request was made, not whether anything was shown.
                ShowFromBroker(true);
                return new SessionBrokerResponse { Ok = true, Status = "requested" };
            }
            if (request.Operation == "workspace-legacy")
            {
                ShowFromBroker(false);
                return new SessionBrokerResponse { Ok = true, Status = "requested" };
            }
            // The checks run in this order: signed in, then caller's account id, then not busy,
            // then product known and openable. The body must equal the current account id. For
            // example, with the session on account "A", a body of "B" gets `account_changed`, so a
            // page that still shows an older account cannot open a product for the new one.
            if (request.Operation == "workspace-open")
            {
                if (!signedIn)
                {
                    return new SessionBrokerResponse { Status = "login_required", Message = "请先登录印广云。" };
                }
                if (request.BodyJson != accountId)
                {
                    return new SessionBrokerResponse { Status = "account_changed", Message = "账号已切换，请稍后重试。" };
                }
                if (operationInProgress)
                {
                    return new SessionBrokerResponse { Status = "busy", Message = "正在处理软件维护，请稍后重试。" };
                }
                // An unknown `ProductKey` and a known but unopenable product get the same
                // `unavailable` reply.
                if (!productStates.TryGetValue(request.ProductKey, out ProductViewState state) || !CanOpen(state))
                {
                    return new SessionBrokerResponse { Status = "unavailable", Message = "请先在软件管理中完成安装、更新或修复。" };
                }
                OpenInstalledProduct(state);
                return new SessionBrokerResponse { Ok = true, Status = "requested" };
            }

            // Loads the cached catalog first so that the product list in the snapshot is filled
            // in.
            await LoadCachedCatalogAsync();
            // The session is read again because sign-in or sign-out can happen during the await
            // above. Reusing the earlier values could report a stale account.
            current = sessionStore.LoadSavedSession();
            accountId = current?.Account?.Id ?? "";
            signedIn = !string.IsNullOrWhiteSpace(current?.Token);
            // `Ok` is true even when signed out; only `Status` tells the two cases apart.
            var response = new SessionBrokerResponse { Ok = true, Status = signedIn ? "signed_in" : "login_required" };
            // Builds the snapshot. `events` holds what `NativeEventsAfter` returns for the request
            // body. `theme` is `orange` for the Orange mode. Otherwise it is `dark` when the
            // canvas red channel is below 64 (R=30 gives dark, R=200 gives blue), or `blue` when
            // the resource is not a `Color`. With no catalog, `Count > 0` is a lifted comparison
            // with null, so `platformUpgradeRequired` is false. The update version prefers the
            // prepared update over the available one. The per-product `canOpen`, `canAct` and
            // `canRepair` values are forced false when signed out. `rollbackVersion` reads a new
            // `PlatformStateStore` for each product.
            response.Payload = new Dictionary<string, object>
            {
                ["version"] = AppVersion,
                ["accountId"] = signedIn ? accountId : "",
                ["accountName"] = signedIn ? CurrentAccountName() : "未登录",
                ["signedIn"] = signedIn,
                ["restoringSession"] = workspaceRestoring,
                ["busy"] = operationInProgress || nativeCommandBusy,
                ["events"] = NativeEventsAfter(request.BodyJson),
                ["autoStart"] = preferences.AutoStart,
                ["autoUpdateSoftware"] = preferences.AutoUpdateSoftware,
                ["autoStartError"] = autoStartError,
                ["installLocation"] = new InstallLocationSettings().LoadAppsRoot(),
                ["offline"] = sessionOffline,
                ["themePreference"] = themeService.Mode.ToString().ToLowerInvariant(),
                ["platformUpdateStatus"] = platformUpdateStatus,
                ["platformUpdateReady"] = preparedPlatformUpdate != null,
                ["platformUpgradeRequired"] = catalog?.PlatformUpgradeRequirements.Count > 0,
                ["platformUpdateVersion"] = preparedPlatformUpdate?.Update.Version
                    ?? availablePlatformUpdate?.Version ?? "",
                ["catalogReady"] = catalog != null,
                ["theme"] = themeService.Mode == AppearanceMode.Orange ? "orange"
                    : Resources["CanvasColor"] is Color canvasColor && canvasColor.R < 64 ? "dark" : "blue",
                ["products"] = productStates.Values.Select(state => new Dictionary<string, object>
                {
                    ["productKey"] = state.Product.ProductKey,
                    ["name"] = state.Product.Name,
                    ["description"] = state.Product.ShortDescription,
                    ["installedVersion"] = state.InstallState.InstalledVersion ?? "",
                    ["availableVersion"] = state.Product.Version ?? "",
                    ["stateLabel"] = ProductStateLabel(state),
                    ["canOpen"] = signedIn && CanOpen(state),
                    ["canAct"] = signedIn && CanAct(state),
                    ["actionLabel"] = ActionLabel(state),
                    ["sizeLabel"] = ProductDownloadSizeLabel(state),
                    ["installed"] = state.InstallState.IsInstalled,
                    ["onDemand"] = ProductRegistrationManager.IsOnDemandWorkspace(state.Product),
                    ["isPlugin"] = !ProductRegistrationManager.IsStandaloneApplication(state.Product),
                    ["awaitingCatalog"] = state.Product.Status == "bundled" && !state.InstallState.IsInstalled,
                    ["requiresPlatformUpgrade"] = RequiresPlatformUpgrade(state),
                    ["packageSizeLabel"] = state.PackageSizeLabel,
                    ["canCleanData"] = ProductUserDataCleanup.IsSupported(state.Product.ProductKey),
                    ["canRepair"] = signedIn && CanRepair(state),
                    ["canShortcut"] = CanCreateDesktopShortcut(state),
                    ["rollbackReason"] = RollbackUnavailableReason(state),
                    ["rollbackVersion"] = new PlatformStateStore().Read(state.Product.ProductKey)?.RollbackState?.Version ?? "",
                    ["mandatoryUpdate"] = RequiresMandatoryUpdate(state)
                }).ToArray()
            };
            return response;
        }

        /// <summary>
        /// Reads the stored state of the organizer product from a new store on every call, so there
        /// is no cache. Callers treat null as not installed.
        /// </summary>
        private static PlatformProductState OrganizerState()
        {
            return new PlatformStateStore().Read("receive-assistant");
        }

        /// <summary>
        /// Returns the saved session token. Callers treat null or whitespace as signed out.
        /// </summary>
        private string OrganizerSessionOwner()
        {
            return sessionStore.Load();
        }

        /// <summary>
        /// Revokes the organizer's current grant. It bumps the epoch so any renewal pass that
        /// captured the old value skips its send. It swaps in a fresh grant source and cancels the
        /// old one, which aborts a `platform-session` send already linked to it. It then tells the
        /// organizer to release, spending at most 2 seconds waiting for `organizerControl` and
        /// sending.
        /// </summary>
        private async Task ReleaseOrganizerSessionAsync()
        {
            // Must come before the send below. The renewal loop compares this counter after taking
            // `organizerControl`, so a pass that started before this release cannot send a ticket
            // afterwards.
            Interlocked.Increment(ref organizerAccessEpoch);
            CancellationTokenSource previousGrant = Interlocked.Exchange(
                ref organizerGrantCancel,
                new CancellationTokenSource());
            // Later sends link to the replacement source, which the loop reads with
            // `Volatile.Read`, so only sends already in flight are cancelled here.
            previousGrant.Cancel();
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(
                lifetime.Token);
            // The 2-second deadline is linked to the lifetime token, so shutdown also ends the
            // wait.
            deadline.CancelAfter(TimeSpan.FromSeconds(2));
            // The filter logs everything except cancellation caused by app shutdown, which
            // propagates. A timeout from the 2-second deadline is also an
            // `OperationCanceledException`, but the lifetime is not cancelled then, so it is
            // logged as deferred.
            try
            {
                await organizerControl.WaitAsync(deadline.Token);
                try
                {
                    await OrganizerClient.SendAsync("platform-release",
                        new { instance = organizerInstance },
                        deadline.Token);
                }
                finally
                {
                    organizerControl.Release();
                }
            }
            catch (Exception exception) when (!(exception is OperationCanceledException) || !lifetime.IsCancellationRequested)
            {
                Trace.TraceWarning("Organizer release deferred: " + exception.GetType().Name);
            }
            finally
            {
                // Disposed only after it has been cancelled and the release attempt has finished.
                previousGrant.Dispose();
            }
        }

        /// <summary>
        /// Background start after login. It swallows every exception, including the missing-plugin,
        /// version and platform-exit errors from `EnsureOrganizerAsync`, and logs only the
        /// exception type name.
        /// </summary>
        private async Task EnsureOrganizerAfterLoginAsync()
        {
            try
            {
                await EnsureOrganizerAsync(background: true);
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("Organizer deferred: " + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Starts the organizer process and makes sure the renewal loop is running. With no session
        /// token it returns without starting anything, and it opens account settings only in
        /// foreground mode. It throws when the platform is exiting, when the plugin state is
        /// missing, when the stored version is below 3.0.1, or when a mandatory newer version is
        /// required. The foreground path waits 500 ms before returning.
        /// </summary>
        private async Task EnsureOrganizerAsync(bool background = false)
        {
            if (platformExitInProgress)
            {
                throw new InvalidOperationException("平台正在退出。");
            }
            if (string.IsNullOrWhiteSpace(OrganizerSessionOwner()))
            {
                if (!background)
                {
                    OpenAccountSettings();
                }
                return;
            }
            PlatformProductState organizer = OrganizerState()
                ?? throw new InvalidOperationException("请先安装整理助手插件。");
            // A stored "2.9.0" throws. "3.0.1" passes. A version string that does not parse skips
            // this check entirely.
            if (Version.TryParse(organizer.Version, out Version installedVersion)
                && installedVersion < new Version(3, 0, 1))
            {
                throw new InvalidOperationException("请先更新整理助手插件。");
            }
            // An empty result means no mandatory update applies.
            string requiredVersion = MandatoryProductUpdateAdmission.ReadRequiredVersion(
                AppDomain.CurrentDomain.BaseDirectory, organizer, AppVersion);
            if (requiredVersion.Length > 0)
            {
                throw new InvalidOperationException("请先更新整理助手到 " + requiredVersion + " 或更高版本。");
            }
            // A concurrent second caller returns at once, without waiting for the launch already
            // under way.
            if (organizerStarting)
            {
                return;
            }
            organizerStarting = true;
            try
            {
                string executable = ProductTransactionEngine.ResolveExecutable(organizer);
                // Background launches pass `--background` and foreground launches pass
                // `--platform-service`. The working directory is the executable's own folder.
                var startInfo = new ProcessStartInfo
                {
                    FileName = executable,
                    WorkingDirectory = Path.GetDirectoryName(executable),
                    Arguments = background ? "--background" : "--platform-service",
                    CreateNoWindow = true
                };
                // `Process.Start` can return null, which the `?.` handles. Only the handle is
                // disposed; the process is not waited on and keeps running.
                Process.Start(ProductSessionEnvironment.Configure(startInfo, organizer))?.Dispose();
                // Keeps a single renewal loop. A new one starts only when none exists or the
                // previous one has finished, for example after it broke out on cancellation.
                if (organizerSession == null || organizerSession.IsCompleted)
                {
                    organizerSession = Task.Run(RenewOrganizerSessionAsync);
                }
                if (!background)
                {
                    await Task.Delay(500, lifetime.Token);
                }
            }
            finally
            {
                // Reset in `finally` so that a failed launch does not block later attempts.
                organizerStarting = false;
            }
        }

        /// <summary>
        /// Loops until the app lifetime is cancelled, renewing the organizer's session each pass.
        /// It needs a token, installed organizer state, a readable executable version and an
        /// authorized ticket from the broker. Without one of these it waits; without a token or a
        /// ticket it also releases any grant. With all of them it sends the ticket while holding
        /// `organizerControl`. An `ok` reply stretches the next wait from 1.5 to 15 seconds.
        /// </summary>
        private async Task RenewOrganizerSessionAsync()
        {
            while (!lifetime.IsCancellationRequested)
            {
                // Default wait after a failed or unconfirmed pass.
                int delay = 1500;
                try
                {
                    // While the platform is exiting, the loop only polls every 300 ms and never
                    // contacts the organizer.
                    if (platformExitInProgress)
                    {
                        await Task.Delay(300, lifetime.Token);
                        continue;
                    }
                    string token = OrganizerSessionOwner();
                    // Captured before the awaits below. It is compared again under
                    // `organizerControl` to detect a release that happened in between.
                    int epoch = Volatile.Read(ref organizerAccessEpoch);
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        await ReleaseOrganizerSessionAsync();
                        await Task.Delay(1500, lifetime.Token);
                        continue;
                    }
                    PlatformProductState organizer = OrganizerState();
                    if (organizer == null)
                    {
                        await Task.Delay(1500, lifetime.Token);
                        continue;
                    }
                    Version installedVersion;
                    // The version comes from the executable's file `ProductVersion`, not the
                    // stored state. A value that `Version.TryParse` rejects, such as one with a
                    // text suffix, throws here. That exception is logged by the general catch and
                    // followed by the 1.5-second wait.
                    if (!Version.TryParse(FileVersionInfo.GetVersionInfo(
                        ProductTransactionEngine.ResolveExecutable(organizer)).ProductVersion, out installedVersion))
                    {
                        throw new InvalidDataException("整理助手版本信息无效，请修复安装。");
                    }
                    string ticketVersion = installedVersion.ToString(3);
                    SessionBrokerResponse access = await sessionBroker.ReadProductAccessAsync(
                        "receive-assistant", ticketVersion, lifetime.Token);
                    // Any unauthorized reply, or an authorized one with an empty ticket, revokes
                    // the current grant before waiting.
                    if (!access.Ok || access.Status != "authorized" || string.IsNullOrWhiteSpace(access.Ticket))
                    {
                        await ReleaseOrganizerSessionAsync();
                        await Task.Delay(1500, lifetime.Token);
                        continue;
                    }
                    // Serializes sends with `ReleaseOrganizerSessionAsync`, which takes the same
                    // semaphore.
                    await organizerControl.WaitAsync(lifetime.Token);
                    Dictionary<string, object> result;
                    try
                    {
                        // Skips the send when a release or an account change happened since the
                        // capture. The `continue` still runs the `finally` release, but it skips
                        // the delay at the bottom of the loop, so the next pass starts
                        // immediately.
                        if (epoch != Volatile.Read(ref organizerAccessEpoch)
                            || OrganizerSessionOwner() != token)
                        {
                            continue;
                        }
                        using CancellationTokenSource sending =
                            CancellationTokenSource.CreateLinkedTokenSource(
                                lifetime.Token, Volatile.Read(ref organizerGrantCancel).Token);
                        // The linked token lets a release cancel this send. That cancellation is
                        // not a shutdown, so the general catch logs it.
                        result = await OrganizerClient.SendAsync(
                            "platform-session",
                            new
                            {
                                instance = organizerInstance,
                                ticket = access.Ticket,
                                accountId = access.AccountId,
                                deviceId = access.DeviceId
                            }, sending.Token);
                        // Clock recovery runs only when the organizer asks for it, and at most
                        // once per 60 seconds. `organizerClockAttempt` holds a `Stopwatch`
                        // timestamp, and 0 means never tried. With a frequency of 10,000,000 ticks
                        // per second, the next attempt needs 600,000,000 ticks to have passed.
                        if (result.TryGetValue("clockRecoveryRequired", out object clockRequired)
                            && object.Equals(clockRequired, true)
                            && (organizerClockAttempt == 0
                                || Stopwatch.GetTimestamp() - organizerClockAttempt
                                    >= Stopwatch.Frequency * 60))
                        {
                            // Stamped before the challenge, so failed attempts count toward the
                            // 60-second throttle too.
                            organizerClockAttempt = Stopwatch.GetTimestamp();
                            Dictionary<string, object> challenge =
                                await OrganizerClient.SendAsync(
                                    "platform-clock-challenge",
                                    new { instance = organizerInstance },
                                    sending.Token);
                            // Recovery goes ahead only when the challenge reply has `ok` set to
                            // true and includes a nonce.
                            if (challenge.TryGetValue("ok", out object challengeOk)
                                && object.Equals(challengeOk, true)
                                && challenge.TryGetValue("nonce", out object nonceValue))
                            {
                                // A null nonce conversion becomes an empty string.
                                SessionBrokerResponse recovered =
                                    await sessionBroker.RecoverOrganizerClockAsync(
                                        ticketVersion, Convert.ToString(nonceValue) ?? "",
                                        sending.Token);
                                // Checked again after the network await, because a release may
                                // have happened during it.
                                if (epoch != Volatile.Read(ref organizerAccessEpoch)
                                    || OrganizerSessionOwner() != token)
                                {
                                    continue;
                                }
                                // Resends with the recovered ticket. If recovery is not
                                // authorized, `result` keeps the first reply.
                                if (recovered.Ok && recovered.Status == "authorized")
                                {
                                    result = await OrganizerClient.SendAsync(
                                        "platform-session",
                                        new
                                        {
                                            instance = organizerInstance,
                                            ticket = recovered.Ticket,
                                            accountId = recovered.AccountId,
                                            deviceId = recovered.DeviceId
                                        }, sending.Token);
                                }
                            }
                        }
                    }
                    finally
                    {
                        organizerControl.Release();
                    }
                    // Judges the last reply that was sent, so a successful resend after recovery
                    // earns the 15-second wait.
                    if (result.TryGetValue("ok", out object ok) && object.Equals(ok, true))
                    {
                        delay = 15000;
                    }
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                    // Breaks only on shutdown. Other cancellations, such as a grant revoked by a
                    // release, fall to the general catch and the loop continues.
                    break;
                }
                catch (Exception exception)
                {
                    Trace.TraceWarning("Organizer session: {0}", exception.GetType().Name);
                }
                try
                {
                    // The normal pacing between passes; a cancellation here ends the loop.
                    await Task.Delay(delay, lifetime.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Opens the organizer panel. When the native workspace is running, it only posts an open
        /// message and returns. Otherwise it shows the layout, asks the page to open the panel,
        /// starts the organizer, and polls its settings. The result goes to the page, and usage is
        /// recorded only on success. Any exception becomes an error result marked visible.
        /// </summary>
        private async Task OpenOrganizerAsync()
        {
            if (nativeWorkspace?.IsRunning == true)
            {
                PostWorkspaceJson("{\"type\":\"native-organizer-open\"}");
                return;
            }
            // Captured before any await, so the usage record is tied to the owner at the moment of
            // opening even if the session changes meanwhile.
            string usageOwner = sessionBroker.Usage.CaptureOwner();
            try
            {
                ShowWorkspaceLayout();
                await EnsureProductsWebViewAsync();
                productsWebView?.CoreWebView2?.PostWebMessageAsJson("{\"type\":\"organizer-open\"}");
                await EnsureOrganizerAsync();
                Dictionary<string, object> state = null;
                // Polls up to 20 times, 250 ms apart, about 5 seconds plus request time. It
                // retries only while the reply carries exactly the not-ready error text. It stops
                // on `ok`, on a reply with no `error`, or on any other error.
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    state = await OrganizerClient.RequestAsync("organizer-settings", null, lifetime.Token);
                    if ((state.TryGetValue("ok", out object stateOk) && object.Equals(stateOk, true))
                        || !state.TryGetValue("error", out object initializing)
                        || !string.Equals(Convert.ToString(initializing), "整理服务暂未就绪，请稍后重试", StringComparison.Ordinal))
                    {
                        break;
                    }
                    await Task.Delay(250, lifetime.Token);
                }
                // Falls back to a failed result with an empty error when no state came back.
                SendOrganizer(state ?? (object)new { ok = false, error = "" });
                if (state != null && state.TryGetValue("ok", out object ok) && object.Equals(ok, true))
                {
                    sessionBroker.Usage.Record(
                        usageOwner, "receive-assistant", "launch", "", "success");
                }
            }
            catch (Exception exception)
            {
                SendOrganizer(new { ok = false, error = FriendlyError(exception, "OpenOrganizerAsync"), visible = true });
            }
        }

        /// <summary>
        /// Posts an `organizer-state` message to the products page. The version starts as the
        /// stored one and is replaced by the executable's file `ProductVersion` when that can be
        /// read. If reading fails or gives null, the stored version stays. `operation` is null
        /// unless the caller passes one.
        /// </summary>
        private void SendOrganizer(object result, string operation = null)
        {
            string version = OrganizerState()?.Version ?? "";
            try
            {
                PlatformProductState organizerState = OrganizerState();
                if (organizerState != null)
                {
                    version = FileVersionInfo.GetVersionInfo(
                        ProductTransactionEngine.ResolveExecutable(organizerState)).ProductVersion
                        ?? version;
                }
            }
            catch (Exception)
            {
            }
            productsWebView?.CoreWebView2?.PostWebMessageAsJson(webSerializer.Serialize(new
            {
                type = "organizer-state",
                operation,
                version,
                result
            }));
        }

        /// <summary>
        /// Tray request to re-fetch recent messages. When signed out it shows the broker account
        /// view. Otherwise it starts the organizer and asks it to recover. Success and failure are
        /// reported only through a balloon, and only when a tray icon exists.
        /// </summary>
        private async Task RecoverOrganizerFromTrayAsync()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(OrganizerSessionOwner()))
                {
                    ShowFromBroker(true);
                    return;
                }
                await EnsureOrganizerAsync();
                bool accepted = false;
                accepted = (await OrganizerClient.RequestAsync(
                    "receiver-recover", null, lifetime.Token)).TryGetValue("ok", out object recoveryOk)
                    && object.Equals(recoveryOk, true);
                if (trayIcon != null)
                {
                    trayIcon.ShowBalloonTip(4000, "整理助手",
                        accepted ? "已开始补收最近十二小时的消息。"
                            : "暂时无法补收，请打开整理助手查看状态。",
                        System.Windows.Forms.ToolTipIcon.Info);
                }
            }
            catch (Exception exception)
            {
                if (trayIcon != null)
                {
                    trayIcon.ShowBalloonTip(4000, "整理助手",
                        FriendlyError(exception, "RecoverOrganizerFromTrayAsync"),
                        System.Windows.Forms.ToolTipIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Runs a partner request for the current session. Only `me`, `join` and `contact` are
        /// accepted, mapped to GET, POST and PUT on `partners/&lt;operation&gt;`, and only
        /// `contact` sends a body. There is a 10-second timeout. Results and errors are dropped
        /// when the session object changed during the call, so a reply for an account that signed
        /// out never reaches the page.
        /// </summary>
        private async Task HandlePartnerActionAsync(Dictionary<string, object> message)
        {
            // The session reference is held so that later `ReferenceEquals` checks can tell
            // whether it was replaced.
            AccountSession owner = session;
            if (owner == null)
            {
                return;
            }
            string operation = MessageString(message, "operation");
            if (operation != "me" && operation != "join" && operation != "contact")
            {
                return;
            }
            // The identifier sent to the page is chosen by `FirstNonEmpty` from username, phone
            // and id, in that order.
            string accountId = FirstNonEmpty(owner.Account.Username, owner.Account.Phone, owner.Account.Id);
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                string method = operation == "me" ? "GET" : operation == "join" ? "POST" : "PUT";
                string body = operation == "contact"
                    ? webSerializer.Serialize(new
                    {
                        contactType = MessageString(message, "contactType"),
                        number = MessageString(message, "number"),
                        label = MessageString(message, "label")
                    })
                    : "";
                SessionBrokerResponse result = await accountApi.ProductApiRequestAsync(
                    owner.Token, method, "partners/" + operation, body, timeout.Token);
                // Compares references, not account ids, so even a new session for the same account
                // drops this result.
                if (!ReferenceEquals(session, owner))
                {
                    return;
                }
                PostWorkspaceJson(webSerializer.Serialize(new
                {
                    type = "partner-state",
                    accountId = accountId,
                    partner = result.Payload,
                    notice = operation == "join"
                        ? "已开通合伙人身份，请设置联系信息。"
                        : operation == "contact" ? "联系信息已保存。" : "",
                    error = false
                }));
                // After `join` or `contact`, also refreshes the partner contact data for the same
                // owner.
                if (operation != "me")
                {
                    await SendPartnerContactAsync(owner);
                }
            }
            catch (Exception exception)
            {
                if (ReferenceEquals(session, owner))
                {
                    PostWorkspaceJson(webSerializer.Serialize(new
                    {
                        type = "partner-state",
                        accountId = accountId,
                        notice = ErrorDiagnostic.DisplayMessage(FriendlyError(exception, "HandlePartnerActionAsync")),
                        error = true
                    }));
                }
            }
        }

        /// <summary>
        /// Saves a new product order from the page. The keys must be a non-string collection of at
        /// most 256 strings, each a current product key with no ordinal duplicates. The saved order
        /// is the given keys followed by previously saved keys that were not given, capped at 256.
        /// For example, saved [a,b,c,d] with given [c,a] gives [c,a,b,d]. The list is always resent
        /// to the page, so after a rejection the page shows the order actually stored.
        /// </summary>
        private void SaveProductOrder(Dictionary<string, object> message)
        {
            try
            {
                if (message == null || !message.TryGetValue("keys", out object raw)
                    || !(raw is System.Collections.IEnumerable values) || raw is string)
                {
                    throw new InvalidDataException("软件排序参数无效。");
                }
                // Taking 257 detects more than 256 items without enumerating an unbounded
                // collection.
                object[] rawKeys = values.Cast<object>().Take(257).ToArray();
                // Any unknown key rejects the whole request, because the page's list differs from
                // the current products.
                if (rawKeys.Length > 256 || rawKeys.Any(key => !(key is string) || !productStates.ContainsKey((string)key)))
                {
                    throw new InvalidDataException("软件列表已变更，请重新排序。");
                }
                string[] order = rawKeys.Cast<string>().ToArray();
                if (order.Distinct(StringComparer.Ordinal).Count() != order.Length)
                {
                    throw new InvalidDataException("软件排序存在重复项。");
                }
                var updated = new PlatformPreferences
                {
                    AutoStart = preferences.AutoStart,
                    AutoUpdateSoftware = preferences.AutoUpdateSoftware,
                    ProductOrder = order.Concat((preferences.ProductOrder ?? Array.Empty<string>())
                        .Where(key => !order.Contains(key))).Take(256).ToArray()
                };
                // The in-memory preferences change only after `Save` returns, so a failed save
                // leaves both unchanged.
                preferencesStore.Save(updated);
                preferences = updated;
            }
            catch (Exception exception)
            {
                ShowNotice("排序未保存", FriendlyError(exception, "SaveProductOrder"));
            }
            SendProductsToWeb();
        }

        /// <summary>
        /// Starts the reveal of the main window. It does nothing when the workspace is already
        /// presented, a logo is already showing, exit was requested, the window is minimized, the
        /// window is hidden after initialization began, or a background start has no show request.
        /// It needs a real window handle. It hides the window with the DWM cloak attribute. If
        /// cloaking fails, it remembers the centered position and parks the window at -32000. A
        /// logo window then covers the wait.
        /// </summary>
        private void BeginStartupPresentation()
        {
            if (workspacePresented || startupLogo != null || exitRequested
                || WindowState == WindowState.Minimized
                || initializationStarted && !IsVisible
                || startInBackground && !showRequested)
            {
                return;
            }
            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }
            const int DWMWA_CLOAK = 13;
            int cloaked = 1;
            try
            {
                // Counts as cloaked only when the call returns 0. A missing DWM library or entry
                // point leaves it false.
                startupCloaked = DwmSetWindowAttribute(handle, DWMWA_CLOAK, ref cloaked, sizeof(int)) == 0;
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
            // The centered position is computed from the work area. For a 1920x1040 work area at
            // 0,0 and a 1000x700 window, it is (460,170).
            if (!startupCloaked)
            {
                Rect area = SystemParameters.WorkArea;
                startupPosition = new Point(area.Left + (area.Width - Width) / 2,
                    area.Top + (area.Height - Height) / 2);
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = Top = -32000;
            }
            startupLogo = new StartupLogoWindow(themeService.Mode == AppearanceMode.Orange);
            startupLogo.Show();
        }

        /// <summary>
        /// Undoes `BeginStartupPresentation`. It uncloaks only if cloaking succeeded, moves the
        /// window back to the saved centered position if one was stored, and then closes the logo
        /// window. Each step runs once because its state is cleared.
        /// </summary>
        private void EndStartupPresentation()
        {
            if (startupCloaked)
            {
                int visible = 0;
                DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 13, ref visible, sizeof(int));
                startupCloaked = false;
            }
            if (startupPosition is Point point)
            {
                Left = point.X;
                Top = point.Y;
                startupPosition = null;
            }
            CloseStartupLogo();
        }

        private void CloseStartupLogo()
        {
            startupLogo?.Close();
            startupLogo = null;
        }

        /// <summary>
        /// Matches the title bar to the canvas color. It is dark only when all three channels are
        /// below 128, so (30,40,50) is dark and (30,200,50) is light. The cast is outside the
        /// `try`, so a missing or non-`Color` `CanvasColor` resource throws to the caller.
        /// </summary>
        private void ApplyTitleBarTheme()
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }
            Color canvas = (Color)Resources["CanvasColor"];
            bool dark = canvas.R < 128 && canvas.G < 128 && canvas.B < 128;
            int useDarkMode = dark ? 1 : 0;
            int caption = dark ? 0x00221710 : -1;
            int text = dark ? 0x00FBF3ED : -1;
            try
            {
                const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
                const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
                const int DWMWA_CAPTION_COLOR = 35;
                const int DWMWA_TEXT_COLOR = 36;
                // Attribute 20 is tried first. Attribute 19 is used only when that call returns a
                // nonzero result.
                if (DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE,
                        ref useDarkMode, sizeof(int)) != 0)
                {
                    DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1,
                        ref useDarkMode, sizeof(int));
                }
                // Caption and text colors are set in both modes; light mode passes -1 for each.
                DwmSetWindowAttribute(handle, DWMWA_CAPTION_COLOR, ref caption, sizeof(int));
                DwmSetWindowAttribute(handle, DWMWA_TEXT_COLOR, ref text, sizeof(int));
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        /// <summary>
        /// Marks the workspace presented once its first frame arrives, after stopping the
        /// first-frame timeout. When the window is hidden or minimized, it closes only the logo,
        /// leaving any cloak or parked position in place. Otherwise it reveals the window, shows it
        /// in the taskbar, and schedules the deferred refreshes.
        /// </summary>
        private void PresentWorkspace()
        {
            firstFrameTimeout.Stop();
            workspacePresented = true;
            if (WorkspaceIsBackground) { CloseStartupLogo(); return; }
            EndStartupPresentation();
            ShowInTaskbar = true;
            TraceWorkspaceStartup("window-presented");
            ScheduleDeferredForegroundRefresh();
        }

        /// <summary>
        /// One-shot timer handler, since it stops its own timer. It is `async void`, so every
        /// exception is caught here. Setting `localVerificationStarted` stops
        /// `ScheduleDeferredForegroundRefresh` from starting it again. If the catalog came from
        /// cache, the stable cache is reloaded and swapped in only when no other code replaced the
        /// catalog meanwhile, it is still marked cached, and the app is not shutting down. Product
        /// states are then refreshed.
        /// </summary>
        private async void VerifyLocalPresentation(object sender, EventArgs args)
        {
            localVerificationTimer.Stop();
            if (WorkspaceIsBackground || !productsWebReady || exitRequested)
            {
                return;
            }
            localVerificationStarted = true;
            try
            {
                SoftwareCatalog before = catalog;
                if (catalogIsCached)
                {
                    try
                    {
                        SoftwareCatalog cachedCatalog = await catalogService.LoadCachedAsync("stable");
                        if (cachedCatalog != null
                            && ReferenceEquals(before, catalog)
                            && catalogIsCached
                            && !lifetime.IsCancellationRequested)
                        {
                            catalog = cachedCatalog;
                            catalogDirectoryAvailable = true;
                        }
                    }
                    catch (Exception exception)
                    {
                        Trace.TraceWarning("Display cache unavailable: " + exception.GetType().Name);
                    }
                }
                await RefreshProductStatesAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("Local display verification deferred: " + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Refreshes desktop entries once per run, and only when idle maintenance is allowed. The
        /// flag is set before the launcher check, so a missing launcher also uses up the single
        /// run. The product states are copied before `Task.Run`. Each managed, non-external product
        /// whose executable exists loses its on-demand registration when it has one. Its shortcut,
        /// if present, is pointed at the launcher with `--product &lt;key&gt;`. Cancellation ends
        /// the loop by throwing.
        /// </summary>
        private async Task RefreshDesktopEntriesWhenIdleAsync()
        {
            if (desktopEntriesRefreshed || !CanRunIdleMaintenance())
            {
                return;
            }
            desktopEntriesRefreshed = true;
            ProductViewState[] entries = productStates.Values.ToArray();
            string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoLorLauncher.exe");
            if (!File.Exists(launcher))
            {
                return;
            }
            await Task.Run(() =>
            {
                foreach (ProductViewState state in entries)
                {
                    lifetime.Token.ThrowIfCancellationRequested();
                    ProductInstallState install = state.InstallState;
                    if (install.IsManaged && !install.IsExternalManaged && File.Exists(install.ExecutablePath))
                    {
                        if (ProductRegistrationManager.IsOnDemandWorkspace(state.Product))
                        {
                            ProductRegistrationManager.Remove(state.Product.ProductKey);
                        }
                        ProductDesktopShortcutManager.RefreshIfPresent(
                            state.Product.Name, launcher,
                            "--product " + state.Product.ProductKey, install.ExecutablePath);
                    }
                }
            }, lifetime.Token);
        }

        /// <summary>
        /// Arms two independent one-shot timers. Local verification starts when the window is in
        /// the foreground, the page is ready, exit was not requested, and verification has neither
        /// started nor been scheduled. The network refresh also needs the workspace to be presented
        /// and network readiness not yet signaled.
        /// </summary>
        private void ScheduleDeferredForegroundRefresh()
        {
            if (!WorkspaceIsBackground && productsWebReady && !exitRequested
                && !localVerificationStarted && !localVerificationTimer.IsEnabled)
            {
                localVerificationTimer.Start();
            }
            if (WorkspaceIsBackground || !productsWebReady || !workspacePresented || foregroundNetworkReady
                || deferredForegroundTimer.IsEnabled || exitRequested)
            {
                return;
            }
            deferredForegroundTimer.Start();
        }

        /// <summary>
        /// Timer handler that runs once, since it stops its own timer. It also waits for
        /// initialization to finish. `foregroundNetworkReady` is set before posting, so
        /// `ScheduleDeferredForegroundRefresh` never arms this timer again.
        /// </summary>
        private async void DeferredForegroundRefresh(object sender, EventArgs args)
        {
            deferredForegroundTimer.Stop();
            if (WorkspaceIsBackground || !productsWebReady || !initialized.Task.IsCompleted || exitRequested)
            {
                return;
            }
            foregroundNetworkReady = true;
            productsWebView?.CoreWebView2?.PostWebMessageAsJson("{\"type\":\"workspace-network-ready\"}");
            await foregroundRefresh.RefreshAsync();
        }

        /// <summary>
        /// Background means hidden or minimized.
        /// </summary>
        private bool WorkspaceIsBackground
        {
            get { return !IsVisible || WindowState == WindowState.Minimized; }
        }

        /// <summary>
        /// Bumps the visibility epoch only when the background state flips. Repeated calls with no
        /// change do nothing. Clearing `workspaceBackgroundCanRelease` makes a release decision
        /// from an earlier period inapplicable.
        /// </summary>
        private void UpdateWorkspaceVisibilityEpoch()
        {
            bool background = WorkspaceIsBackground;
            if (workspaceLastBackground == background)
            {
                return;
            }
            workspaceLastBackground = background;
            workspaceVisibilityEpoch++;
            workspaceBackgroundCanRelease = false;
        }

        /// <summary>
        /// True only while the window is in the background, the page is ready, and nothing is busy:
        /// no web operations, maintenance, runtime import, catalog refresh, session restore, QQ
        /// login, pending shared module, exit request or shutdown.
        /// </summary>
        private bool CanReleaseWorkspace
        {
            get
            {
                return WorkspaceIsBackground && productsWebReady
                    && activeWebOperations == 0 && !operationInProgress
                    && !runtimePackImporting && !catalogRefreshInProgress
                    && !workspaceRestoring && qqLoginCancellation == null && !pendingSharedModule.HasValue
                    && !exitRequested && !lifetime.IsCancellationRequested;
            }
        }
    }
}
