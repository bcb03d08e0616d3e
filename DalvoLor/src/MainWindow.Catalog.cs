/*
 * Loads the software catalog and shows it in the WebView2 workspace. A reload is serialized by a
 * gate, fetches the catalog for the channel the signed-in account may use, and then re-detects
 * product states. A failed reload or an account change falls back to the locally cached
 * presentation. The fields catalog, catalogIsCached, catalogDirectoryAvailable, catalogOwnerToken
 * and productStates are shared by every path here. Each path compares the session token captured
 * at its start with the current one, so results fetched for a previous account are dropped. Render
 * messages go to the page as JSON through PostWorkspaceJson once the client is ready; the file
 * also hosts the WebView2 startup, its failure panel and the runtime log export.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Xml.Linq;

namespace DalvoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only when a live catalog was fetched, its result still belongs to the
        /// current session, and it was applied; every other path returns false.
        /// </summary>
        private async Task<bool> ReloadCatalogAsync(
            bool preserveCurrentCatalogOnFailure = false,
            bool silent = false,
            bool foregroundOnly = false,
            int attempt = 1,
            string trigger = "manual")
        {
            // Checked before waiting on the gate, so a foreground-only refresh that cannot run
            // does not queue behind another load.
            if (foregroundOnly && !CanRefreshForegroundWorkspace()) return false;
            // The wait sits outside the try, so if shutdown cancels it, the finally block does not
            // release a gate that was never entered.
            await catalogLoadGate.WaitAsync(lifetime.Token);
            // A null session maps to the empty token, the same value a cached, account-less
            // catalog carries in catalogOwnerToken.
            var owner = session?.Token ?? "";
            try
            {
                // Drops catalog state that belongs to another account before the fetch starts, so
                // the page never keeps the previous account's list during the refresh.
                InvalidateCatalogForCurrentAccount();
                // Read by RefreshCatalogFromWebAsync to ignore page refresh requests while this
                // one runs.
                catalogRefreshInProgress = true;
                SendCatalogRefreshState(true);
                PlatformDiagnosticLog.WriteUser(
                    "catalog-refresh-started", "request", "refresh-catalog", trigger, null,
                    "attempt=" + attempt);
                // Checked again because the gate wait may have taken long enough for the window
                // state to change.
                if (foregroundOnly && !CanRefreshForegroundWorkspace()) return false;
                var channel = await ResolveCatalogChannelAsync();
                // Any await can span a sign-out or account switch; a changed token discards the
                // work without touching the shared fields.
                if (owner != (session?.Token ?? "") || (foregroundOnly && !CanRefreshForegroundWorkspace())) return false;
                var result = await catalogService.LoadAsync(channel, owner);
                if (owner != (session?.Token ?? "") || lifetime.IsCancellationRequested) return false;
                // Only Item1, the catalog, is used here.
                catalog = result.Item1;
                catalogIsCached = false;
                catalogDirectoryAvailable = true;
                // Recording the owner lets InvalidateCatalogForCurrentAccount keep this live
                // catalog while the same session stays signed in.
                catalogOwnerToken = owner;
                catalogChannel = channel;
                // Awaited so the detected states reach the page before the success message is
                // sent.
                await RefreshProductStatesAsync();
                PlatformDiagnosticLog.WriteUser(
                    "catalog-refresh-succeeded", "completed", "refresh-catalog", trigger, null,
                    "attempt=" + attempt + ";channel=" + channel + ";products=" + result.Item1.Products.Count);
                SendCatalogRefreshState(false, "软件列表已更新");
                // BeginInvoke queues the resume, so it runs after this method has returned and the
                // finally block has released the gate.
                if (!workspaceRestoring && !resumingProductUpgrade)
                {
                    Dispatcher.BeginInvoke(new Action(async () => { await ResumeProductUpgradeAsync(); }));
                }
                return true;
            }
            catch (OperationCanceledException ex) when (!lifetime.IsCancellationRequested)
            {
                PlatformDiagnosticLog.WriteUser(
                    "catalog-refresh-failed", "request", "refresh-catalog", trigger, ex,
                    "attempt=" + attempt + ";reason=timeout;visibleProducts=" + productStates.Count);
                SendCatalogRefreshState(false, "连接更新服务超时，已保留当前列表。请检查网络后重试。", true);
                // Only refreshes started by an install get the extra notice, which says no install
                // began.
                if (string.Equals(trigger, "install", StringComparison.Ordinal))
                    ShowNotice("联网安装超时", "未能在限定时间内取得已签名的软件版本，请检查网络后重试。当前没有开始安装，也不会使用未验证的下载。", "", "");
            }
            catch (OperationCanceledException)
            {
                // Application shutdown cancelled the refresh.
            }
            catch (Exception ex)
            {
                // If the account changed during the failed attempt, the state is reset to the
                // account-less cached catalog.
                if (owner != (session?.Token ?? "")) InvalidateCatalogForCurrentAccount();
                // The cached presentation is loaded only when nothing is visible; otherwise the
                // existing list stays, as the failure message tells the user.
                if (productStates.Count == 0)
                {
                    var cached = await Task.Run(catalogService.LoadLocalPresentation, lifetime.Token);
                    catalog = new SoftwareCatalog { SchemaVersion = 2, Products = cached.Select(row => row.Product).ToList() };
                    catalogIsCached = true;
                    catalogDirectoryAvailable = false;
                    catalogOwnerToken = "";
                    // Rows are keyed by ProductKey, so a later row with the same key replaces an
                    // earlier one.
                    foreach (var state in cached) productStates[state.Product.ProductKey] = state;
                    await RefreshProductStatesAsync();
                }
                PlatformDiagnosticLog.WriteUser(
                    "catalog-refresh-failed", "request", "refresh-catalog", trigger, ex,
                    "attempt=" + attempt + ";visibleProducts=" + productStates.Count);
                SendCatalogRefreshState(false, "后台刷新失败，已保留当前列表：" + FriendlyError(ex, "ReloadCatalogAsync"), true);
            }
            finally
            {
                // Runs on every path, including the early returns inside the try, so the flag, the
                // idle page state and the gate are always restored.
                catalogRefreshInProgress = false;
                SendCatalogRefreshState();
                catalogLoadGate.Release();
                // Called after each reload attempt, successful or not.
                ScheduleBackgroundReclaim();
            }
            // Reached only after one of the caught exceptions.
            return false;
        }

        /// <summary>
        /// Fills the catalog from the local cache only while no catalog exists. The check is
        /// repeated after the background load so that a live catalog set by a concurrent reload is
        /// not overwritten.
        /// </summary>
        private async Task LoadCachedCatalogAsync()
        {
            if (catalog != null || lifetime.IsCancellationRequested) return;
            try
            {
                var cached = await Task.Run(catalogService.LoadLocalPresentation, lifetime.Token);
                if (catalog != null || lifetime.IsCancellationRequested) return;
                catalog = new SoftwareCatalog
                {
                    SchemaVersion = 2,
                    Products = cached.Select(row => row.Product).ToList()
                };
                catalogIsCached = true;
                catalogDirectoryAvailable = false;
                catalogOwnerToken = "";
                // Cleared so that states from an earlier catalog do not linger beside the cached
                // rows.
                productStates.Clear();
                foreach (var state in cached)
                    productStates[state.Product.ProductKey] = state;
                // Only renders; detection for a cached catalog waits until local verification
                // starts.
                SendProductsToWeb();
            }
            catch (OperationCanceledException)
            {
                // Shutdown cancelled the cached-catalog load.
            }
            catch (Exception ex)
            {
                // Other failures leave catalog null, so the page keeps showing that it is awaiting
                // a catalog.
                Trace.TraceWarning("Cached software list unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces account-scoped catalog state with the locally cached
        /// catalog when the visible account changes. An already cached
        /// catalog that belongs to no account is kept as it is.
        /// </summary>
        private void InvalidateCatalogForCurrentAccount()
        {
            // Same owner means nothing to do. For example, a signed-out window (token "") showing
            // the cached catalog (owner "") returns here.
            if (catalogOwnerToken == (session?.Token ?? "")) return;
            // An account-less cached catalog is kept even after sign-in, until a successful reload
            // replaces it.
            if (catalogIsCached && catalog != null && catalogOwnerToken.Length == 0) return;
            // Loads synchronously on the calling thread, unlike the other cache loads, which use
            // Task.Run.
            var cached = catalogService.LoadLocalPresentation();
            catalog = new SoftwareCatalog
            {
                SchemaVersion = 2,
                Products = cached.Select(row => row.Product).ToList()
            };
            catalogIsCached = true;
            catalogDirectoryAvailable = false;
            catalogOwnerToken = "";
            productStates.Clear();
            foreach (var state in cached)
                productStates[state.Product.ProductKey] = state;
            // Automatic update status belongs to the previous account and is dropped with its
            // catalog.
            automaticUpdateStatus.Clear();
            SendProductsToWeb();
            // Starts state detection without awaiting it, so this method returns before detection
            // finishes.
            RefreshProductStatesAsync();
        }

        /// <summary>
        /// Returns "test" only when the signed-in account is eligible for test updates of the
        /// platform; signed-out users and ineligible accounts get "stable".
        /// </summary>
        private async Task<string> ResolveCatalogChannelAsync()
        {
            var owner = session;
            if (owner == null) return "stable";
            try
            {
                var access = await accountApi.UpdateAccessAsync(
                    owner.Token, "dalvolor-platform", "test", lifetime.Token);
                // Compares session objects, not tokens, so any replacement of the session during
                // the call counts as a change and aborts the refresh.
                if (!ReferenceEquals(session, owner))
                    throw new OperationCanceledException("账号已变化，请在当前账号中重试。");
                return access.Eligible ? "test" : "stable";
            }
            catch (AccountSessionExpiredException)
            {
                if (!ReferenceEquals(session, owner))
                    throw new OperationCanceledException("账号已变化，请在当前账号中重试。");
                ResetPreparedPlatformUpdate();
                sessionStore.Clear();
                session = null;
                ShowSignedOut();
                await ReleaseOrganizerSessionAsync();
                await ReleaseFontSessionAsync(true);
                return "stable";
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Sends the current states at once, then re-detects them only for a live catalog or once
        /// local verification has started.
        /// </summary>
        private void RenderProducts()
        {
            SendProductsToWeb();
            if (catalog != null && (!catalogIsCached || localVerificationStarted))
                RefreshProductStatesAsync();
        }

        /// <summary>
        /// Coalesces requests: each call bumps productRenderRequest and callers share one running
        /// loop. For example, three calls during a pass move the counter from 5 to 8; the pass
        /// started at 5 sees 8 at its end and runs once more.
        /// </summary>
        private Task RefreshProductStatesAsync()
        {
            // A cached catalog is rendered as it stands until local verification starts; no
            // installation detection runs for it.
            if (!localVerificationStarted && catalogIsCached)
            {
                SendProductsToWeb();
                return Task.CompletedTask;
            }
            productRenderRequest++;
            if (productRenderTask == null || productRenderTask.IsCompleted)
                productRenderTask = RefreshProductStatesLoopAsync();
            return productRenderTask;
        }

        /// <summary>
        /// Runs detection passes until a pass completes with no newer request, or until shutdown.
        /// </summary>
        private async Task RefreshProductStatesLoopAsync()
        {
            while (!lifetime.IsCancellationRequested)
            {
                // Captures the request number, catalog, mode and owner, so one pass works on one
                // consistent snapshot and can tell afterwards whether it went stale.
                var request = productRenderRequest;
                var snapshot = catalog;
                // Legacy installs are inspected only for a live catalog.
                var inspectLegacy = !catalogIsCached;
                var owner = session?.Token ?? "";
                if (snapshot == null) { SendProductsToWeb(); return; }
                try
                {
                    // Catalog filtering and installation detection run off the UI thread.
                    var rows = await Task.Run(() =>
                    {
                        var displayed = catalogService.LoadDisplayProducts(snapshot);
                        var installedStates = catalogService.DetectInstalledBatch(displayed, false, inspectLegacy);
                        var profile = PlatformSystemProfile.Current();
                        var visible = displayed.Select(product =>
                        {
                            lifetime.Token.ThrowIfCancellationRequested();
                            // The indexer expects the batch result to hold a state for every
                            // displayed product.
                            var install = installedStates[product.ProductKey];
                            // A null route means no install route matches this system profile; the
                            // policy below receives only whether one exists.
                            var route = CatalogService.SelectRoute(product, profile);
                            var platformRequired = snapshot.PlatformUpgradeRequirements
                                .Any(item => item.ProductKey == product.ProductKey);
                            // Products required for a platform upgrade and bundled products stay
                            // visible; all others must pass the display policy.
                            if (!platformRequired && product.Status != "bundled"
                                && !CatalogProductPolicy.ShouldDisplay(product, install, route != null))
                            {
                                return null;
                            }
                            // Products that LoadDisplayProducts adds beyond the snapshot get no
                            // CatalogSnapshot.
                            var fromMainSnapshot = snapshot.Products.Contains(product) ||
                                                   snapshot.PlatformUpgradeRequirements.Any(
                                                       item => item.ProductKey == product.ProductKey);
                            var state = new ProductViewState
                            {
                                Product = product,
                                InstallState = install,
                                Route = route,
                                CatalogSnapshot = fromMainSnapshot ? snapshot : null
                            };
                            state.PackageSizeLabel = ProductPackageSizeLabel(state);
                            return state;
                        }).Where(state => state != null).ToArray();
                        // When the filter hides everything, the local presentation is shown
                        // instead of an empty list.
                        if (visible.Length == 0) return catalogService.LoadLocalPresentation();
                        return visible;
                    }, lifetime.Token);
                    if (lifetime.IsCancellationRequested) return;
                    // Results are applied only if the catalog object, the account and the request
                    // number are all unchanged; otherwise this pass's rows are dropped.
                    if (ReferenceEquals(snapshot, catalog) && owner == (session?.Token ?? "") && request == productRenderRequest)
                    {
                        productStates.Clear();
                        foreach (var state in rows) productStates[state.Product.ProductKey] = state;
                        SendProductsToWeb();
                        // Sizes are fetched after the list is rendered, so the list appears
                        // without waiting for them.
                        await RefreshProductDownloadSizesAsync(rows, snapshot);
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Detection failures are only traced; the loop still checks for newer requests
                    // below.
                    Trace.TraceWarning("Software installation detection deferred: " + ex.Message);
                }
                // Leaves when no request arrived during the pass; otherwise the loop repeats with
                // the latest catalog.
                if (request == productRenderRequest) return;
            }
        }

        /// <summary>
        /// Sets the WebView2 memory usage target from the window's visibility
        /// where the runtime supports it.
        /// </summary>
        private void UpdateWebViewMemoryTarget()
        {
            // Goes through reflection so it compiles and runs against WebView2 versions without
            // the property. The target is Normal while the window is visible and not minimized,
            // and Low otherwise.
            var core = productsWebView?.CoreWebView2;
            if (core == null || exitRequested) return;
            try
            {
                var property = core.GetType().GetProperty("MemoryUsageTargetLevel");
                if (property != null)
                {
                    property.SetValue(core, Enum.Parse(
                        property.PropertyType,
                        IsVisible && WindowState != WindowState.Minimized ? "Normal" : "Low"), null);
                }
            }
            catch (Exception ex) when (ex is NotImplementedException || ex is NotSupportedException ||
                ex is COMException || ex is InvalidOperationException ||
                ex is System.Reflection.TargetInvocationException)
            {
            }
        }

        /// <summary>
        /// Shows, restores and activates the window and creates the workspace page before posting
        /// the notice.
        /// </summary>
        private async Task ShowExitNoticeAsync(string title, string detail)
        {
            showRequested = true;
            PrepareVisibleWindow();
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            ShowWorkspaceLayout();
            await EnsureProductsWebViewAsync();
            ShowNotice(title, detail, "", "");
        }

        private async Task EnsureProductsWebViewAsync()
        {
            // productsWebView is assigned before the first await, so a second call made during
            // startup returns here instead of creating another browser.
            if (productsWebReady || productsWebUnavailable || productsWebView != null) return;
            workspaceWasReleased = false;
            TraceWorkspaceStartup("initializing");
            // The first-frame timeout runs only for a foreground workspace.
            if (!WorkspaceIsBackground) firstFrameTimeout.Start();
            BeginStartupPresentation();
            try
            {
                // The cached catalog load and the HTML build start before the browser, so they
                // overlap with its startup.
                var catalogTask = LoadCachedCatalogAsync();
                // The HTML task is kept in a field, so the page is built once and reused when the
                // workspace is created again.
                var htmlTask = workspaceHtmlTask ?? (workspaceHtmlTask = BuildWorkspaceHtmlAsync());
                // The browser background matches the host surface. The cast requires
                // WorkspaceSurface.Background to be a SolidColorBrush.
                var c = ((SolidColorBrush)WorkspaceSurface.Background).Color;
                var webView = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, c.R, c.G, c.B) };
                productsWebView = webView;
                WorkspaceHost.Children.Add(webView);
                // Local verification uses its own browser data folder, apart from the normal one.
                var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvoLor",
                    PlatformRuntimeIdentity.IsLocalVerification ? "Platform.LocalVerification/WebView2" : "PlatformWebView2");
                Directory.CreateDirectory(data);
                var env = await CoreWebView2Environment.CreateAsync(null, data);
                TraceWorkspaceStartup("environment-created");
                await webView.EnsureCoreWebView2Async(env);
                TraceWorkspaceStartup("browser-created");
                UpdateWebViewMemoryTarget();
                if (WorkspaceIsBackground) workspaceReleaseTimer.Start();
                WebViewFailurePanel.Visibility = Visibility.Collapsed;
                // Context menus, dev tools, browser accelerator keys, zoom and the status bar are
                // all turned off.
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.NewWindowRequested += (_, args) => args.Handled = true;
                // Only URIs starting with data:text/html or about:blank may load; any other
                // navigation from the page is cancelled.
                webView.CoreWebView2.NavigationStarting += (_, args) =>
                {
                    if (!args.Uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase) &&
                        !args.Uri.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase))
                        args.Cancel = true;
                };
                webView.CoreWebView2.WebMessageReceived += ProductsWebMessageReceived;
                // Events from a browser that has since been replaced or disposed are ignored.
                webView.CoreWebView2.NavigationCompleted += (_, args) =>
                {
                    if (!ReferenceEquals(webView, productsWebView)) return;
                    TraceWorkspaceStartup(args.IsSuccess ? "navigation-complete" : "navigation-failed");
                    if (!args.IsSuccess && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                        ShowProductsWebFailure("页面加载失败：" + args.WebErrorStatus + "。请确认 Microsoft Edge WebView2 运行环境已安装。");
                };
                webView.CoreWebView2.ProcessFailed += (_, args) =>
                {
                    if (!ReferenceEquals(webView, productsWebView)) return;
                    var detail = "页面组件意外退出：" + args.ProcessFailedKind;
                    // Reading Reason and ExitCode is guarded, so a failure there leaves only the
                    // failure kind in the message.
                    try { detail += "；原因=" + args.Reason + "；退出码=" + args.ExitCode; } catch { }
                    ShowProductsWebFailure(detail + "。请重启印广云；若仍失败，请下载运行日志联系支持。");
                };
                var html = await htmlTask;
                webView.NavigateToString(html);
                // A background workspace loads hidden, arms the release timer and tries to suspend
                // right away.
                if (WorkspaceIsBackground)
                {
                    webView.Visibility = Visibility.Hidden;
                    workspaceReleaseTimer.Start();
                    await TrySuspendBackgroundWorkspaceAsync();
                }
                // Awaited last, so startup finishes only after the cached list is in place.
                await catalogTask;
            }
            catch (Exception ex)
            {
                // Any startup failure, such as a missing runtime, switches to the native failure
                // panel.
                ShowProductsWebFailure("无法启动 Microsoft Edge WebView2 运行环境：" + FriendlyError(ex, "EnsureProductsWebViewAsync"));
            }
        }

        /// <summary>
        /// The logo is read on the calling thread and the embedded files are read on the thread
        /// pool. Replacements run in sequence over the growing string, so a placeholder token
        /// inside an already inserted file would also be replaced. The three font placeholders are
        /// emptied.
        /// </summary>
        private Task<string> BuildWorkspaceHtmlAsync()
        {
            var logo = ReadLogoDataUri(false);
            return Task.Run(() => ReadEmbeddedText("DalvoLor.web.products.html")
                .Replace("__ACTIVITIES_JS__", ReadEmbeddedText("DalvoLor.web.activities.js"))
                .Replace("__FONTS_WORKSPACE_HTML__", "")
                .Replace("__FONTS_WORKSPACE_CSS__", "")
                .Replace("__FONTS_WORKSPACE_JS__", "")
                .Replace("__PRODUCTS_CSS__", ReadEmbeddedText("DalvoLor.web.products.css") + ReadEmbeddedText("DalvoLor.web.button-feedback.css"))
                .Replace("__PRODUCTS_JS__", ReadEmbeddedText("DalvoLor.web.error-runtime.js") + "\n" + ReadEmbeddedText("DalvoLor.web.products.js") + "\n" + ReadEmbeddedText("DalvoLor.web.button-feedback.js"))
                .Replace("__PAYMENTS_JS__", ReadEmbeddedText("DalvoLor.web.payment-qr.js") + "\n" + ReadEmbeddedText("DalvoLor.web.payments.js") + "\n" + ReadEmbeddedText("DalvoLor.web.workspace-lifetime.js"))
                .Replace("__APP_LOGO__", logo));
        }

        /// <summary>
        /// The "initializing" stage truncates the log, so the file holds only the latest startup.
        /// Every write failure is swallowed.
        /// </summary>
        private void TraceWorkspaceStartup(string stage)
        {
            try
            {
                var folder = Path.Combine(PlatformLocations.LocalPlatformRoot, "diagnostics");
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, "workspace-startup.log");
                if (stage == "initializing") File.WriteAllText(path, "", Encoding.UTF8);
                File.AppendAllText(path, DateTimeOffset.Now.ToString("O") +
                    " pid=" + Process.GetCurrentProcess().Id + " stage=" + stage +
                    " background=" + WorkspaceIsBackground +
                    " ready=" + productsWebReady + " catalog=" + (catalog != null) +
                    " visible=" + IsVisible + " windowState=" + WindowState +
                    " width=" + ActualWidth + " height=" + ActualHeight + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // Startup tracing must never become part of the failure path.
            }
        }
        /// <summary>
        /// Records the detail, marks the page as unavailable and disposes the browser. Because
        /// productsWebUnavailable stays set, EnsureProductsWebViewAsync will not try again after
        /// productsWebView is cleared.
        /// </summary>
        private void ShowProductsWebFailure(string detail)
        {
            try
            {
                var folder = Path.Combine(PlatformLocations.LocalPlatformRoot, "diagnostics");
                Directory.CreateDirectory(folder);
                // Overwrites the file, so only the latest failure is kept.
                File.WriteAllText(Path.Combine(folder, "webview-failure.txt"),
                    DateTimeOffset.Now.ToString("O") + " " + detail, Encoding.UTF8);
            }
            catch
            {
                // The visible failure notice remains the primary diagnostic path.
            }
            TraceWorkspaceStartup("failed");
            productsWebUnavailable = true;
            PresentWorkspace();
            productsWebReady = false;
            if (productsWebView != null)
            {
                WorkspaceHost.Children.Remove(productsWebView);
                productsWebView.Dispose();
                productsWebView = null;
            }
            WebViewFailureDetail.Text = detail + "\n\n安装完成后重新打开印广云。";
            WebViewFailurePanel.Visibility = Visibility.Visible;
            SetSummary("界面组件启动失败", detail);
        }

        private void OpenWebView2Download_Click(object sender, RoutedEventArgs e)
        {
            OpenPrerequisiteHelp("webview2-evergreen");
        }

        private void DownloadRuntimeLogs_Click(object sender, RoutedEventArgs e)
        {
            DownloadRuntimeLogs("dalvolor-platform", true);
        }
        /// <summary>
        /// Bundles logs for one product, or for all of them, into a zip the user saves. Versions
        /// come from AppVersion for the platform key, from the stored product state otherwise, and
        /// are empty when no state exists.
        /// </summary>
        private void DownloadRuntimeLogs(string productKey, bool all)
        {
            var dialog = new SaveFileDialog
            {
                Title = "下载运行日志",
                FileName = "taldedor" + (all ? "全部软件" : "当前软件") + "运行日志-" +
                           DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip",
                Filter = "运行日志包 (*.zip)|*.zip",
                DefaultExt = ".zip",
                AddExtension = true,
                OverwritePrompt = true
            };
            // A cancelled dialog returns without building anything.
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                var logs = new RuntimeLogBundle(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    PlatformLocations.LocalPlatformRoot,
                    PlatformRuntimeIdentity.IsLocalVerification);
                var states = new PlatformStateStore();
                var bundle = logs.Build(productKey, all, key =>
                    key == "dalvolor-platform" ? AppVersion : states.Read(key)?.Version ?? "", true);
                File.WriteAllBytes(dialog.FileName, bundle);
                MessageBox.Show(this, "运行日志已保存，可将该文件发送给客服。", "下载运行日志");
            }
            catch
            {
                MessageBox.Show(this, "日志保存失败，请选择有写入权限的位置后重试。", "下载运行日志");
            }
        }

        /// <summary>
        /// Sends the complete render state, every product and the window-level flags, in one
        /// message; nothing is sent before the page client is ready.
        /// </summary>
        private void SendProductsToWeb()
        {
            if (!WorkspaceClientReady) return;
            if (!workspacePresented)
                TraceWorkspaceStartup(catalog == null ? "render-awaiting-catalog" : "render-with-catalog");
            // The stored product state is read again for each product on every render, so rollback
            // and pause flags are current.
            var productStateStore = new PlatformStateStore();
            var products = productStates.Values.Select(state =>
            {
                var productState = productStateStore.Read(state.Product.ProductKey);
                return new
                {
                    key = state.Product.ProductKey,
                    name = state.Product.Name,
                    version = state.Product.Version,
                    installedVersion = state.InstallState.InstalledVersion,
                    description = state.Product.ShortDescription,
                    accent = state.Product.Accent,
                    glyph = ProductGlyph(state.Product.ProductKey),
                    status = ProductStateLabel(state),
                    downloadSizeLabel = ProductDownloadSizeLabel(state),
                    packageSizeLabel = state.PackageSizeLabel,
                    action = ActionLabel(state),
                    noOperation = state.Product.Status == "bundled" && !state.InstallState.IsInstalled,
                    canAct = CanAct(state),
                    platformUpgradeRequired = RequiresPlatformUpgrade(state),
                    mandatoryUpdate = RequiresMandatoryUpdate(state),
                    canOpen = CanOpen(state),
                    usesRuntimeWorkspace = ProductRegistrationManager.IsOnDemandWorkspace(state.Product),
                    canCreateShortcut = CanCreateDesktopShortcut(state),
                    canRepair = CanRepair(state),
                    rollbackBlockedReason = RollbackUnavailableReason(state, productState),
                    rollbackVersion = productState?.RollbackState?.Version ?? "",
                    automaticPaused = productState?.AutomaticUpdatesPaused ?? false,
                    canClearData = ProductUserDataCleanup.IsSupported(state.Product.ProductKey),
                    installed = state.InstallState.IsInstalled,
                    standaloneExtensionContainer = !ProductRegistrationManager.IsStandaloneApplication(state.Product)
                };
            }).ToArray();
            PostWorkspaceJson(webSerializer.Serialize(new
            {
                type = "render",
                hasCatalog = catalog != null,
                catalogCached = catalogIsCached,
                catalogAvailable = catalogDirectoryAvailable,
                catalogLoading = workspaceRestoring,
                version = AppVersion,
                theme = themeService.Mode.ToString().ToLowerInvariant(),
                logo = ReadLogoDataUri(themeService.Mode == AppearanceMode.Orange),
                photoIcon = PhotoIconDataUri.Value,
                printIcon = PrintIconDataUri.Value,
                busy = operationInProgress,
                accountName = CurrentAccountName(),
                accountSignedIn = session != null,
                accountOffline = session != null && sessionOffline,
                platformUpdateAvailable = availablePlatformUpdate != null,
                platformUpdateVersion = availablePlatformUpdate?.Version ?? "",
                preparedPlatformUpdate = preparedPlatformUpdate != null,
                preparedPlatformUpdateVersion = preparedPlatformUpdate?.Update.Version ?? (availablePlatformUpdate?.Version ?? ""),
                platformUpdateStatus,
                platformUpdateDirect = catalog?.PlatformUpgradeRequirements.Count > 0,
                noFixedInstallLocation = false,
                commonInstallLocation = new InstallLocationSettings(null).LoadAppsRoot(),
                autoStart = preferences.AutoStart,
                autoUpdateSoftware = preferences.AutoUpdateSoftware,
                productOrder = preferences.ProductOrder,
                autoStartError,
            products
            }));
        }


        /// <summary>
        /// Ignored while a refresh or another operation runs. The platform update is recomputed
        /// only from a live catalog, and a render is sent either way.
        /// </summary>
        private async Task RefreshCatalogFromWebAsync()
        {
            if (catalogRefreshInProgress || operationInProgress) return;
            await ReloadCatalogAsync(true, false, false, 1, "manual");
            if (catalog != null && !catalogIsCached)
                availablePlatformUpdate = PlatformUpdateService.SelectUpdate(catalog, AppVersion);
            SendProductsToWeb();
        }

        /// <summary>
        /// Called with no arguments, it reports the idle state: not busy, no message, no error.
        /// </summary>
        private void SendCatalogRefreshState(bool busy = false, string message = "", bool error = false)
        {
            if (!WorkspaceClientReady) return;
            PostWorkspaceJson(webSerializer.Serialize(new { type = "catalog-refresh-state", busy, message, error }));
        }

        private void SendSettingsUpdateProgress(bool visible, double percent, string label, string detail)
        {
            // Update the native startup panel while it is shown, then the
            // workspace page once its client is ready.
            if (StartupUpdatePanel.Visibility == Visibility.Visible && visible)
            {
                StartupUpdateTitle.Text = label;
                StartupUpdateDetail.Text = detail;
                // The startup bar switches to determinate mode as soon as real percentages arrive.
                StartupUpdateProgress.IsIndeterminate = false;
                StartupUpdateProgress.Value = percent;
            }
            if (!WorkspaceClientReady) return;
            PostWorkspaceJson(webSerializer.Serialize(new
            {
                type = "settings-update-progress",
                visible,
                percent,
                label,
                detail
            }));
        }
    }
}
