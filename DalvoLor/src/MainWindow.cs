/*
 * Shows a cached account-center copy while offline, opens the converter and font tool windows,
 * snaps the window to a screen edge and slides it out of view, and runs a system-wide hotkey that
 * opens the font window. Edge docking is driven by the window's move, size, state and visibility
 * events plus a polling timer, which share dockEdge, edgeDockHidden and movingEdgeDock. The hotkey
 * path runs from a message hook through SetFontHotkey's registration state, and preference saves
 * roll that registration back when the save throws. Font windows send page messages through
 * HandleFontCommandAsync, which drops any message not sent by the current font window's browser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Wpf;

namespace DalvoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set while the converter window exists; its Closed handler sets the field back to null.
        /// </summary>
        private ConverterWorkspaceWindow converterWindow;
        /// <summary>
        /// Screen side the window is snapped to; None means no repositioning and makes the poll
        /// stop the dock timer.
        /// </summary>
        private DockEdge dockEdge = DockEdge.None;
        /// <summary>
        /// True while the window is slid mostly off screen, leaving a thin strip at the edge.
        /// </summary>
        private bool edgeDockHidden;
        /// <summary>
        /// Set while MoveToDockPosition writes Left, so the LocationChanged that write raises does
        /// not re-enter UpdateEdgeDock and recompute the edge.
        /// </summary>
        private bool movingEdgeDock;
        /// <summary>
        /// UTC time the pointer was first seen outside the docked window; cleared whenever
        /// something keeps the window shown.
        /// </summary>
        private DateTime? pointerOutsideSince;
        /// <summary>
        /// Identifier passed to RegisterHotKey and UnregisterHotKey and matched against wParam of
        /// the hotkey message.
        /// </summary>
        private const int FontHotkeyId = 0x5946;
        private HwndSource fontHotkeySource;
        private bool fontHotkeyRegistered;
        /// <summary>
        /// Read with Volatile.Read when font background work starts and passed to AssertFontSession
        /// after each await.
        /// </summary>
        private int fontAccessEpoch;
        private FontWorkspaceWindow fontWindow;
        private AccountSession autoInviteOwner;
        private AccountSession inviteWorkOwner;
        private CancellationTokenSource inviteWorkCancellation;
        private Task<PreparedInvite> invitePreparation;
        private AccountSession lastVerifiedInviteOwner;
        private PreparedInvite lastVerifiedInvite;
        private InviteUpdateRequest pendingInviteUpdate;
        private bool copyingInvitePackage;
        private long nativeEventId;
        private bool nativeCommandBusy;
        private bool converterBusy;
        private int converterRevision;
        private FontTargetTracker nativeFontTargets;
        private CancellationTokenSource nativeFontCancellation;
        private IntPtr nativeFontOwner;
        private NativeWorkspaceBridge nativeWorkspace;
        private System.Windows.Forms.ToolStripItem organizerTrayItem;
        private bool organizerStarting;
        private Task organizerSession;
        private int organizerAccessEpoch;
        private long organizerClockAttempt;
        private StartupLogoWindow startupLogo;
        private bool startupCloaked;
        private Point? startupPosition;
        private bool workspacePresented;
        private bool workspaceCollectionRunning;
        /// <summary>
        /// Counts font-window commands in flight; raised before each command and lowered in a
        /// finally block.
        /// </summary>
        private int activeWebOperations;
        private bool workspaceReleaseChecking;
        private bool workspaceWasReleased;
        private volatile bool workspaceInForeground;
        private readonly ForegroundRefreshCoordinator foregroundRefresh;
        private bool foregroundNetworkReady;
        private bool localVerificationStarted;
        private bool desktopEntriesRefreshed;
        private long workspaceVisibilityEpoch;
        private bool? workspaceLastBackground;
        private bool workspaceSuspendChecking;
        private bool workspaceBackgroundCanRelease;
        private readonly SessionBrokerServer sessionBroker;
        private readonly bool startInBackground;
        private SoftwareCatalog catalog;
        private bool catalogRefreshInProgress;
        private bool catalogIsCached;
        private bool catalogDirectoryAvailable;
        private bool workspaceRestoring;
        private bool softwareUpdatePrefetching;
        private int productRenderRequest;
        private Task productRenderTask;
        private AccountSession session;
        private bool sessionOffline;
        private bool operationInProgress;
        private bool platformUpdateChecking;
        private CancellationTokenSource qqLoginCancellation;
        private WebView2 productsWebView;
        private bool productsWebReady;
        private bool productsWebUnavailable;
        private bool? workspaceSignedIn;
        private System.Windows.Forms.NotifyIcon trayIcon;
        private bool exitRequested;
        private bool showRequested;
        private bool initializationStarted;
        private CancellationTokenSource automaticSoftwareUpdate;
        private bool softwareUpdateChecking;
        private bool updateAudienceResolved;
        private AccountSession inviteCodeOwner;
        private (string kind, string productKey, string version)? pendingSharedModule;
        private bool runtimePackImporting;
        private PlatformUpdateRelease availablePlatformUpdate;
        private PreparedPlatformUpdate preparedPlatformUpdate;
        private bool resumingProductUpgrade;
        private (string ProductKey, bool Repair, string BaseSession, string CatalogChannel)? productUpgradeConfirmation;
        private CancellationTokenSource automaticPlatformDownload;
        private DateTime lastInstallationCacheCleanupUtc;
        private bool idleMaintenanceRunning;
        private bool platformExitInProgress;
        private bool productUpdateQueued;
        private Task<string> workspaceHtmlTask;
        private CancellationTokenSource productSeatCancellation;
        private bool paymentOrderCreating;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr window, int id);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Which working-area side the window is snapped to.
        /// </summary>
        private enum DockEdge { None, Left, Right }

        /// <summary>
        /// Returns true only when cached account-center JSON was posted to the page; returns false
        /// when the session changed since the caller captured owner, the page client is not ready,
        /// nothing is cached, or parsing or posting throws.
        /// </summary>
        private bool SendCachedAccountCenter(AccountSession owner)
        {
            if (session != owner || !WorkspaceClientReady) return false;
            try
            {
                string cached = sessionStore.LoadAccountCenter(owner.Token);
                if (string.IsNullOrWhiteSpace(cached)) return false;
                var displayed = webSerializer.Deserialize<Dictionary<string, object>>(cached);
                // The cached payload is flagged offline and not an error, and carries a fixed
                // notice about its offline status.
                displayed["offline"] = true;
                displayed["message"] = "当前显示本机保存的账号与权益信息；实际离线使用以有效签名授权为准。余额、购买及云端服务需联网确认。";
                displayed["error"] = false;
                // Balance, seats, referral, limited campaign, membership and print quota are removed from
                // the cached copy, so values that need a server check are never shown as current
                // while offline.
                displayed.Remove("balance"); displayed.Remove("seats"); displayed.Remove("referral");
                displayed.Remove("limitedCampaign"); displayed.Remove("membership"); displayed.Remove("printQuota");
                PostWorkspaceJson(webSerializer.Serialize(displayed));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Queued on the dispatcher and waits for initialization, so the call returns before any
        /// window appears.
        /// </summary>
        private void OpenConverterWorkspace()
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await initialized.Task;
                if (lifetime.IsCancellationRequested) return;
                // The converter opens only when its product state allows opening, the catalog
                // lists no platform upgrade requirements and a session is stored. A null catalog
                // counts as one requirement through ?? 1, so a notice is shown until a catalog is
                // loaded.
                if (!productStates.TryGetValue("cdr-version-converter", out var state) ||
                    !CanOpen(state) || (catalog?.PlatformUpgradeRequirements.Count ?? 1) != 0 ||
                    string.IsNullOrWhiteSpace(sessionStore.Load()))
                {
                    ShowNotice("转换器暂不可用", "请登录并在软件中心完成转换器安装或更新。", "", "");
                    return;
                }
                string account = NativeAccountId;
                // A window opened for another account is closed so its requests are not sent under
                // the old account; if a conversion is running the user is asked to wait and the
                // old window stays open.
                if (converterWindow != null && converterWindowAccount != account)
                {
                    if (converterBusy) { ShowNotice("请稍候", "正在完成上一项转换。", "", ""); return; }
                    converterWindow.Close();
                }
                if (converterWindow == null)
                {
                    string html = ReadEmbeddedText("DalvoLor.web.converter.html")
                        .Replace("__CSS__", ReadEmbeddedText("DalvoLor.web.converter.css"))
                        .Replace("__JS__", ReadEmbeddedText("DalvoLor.web.converter.js"));
                    converterWindowAccount = account;
                    // Each page request is checked against the account captured here; if the
                    // signed-in account changed or the session was cleared, an account_changed
                    // response is returned without dispatching.
                    converterWindow = new ConverterWorkspaceWindow(html, request =>
                    {
                        if (NativeAccountId != account || string.IsNullOrWhiteSpace(sessionStore.Load()))
                            return new SessionBrokerResponse{Status="account_changed",Message="账号已变更，请关闭此窗口后重新打开。"};
                        // Stamps the expected account and a fresh 32-character hex request id
                        // before the request is serialized for DispatchNativeConverter.
                        request["expectedAccountId"] = account;
                        request["requestId"] = Guid.NewGuid().ToString("N");
                        return DispatchNativeConverter(new JavaScriptSerializer().Serialize(request));
                    }, () => converterBusy)
                    {
                        Owner = this
                    };
                    // Clearing the field on close makes the next call build a new window instead
                    // of reusing a closed one.
                    converterWindow.Closed += (_, __) => converterWindow = null;
                    // Launch usage is recorded only when a window is created, not when an existing
                    // one is brought forward.
                    sessionBroker.Usage.Record(sessionBroker.Usage.CaptureOwner(), "cdr-version-converter", "launch");
                }
                converterWindow.Show();
                // A minimized window is restored before Activate so bringing it forward actually
                // shows it.
                if (converterWindow.WindowState == System.Windows.WindowState.Minimized)
                    converterWindow.WindowState = System.Windows.WindowState.Normal;
                converterWindow.Activate();
            }));
        }

        /// <summary>
        /// Every move, resize and state change re-evaluates docking, and each timer tick runs
        /// PollEdgeDock.
        /// </summary>
        private void InitializeEdgeDock()
        {
            LocationChanged += (_, __) => UpdateEdgeDock();
            SizeChanged += (_, __) => UpdateEdgeDock();
            StateChanged += (_, __) => UpdateEdgeDock();
            IsVisibleChanged += (_, __) =>
            {
                // When the window becomes hidden, a slid-out window is moved back to its full
                // docked position and docking is reset, so showing it again does not leave it
                // mostly off screen.
                if (IsVisible) return;
                if (edgeDockHidden)
                {
                    edgeDockHidden = false;
                    MoveToDockPosition(false);
                }
                dockEdge = DockEdge.None;
                edgeDockTimer.Stop();
            };
            edgeDockTimer.Tick += (_, __) => PollEdgeDock();
        }

        private void UpdateEdgeDock()
        {
            // Skipped while this code moves the window, while slid out, when not visible or not in
            // Normal state, or before layout has given it a width.
            if (movingEdgeDock || edgeDockHidden || !IsVisible || WindowState != WindowState.Normal || ActualWidth <= 0) return;
            var area = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
            double left = PointToScreen(new Point(0, 0)).X;
            double right = PointToScreen(new Point(ActualWidth, 0)).X;
            // Snaps left when the window's left edge is within 20 of the working area's left, else
            // right when its right edge is within 20 of the area's right. Example: area 0 to 1920
            // and window 1505 to 1905 gives 1505 on the left and 15 on the right, so Right.
            var nextEdge = Math.Abs(left - area.Left) <= 20
                ? DockEdge.Left : Math.Abs(right - area.Right) <= 20 ? DockEdge.Right : DockEdge.None;
            dockEdge = nextEdge;
            pointerOutsideSince = null;
            if (nextEdge == DockEdge.None)
            {
                edgeDockTimer.Stop();
            }
            else
            {
                // Snapping moves the window flush to that edge and starts polling the pointer.
                MoveToDockPosition(false);
                edgeDockTimer.Start();
            }
        }

        /// <summary>
        /// Stops the timer once docking no longer applies; otherwise reveals a slid-out window when
        /// the pointer enters its bounds, or slides a shown window out after the pointer has stayed
        /// outside for 700 ms.
        /// </summary>
        private void PollEdgeDock()
        {
            if (dockEdge == DockEdge.None || !IsVisible || WindowState != WindowState.Normal)
            {
                edgeDockTimer.Stop();
                return;
            }
            var cursor = System.Windows.Forms.Cursor.Position;
            var topLeft = PointToScreen(new Point(0, 0));
            var bottomRight = PointToScreen(new Point(ActualWidth, ActualHeight));
            // Bounds are screen coordinates from PointToScreen with the right and bottom edges
            // excluded; for a slid-out window only the strip left on screen can contain the
            // pointer, so hovering that strip reveals it.
            bool pointerInside = cursor.X >= topLeft.X && cursor.X < bottomRight.X &&
                cursor.Y >= topLeft.Y && cursor.Y < bottomRight.Y;
            if (edgeDockHidden)
            {
                if (pointerInside) RevealEdgeDock();
                return;
            }

            // A held left button or any visible owned window, such as the converter window whose
            // Owner is set to this one, keeps the window shown.
            bool keepVisible = pointerInside ||
                Mouse.LeftButton == MouseButtonState.Pressed ||
                OwnedWindows.Cast<Window>().Any(window => window.IsVisible);
            if (keepVisible)
            {
                pointerOutsideSince = null;
                return;
            }
            // Example: the pointer leaves at t=0; ticks before 700 ms only record or compare the
            // start time, and the first tick at or after 700 ms slides the window out, so the real
            // delay rounds up to the timer interval.
            if (!pointerOutsideSince.HasValue) pointerOutsideSince = DateTime.UtcNow;
            if (DateTime.UtcNow - pointerOutsideSince.Value >= TimeSpan.FromMilliseconds(700))
            {
                edgeDockHidden = true;
                pointerOutsideSince = null;
                MoveToDockPosition(true);
            }
        }

        /// <summary>
        /// Does nothing unless the window is slid out.
        /// </summary>
        private void RevealEdgeDock()
        {
            if (!edgeDockHidden) return;
            edgeDockHidden = false;
            pointerOutsideSince = null;
            MoveToDockPosition(false);
        }

        /// <summary>
        /// Converts the working-area edges and a 12 device-pixel strip into WPF units before
        /// setting Left. Example at 150% scale, 400-unit window: the strip is 12/1.5 = 8 units;
        /// docked left on an area starting at 0, hidden Left is 0 - (400 - 8) = -392 and shown Left
        /// is 0; docked right on an area ending at 1920 pixels (1280 units), hidden Left is 1272
        /// and shown Left is 880.
        /// </summary>
        private void MoveToDockPosition(bool hidden)
        {
            if (dockEdge == DockEdge.None) return;
            var presentationSource = PresentationSource.FromVisual(this);
            // Without a composition target there is no device-to-WPF matrix, so the window is not
            // moved.
            if (presentationSource?.CompositionTarget == null) return;
            const int visibleDevicePixels = 12;
            var area = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
            var dpfMatrix = presentationSource.CompositionTarget.TransformFromDevice;
            double left = dpfMatrix.Transform(new Point(area.Left, 0)).X;
            double right = dpfMatrix.Transform(new Point(area.Right, 0)).X;
            double visibleDpfWidth = dpfMatrix.Transform(new Point(visibleDevicePixels, 0)).X - dpfMatrix.Transform(new Point(0, 0)).X;
            // The try/finally clears the flag even when setting Left throws, so later moves are
            // still tracked.
            movingEdgeDock = true;
            try
            {
                Left = dockEdge == DockEdge.Left
                    ? left - (hidden ? ActualWidth - visibleDpfWidth : 0)
                    : right - (hidden ? visibleDpfWidth : ActualWidth);
            }
            finally { movingEdgeDock = false; }
        }

        /// <summary>
        /// Hooks the window's message loop first, then restores the saved binding and registers it
        /// only when the saved globalHotkey flag is true. With no saved preferences the hook stays
        /// installed with nothing registered; a malformed save or a taken combination is logged by
        /// exception type and not rethrown.
        /// </summary>
        private void InitializeFontHotkey()
        {
            fontHotkeySource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (fontHotkeySource != null) fontHotkeySource.AddHook(FontHotkeyMessage);
            try
            {
                var saved = nativeFontPreferences.Read();
                if (saved == null) return;
                var prefs = (Dictionary<string, object>)saved["preferences"];
                fontHotkeyBinding = FontHotkeyBinding.Parse((string)prefs["hotkey"]);
                var enabled = prefs["globalHotkey"];
                if (enabled is bool && (bool)enabled) SetFontHotkey(true, fontHotkeyBinding);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning("Font hotkey unavailable: " + ex.GetType().Name);
            }
        }

        private IntPtr FontHotkeyMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // 0x0312 is WM_HOTKEY, whose wParam carries the registered id; the message is marked
            // handled only while the hotkey is registered.
            const int wmHotKey = 0x0312;
            if (message == wmHotKey && wParam.ToInt32() == FontHotkeyId && fontHotkeyRegistered)
            {
                handled = true;
                // The returned task is discarded; OpenFontWorkspaceAsync returns a completed task
                // on every path.
                OpenFontWorkspaceAsync();
            }
            return IntPtr.Zero;
        }

        private void SetFontHotkey(bool enabled, FontHotkeyBinding binding)
        {
            // Returns early when nothing changes: disabling while unregistered, or enabling with
            // the same key and modifiers already registered.
            if (enabled == fontHotkeyRegistered && (!enabled || (binding.Key == fontHotkeyBinding.Key && binding.Modifiers == fontHotkeyBinding.Modifiers))) return;
            // MOD_NOREPEAT, so holding the combination fires once instead of repeating.
            const uint norepeat = 0x4000;
            IntPtr window = new WindowInteropHelper(this).Handle;
            if (!enabled)
            {
                // Unregistering skips a missing handle and clears the flag either way.
                if (window != IntPtr.Zero) UnregisterHotKey(window, FontHotkeyId);
                fontHotkeyRegistered = false;
                return;
            }
            if (window == IntPtr.Zero) throw new IOException("字体快捷键窗口尚未就绪，请重试。");
            // Releases the current registration before trying the new combination under the same
            // id.
            if (fontHotkeyRegistered) UnregisterHotKey(window, FontHotkeyId);
            if (!RegisterHotKey(window, FontHotkeyId, binding.Modifiers | norepeat, binding.Key))
            {
                // If the new combination is taken, the previous one is registered again so the
                // still-true flag matches a real registration, then the failure is raised with a
                // user-facing message.
                if (fontHotkeyRegistered) RegisterHotKey(window, FontHotkeyId, fontHotkeyBinding.Modifiers | norepeat, fontHotkeyBinding.Key);
                throw new IOException("快捷键已被其他软件使用，请换一个组合。");
            }
            // Binding and flag change only after registration succeeds.
            fontHotkeyBinding = binding;
            fontHotkeyRegistered = true;
        }

        /// <summary>
        /// Registers a requested hotkey before saving, so a taken combination throws before
        /// anything is written. On success an unwanted registration is released and the requested
        /// binding is kept even when disabled. If the save throws, registration returns to its
        /// prior state (old binding re-registered, or the new one released) and the exception is
        /// rethrown.
        /// </summary>
        private Dictionary<string, object> SaveFontPreferences(Dictionary<string, object> fields, int revision, bool importLegacy = false)
        {
            var desired = NativeFontPreferences.Validate(fields);
            bool requestedHotkey = object.Equals(desired["globalHotkey"], true);
            var requestedBinding = FontHotkeyBinding.Parse((string)desired["hotkey"]);
            bool previouslyRegistered = fontHotkeyRegistered;
            var previousBinding = fontHotkeyBinding;
            if (requestedHotkey) SetFontHotkey(true, requestedBinding);
            try
            {
                var saved = nativeFontPreferences.Save(desired, revision, importLegacy);
                if (!requestedHotkey && previouslyRegistered) SetFontHotkey(false, requestedBinding);
                fontHotkeyBinding = requestedBinding;
                return saved;
            }
            catch
            {
                if (previouslyRegistered) SetFontHotkey(true, previousBinding);
                else if (fontHotkeyRegistered) SetFontHotkey(false, requestedBinding);
                throw;
            }
        }

        /// <summary>
        /// Releases the hotkey, then removes the hook unless its source is already disposed.
        /// </summary>
        private void DisposeFontHotkey()
        {
            if (fontHotkeyRegistered) SetFontHotkey(false, fontHotkeyBinding);
            if (fontHotkeySource != null && !fontHotkeySource.IsDisposed)
                fontHotkeySource.RemoveHook(FontHotkeyMessage);
            fontHotkeySource = null;
        }

        /// <summary>
        /// Three seconds after start, if the platform is not exiting or busy and a session is
        /// stored, asks the font core for the font list and saves a snapshot. It returns without
        /// work when the installed font product does not use the native workspace, is missing, or
        /// has a mandatory update pending. Cancellation is silent and other failures are logged by
        /// type name.
        /// </summary>
        private async Task WarmFontCoreAsync()
        {
            try
            {
                await Task.Delay(3000, lifetime.Token);
                if (platformExitInProgress || operationInProgress) return;
                var owner = sessionStore.Load();
                if (string.IsNullOrWhiteSpace(owner)) return;
                // Owner and epoch are captured before any await and passed to AssertFontSession
                // after each one.
                int epoch = Volatile.Read(ref fontAccessEpoch);
                // The linked token cancels this work when either the application lifetime or the
                // current font session ends.
                using (var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, fontSession.Token))
                {
                    var store = new PlatformStateStore();
                    var installed = store.Read("erp-font-manager");
                    if (!FontWorkspaceContract.UsesNativeWorkspace(installed) ||
                        installed == null ||
                        MandatoryProductUpdateAdmission.ReadRequiredVersion(AppDomain.CurrentDomain.BaseDirectory, installed, AppVersion).Length != 0)
                        return;
                    var access = await sessionBroker.ReadProductAccessAsync("erp-font-manager", installed.Version, request.Token);
                    AssertFontSession(owner, epoch, request.Token);
                    if (!access.Ok || access.Status != "authorized") return;
                    // State is read again after the access check and compared with the first read
                    // by ValidateUnchangedLaunch before any request uses it.
                    var state = store.Read("erp-font-manager");
                    if (state == null) return;
                    ProcessPluginContract.ValidateUnchangedLaunch(installed, state);
                    // Polls up to 15 times one second apart while the core reports refreshing, and
                    // stops on a failed reply or missing result. Example: refreshing on the first
                    // three replies and not on the fourth saves at the fourth attempt, about three
                    // seconds in; fifteen refreshing replies end the loop with nothing saved.
                    for (int attempt = 0; attempt < 15; attempt++)
                    {
                        var reply = await fontCore.RequestAsync(state, access, "fonts.list", new Dictionary<string, object>(), request.Token);
                        AssertFontSession(owner, epoch, request.Token);
                        if (!object.Equals(reply["ok"], true)) break;
                        var result = reply["result"] as Dictionary<string, object>;
                        if (result == null) break;
                        // Stamps core and platform versions on the result before it is saved.
                        result["coreVersion"] = state.Version;
                        result["platformVersion"] = AppVersion;
                        if (!object.Equals(result["refreshing"], true))
                        {
                            // Saved on the thread pool without awaiting; the snapshot is keyed by
                            // core version, the same key OpenFontWorkspaceAsync reads it back
                            // with.
                            _ = Task.Run(() => fontListSnapshot.Save(state.Version, result));
                            break;
                        }
                        await Task.Delay(1000, request.Token);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning("Font background start: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// With no stored session ShowFromBroker(true) is called instead; during platform exit
        /// nothing happens; an install that does not use the native workspace is opened as an
        /// installed product; an existing font window is brought forward instead of creating a
        /// second one. Every path returns a completed task.
        /// </summary>
        private Task OpenFontWorkspaceAsync()
        {
            if (string.IsNullOrWhiteSpace(sessionStore.Load()))
            {
                ShowFromBroker(true);
                return Task.CompletedTask;
            }
            if (platformExitInProgress) return Task.CompletedTask;
            if (!FontWorkspaceContract.UsesNativeWorkspace(new PlatformStateStore().Read("erp-font-manager")))
            {
                if (productStates.TryGetValue("erp-font-manager", out var fontState)) OpenInstalledProduct(fontState);
                return Task.CompletedTask;
            }
            if (fontWindow != null)
            {
                fontWindow.BringForward();
                return Task.CompletedTask;
            }
            // Automatic platform downloads and software updates are cancelled before a new font
            // window opens.
            if (automaticPlatformDownload != null) automaticPlatformDownload.Cancel();
            if (automaticSoftwareUpdate != null) automaticSoftwareUpdate.Cancel();
            // The window receives the page HTML, a command handler that counts in-flight
            // operations, SaveFontPreferences, a shared-module callback keyed by the installed
            // version, and the saved font-list snapshot for that version, with an empty version
            // when nothing is installed.
            var window = new FontWorkspaceWindow(BuildFontWindowHtml(), async (origin, message) =>
            {
                activeWebOperations++;
                try { await HandleFontCommandAsync(message, origin); }
                finally { activeWebOperations--; }
            }, SaveFontPreferences, null, kind => ShowSharedModuleFromBroker(kind, "erp-font-manager", new PlatformStateStore().Read("erp-font-manager")?.Version ?? ""), fontListSnapshot.Read(new PlatformStateStore().Read("erp-font-manager")?.Version ?? ""));
            fontWindow = window;
            window.Closed += async (_, __) =>
            {
                // A Closed event from a replaced window is ignored so it cannot clear the current
                // one; only the current window's close releases the font session, with failures
                // logged.
                if (!ReferenceEquals(fontWindow, window)) return;
                fontWindow = null;
                try { await ReleaseFontSessionAsync(false); }
                catch (Exception ex) { System.Diagnostics.Trace.TraceWarning("Font window cleanup: " + ex.GetType().Name); }
            };
            window.Show();
            sessionBroker.Usage.Record(sessionBroker.Usage.CaptureOwner(), "erp-font-manager", "launch");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Combines product and font stylesheets with overrides that fill the window and hide
        /// #fontBack, wraps the font markup in a main element, then adds three scripts in order.
        /// The first sets the standalone flag and defines post, which the font script calls; the
        /// last posts font-ready only after the font script has run.
        /// </summary>
        private static string BuildFontWindowHtml()
        {
            string unified = ReadEmbeddedText("DalvoLor.web.fonts.html");
            string styles = ReadEmbeddedText("DalvoLor.web.products.css") + ReadEmbeddedText("DalvoLor.web.fonts.css") +
                "html,body{width:100%;height:100%;margin:0;overflow:hidden}body{display:flex;background:var(--app-bg)}" +
                ".workspace{display:flex;flex:1;min-width:0;min-height:0;padding:10px;overflow:hidden}#fontBack{display:none}";
            string script = ReadEmbeddedText("DalvoLor.web.fonts.js");
            return "<!doctype html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>字体助手</title><style>" + styles + "</style></head><body><main class=\"workspace\">" + unified + "</main><script>window.ygyFontStandalone=true;function post(action,data){window.chrome.webview.postMessage(Object.assign({action:action},data||{}));}</script><script>" + script + "</script><script>post('font-ready');</script></body></html>";
        }

        private Task HandleFontCommandAsync(Dictionary<string, object> message, WebView2 origin)
        {
            // Messages from any browser other than the current font window's, such as a closed
            // window's, are dropped.
            if (!ReferenceEquals(origin, fontWindow?.Browser)) return Task.CompletedTask;
            string method = MessageString(message, "method");
            // Targets are captured only for apply and selection, at the moment the message arrives
            // rather than when the command runs.
            var targetSnapshot = method == "fonts.apply" || method == "fonts.selection" ? fontWindow?.Targets.Capture() : null;
            // Uses the main window's handle when no font window is open.
            IntPtr owningWindow = new WindowInteropHelper((Window)fontWindow ?? this).Handle;
            // Replies and host-state updates go back to the browser that sent the message, and the
            // command is started with CancellationToken.None.
            return ExecuteFontCommandAsync(message, reply => SendFontReply(origin, reply), kind => SendFontReply(origin, new { type = "font-host-state", hostKind = kind }), targetSnapshot, owningWindow, CancellationToken.None);
        }
    }
}
