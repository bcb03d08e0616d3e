// From another version of the platform window (main search, help centre, marketing, premium
// activation): nothing calls it and it needs members that no part holds. Kept unchanged, out of
// the build; MainWindow.ProductsWebMessages.cs holds the ProductsWebMessageReceived that the build uses.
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
        /// <summary>
        /// Handles every command posted by the workspace page. Failures are logged unless they come
        /// from a failed workspace client, and they are never rethrown from this async void
        /// handler.
        /// </summary>
        private async void ProductsWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var message = webSerializer.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                if (message == null || !message.TryGetValue("type", out var rawType)) return;
                var messageType = rawType == null ? "" : rawType.ToString();
                if (messageType == "client-ready")
                {
                    clientReady = true;
                    clientReadyAt = DateTime.UtcNow;
                    TraceWorkspaceStartup(catalog == null ? "client-ready-awaiting-catalog" : "client-ready-with-catalog");
                    StopFirstFrameTimeout();
                    // Premium device registration runs only in the foreground, or when a premium
                    // activation has started or completed.
                    if (!exitRequested && ((!WorkspaceIsBackground && !workspaceSuspendedForBackground)
                        || premiumActivationStarted || premiumActivationCompleted))
                        await CompletePremiumDeviceRegistrationIfDueAsync();
                    if (CanRefreshForegroundWorkspace())
                    {
                        if (currentView == "fonts")
                        {
                            if (mainSearchHost?.EnsureClientActive() != true)
                                await ActivateMainWorkspaceAsync();
                            SendMainSearchState();
                        }
                        else
                        {
                            SendProductsToWeb();
                            SendMainSearchState();
                            if (catalog == null) RenderProducts();
                            else if (catalogIsCached) ScheduleCachedCatalogRenewal();
                            ShowSettingsActionPanel();
                        }
                    }
                    return;
                }
                if (messageType == "reload-catalog" || messageType == "refresh-help-catalog")
                {
                    await RefreshCatalogFromWebAsync();
                    return;
                }
                if (messageType == "open-help-topic")
                {
                    OpenHelpTopic(message.ContainsKey("slug") ? message["slug"]?.ToString() : "", message.ContainsKey("navigationTarget") ? message["navigationTarget"]?.ToString() : "");
                    return;
                }
                if (messageType == "help-contact-submit")
                {
                    await SubmitHelpContactAsync(
                        message.ContainsKey("message") ? message["message"]?.ToString() : "",
                        message.ContainsKey("contact") ? message["contact"]?.ToString() : "",
                        message.ContainsKey("channel") ? message["channel"]?.ToString() : "",
                        message.ContainsKey("sourceSlug") ? message["sourceSlug"]?.ToString() : "");
                    return;
                }
                if (messageType == "help-diagnostics-download")
                {
                    DownloadSupportDiagnostics(message.ContainsKey("sourceSlug") ? message["sourceSlug"]?.ToString() : "");
                    return;
                }
                if (messageType == "help-platform-log-download")
                {
                    // Calls an overload with no arguments, which is separate from the two-argument
                    // method above.
                    DownloadRuntimeLogs();
                    return;
                }
                if (messageType == "read-marketing-activities")
                {
                    ApplyMarketingActivities(ExtractActivityItems(message));
                    return;
                }
                var productKey = message.ContainsKey("productKey") ? message["productKey"]?.ToString() : "";
                if (messageType == "product-routing-diagnostics") SendProductRoutingDiagnosticsToWeb(productKey);
                else if (messageType == "open-primary-action") await TriggerProductActionAsync(productKey);
                else if (messageType == "open-product-folder") OpenProductFolder(productKey);
                else if (messageType == "refresh-settings-data") { SendProductsToWeb(); await RefreshOrganizerDataAsync(false, true); }
                else if (messageType == "toggle-automatic-update")
                    await SetAutomaticSoftwareUpdateAsync(
                        productKey,
                        message.ContainsKey("enabled") && message["enabled"] is bool automaticEnabled && automaticEnabled,
                        message.ContainsKey("pause") && message["pause"] is bool pause && pause);
                else if (messageType == "repair-software") await RepairProductAsync(productKey);
                else if (messageType == "create-desktop-shortcut") await CreateProductDesktopShortcutAsync(productKey);
                else if (messageType == "rollback-software") await RollbackProductAsync(productKey);
                else if (messageType == "export-automatic-update-diagnostics") await ExportAutomaticUpdateDiagnosticsAsync();
                else if (messageType == "clear-product-user-data") await ClearProductUserDataAsync(productKey);
                else if (messageType == "download-product-logs") DownloadRuntimeLogs(productKey, false);
                else if (messageType == "download-platform-logs") DownloadRuntimeLogs("dalvolor-platform", true);
                else if (messageType == "font-runtime-action") await StartFontRuntimeActionAsync(message);
                else if (messageType == "switch-software-tab")
                {
                    var tab = message.TryGetValue("tab", out var value) ? value?.ToString() : "";
                    // The font catalog is activated on first switch to the fonts tab, before the
                    // view changes.
                    if (tab == "fonts") { if ((object)mainSearchHost?.CurrentCatalog == null) await ActivateMainWorkspaceAsync(); }
                    currentView = tab == "fonts" ? "fonts" : "software";
                    ShowPresentedLayout();
                    SendMainSearchState();
                }
                else if (messageType == "font-drag-started")
                    await StartFontRuntimeDragAsync((int)Math.Round(Convert.ToDouble(message["screenX"])), (int)Math.Round(Convert.ToDouble(message["screenY"])));
                else if (messageType == "select-file") await ChooseWorkFileAsync(productKey);
                else if (messageType == "extension-import-file") await ImportExtensionFileAsync(productKey);
                else if (messageType == "extension-export-file")
                    await ExportExtensionFileAsync(productKey,
                        message.TryGetValue("token", out var enc) ? enc?.ToString() : "",
                        message.TryGetValue("version", out var ver) ? ver?.ToString() : "",
                        message.TryGetValue("compatible", out var comp) ? comp?.ToString() : "");
                else if (messageType == "main-search-query")
                {
                    // Every main-search command is ignored until the font search catalog is
                    // loaded.
                    if ((object)mainSearchHost?.CurrentCatalog != null)
                        await SearchMainProductsAsync(message.TryGetValue("query", out var query) ? query?.ToString() : "");
                }
                else if (messageType == "main-search-page")
                {
                    if ((object)mainSearchHost?.CurrentCatalog != null)
                        await MoveMainSearchPageAsync(
                            message.TryGetValue("query", out var query) ? query?.ToString() : "",
                            message.TryGetValue("page", out var page) ? Convert.ToInt32(page) : 1);
                }
                else if (messageType == "main-search-download")
                {
                    if ((object)mainSearchHost?.CurrentCatalog != null)
                        await StartMainSearchDownloadAsync(
                            message.TryGetValue("query", out var query) ? query?.ToString() : "",
                            message.TryGetValue("page", out var page) ? Convert.ToInt32(page) : 1,
                            message.ContainsKey("id") ? message["id"]?.ToString() : "");
                }
                else if (messageType == "main-search-download-current")
                {
                    if ((object)mainSearchHost?.CurrentCatalog != null) await AcceptCurrentMainSearchDownloadAsync();
                }
                else if (messageType == "main-search-install")
                {
                    if ((object)mainSearchHost?.CurrentCatalog != null)
                        await RequestMainSearchInstallConfirmationAsync();
                }
                else if (messageType == "main-search-confirm-install")
                {
                    if ((object)mainSearchHost?.CurrentCatalog != null) await ConfirmMainSearchInstallAsync();
                }
                else if (messageType == "main-search-install-location")
                {
                    if ((object)mainSearchHost?.CurrentCatalog != null) await ChooseMainSearchInstallLocationAsync();
                }
                else if (messageType == "main-search-confirm-reinstall")
                {
                    if ((object)mainSearchHost?.CurrentCatalog != null) await AcceptMainSearchReinstallAsync();
                }
                else if (messageType == "main-search-open-folder")
                {
                    if ((object)mainSearchHost?.CurrentCatalog != null) OpenMainSearchInstalledFolder();
                }
                else if (messageType == "main-search-open-file")
                {
                    if ((object)mainSearchHost?.CurrentCatalog != null) await OpenMainSearchCommercialFileAsync();
                }
                else if (messageType == "main-search-repair")
                {
                    if ((object)mainSearchHost?.CurrentCatalog != null) await RepairMainSearchAsync();
                }
                else if (messageType == "main-search-export-files")
                {
                    if ((object)mainSearchHost?.CurrentCatalog != null) await ChooseMainSearchCommercialExportAsync();
                }
                else if (messageType == "main-search-clear")
                {
                    mainSearchController?.Cancel();
                    mainSearchHost?.ResetForProduct();
                    SendMainSearchState();
                }
                else if (messageType == "cancel-operation") { CancelActiveOperation(); }
                else if (messageType == "sign-in")
                {
                    if (string.IsNullOrWhiteSpace(productKey)) await OpenVisualLoginAsync();
                    else await EnsureProductSignedInAsync(productKey);
                }
                else if (messageType == "set-auto-start")
                {
                    autoStartError = null;
                    var enabled = message.ContainsKey("enabled") && message["enabled"] is bool b && b;
                    // Enabling auto start while running elevated, with the task not installed,
                    // first saves the preference as off and then restarts as administrator.
                    if (enabled && (!IsElevated() || string.Equals(startupTask.QueryCodex(), "installed", StringComparison.OrdinalIgnoreCase)))
                    {
                        preferences.AutoStart = enabled;
                        preferences.Save();
                        ConfigureTaskCandidate(enabled);
                    }
                    else if (enabled) { preferences.AutoStart = false; preferences.Save(); RestartAsAdministrator("enable-auto-start"); return; }
                    else ConfigureTaskCandidate(false);
                    SendProductsToWeb();
                }
                else if (messageType == "set-auto-software-update")
                {
                    preferences.AutoUpdateSoftware = message.ContainsKey("enabled") && message["enabled"] is bool enabled && enabled;
                    preferences.Save();
                    SendProductsToWeb();
                }
                else if (messageType == "toggle-theme") ToggleTheme();
                else if (messageType == "browse-change-directory") BrowseChangeDirectory();
                else if (messageType == "move-product") MoveProduct(productKey, message.ContainsKey("direction") ? message["direction"]?.ToString() : "");
                else if (messageType == "browse-product-directory") BrowseProductDirectory(productKey);
                else if (messageType == "close-window") Close();
                else if (messageType == "dragging")
                {
                    var left = Convert.ToDouble(message["screenX"]);
                    var top = Convert.ToDouble(message["screenY"]);
                    Point target;
                    // The drag helper decides whether the window moves. When Move returns false,
                    // the window stays where it is.
                    if (!mainWindowDragState.Move(left, top, out target)) return;
                    this.Left = target.X;
                    this.Top = target.Y;
                    return;
                }
                else if (messageType == "restore-top-state")
                {
                    SetWindowTopmost(preferences.KeepOnTop);
                    if (productsWebReady) PostWorkspaceJson(webSerializer.Serialize(new { type = "restore-top", isOnTop = preferences.KeepOnTop }));
                }
                else if (messageType == "set-top-state")
                {
                    var enabled = message.ContainsKey("enabled") && message["enabled"] is bool b && b;
                    preferences.KeepOnTop = enabled;
                    preferences.Save();
                    SetWindowTopmost(enabled);
                    if (productsWebReady) PostWorkspaceJson(webSerializer.Serialize(new { type = "restore-top", isOnTop = enabled }));
                }
            }
            catch (Exception ex)
            {
                if (IsWorkspaceClientFailure(ex)) return;
                PlatformDiagnosticLog.WriteUser("web-command-failed", "failed", "browser-message", "webview", ex);
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }
        }
    }
}
