/*
 * WPF window hosting a WebView2 page loaded from an HTML string, above a native drop zone for
 * files. Page messages and drops become operation dictionaries passed to the `dispatch` callback.
 * Each response is posted back to the page tagged with the message id. Before each page command, a
 * "read" status call is made. The `busy` callback blocks commands, drops and closing while work
 * runs. Navigation is limited to the first embedded page, and load stages are appended to a
 * diagnostics log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics; using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Drawing = System.Drawing;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using IWin32Window = System.Windows.Forms.IWin32Window;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using SystemColors = System.Windows.SystemColors;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Orientation = System.Windows.Controls.Orientation;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using SystemParameters = System.Windows.SystemParameters;
using TextBox = System.Windows.Controls.TextBox;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Window = System.Windows.Window;
using WindowStartupLocation = System.Windows.WindowStartupLocation;
using WindowStyle = System.Windows.WindowStyle;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Threading.Tasks; using System.Web.Script.Serialization;

namespace DalvoLor
{
    internal sealed class ConverterWorkspaceWindow : Window
    {
        /// <summary>
        /// Callback that performs an operation dictionary and returns its broker response; every
        /// command and drop goes through it.
        /// </summary>
        private readonly Func<Dictionary<string, object?>, SessionBrokerResponse> dispatch;
        private readonly Func<bool> busy; private readonly string html; private bool closed;
        /// <summary>
        /// `handling` lets only one page message be processed at a time and also blocks drops
        /// during that time; `initialized` stops a repeated `Loaded` from initializing twice.
        /// </summary>
        private bool handling; private bool initialized; private readonly WebViewBackgroundLifetime browserLifetime;
        private readonly WebView2 browser = new() { DefaultBackgroundColor = Drawing.Color.White };
        private readonly JavaScriptSerializer json = new() { MaxJsonLength = 512 * 1024, RecursionLimit = 12 };
        /// <summary>
        /// `outputDirectory` is set only by the "output" action, sent with "convert" and echoed in
        /// every reply. `initialNavigation` lets exactly one embedded navigation through.
        /// </summary>
        private string outputDirectory = ""; private bool initialNavigation = true;
        internal ConverterWorkspaceWindow(string html, Func<Dictionary<string, object?>, SessionBrokerResponse> dispatch, Func<bool> busy)
        { this.html = html;
            this.dispatch = dispatch; this.busy = busy;
            // Height is capped at the screen work area, so on a short screen the window is smaller
            // than 620.
            Title = "CDR 版本转换 · 示例平台"; Width = 560; Height = Math.Min(620, SystemParameters.WorkArea.Height); MinWidth = 460; MinHeight = 440;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.White;
            var panel = new DockPanel();
            var normalDropBrush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(232, 245, 255));
            var activeDropBrush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(210, 234, 253));
            var drop = new Border { AllowDrop = true, MinHeight = 88, Background = normalDropBrush, BorderBrush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(172, 210, 238)), BorderThickness = new Thickness(1), Margin = new Thickness(12, 0, 12, 12), CornerRadius = new CornerRadius(12), Child = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Children = { new TextBlock { Text = "将 CDR 文件或文件夹拖到这里", HorizontalAlignment = HorizontalAlignment.Center, FontSize = 13, Foreground = new System.Windows.Media.SolidColorBrush(Color.FromRgb(55, 119, 169)) }, new TextBlock { Text = "支持一次拖入多个文件", HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0), FontSize = 11, Foreground = new System.Windows.Media.SolidColorBrush(Color.FromRgb(102, 143, 176)) } } } };
            DockPanel.SetDock(drop, Dock.Bottom); panel.Children.Add(drop); panel.Children.Add(browser);
            Content = panel;
            browserLifetime = new WebViewBackgroundLifetime(this, browser, () => true);
            // The drop is offered as Copy only when the window is open, not busy and the data
            // holds file paths; the highlight follows the same test.
            drop.DragOver += delegate(object? _, DragEventArgs args) { var ok = !closed && !busy() && args.Data.GetDataPresent(System.Windows.DataFormats.FileDrop); args.Effects = ok ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None; drop.Background = ok ? activeDropBrush : normalDropBrush; args.Handled = true; };
            drop.DragLeave += delegate { drop.Background = normalDropBrush; };
            // Drops have no page message id, so replies use the fixed id "native-drop". When busy
            // the drop is refused with a busy reply, and an empty path list is ignored.
            drop.Drop += delegate(object? _, DragEventArgs args) { args.Handled = true; drop.Background = normalDropBrush; if (closed || browser.CoreWebView2 == null) return; if (busy() || handling) { Reply("native-drop", new SessionBrokerResponse { Status = "busy", Message = "正在处理，请稍候再拖入。" }); return; } if (args.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths && paths.Length > 0) Reply("native-drop", dispatch(new Dictionary<string, object?> { ["operation"] = "import", ["paths"] = paths })); };
            Loaded += async delegate { await InitializeAsync(); };
            // Closing while busy is cancelled and the window is hidden instead, so running work is
            // not cut off.
            Closing += delegate(object? _, CancelEventArgs args) { if (busy()) { args.Cancel = true; Hide(); } };
            // `closed` is set first so later handlers and replies see the window as gone.
            Closed += delegate { closed = true; browserLifetime.Dispose(); browser.Dispose(); };
        }
        private async Task InitializeAsync()
        { if (initialized) return; initialized = true; try { var user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvoLor", PlatformRuntimeIdentity.IsLocalVerification ? "Platform.LocalVerification/WebView2" : "PlatformWebView2"); var environment = await CoreWebView2Environment.CreateAsync(null, user); TraceLoad("environment-created"); if (closed) return; await browser.EnsureCoreWebView2Async(environment); TraceLoad("browser-created"); if (closed) return; var core = browser.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.AreDevToolsEnabled = false; core.Settings.AreBrowserAcceleratorKeysEnabled = false; core.Settings.AreHostObjectsAllowed = false; core.Settings.IsZoomControlEnabled = false; core.Settings.IsStatusBarEnabled = false;
            core.NewWindowRequested += delegate(object? _, CoreWebView2NewWindowRequestedEventArgs args) { args.Handled = true; };
            core.NavigationStarting += delegate(object? _, CoreWebView2NavigationStartingEventArgs args) {
                // Only the first navigation is allowed, and only to about:blank or a
                // data:text/html URI, which is what `NavigateToString` loads. Every later
                // navigation, including links in the page, is cancelled.
                var embedded = initialNavigation && (args.Uri == "about:blank" || args.Uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase));
                if (embedded) initialNavigation = false; else args.Cancel = true;
                TraceLoad(embedded ? "embedded-navigation" : "external-navigation-blocked");
            };
            core.WebMessageReceived += OnMessage;
            // Canceled failures do not show the failure text, so a navigation cancelled above
            // leaves the page in place.
            core.NavigationCompleted += delegate(object? _, CoreWebView2NavigationCompletedEventArgs args) { TraceLoad(args.IsSuccess ? "navigation-complete" : "navigation-failed-" + args.WebErrorStatus); if (!args.IsSuccess && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) ShowFailure(); };
            core.ProcessFailed += delegate(object? _, CoreWebView2ProcessFailedEventArgs args) { TraceLoad("process-failed-" + args.ProcessFailedKind); ShowFailure(); };
            browser.NavigateToString(html); browserLifetime.Refresh(); }
            catch (Exception exception) { TraceLoad("initialize-failed-" + exception.GetType().Name + "-" + exception.HResult.ToString("X8")); ShowFailure(); }
        }
        private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
        { if (closed || args.Source != "about:blank" || handling) return; handling = true; string id = ""; try { var input = json.Deserialize<Dictionary<string, object?>>(args.WebMessageAsJson);
            // Missing keys read as "", so absent "offset", "index" or "targetVersion" reach
            // `dispatch` as empty strings.
            object? Field(string key) => input.TryGetValue(key, out var value) ? value : "";
            // A message without a string id of at most 40 characters gets no reply at all.
            if (input == null || !input.TryGetValue("id", out var rawId) || rawId is not string messageId || messageId.Length > 40) return;
            id = messageId;
            var action = input.TryGetValue("action", out var rawAction) ? Convert.ToString(rawAction) : "";
            // "ready" is only logged and gets no reply.
            if (action == "ready") { TraceLoad("page-ready"); return; }
            var payload = new Dictionary<string, object?>();
            // Every other action first dispatches a read at offset 0. A failed status is returned
            // as the reply and stops there. A successful one is also the reply when a dialog is
            // cancelled or the output folder is set.
            var status = dispatch(new Dictionary<string, object?> { ["operation"] = "read", ["offset"] = 0 });
            if (!status.Ok) { Reply(id, status); return; }
            // Reads still run while busy; every other action gets a "busy" reply.
            if (action != "read" && busy()) { Reply(id, new SessionBrokerResponse { Status = "busy", Message = "正在处理，请稍候。" }); return; }
            switch (action)
            {
                case "read": payload["operation"] = "read"; payload["offset"] = Field("offset"); break;
                case "status": case "clear": payload["operation"] = action; break;
                case "reveal": payload["operation"] = "reveal"; payload["index"] = Field("index"); break;
                // The stored output folder is sent, or "" if none was chosen.
                case "convert": payload["operation"] = "convert"; payload["targetVersion"] = Field("targetVersion"); payload["outputMode"] = Field("outputMode"); payload["outputDirectory"] = outputDirectory; break;
                case "files":
                    var files = new OpenFileDialog { Title = "添加 CDR 文件", Filter = "CorelDRAW 文件 (*.cdr)|*.cdr", Multiselect = true };
                    if (files.ShowDialog(this) != true) { Reply(id, status); return; }
                    payload["operation"] = "import"; payload["paths"] = files.FileNames; break;
                case "folder": case "output":
                    using (var selector = new FolderBrowserDialog { Description = action == "output" ? "选择结果保存位置" : "添加文件夹中的 CDR 文件", ShowNewFolderButton = action == "output" })
                    {
                        // `DialogOwner` wraps this window's handle so the WinForms folder dialog
                        // is owned by it.
                        if (selector.ShowDialog(new DialogOwner(new WindowInteropHelper(this).Handle)) != System.Windows.Forms.DialogResult.OK) { Reply(id, status); return; }
                        // Choosing an output folder only stores it and replies; nothing is
                        // dispatched.
                        if (action == "output") { outputDirectory = selector.SelectedPath; Reply(id, status); return; }
                        payload["operation"] = "import"; payload["paths"] = new[] { selector.SelectedPath };
                    }
                    break;
                default: throw new InvalidDataException("暂不支持此操作。");
            } Reply(id, dispatch(payload)); }
            catch (Exception exception) { Trace.TraceWarning("Converter command: " + exception.GetType().Name); Reply(id, new SessionBrokerResponse { Status = "rejected", Message = "操作未完成，请重新选择文件或稍后重试。" }); }
            finally { handling = false; browserLifetime.Refresh(); }
        }
        /// <summary>
        /// Replies are dropped after close; each one carries the current output folder so the page
        /// can show it.
        /// </summary>
        private void Reply(string id, SessionBrokerResponse response)
        { if (!closed) browser.CoreWebView2!.PostWebMessageAsJson(json.Serialize(new { id, ok = response.Ok, status = response.Status, message = response.Message, payload = response.Payload, outputDirectory })); }
        /// <summary>
        /// Replaces the whole content, drop zone included, so nothing more can be dropped.
        /// </summary>
        private void ShowFailure() { if (!closed) Content = new TextBlock { Text = "转换界面暂时无法加载，请关闭窗口后重新打开。", Margin = new Thickness(24), TextWrapping = System.Windows.TextWrapping.Wrap }; }
        private sealed class DialogOwner : System.Windows.Forms.IWin32Window
        {
            public IntPtr Handle { get; }
            internal DialogOwner(IntPtr handle) { Handle = handle; }
        }
        /// <summary>
        /// Appends a round-trip ("O") timestamp, process id and stage; all errors are swallowed so
        /// logging cannot break the window.
        /// </summary>
        private static void TraceLoad(string stage)
        {
            try
            {
                var directory = Path.Combine(PlatformLocations.LocalPlatformRoot, "diagnostics");
                System.IO.Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "converter-window.log"), DateTimeOffset.Now.ToString("O") + " pid=" + Process.GetCurrentProcess().Id + " stage=" + stage + Environment.NewLine);
            }
            catch { }
        }
    }
}
