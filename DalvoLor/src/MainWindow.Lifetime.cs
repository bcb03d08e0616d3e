/*
 * Holds the main window's lifetime: the constructor wires the session broker, tray icon, timers
 * and window events, and initialization runs once from either Loaded or StartBackground. Hiding or
 * minimizing moves the WebView2 workspace to the background, where it is hidden, suspended and,
 * after the page agrees, disposed; later managed-heap compaction may follow. Showing it again
 * resumes or recreates the view and schedules a foreground refresh that restores the session and
 * reloads the catalog with retries. A visibility epoch and reentrancy flags let async suspend and
 * release checks drop stale results. Closing only hides the window unless exitRequested is set,
 * which the session-ending handler and ExitPlatformAsync do.
 */
using System;
using System.Net;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Compression;
using System.Drawing;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Forms = System.Windows.Forms;
using Win32Drawing = System.Drawing;
using DalvoLor.Core;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Computed on each access, so it follows whatever LocalPlatformRoot returns at that
        /// moment.
        /// </summary>
        private static string PendingProductUpgradePath =>
            System.IO.Path.Combine(PlatformLocations.LocalPlatformRoot, "pending-product-upgrade.json");

        private string converterWindowAccount = "";
        /// <summary>
        /// Short 120 ms interval used for edge docking.
        /// </summary>
        private readonly DispatcherTimer edgeDockTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        private FontHotkeyBinding fontHotkeyBinding = FontHotkeyBinding.Parse("Alt+T");
        private readonly FontCoreClient fontCore = new FontCoreClient();
        private readonly FontListSnapshot fontListSnapshot = new FontListSnapshot();
        private readonly FontSettingsSync fontSettingsSync = new FontSettingsSync();
        private readonly SettingsBackupsCloud fontBackupsCloud = new SettingsBackupsCloud();
        /// <summary>
        /// Single-slot semaphore: at most one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim fontMetadataGate = new SemaphoreSlim(1, 1);
        private CancellationTokenSource fontSession = new CancellationTokenSource();
        /// <summary>
        /// Ordinal comparer, so keys differing only in case are separate entries.
        /// </summary>
        private readonly Dictionary<string, string[]> fontDiagnosticNames = new Dictionary<string, string[]>(StringComparer.Ordinal);
        private readonly Queue<object> fontApplyAttempts = new Queue<object>();
        private readonly Queue<object> fontSelectionAttempts = new Queue<object>();
        private string lastFontSelectionDiagnostic = "";
        private readonly JavaScriptSerializer fontSerializer = new JavaScriptSerializer { MaxJsonLength = 33555456, RecursionLimit = 40 };
        private string invitePackageState = "idle";
        /// <summary>
        /// Each entry is a tuple of a long, an event name string and a payload dictionary.
        /// </summary>
        private readonly List<(long, string, Dictionary<string, object>)> nativeEvents = new List<(long, string, Dictionary<string, object>)>();
        /// <summary>
        /// Ordinal comparison: request ids differing only in case are treated as distinct.
        /// </summary>
        private readonly HashSet<string> nativeAcceptedRequests = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<string> nativeAcceptedOrder = new Queue<string>();
        private string converterOwner = "";
        private string converterMessage = "选择版本后，添加文件开始转换";
        private string converterEngine = "尚未准备";
        private List<Dictionary<string, object>> converterFiles = new List<Dictionary<string, object>>();
        private readonly HashSet<string> converterRequests = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<string> converterRequestOrder = new Queue<string>();
        private readonly NativeFontTransferStore nativeFontResults = new NativeFontTransferStore(null);
        private readonly NativeFontPreferences nativeFontPreferences = new NativeFontPreferences(
            System.IO.Path.Combine(PlatformLocations.LocalPlatformRoot, "font-workspace-preferences.json"));
        private string nativeFontWindow = "";
        private string nativeFontAccount = "";
        private string nativeFontClientWindow = "";
        private Task nativeFontCleanup = Task.CompletedTask;
        /// <summary>
        /// Random GUID in "N" format (32 hex digits, no hyphens), new for every window instance.
        /// </summary>
        private readonly string organizerInstance = Guid.NewGuid().ToString("N");
        private readonly SemaphoreSlim organizerControl = new SemaphoreSlim(1, 1);
        private CancellationTokenSource organizerGrantCancel = new CancellationTokenSource();
        /// <summary>
        /// Started on entering the foreground while no frame has been presented; its tick stops it
        /// and reports a startup failure only if the window is still in the foreground.
        /// </summary>
        private readonly DispatcherTimer firstFrameTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Started when the workspace goes to the background; each 15 s tick calls
        /// TryReleaseWorkspaceAsync until a release succeeds or the page refuses while suspended.
        /// </summary>
        private readonly DispatcherTimer workspaceReleaseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Effectively one-shot: ScheduleBackgroundReclaim restarts it and its handler stops it
        /// first.
        /// </summary>
        private readonly DispatcherTimer backgroundReclaimTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        private readonly DispatcherTimer deferredForegroundTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Restarted only on a background-to-foreground transition and reset when going to the
        /// background, so it measures the current foreground stint.
        /// </summary>
        private readonly Stopwatch foregroundElapsed = new Stopwatch();
        private readonly DispatcherTimer localVerificationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        private readonly CatalogService catalogService = new CatalogService();
        private readonly AccountApi accountApi = new AccountApi();
        private readonly SessionStore sessionStore = new SessionStore();
        private readonly LifecycleService lifecycleService = new LifecycleService();
        private readonly PlatformUpdateService platformUpdateService = new PlatformUpdateService(null, null);
        private readonly ThemeService themeService = new ThemeService();
        private readonly FeedbackService feedbackService = new FeedbackService(false);
        /// <summary>
        /// Cancelled and then disposed in the Closed handler; the catalog retry delay uses its
        /// token, so closing ends a pending wait with a cancellation exception.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly JavaScriptSerializer webSerializer = new JavaScriptSerializer();
        private string catalogOwnerToken = "";
        private string catalogChannel = "";
        private readonly SemaphoreSlim catalogLoadGate = new SemaphoreSlim(1, 1);
        private readonly Dictionary<string, ProductViewState> productStates = new Dictionary<string, ProductViewState>(StringComparer.Ordinal);
        /// <summary>
        /// Completed in InitializeWindowAsync's finally block, so callers awaiting it
        /// (ShowFromBroker) are released even when initialization throws.
        /// </summary>
        private readonly TaskCompletionSource<bool> initialized = new TaskCompletionSource<bool>();
        private string autoStartError = "";
        private readonly PlatformPreferencesStore preferencesStore = new PlatformPreferencesStore(null);
        private PlatformPreferences preferences = new PlatformPreferences();
        private string accountInviteCode = "";
        private readonly SemaphoreSlim deviceClaimGate = new SemaphoreSlim(1, 1);
        private readonly PreparedPlatformUpdateStore preparedPlatformUpdates = new PreparedPlatformUpdateStore(null, null, null);
        private string preparedPlatformUpdateOwner = "";
        private string platformUpdateStatus = "";
        /// <summary>
        /// Starts at construction, so it covers the time before the window is loaded.
        /// </summary>
        private readonly Stopwatch startupElapsed = Stopwatch.StartNew();
        /// <summary>
        /// Started by each foreground refresh and stopped on going to the background and on Closed.
        /// </summary>
        private readonly DispatcherTimer idleMaintenanceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        private readonly Dictionary<string, string> automaticUpdateStatus = new Dictionary<string, string>();
        private readonly SemaphoreSlim productSeatGate = new SemaphoreSlim(1, 1);

        public MainWindow(bool startInBackground = false)
        {
            this.startInBackground = startInBackground;
            // The coordinator receives the readiness predicate and the refresh delegate;
            // WorkspaceVisibilityChanged calls Request on it when the workspace leaves the
            // foreground.
            foregroundRefresh = new ForegroundRefreshCoordinator(
                () => CanRefreshForegroundWorkspace(),
                () => RefreshForegroundWorkspaceAsync());
            // OR-ing adds TLS 1.2 to the enabled protocols without removing the others; this
            // happens before the broker starts serving requests.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            InitializeComponent();
            Title = PlatformRuntimeIdentity.DisplayName + " v" + AppVersion;
            // For a background start the window is neither activated nor listed in the taskbar
            // when it appears.
            if (startInBackground)
            {
                ShowActivated = false;
                ShowInTaskbar = false;
            }
            // Session load and online-session read/save are passed as method groups, so the API
            // persists through the same SessionStore the broker receives.
            accountApi.ConfigureSessionPersistence(sessionStore.Load, sessionStore.ReadOnlineSession, sessionStore.SaveOnlineSession);
            sessionBroker = new SessionBrokerServer(sessionStore, accountApi, feedbackService,
                ShowFromBroker,
                ShowSharedModuleFromBroker,
                ImportPhotoModelFromBrokerAsync);
            sessionBroker.DownloadPhotoModel = DownloadPhotoModelFromBrokerAsync;
            sessionBroker.ShowNativeWorkspace = OpenNativeWorkspace;
            sessionBroker.ReadStartupStatus = ReadStartupStatusAsync;
            // Broker calls may arrive off the UI thread, so the update lookup is marshalled
            // through Dispatcher.InvokeAsync and its Task returned; when start is requested and an
            // update is available, only productUpdateQueued is set here.
            sessionBroker.ReadProductUpdate = (key, version, start) => Dispatcher.InvokeAsync(() =>
            {
                var result = ReadProductUpdate(key, version, false);
                if (start && result.Status == "update_available")
                {
                    productUpdateQueued = true;
                }
                return result;
            }).Task;
            // Every broker callback is assigned above, so all are in place before the broker
            // starts.
            sessionBroker.Start();
            themeService.Apply(Resources);
            ApplyThemeIcon();
            // SourceInitialized fires once the window handle exists, which the title-bar theming
            // and the global font hotkey rely on; the startup presentation runs only for
            // non-background starts.
            SourceInitialized += (_, __) =>
            {
                ApplyTitleBarTheme();
                InitializeFontHotkey();
                if (!startInBackground)
                {
                    BeginStartupPresentation();
                }
            };
            InitializeTray();
            InitializeEdgeDock();
            // Unless exitRequested is set, closing is cancelled and the window just hides and
            // leaves the taskbar, keeping the process and tray icon alive.
            Closing += (_, args) =>
            {
                if (exitRequested)
                {
                    return;
                }
                args.Cancel = true;
                Hide();
                ShowInTaskbar = false;
            };
            // Visibility and minimize/restore both route to the same handler, so either one moves
            // the workspace between foreground and background.
            IsVisibleChanged += (_, __) => WorkspaceVisibilityChanged(this, EventArgs.Empty);
            StateChanged += WorkspaceVisibilityChanged;
            workspaceReleaseTimer.Tick += async (_, __) => await TryReleaseWorkspaceAsync();
            deferredForegroundTimer.Tick += DeferredForegroundRefresh;
            // Stops itself first so the failure message is shown at most once per start of the
            // timer.
            firstFrameTimeout.Tick += (_, __) =>
            {
                firstFrameTimeout.Stop();
                if (!WorkspaceIsBackground)
                {
                    ShowProductsWebFailure("界面启动超时，请重新打开印广云。");
                }
            };
            localVerificationTimer.Tick += VerifyLocalPresentation;
            backgroundReclaimTimer.Tick += async (_, __) => await ReclaimCompletedBackgroundWorkAsync();
            // When Windows ends the session, exitRequested lets the Closing handler allow the
            // close instead of hiding.
            System.Windows.Application.Current.SessionEnding += (_, __) => exitRequested = true;
            // Loaded only fires for a shown window; StartBackground reaches the same
            // InitializeWindowAsync for hidden starts, and its guard keeps the work to one run.
            Loaded += async (_, __) => await InitializeWindowAsync();
            // Timers are stopped first so no tick runs against disposed services; lifetime is
            // cancelled before services are disposed and is itself disposed last. The tray icon is
            // hidden before disposal so it disappears from the notification area.
            Closed += (_, __) =>
            {
                edgeDockTimer.Stop();
                DisposeFontHotkey();
                EndStartupPresentation();
                workspaceReleaseTimer.Stop();
                deferredForegroundTimer.Stop();
                firstFrameTimeout.Stop();
                localVerificationTimer.Stop();
                backgroundReclaimTimer.Stop();
                idleMaintenanceTimer.Stop();
                automaticPlatformDownload?.Cancel();
                automaticSoftwareUpdate?.Cancel();
                lifetime.Cancel();
                nativeWorkspace?.Dispose();
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                    trayIcon.Icon?.Dispose();
                    trayIcon.ContextMenuStrip?.Dispose();
                    trayIcon.Dispose();
                }
                CancelQqLogin();
                productsWebView?.Dispose();
                fontSettingsSync.Dispose();
                sessionBroker.Dispose();
                lifecycleService.Dispose();
                platformUpdateService.Dispose();
                themeService.Dispose();
                feedbackService.Dispose();
                accountApi.Dispose();
                catalogService.Dispose();
                lifetime.Dispose();
            };
        }

        /// <summary>
        /// EnsureHandle creates the window handle without showing the window, so SourceInitialized
        /// handlers run while the window stays hidden and Loaded does not fire.
        /// </summary>
        internal async void StartBackground()
        {
            new WindowInteropHelper(this).EnsureHandle();
            await InitializeWindowAsync();
        }

        /// <summary>
        /// The flag is set synchronously before the first await, so a later call (for example
        /// Loaded after StartBackground) returns at once instead of initializing twice.
        /// </summary>
        private async Task InitializeWindowAsync()
        {
            if (initializationStarted)
            {
                return;
            }
            initializationStarted = true;
            try
            {
                await InitializeAsync();
            }
            finally
            {
                // TrySetResult does not throw if the task is already complete.
                initialized.TrySetResult(true);
            }
        }

        /// <summary>
        /// Posts the work to the dispatcher because broker callbacks can come from other threads;
        /// showRequested is recorded before waiting so initialization can see a pending show
        /// request.
        /// </summary>
        private void ShowFromBroker(bool requireLogin)
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                showRequested = true;
                await initialized.Task;
                // The window may have closed while initialization was awaited.
                if (lifetime.IsCancellationRequested)
                {
                    return;
                }
                // A login-required show with no stored session clears the in-memory session and
                // invite preparation before the account settings open.
                if (requireLogin && string.IsNullOrWhiteSpace(sessionStore.Load()))
                {
                    session = null;
                    ResetInvitePackagePreparation();
                }
                PrepareVisibleWindow();
                RevealEdgeDock();
                if (!IsVisible)
                {
                    Show();
                }
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                Activate();
                // Setting Topmost true and then false brings the window above others without
                // leaving it pinned on top.
                Topmost = true;
                Topmost = false;
                ShowWorkspaceLayout();
                // The WebView must exist before the deferred refresh and the account settings page
                // can use it.
                await EnsureProductsWebViewAsync();
                ScheduleDeferredForegroundRefresh();
                if (requireLogin)
                {
                    OpenAccountSettings();
                }
            }));
        }

        private void InitializeTray()
        {
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("打开印广云", null, (_, __) => ShowFromBroker(false));
            menu.Items.Add(new Forms.ToolStripSeparator());
            // Menu actions are posted as async lambdas through Dispatcher.BeginInvoke, so the
            // click handler returns at once.
            organizerTrayItem = menu.Items.Add("补收最近十二小时", null, (_, __) =>
                Dispatcher.BeginInvoke(new Action(async () => await RecoverOrganizerFromTrayAsync())));
            // Visibility of the recovery item is recomputed each time the menu opens, from whether
            // OrganizerState returns non-null.
            menu.Opening += (_, __) =>
            {
                if (organizerTrayItem != null)
                {
                    organizerTrayItem.Visible = OrganizerState() != null;
                }
            };
            menu.Items.Add("退出平台", null, (_, __) =>
                Dispatcher.BeginInvoke(new Action(async () => await ExitPlatformAsync())));
            // The icon is read from the application's embedded app.ico resource at 32×32; the
            // using block disposes the resource stream afterwards.
            using (var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/app.ico")).Stream)
            {
                trayIcon = new Forms.NotifyIcon
                {
                    Icon = new Win32Drawing.Icon(stream, 32, 32),
                    Text = PlatformRuntimeIdentity.IsLocalVerification ? "印广云 本地验证 · 后台运行" : "印广云 · 后台运行",
                    ContextMenuStrip = menu,
                    Visible = true
                };
                // Left click opens the window; the right-click menu comes from ContextMenuStrip.
                trayIcon.MouseClick += (_, args) =>
                {
                    if (args.Button == Forms.MouseButtons.Left)
                    {
                        ShowFromBroker(false);
                    }
                };
            }
        }

        /// <summary>
        /// The epoch is bumped first so suspend and release checks already in flight see a changed
        /// epoch and discard their results.
        /// </summary>
        private async void WorkspaceVisibilityChanged(object sender, EventArgs args)
        {
            UpdateWorkspaceVisibilityEpoch();
            UpdateWebViewMemoryTarget();
            if (WorkspaceIsBackground)
            {
                // Background branch: startup visuals and the first-frame timeout end, foreground
                // timers stop, and automatic platform downloads are cancelled, while software
                // updates are cancelled only when they are merely prefetching.
                CloseStartupLogo();
                firstFrameTimeout.Stop();
                if (workspaceInForeground)
                {
                    foregroundRefresh.Request();
                }
                workspaceInForeground = false;
                foregroundNetworkReady = false;
                foregroundElapsed.Reset();
                deferredForegroundTimer.Stop();
                localVerificationTimer.Stop();
                idleMaintenanceTimer.Stop();
                automaticPlatformDownload?.Cancel();
                if (softwareUpdatePrefetching)
                {
                    automaticSoftwareUpdate?.Cancel();
                }
                if (productsWebView?.CoreWebView2 != null)
                {
                    // The page is told it is backgrounded before being hidden, the 15 s release
                    // timer is armed, and then suspension is attempted.
                    PostWorkspaceJson("{\"type\":\"workspace-visibility\",\"background\":true}");
                    productsWebView.Visibility = Visibility.Hidden;
                    workspaceReleaseTimer.Start();
                    await TrySuspendBackgroundWorkspaceAsync();
                }
                return;
            }
            // Foreground branch; the stopwatch restarts only on an actual background-to-foreground
            // transition, not on repeated events.
            if (!workspaceInForeground)
            {
                foregroundElapsed.Restart();
            }
            workspaceInForeground = true;
            if (workspacePresented)
            {
                EndStartupPresentation();
                ShowInTaskbar = true;
            }
            // The timeout is started only if not already running, so repeated visibility events
            // don't extend its 20 s window.
            if (!workspacePresented && !firstFrameTimeout.IsEnabled)
            {
                firstFrameTimeout.Start();
            }
            workspaceReleaseTimer.Stop();
            // Any earlier background "can release" answer is stale once the window is visible.
            workspaceBackgroundCanRelease = false;
            if (productsWebView?.CoreWebView2 != null)
            {
                try
                {
                    // A suspended WebView2 must be resumed before it can run script or receive
                    // messages.
                    if (productsWebView.CoreWebView2.IsSuspended)
                    {
                        productsWebView.CoreWebView2.Resume();
                        TraceWorkspaceStartup("foreground-resumed");
                    }
                    productsWebView.Visibility = Visibility.Visible;
                    PostWorkspaceJson("{\"type\":\"workspace-visibility\",\"background\":false}");
                }
                catch (Exception ex)
                    when (ex is InvalidOperationException || ex is System.Runtime.InteropServices.COMException || ex is ObjectDisposedException)
                {
                    Trace.TraceWarning("Workspace resume deferred: " + ex.GetType().Name);
                }
            }
            // A released workspace was disposed by TryReleaseWorkspaceAsync and has to be created
            // again.
            if (workspaceWasReleased)
            {
                await EnsureProductsWebViewAsync();
            }
            ScheduleDeferredForegroundRefresh();
        }

        /// <summary>
        /// All conditions must hold; the refresh re-checks this after every await because
        /// visibility, exit or restore state can change meanwhile.
        /// </summary>
        private bool CanRefreshForegroundWorkspace()
        {
            return !WorkspaceIsBackground && initialized.Task.IsCompleted && productsWebReady &&
                foregroundNetworkReady && !workspaceRestoring && !exitRequested && !lifetime.IsCancellationRequested;
        }

        /// <summary>
        /// Starts idle maintenance, loads a cached catalog when none is loaded, restores the
        /// session until the audience is resolved, then reloads the catalog; any exception is
        /// logged and reclaim is scheduled in every case.
        /// </summary>
        private async Task RefreshForegroundWorkspaceAsync()
        {
            idleMaintenanceTimer.Start();
            try
            {
                if (catalog == null)
                {
                    await LoadCachedCatalogAsync();
                }
                if (!CanRefreshForegroundWorkspace())
                {
                    return;
                }
                if (!updateAudienceResolved)
                {
                    // workspaceRestoring makes CanRefreshForegroundWorkspace false during the
                    // restore, and products are sent to the page both before and after it so the
                    // page sees the state change.
                    workspaceRestoring = true;
                    SendProductsToWeb();
                    bool? restored;
                    try
                    {
                        restored = await RestoreSessionAsync();
                    }
                    finally
                    {
                        workspaceRestoring = false;
                        SendProductsToWeb();
                    }
                    // A null result leaves the audience unresolved, so a later refresh tries the
                    // restore again.
                    if (!restored.HasValue)
                    {
                        return;
                    }
                    updateAudienceResolved = restored.Value;
                    if (restored.Value && session != null)
                    {
                        // Not awaited: the device claim proceeds alongside the rest of the
                        // refresh.
                        ClaimDeviceAfterLoginAsync(session);
                    }
                }
                // With a stored session that could not be restored, the catalog reload is skipped.
                if (!CanRefreshForegroundWorkspace() ||
                    (!updateAudienceResolved && !string.IsNullOrWhiteSpace(sessionStore.Load())))
                {
                    return;
                }
                if (!await ReloadForegroundCatalogWithRetryAsync())
                {
                    return;
                }
                if (!CanRefreshForegroundWorkspace())
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Foreground refresh deferred: " + ex.GetType().Name);
            }
            finally
            {
                ScheduleBackgroundReclaim();
            }
        }

        /// <summary>
        /// Three attempts with waits of 3 s and then 10 s: attempt 1 fails, shows "(1/2)" and waits
        /// 3 s; attempt 2 fails, shows "(2/2)" and waits 10 s; attempt 3 failing gives false since
        /// 3 exceeds the two delays.
        /// </summary>
        private async Task<bool> ReloadForegroundCatalogWithRetryAsync()
        {
            var delays = new[] { TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10) };
            for (int attempt = 1; attempt <= delays.Length + 1; attempt++)
            {
                if (await ReloadCatalogAsync(true, false, true, attempt, "foreground"))
                {
                    return true;
                }
                if (attempt > delays.Length || !CanRefreshForegroundWorkspace())
                {
                    return false;
                }
                var delay = delays[attempt - 1];
                SendCatalogRefreshState(false, "软件列表暂未加载，" +
                    ((int)delay.TotalSeconds) + " 秒后自动重试（" + attempt + "/" + delays.Length + "）", true);
                PlatformDiagnosticLog.WriteUser("catalog-refresh-retry-scheduled", "waiting",
                    "refresh-catalog", "foreground", null,
                    "attempt=" + attempt + ";delaySeconds=" + ((int)delay.TotalSeconds));
                // The lifetime token cancels the wait on window close, throwing into the caller's
                // catch.
                await Task.Delay(delay, lifetime.Token);
                // Readiness is re-checked after waiting, since the window may have gone to the
                // background meanwhile.
                if (!CanRefreshForegroundWorkspace())
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Suspends the hidden WebView and records whether the page agreed to release; a single
        /// check runs at a time, and the finally block repeats it if visibility changed during the
        /// check.
        /// </summary>
        private async Task TrySuspendBackgroundWorkspaceAsync()
        {
            if (workspaceSuspendChecking || !WorkspaceIsBackground || exitRequested)
            {
                return;
            }
            var view = productsWebView;
            if (view?.CoreWebView2 == null || view.CoreWebView2.IsSuspended)
            {
                return;
            }
            // Captured so an answer obtained under an older visibility state is not trusted.
            var epoch = workspaceVisibilityEpoch;
            workspaceSuspendChecking = true;
            try
            {
                // The release query starts before suspension so the page can still run script to
                // answer it; ExecuteScriptAsync returns JSON, so a true result arrives as the
                // string "true".
                var release = view.CoreWebView2.ExecuteScriptAsync("window.ygyWorkspaceCanRelease?.() === true");
                view.Visibility = Visibility.Hidden;
                var suspended = await view.CoreWebView2.TrySuspendAsync();
                // The view may have been replaced or released during the await; then this result
                // no longer applies.
                if (!ReferenceEquals(view, productsWebView))
                {
                    return;
                }
                // The window came back while suspending, so the suspension is undone at once.
                if (!WorkspaceIsBackground)
                {
                    view.CoreWebView2.Resume();
                    view.Visibility = Visibility.Visible;
                    PostWorkspaceJson("{\"type\":\"workspace-visibility\",\"background\":false}");
                    return;
                }
                if (suspended)
                {
                    // Release is allowed only if the epoch is unchanged and the script had already
                    // finished with "true"; an unfinished query counts as a refusal.
                    bool canRelease = epoch == workspaceVisibilityEpoch &&
                        release.Status == TaskStatus.RanToCompletion && await release == "true";
                    workspaceBackgroundCanRelease = canRelease;
                    // With no permission to release, the release timer stops and the suspended
                    // view is kept.
                    if (!workspaceBackgroundCanRelease)
                    {
                        workspaceReleaseTimer.Stop();
                    }
                    TraceWorkspaceStartup("background-suspended");
                }
            }
            catch (Exception ex)
                when (ex is InvalidOperationException || ex is System.Runtime.InteropServices.COMException || ex is ObjectDisposedException)
            {
                Trace.TraceWarning("Workspace suspension deferred: " + ex.GetType().Name);
            }
            finally
            {
                workspaceSuspendChecking = false;
                // Visibility changed during the check but the window is still in the background
                // with the same view, so the check runs again with the current epoch.
                if (epoch != workspaceVisibilityEpoch && WorkspaceIsBackground &&
                    ReferenceEquals(view, productsWebView))
                {
                    await TrySuspendBackgroundWorkspaceAsync();
                }
            }
        }

        /// <summary>
        /// Asks the page whether the background workspace can be released and, if so, disposes the
        /// WebView and compacts the heap; each step is re-validated after its await.
        /// </summary>
        private async Task TryReleaseWorkspaceAsync()
        {
            if (workspaceReleaseChecking || workspaceSuspendChecking || !CanReleaseWorkspace)
            {
                return;
            }
            var view = productsWebView;
            if (view?.CoreWebView2 == null)
            {
                return;
            }
            var epoch = workspaceVisibilityEpoch;
            workspaceReleaseChecking = true;
            try
            {
                // A suspended view cannot run script, so the answer cached by
                // TrySuspendBackgroundWorkspaceAsync is used instead.
                var pending = view.CoreWebView2.IsSuspended
                    ? Task.FromResult(workspaceBackgroundCanRelease ? "true" : "false")
                    : view.CoreWebView2.ExecuteScriptAsync("window.ygyWorkspaceCanRelease?.() === true");
                // If the page does not answer within 2 s this tick gives up; the next timer tick
                // asks again.
                var completed = await Task.WhenAny(pending, Task.Delay(2000));
                if (completed != pending)
                {
                    return;
                }
                var result = await pending;
                // State could change during the wait: a new epoch, release no longer allowed, or a
                // different view cancels the release.
                if (epoch != workspaceVisibilityEpoch || !CanReleaseWorkspace ||
                    !ReferenceEquals(view, productsWebView))
                {
                    return;
                }
                if (result != "true")
                {
                    // A cached refusal on a suspended view is final, so the timer stops instead of
                    // polling.
                    if (view.CoreWebView2.IsSuspended)
                    {
                        workspaceReleaseTimer.Stop();
                        return;
                    }
                    await TrySuspendBackgroundWorkspaceAsync();
                    return;
                }
                // Fields are cleared before the view is torn down; workspaceWasReleased makes the
                // next foreground transition recreate the view through EnsureProductsWebViewAsync.
                productsWebReady = false;
                workspaceBackgroundCanRelease = false;
                productsWebView = null;
                workspaceWasReleased = true;
                workspacePresented = false;
                ShowInTaskbar = false;
                workspaceReleaseTimer.Stop();
                // The message handler is detached before disposal so the disposed view holds no
                // reference back to this window.
                view.CoreWebView2.WebMessageReceived -= ProductsWebMessageReceived;
                WorkspaceHost.Children.Remove(view);
                view.Dispose();
                TraceWorkspaceStartup("background-released");
                await ReclaimWorkspaceBuffersAsync();
            }
            catch (Exception ex)
                when (ex is InvalidOperationException || ex is System.Runtime.InteropServices.COMException || ex is ObjectDisposedException)
            {
                Trace.TraceWarning("Workspace release deferred: " + ex.GetType().Name);
            }
            finally
            {
                workspaceReleaseChecking = false;
            }
        }

        /// <summary>
        /// Schedules reclamation only in the background with the view released, no exit requested,
        /// and more than 64 MiB (67,108,864 bytes) of managed heap; Stop then Start restarts the 2
        /// s wait, so repeated calls postpone it.
        /// </summary>
        private void ScheduleBackgroundReclaim()
        {
            if (WorkspaceIsBackground && productsWebView == null && !exitRequested &&
                GC.GetTotalMemory(false) > 64L * 1024 * 1024)
            {
                backgroundReclaimTimer.Stop();
                backgroundReclaimTimer.Start();
            }
        }

        private async Task ReclaimCompletedBackgroundWorkAsync()
        {
            backgroundReclaimTimer.Stop();
            // The handler stops the timer first, making it one-shot; any ongoing work, a live
            // view, exit, or a heap at or below 64 MiB skips the collection.
            if (!WorkspaceIsBackground || productsWebView != null || activeWebOperations != 0 ||
                operationInProgress || runtimePackImporting || catalogRefreshInProgress ||
                idleMaintenanceRunning || softwareUpdateChecking || platformUpdateChecking ||
                workspaceRestoring || workspaceCollectionRunning || exitRequested || lifetime.IsCancellationRequested ||
                GC.GetTotalMemory(false) <= 64L * 1024 * 1024)
            {
                return;
            }
            // The flag also appears in the busy check above, preventing overlapping collections.
            workspaceCollectionRunning = true;
            try
            {
                await ReclaimWorkspaceBuffersAsync();
            }
            finally
            {
                workspaceCollectionRunning = false;
            }
        }

        /// <summary>
        /// Runs on the thread pool so the forced collection does not block the UI thread.
        /// </summary>
        private static Task ReclaimWorkspaceBuffersAsync()
        {
            return Task.Run(() =>
            {
                var before = GC.GetTotalMemory(false);
                var stopwatch = Stopwatch.StartNew();
                // CompactOnce makes the next blocking full collection compact the large object
                // heap, after which the runtime resets the setting.
                System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                // Forced, blocking and compacting collection of every generation.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
                var after = GC.GetTotalMemory(false);
                stopwatch.Stop();
                try
                {
                    var diagnostics = System.IO.Path.Combine(PlatformLocations.LocalPlatformRoot, "diagnostics");
                    System.IO.Directory.CreateDirectory(diagnostics);
                    var path = System.IO.Path.Combine(diagnostics, "workspace-memory.json");
                    // Overwrites the same file on each run with before/after managed bytes and
                    // elapsed milliseconds; write failures from I/O or permissions are ignored.
                    System.IO.File.WriteAllText(path, "{\"beforeBytes\":" + before + ",\"afterBytes\":" + after +
                        ",\"collectionMilliseconds\":" + stopwatch.ElapsedMilliseconds + "}");
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            });
        }

        /// <summary>
        /// Exit happens only when no software or converter task is running, the font session
        /// releases, and every integrated plugin has closed; otherwise a notice explains why and
        /// the window stays.
        /// </summary>
        private async Task ExitPlatformAsync()
        {
            if (operationInProgress || runtimePackImporting || converterBusy)
            {
                await ShowExitNoticeAsync("暂时无法退出", "正在处理软件任务，请等待完成后再退出。");
                return;
            }
            // Placed after the busy check, so a busy notice can still appear while an exit is in
            // progress.
            if (platformExitInProgress)
            {
                return;
            }
            platformExitInProgress = true;
            try
            {
                // The font session must end before plugins are closed.
                if (!await ReleaseFontSessionAsync(true))
                {
                    await ShowExitNoticeAsync("字体服务尚未退出", "字体服务正在结束工作，请稍后再试。");
                    return;
                }
                // Runs on the thread pool and awaits the returned task, giving the list of plugins
                // still running.
                var runningPlugins = await Task.Run(() => ManagedApplicationExit.CloseIntegratedPluginsAsync(
                    new PlatformStateStore()));
                if (runningPlugins.Count != 0)
                {
                    await ShowExitNoticeAsync("插件尚未退出", "打印助手、整理助手或 cdr版本转换正在结束工作，请稍后再试。");
                    return;
                }
                // Set before Shutdown so the Closing handler lets the window close instead of
                // hiding it.
                exitRequested = true;
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                await ShowExitNoticeAsync("退出未完成", FriendlyError(ex, "ExitPlatformAsync"));
            }
            finally
            {
                // Reset in every case, so a failed or refused exit can be retried from the tray.
                platformExitInProgress = false;
            }
        }

    }
}
