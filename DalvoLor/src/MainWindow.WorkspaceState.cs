using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace DalvoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// True while the signed-in account (or "" when signed out) still owns the workspace that
        /// started a request, so results that arrive after an account switch or shutdown are dropped.
        /// </summary>
        private bool IsCurrentWorkspace(string owner)
        {
            return !lifetime.IsCancellationRequested
                && (string.IsNullOrWhiteSpace(sessionStore.Load()) ? "" : NativeAccountId) == owner;
        }

        private void SendNativeOrganizerResult(string requestId, Dictionary<string, object> result)
        {
            PostWorkspaceJson(webSerializer.Serialize(new { type = "native-organizer-state", requestId, result }));
        }

        private void UpdateWebUserState()
        {
            _ = Dispatcher.InvokeAsync(() => SendAccountCenterAsync());
        }

        /// <summary>
        /// Downloads the purchased HR model bundle and imports it like a bundle the user picked; the
        /// busy flag set by DownloadPhotoModelFromBrokerAsync is released here.
        /// </summary>
        private async Task DownloadPhotoModelWithoutPlatformWindowAsync(string device, string hash, string token)
        {
            var completed = false;
            try
            {
                string bundlePath = await HrModelDownload.RunAsync(accountApi, token, device, hash,
                    (percent, text) => { if (!completed) sessionBroker.SetPhotoModelImportStatus(true, percent, text); },
                    lifetime.Token);
                var progress = new Progress<InstallProgressInfo>(value =>
                {
                    if (!completed)
                        sessionBroker.SetPhotoModelImportStatus(true, (int)value.Percent, value.Label + " " + value.Detail);
                });
                await lifecycleService.ImportRuntimeBundleAsync(bundlePath, "stable", progress, lifetime.Token, "p002-hr-family");
                completed = true;
                HrModelDownload.ForgetRequest(token, device);
                sessionBroker.CompletePhotoModelImport();
            }
            catch (OperationCanceledException)
            {
                sessionBroker.SetPhotoModelImportStatus(false, 0, "已停止下载证件照模型包，请稍后重试。");
            }
            catch (Exception error)
            {
                sessionBroker.SetPhotoModelImportStatus(false, 0, FriendlyError(error, nameof(DownloadPhotoModelFromBrokerAsync)));
            }
            finally
            {
                completed = true;
                operationInProgress = false;
            }
        }

        /// <summary>
        /// The broker's installation-startup-status answer, read from the page state on the UI
        /// thread; the version is the file version that PlatformStartupProbe compares.
        /// </summary>
        private Task<SessionBrokerResponse> ReadStartupStatusAsync()
        {
            return Dispatcher.InvokeAsync(() => new SessionBrokerResponse
            {
                Ok = true,
                Status = WebViewFailurePanel.Visibility == Visibility.Visible ? "ui_unavailable"
                    : string.IsNullOrWhiteSpace(sessionStore.Load()) ? "login_required" : "ready",
                Payload = new Dictionary<string, object>
                {
                    ["schemaVersion"] = 1,
                    ["processId"] = Process.GetCurrentProcess().Id,
                    ["pageReady"] = productsWebReady,
                    ["pagePainted"] = workspacePresented,
                    ["platformVersion"] = FileVersionInfo.GetVersionInfo(typeof(MainWindow).Assembly.Location).FileVersion
                }
            }).Task;
        }
    }
}
