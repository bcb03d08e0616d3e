/*
 * Prepares account invite installers, puts them on the clipboard, and bridges a native workspace
 * client to the window's command handlers. The invite path fetches package metadata from the
 * account API and checks both the share link and the descriptor. It then resolves a local
 * installer through InviteInstallerCache. When the metadata service cannot be reached, it falls
 * back to the last package verified for the same owner. Messages for the workspace go to the web
 * view and, for an allow-listed set of types, into a small per-account buffer that the native
 * client reads by sequence cursor. Native commands are parsed, de-duplicated by request id and run
 * one at a time on the dispatcher, while the converter keeps its own owner-scoped file queue and
 * revision counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DalvoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The result can come back with a null Path when the cache reports that an update is
        /// required, because that exception is absorbed here. Callers treat a null Path as a signal
        /// to offer a download rather than copy a file. On success the result is remembered as the
        /// last verified invite, which the fallback below depends on.
        /// </summary>
        private async Task<PreparedInvite> PrepareInvitePackageCoreAsync(
            AccountSession owner,
            IEnumerable<string> candidates,
            CancellationToken cancel)
        {
            try
            {
                // The state is published before the network call so the workspace can show
                // progress, and every later state write names the same owner.
                SetInvitePackageState(owner, "preparing", cancel);
                // The architecture follows the OS bitness, not the process bitness, and the
                // descriptor returned by the server must name exactly this value or the package is
                // refused.
                string arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
                SessionBrokerResponse response = await accountApi.ProductApiRequestAsync(
                    owner.Token,
                    "GET",
                    "invitations/package?kind=account&arch=" + arch,
                    "",
                    cancel);
                // The owner is checked again after the await, before any of the payload is used,
                // because the account may have changed while the request was in flight.
                RequireInviteOwner(owner, cancel);
                // Serializing and then deserializing turns the payload, whatever its runtime
                // shape, into a string-keyed dictionary that MessageString and DictionaryValue can
                // read.
                Dictionary<string, object> payload = webSerializer.Deserialize<
                    Dictionary<string, object>>(webSerializer.Serialize(response.Payload));
                string shareUrl = MessageString(payload, "shareUrl");
                Uri share;
                // The share link is accepted only as an absolute HTTPS URL on one fixed host, port
                // 443, with no user info and one exact path. For example, an http link or a
                // different path throws InvalidDataException, which falls to the generic handler
                // below and ends in the "unavailable" state.
                if (!Uri.TryCreate(shareUrl, UriKind.Absolute, out share)
                    || share.Scheme != Uri.UriSchemeHttps
                    || share.Host != "www.dalvolor.com"
                    || share.Port != 443
                    || share.UserInfo.Length != 0
                    || share.AbsolutePath != "/invite.html")
                {
                    throw new InvalidDataException("邀请入口暂不可用。");
                }
                // The byte counts go through Convert.ToInt32, so a value beyond the int range
                // throws OverflowException and takes the same generic failure path.
                var descriptor = new InvitePackageDescriptor
                {
                    Token = MessageString(payload, "token"),
                    Arch = MessageString(payload, "arch"),
                    TemplateBytes = Convert.ToInt32(DictionaryValue(payload, "templateBytes")),
                    TemplateSha256 = MessageString(payload, "templateSha256"),
                    PackageBytes = Convert.ToInt32(DictionaryValue(payload, "packageBytes")),
                    PackageSha256 = MessageString(payload, "packageSha256")
                };
                descriptor.Validate();
                if (descriptor.Arch != arch)
                {
                    throw new InvalidDataException("安装包架构不匹配。");
                }
                // The share URL is kept alongside the descriptor so link copies still work when no
                // local file could be resolved.
                var prepared = new PreparedInvite { Descriptor = descriptor, ShareUrl = shareUrl };
                try
                {
                    // A null candidate list means the installed candidates are searched; a
                    // caller-supplied list, such as a file the user picked, replaces that search.
                    prepared.Path = await new InviteInstallerCache(
                        InviteInstallerCache.DefaultRoot).PrepareRetainedAsync(
                            owner.Account.Id,
                            descriptor,
                            candidates ?? InviteInstallerCache.InstalledCandidates(),
                            cancel);
                    // Both fields are written only after a successful resolution, so the fallback
                    // never reuses a descriptor whose file was not confirmed.
                    lastVerifiedInviteOwner = owner;
                    lastVerifiedInvite = prepared;
                    SetInvitePackageState(owner, "ready", cancel);
                }
                catch (InvitePackageUpdateRequiredException)
                {
                    // No path is assigned here, so the returned object carries a null Path and the
                    // copy commands offer the update instead.
                    SetInvitePackageState(owner, "update-required", cancel);
                }
                return prepared;
            }
            catch (OperationCanceledException)
                when (cancel.IsCancellationRequested || !SameInviteOwner(session, owner))
            {
                throw;
            }
            catch (Exception error)
            {
                // The fallback needs three things: a transient failure, the same owner as the last
                // verified invite, and a file path on that invite. It then re-checks only that one
                // path against the old descriptor and reports the "current" state.
                if (IsInviteMetadataUnavailable(error) &&
                    SameInviteOwner(lastVerifiedInviteOwner, owner) &&
                    lastVerifiedInvite?.Path != null)
                {
                    // If the retained copy no longer validates, the error is swallowed and the
                    // original failure is reported instead. Cancellation is the exception, since
                    // it must still propagate.
                    try
                    {
                        string retainedPath = await new InviteInstallerCache(
                            InviteInstallerCache.DefaultRoot).PrepareRetainedAsync(
                                owner.Account.Id,
                                lastVerifiedInvite.Descriptor,
                                new[] { lastVerifiedInvite.Path },
                                cancel);
                        RequireInviteOwner(owner, cancel);
                        lastVerifiedInvite.Path = retainedPath;
                        SetInvitePackageState(owner, "current", cancel);
                        return lastVerifiedInvite;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch
                    {
                        // 本地副本失效后回到受控失败状态，避免把旧路径误交给复制。
                    }
                }
                // Failure states are written only while this owner is still the session and the
                // work was not cancelled, so a replaced account never receives a stale state.
                if (SameInviteOwner(session, owner) && !cancel.IsCancellationRequested)
                {
                    SetInvitePackageState(
                        owner,
                        IsInviteEndpointUnsupported(error) ? "unsupported" : "unavailable",
                        cancel);
                }
                // The original error is rethrown even after the state has been set, so the caller
                // can still choose the notice text.
                throw;
            }
        }

        /// <summary>
        /// A 404 from the account API means the invite endpoint is not offered, which maps to the
        /// "unsupported" state and its own notice.
        /// </summary>
        private static bool IsInviteEndpointUnsupported(Exception error)
        {
            AccountApiException api = error as AccountApiException;
            return api != null && api.StatusCode == 404;
        }

        /// <summary>
        /// Network failures, task cancellations and the gateway statuses 502, 503 and 504 count as
        /// temporary. Any other status, for example 500, is treated as a hard failure and gets no
        /// retained-package fallback.
        /// </summary>
        private static bool IsInviteMetadataUnavailable(Exception error)
        {
            if (error is HttpRequestException || error is TaskCanceledException)
            {
                return true;
            }
            AccountApiException api = error as AccountApiException;
            return api != null && (api.StatusCode == 502 || api.StatusCode == 503 || api.StatusCode == 504);
        }

        /// <summary>
        /// The session is captured once so that a later sign-in does not redirect the retry. A
        /// missing session makes this a no-op.
        /// </summary>
        private async Task RetryInvitePackageAsync()
        {
            AccountSession owner = session;
            if (owner == null)
            {
                return;
            }
            try
            {
                await PrepareInvitePackageAsync(owner, null);
            }
            catch (OperationCanceledException)
            {
                // 账号或窗口已变化；当前操作由拥有者保留。
            }
            catch
            {
                // 失败状态已由准备链写入。
            }
        }

        /// <summary>
        /// Only one pending update request is held at a time, so a new offer replaces the previous
        /// one. The posted message carries the request's Id and the package size, and
        /// UpdateAndCopyInvitePackageAsync accepts only that Id.
        /// </summary>
        private void OfferInvitePackageUpdate(AccountSession owner, PreparedInvite prepared)
        {
            RequireInviteOwner(owner, lifetime.Token);
            pendingInviteUpdate = new InviteUpdateRequest
            {
                Owner = owner,
                Prepared = prepared
            };
            PostWorkspaceJson(webSerializer.Serialize(new
            {
                type = "invite-package-update-required",
                requestId = pendingInviteUpdate.Id,
                bytes = prepared.Descriptor.PackageBytes
            }));
        }

        /// <summary>
        /// The installer is placed on the clipboard as a file drop list so it can be pasted as a
        /// file into other applications.
        /// </summary>
        private void CopyInvitePackageFile(AccountSession owner, string path, CancellationToken cancel)
        {
            RequireInviteOwner(owner, cancel);
            var data = new System.Windows.Forms.DataObject();
            data.SetFileDropList(new StringCollection { path });
            // "Preferred DropEffect" holds a four-byte value of 1, which is the Windows
            // DROPEFFECT_COPY flag, so pasting copies the file rather than moving it.
            data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(1)));
            // The data is kept after the process exits, and the call retries 5 times at 100 ms
            // intervals. A clipboard held by another process still ends in ExternalException,
            // which the callers report.
            System.Windows.Forms.Clipboard.SetDataObject(data, true, 5, 100);
            SendAccountNotice("安装包已复制，可粘贴到 QQ、微信等软件发送。", false);
        }

        /// <summary>
        /// This produces one of three outcomes: the share link is copied (the website and
        /// activity-link variants behave identically here), the installer file is copied, or an
        /// update offer is posted when no local file exists. Without a session it opens account
        /// settings instead.
        /// </summary>
        private async Task CopyAccountInviteCodeAsync(
            bool includeWebsite = false,
            bool activityLink = false,
            bool selectLocal = false)
        {
            AccountSession owner = session;
            if (owner == null)
            {
                OpenAccountSettings();
                return;
            }
            // The flag blocks re-entry while a copy is in progress. It is set only after all
            // early-exit checks, and the finally block clears it for every return inside the try.
            if (copyingInvitePackage)
            {
                return;
            }
            if (invitePackageState == "unsupported")
            {
                SendAccountNotice("专属邀请安装包暂未开放，请稍后重新检查。", true);
                return;
            }
            copyingInvitePackage = true;
            try
            {
                IEnumerable<string> candidates = null;
                // When the user picks a file, that single path becomes the only candidate;
                // cancelling the dialog ends the command without any notice.
                if (selectLocal)
                {
                    using (var dialog = new System.Windows.Forms.OpenFileDialog
                    {
                        Title = "选择已保留的星桥云安装包",
                        Filter = "安装包 (*.exe)|*.exe",
                        CheckFileExists = true,
                        Multiselect = false
                    })
                    {
                        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        {
                            return;
                        }
                        candidates = new[] { dialog.FileName };
                    }
                }
                // The owner is checked with the window lifetime token both before and after
                // preparation, because the dialog and the await each give the session a chance to
                // change.
                RequireInviteOwner(owner, lifetime.Token);
                PreparedInvite prepared = await PrepareInvitePackageAsync(owner, candidates);
                RequireInviteOwner(owner, lifetime.Token);
                // Link mode copies the ShareUrl even when Path is null, so an installer that needs
                // an update does not block sharing the link.
                if (includeWebsite || activityLink)
                {
                    System.Windows.Forms.Clipboard.SetDataObject(prepared.ShareUrl, true, 5, 100);
                    SendAccountNotice("专属邀请下载链接已复制。", false);
                }
                else if (prepared.Path != null)
                {
                    CopyInvitePackageFile(owner, prepared.Path, lifetime.Token);
                }
                else
                {
                    OfferInvitePackageUpdate(owner, prepared);
                }
            }
            catch (OperationCanceledException)
            {
                // 帐号或窗口已变化，不能把旧任务的提示写到当前状态上。
            }
            catch (ExternalException)
            {
                if (SameInviteOwner(session, owner))
                {
                    SendAccountNotice("剪贴板正被占用，请稍后再复制。", true);
                }
            }
            catch (Exception error)
            {
                if (SameInviteOwner(session, owner))
                {
                    // The "service unavailable" text is reached only when the preparation core
                    // could not fall back to a retained package for this owner.
                    SendAccountNotice(IsInviteEndpointUnsupported(error)
                            ? "专属邀请安装包暂未开放，请稍后重新检查。"
                            : IsInviteMetadataUnavailable(error)
                                ? "专属安装包服务暂不可用；本机尚无本次登录已核验的专属包，请稍后重试。"
                                : FriendlyError(error, "CopyAccountInviteCodeAsync"),
                        true);
                }
            }
            finally
            {
                copyingInvitePackage = false;
            }
        }

        /// <summary>
        /// Runs the download the user confirmed through an update offer. It proceeds only if the Id
        /// matches the pending offer, the offer has not expired, its owner is still the session and
        /// no copy is in progress.
        /// </summary>
        private async Task UpdateAndCopyInvitePackageAsync(string requestId)
        {
            InviteUpdateRequest pending = pendingInviteUpdate;
            if (copyingInvitePackage || pending == null || pending.Id != requestId ||
                pending.Expires < DateTime.UtcNow || !SameInviteOwner(session, pending.Owner))
            {
                return;
            }
            // The pending offer is cleared before any await, so a repeated confirmation with the
            // same Id is ignored.
            pendingInviteUpdate = null;
            copyingInvitePackage = true;
            AccountSession owner = pending.Owner;
            try
            {
                PreparedInvite prepared;
                try
                {
                    // Metadata is fetched again because the package may have changed between the
                    // offer and the confirmation.
                    prepared = await PrepareInvitePackageAsync(owner, null);
                    CancellationToken cancel = inviteWorkCancellation.Token;
                    RequireInviteOwner(owner, cancel);
                    // If the server now describes a package with a different hash, the old
                    // confirmation does not cover it and a new offer is posted instead. For
                    // example, an offer for hash A followed by metadata for hash B produces a
                    // fresh request Id for B.
                    if (prepared.Path == null &&
                        prepared.Descriptor.PackageSha256 != pending.Prepared.Descriptor.PackageSha256)
                    {
                        OfferInvitePackageUpdate(owner, prepared);
                        return;
                    }
                    if (prepared.Path == null)
                    {
                        SetInvitePackageState(owner, "updating", cancel);
                        // The download goes through the cache with the same descriptor, so the
                        // hash and size checks apply to the newly fetched file.
                        prepared.Path = await new InviteInstallerCache(
                            InviteInstallerCache.DefaultRoot).PrepareAsync(
                                owner.Account.Id,
                                prepared.Descriptor,
                                InviteInstallerCache.InstalledCandidates(),
                                token => InviteInstallerCache.DownloadAsync(prepared.Descriptor, token),
                                cancel,
                                false);
                    }
                    SetInvitePackageState(owner, "ready", cancel);
                    CopyInvitePackageFile(owner, prepared.Path, cancel);
                }
                catch (OperationCanceledException)
                {
                    // 当前账号窗口或会话已经不属于这次复制。
                }
                catch (ExternalException)
                {
                    if (SameInviteOwner(session, owner))
                    {
                        SendAccountNotice("安装包已准备好，剪贴板正被占用，请稍后再复制。", true);
                    }
                }
                catch (Exception error)
                {
                    if (SameInviteOwner(session, owner))
                    {
                        // On failure the pending offer is cleared and the state is set and sent
                        // directly, without going through SetInvitePackageState.
                        pendingInviteUpdate = null;
                        invitePackageState = IsInviteEndpointUnsupported(error)
                            ? "unsupported"
                            : "unavailable";
                        SendInvitePackageState();
                        SendAccountNotice(IsInviteEndpointUnsupported(error)
                                ? "专属邀请安装包暂未开放，请稍后重新检查。"
                                : FriendlyError(error, "UpdateAndCopyInvitePackageAsync"),
                            true);
                    }
                }
            }
            finally
            {
                copyingInvitePackage = false;
            }
        }

        private bool WorkspaceClientReady
        {
            // Because && binds tighter than ||, this is true either when the web view is ready
            // with a CoreWebView2, or when the native workspace is running.
            get { return productsWebReady && productsWebView?.CoreWebView2 != null || nativeWorkspace?.IsRunning == true; }
        }

        private string NativeAccountId
        {
            // The saved session is loaded on every read, and an empty string stands for "no
            // signed-in account". This value is the owner key for buffered events and the account
            // check on commands.
            get { return sessionStore.LoadSavedSession()?.Account?.Id ?? ""; }
        }

        /// <summary>
        /// The statuses 400, 403, 409 and 422 mean the server refused the request itself, as
        /// opposed to failing transiently.
        /// </summary>
        private static bool IsAccountRequestRejected(Exception error)
        {
            AccountApiException apiError = error as AccountApiException;
            return apiError != null && (apiError.StatusCode == 400 || apiError.StatusCode == 403 ||
                apiError.StatusCode == 409 || apiError.StatusCode == 422);
        }

        private void PostWorkspaceJson(string text)
        {
            // The web view gets every message once it is ready; everything after this concerns the
            // native buffer only.
            if (productsWebReady) productsWebView?.CoreWebView2?.PostWebMessageAsJson(text);
            // Messages longer than 1,800,000 characters, or any message sent while no native
            // client is running, are never buffered.
            if (nativeWorkspace?.IsRunning != true || text.Length > 1800000) return;
            var data = webSerializer.Deserialize<Dictionary<string, object>>(text);
            string type = MessageString(data, "type");
            // Only these message types are buffered for native polling.
            if (!new[] { "account-center", "account-auth-state", "notice", "product-progress", "settings-update-progress", "settings-error", "catalog-refresh-state", "coreldraw-targets", "feedback-state", "native-command-complete", "open-account-settings", "open-about", "product-seats", "membership-purchase", "payment-result", "invite-history", "account-notice", "activities", "native-feedback-state", "native-organizer-open", "native-organizer-state", "native-font-settings-open", "native-font-settings-state", "native-font-settings-closed", "native-font-settings-error", "native-font-closed", "native-font-open", "native-converter-open" }
                .Contains(type))
                return;
            // The budget check can drop a message of an allowed type, for example one that is too
            // large for its type.
            if (!NativeWorkspaceEventBudget.Accepts(type, text)) return;
            string owner = NativeAccountId;
            // Events recorded under another account are discarded first. For example, after
            // switching from account a to account b, every a event is removed before the b event
            // is added.
            nativeEvents.RemoveAll(item => item.Item2 != owner);
            // Only the newest activities message is kept.
            if (type == "activities") nativeEvents.RemoveAll(item => MessageString(item.Item3, "type") == type);
            // Progress types keep only the newest message per productKey. A product-progress
            // message for x replaces the earlier one for x but leaves other products' progress
            // alone.
            if (type.EndsWith("progress", StringComparison.Ordinal))
                nativeEvents.RemoveAll(item => MessageString(item.Item3, "type") == type && MessageString(item.Item3, "productKey") == MessageString(data, "productKey"));
            // Sequence numbers only grow, and the buffer keeps at most 12 events by dropping the
            // oldest first.
            nativeEvents.Add((++nativeEventId, owner, data));
            while (nativeEvents.Count > 12) nativeEvents.RemoveAt(0);
        }

        /// <summary>
        /// Polling with a cursor also acknowledges everything up to it, because those events are
        /// deleted. A cursor that fails to parse becomes 0, which removes nothing since ids start
        /// at 1.
        /// </summary>
        private object[] NativeEventsAfter(string cursor)
        {
            long after; long.TryParse(cursor, out after);
            string owner = NativeAccountId;
            // A negative cursor, or one above the current id (for example one kept from an earlier
            // run after the counter restarted), removes nothing by sequence, so the client gets
            // the whole buffer again.
            nativeEvents.RemoveAll(item => item.Item2 != owner || (after >= 0 && after <= nativeEventId && item.Item1 <= after));
            var result = new List<object>();
            int total = 0;
            foreach (var item in nativeEvents)
            {
                var envelope = new { seq = item.Item1, message = item.Item3 };
                // Each envelope is measured as serialized UTF-8. The loop stops at the first event
                // that would overflow the budget, so the events returned are always a prefix in
                // sequence order and the next cursor simply continues after the last one.
                int bytes = Encoding.UTF8.GetByteCount(webSerializer.Serialize(envelope));
                if (!NativeWorkspaceEventBudget.TryAppend(ref total, bytes)) break;
                result.Add(envelope);
            }
            return result.ToArray();
        }

        /// <summary>
        /// The command is bound to the current account during parsing, and only parse-type errors
        /// become "rejected"; anything else propagates to the caller.
        /// </summary>
        private SessionBrokerResponse AcceptNativeCommand(string body)
        {
            Dictionary<string, object> message;
            try { message = NativeWorkspaceContract.Parse(body, NativeAccountId); }
            catch (Exception error) when (error is InvalidDataException || error is UnauthorizedAccessException || error is ArgumentException)
            {
                return new SessionBrokerResponse { Status = "rejected", Message = error.Message };
            }
            string id = MessageString(message, "requestId");
            // A repeated request id is answered "accepted" without running again. That holds even
            // if the first run failed, because ids are recorded before execution.
            if (nativeAcceptedRequests.Contains(id))
                return new SessionBrokerResponse { Ok = true, Status = "accepted" };
            // The busy check comes after the duplicate check, so a client retrying an accepted
            // command never gets a spurious busy reply.
            if (nativeCommandBusy || operationInProgress)
                return new SessionBrokerResponse { Status = "busy", Message = "正在处理上一项操作，请稍候。" };
            // The set and the queue together remember the last 128 ids, and the queue evicts the
            // oldest id from the set.
            nativeAcceptedRequests.Add(id); nativeAcceptedOrder.Enqueue(id);
            while (nativeAcceptedOrder.Count > 128) nativeAcceptedRequests.Remove(nativeAcceptedOrder.Dequeue());
            // Busy is set synchronously, before the dispatcher runs the work, so a second command
            // that arrives in between is refused.
            nativeCommandBusy = true;
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                // The command runs asynchronously on the UI dispatcher, and this method returns
                // "accepted" without waiting for it.
                activeWebOperations++;
                try { await ExecuteNativeCommandAsync(message); }
                catch (Exception error)
                {
                    string authRequestId = MessageString(message, "authRequestId");
                    // Errors from authentication flows go back to the auth request that started
                    // them; all other errors become a general notice.
                    if (authRequestId.Length != 0) SendAuthState(FriendlyError(error, "AcceptNativeCommand"), true, false, false, authRequestId);
                    else ShowNotice("操作未完成", FriendlyError(error, "AcceptNativeCommand"), "", "");
                }
                finally
                {
                    nativeCommandBusy = false;
                    activeWebOperations--;
                    // Password and code fields are removed from the message once it is finished,
                    // and the completion message lets the client release its pending state.
                    message.Remove("password"); message.Remove("emailVerificationCode"); message.Remove("code");
                    PostWorkspaceJson(webSerializer.Serialize(new { type = "native-command-complete", requestId = id }));
                }
            }));
            return new SessionBrokerResponse { Ok = true, Status = "accepted" };
        }

        private async Task ExecuteNativeCommandAsync(Dictionary<string, object> message)
        {
            // A command built for one account is refused once the saved account differs, even if
            // it parsed successfully.
            if (MessageString(message, "expectedAccountId") != NativeAccountId) throw new UnauthorizedAccessException("账号已切换，请重试。");
            string action = MessageString(message, "action");
            switch (action)
            {
                case "native-font-settings":
                    try
                    {
                        if (fontWindow == null) throw new InvalidOperationException("字体窗口已关闭，请重新打开设置。");
                        fontWindow.ApplyNativeSettings(message);
                    }
                    catch (Exception error)
                    {
                        // Font settings errors are reported to the font window's request rather
                        // than thrown, so no general notice appears for them.
                        PostWorkspaceJson(webSerializer.Serialize(new
                        {
                            type = "native-font-settings-error",
                            requestId = MessageString(message, "fontSettingsRequestId"),
                            windowId = MessageString(message, "fontWindowId"),
                            message = FriendlyError(error, "ExecuteNativeCommandAsync")
                        }));
                    }
                    break;
                case "native-organizer":
                    await ExecuteNativeOrganizerAsync(message);
                    break;
                case "payment":
                    // Several handlers read their correlation id from "requestId", so each copy
                    // maps a case-specific field onto that key without changing the original
                    // message.
                    var paymentRequest = new Dictionary<string, object>(message);
                    paymentRequest["requestId"] = MessageString(message, "paymentRequestId");
                    await HandlePaymentRequestAsync(paymentRequest, true);
                    break;
                case "refresh":
                    await RefreshCatalogFromWebAsync();
                    break;
                case "account-refresh":
                    await SendAccountCenterAsync("", false);
                    break;
                case "native-feedback": await ExecuteNativeFeedbackAsync(message); break;
                case "refresh-home":
                    await Task.WhenAll(SendActivitiesAsync(), SendAccountCenterAsync("", false));
                    break;
                case "invite-history":
                    var history = new Dictionary<string, object>(message);
                    history["requestId"] = MessageString(message, "historyRequestId");
                    await SendInviteHistoryAsync(history, true);
                    break;
                case "account-membership":
                    var membership = new Dictionary<string, object>(message);
                    membership["requestId"] = MessageString(message, "transactionId");
                    await PurchaseMembershipAsync(membership);
                    break;
                case "account-seats":
                    var seats = new Dictionary<string, object>(message);
                    seats["requestId"] = MessageString(message, "transactionId");
                    await HandleProductSeatsAsync(seats);
                    break;
                case "account-ledger":
                    var transactions = new Dictionary<string, object>(message) { ["operation"] = "history" };
                    await HandlePaymentRequestAsync(transactions, true);
                    break;
                case "account-advanced":
                    ShowFromBroker(true);
                    break;
                case "account-auth":
                    await AuthenticateFromWebAsync(message, MessageString(message, "authRequestId"));
                    break;
                case "account-logout":
                    await LogoutAsync();
                    break;
                case "account-send-email-code": await SendRegistrationEmailVerificationCodeFromWebAsync(message, MessageString(message, "authRequestId")); break;
                case "account-send-password-reset-code": await SendPasswordResetEmailCodeFromWebAsync(message, MessageString(message, "authRequestId")); break;
                case "account-password-reset-email": await ResetPasswordByEmailFromWebAsync(message, MessageString(message, "authRequestId")); break;
                case "account-qq-login":
                    await StartQqLoginFromWebAsync(MessageString(message, "authRequestId"));
                    break;
                case "account-password-reset-qq":
                    StartQqPasswordResetFromWeb(MessageString(message, "authRequestId"));
                    break;
                case "account-redeem":
                    await RedeemAccountCodeAsync(MessageString(message, "code"));
                    break;
                case "copy-invite-code":
                    await CopyAccountInviteCodeAsync();
                    break;
                case "retry-invite-package":
                    await RetryInvitePackageAsync();
                    break;
                case "copy-invite-website":
                    await CopyAccountInviteCodeAsync(true);
                    break;
                case "copy-activity-link":
                    await CopyAccountInviteCodeAsync(activityLink: true);
                    break;
                case "theme":
                    AppearanceMode mode;
                    // Enum.TryParse also accepts numeric strings, so IsDefined is needed to reject
                    // numbers that name no member, such as "99".
                    if (!Enum.TryParse(MessageString(message, "value"), true, out mode) || !Enum.IsDefined(typeof(AppearanceMode), mode))
                        throw new ArgumentException("外观设置无效。");
                    themeService.Set(mode, Resources);
                    ApplyThemeIcon();
                    SendProductsToWeb();
                    break;
                case "preference":
                    SavePreference(message);
                    break;
                case "check-platform-update":
                    await CheckPlatformUpdateAsync(true, true, false);
                    break;
                case "update-platform-now":
                    await ApplyPreparedPlatformUpdateAsync(false);
                    break;
                case "update-platform-next-start":
                    SchedulePreparedPlatformUpdate();
                    break;
                case "online-photo":
                    OpenExternal("https://www.dalvolor.com/ai/", "无法打开在线证件照");
                    break;
                case "logs":
                    DownloadRuntimeLogs(MessageString(message, "productKey"), MessageString(message, "scope") == "all");
                    break;
                case "feedback":
                    await SubmitFeedbackAsync(message);
                    break;
                case "notice-action":
                    // The upgrade confirmation is consumed before it is checked, so it can be used
                    // once. It runs only if the action id matches and the session token, catalog
                    // channel and product are all unchanged; otherwise the action id opens help.
                    var confirmation = productUpgradeConfirmation;
                    productUpgradeConfirmation = null;
                    ProductViewState confirmedProduct;
                    if (MessageString(message, "actionId") == "confirm-product-platform-upgrade" && confirmation != null &&
                        confirmation.Value.BaseSession == (session?.Token ?? "") &&
                        confirmation.Value.CatalogChannel == catalogChannel && productStates.TryGetValue(confirmation.Value.ProductKey, out confirmedProduct))
                        await ExecuteProductActionAsync(confirmedProduct, "", false, confirmation.Value.Repair, false, true);
                    else OpenPrerequisiteHelp(MessageString(message, "actionId"));
                    break;
                default:
                    // Product actions need a stored session, and the key and installed version
                    // must still match what the client saw. For example, a request that shows
                    // version 1.2 is refused once version 1.3 is installed.
                    if (string.IsNullOrEmpty(sessionStore.Load())) { ShowNotice("请先登录", "登录后再管理软件。", "", ""); return; }
                    string key = MessageString(message, "productKey");
                    ProductViewState product;
                    if (!productStates.TryGetValue(key, out product)) throw new InvalidOperationException("软件列表已变化，请刷新后重试。");
                    if (MessageString(message, "installedVersion") != (product.InstallState.InstalledVersion ?? "")) throw new InvalidOperationException("软件版本已变化，请刷新后重试。");
                    if (action == "open") OpenInstalledProduct(product);
                    else if (action == "enable")
                    {
                        // Enable applies only to on-demand workspaces: an openable product is
                        // opened, otherwise it is installed.
                        if (!ProductRegistrationManager.IsOnDemandWorkspace(product.Product))
                            throw new InvalidOperationException("此软件不支持按需启用。");
                        if (CanOpen(product)) OpenInstalledProduct(product);
                        else await ExecuteProductActionAsync(product, "", false, false, false, false);
                    }
                    else if (action == "clean-data") await CleanProductDataAsync(product);
                    else if (action == "shortcut") CreateDesktopShortcut(product);
                    else if (action == "uninstall") await UninstallAsync(product);
                    else if (action == "rollback") await RollbackProductAsync(product);
                    else if (action == "repair") await ExecuteProductActionAsync(product, "", false, true, false, false);
                    else if (action == "install-coreldraw") await ExecuteProductActionAsync(product, MessageString(message, "targetId"), MessageBool(message, "forceClose"), MessageBool(message, "repair"), false, false);
                    else
                    {
                        // Any other action reloads the catalog first. It stops without an error if
                        // the reload fails or the session changed, and it proceeds only with a
                        // refreshed product that has a verified snapshot.
                        AccountSession actionOwner = session;
                        if (!await ReloadCatalogAsync(false, false, false, 1, "install") || actionOwner != session)
                            break;
                        ProductViewState refreshedProduct;
                        if (!productStates.TryGetValue(key, out refreshedProduct) || !HasVerifiedProductSnapshot(refreshedProduct))
                            throw new InvalidOperationException("暂无可用的软件版本，请刷新后重试。");
                        await ExecuteProductActionAsync(refreshedProduct, "", false, false, false, false);
                    }
                    break;
            }
        }

        /// <summary>
        /// The converter state belongs to one owner, with an empty owner when no session token is
        /// stored. A change of owner resets the queue unless a conversion is still running, in
        /// which case the request gets "busy".
        /// </summary>
        private SessionBrokerResponse DispatchNativeConverter(string body)
        {
            try
            {
                string owner = string.IsNullOrWhiteSpace(sessionStore.Load()) ? "" : NativeAccountId;
                var command = NativeConverterModel.Parse(body, owner);
                if (converterOwner != owner)
                {
                    if (converterBusy) return new SessionBrokerResponse { Status = "busy", Message = "正在完成上一项转换，请稍候。" };
                    converterOwner = owner; converterFiles.Clear(); converterRequests.Clear(); converterRequestOrder.Clear();
                    converterRevision++; converterMessage = "选择版本后，添加文件开始转换"; converterEngine = "尚未准备";
                }
                string operation = MessageString(command, "operation");
                // Reads return a page of the queue and are neither de-duplicated nor recorded.
                if (operation == "read") return ConverterSnapshot((int)command["offset"]);
                string requestId = MessageString(command, "requestId");
                // A repeated request id returns the current snapshot instead of repeating the
                // operation; 128 ids are remembered, as with native commands.
                if (converterRequests.Contains(requestId)) return ConverterSnapshot(0);
                if (converterBusy || operationInProgress || platformExitInProgress)
                    return new SessionBrokerResponse { Status = "busy", Message = "正在处理，请稍候。" };
                ProductViewState product;
                // Every operation other than a read requires the converter product to be openable
                // and no platform upgrade to be pending.
                if (!productStates.TryGetValue("cdr-version-converter", out product) || !CanOpen(product) || catalog?.PlatformUpgradeRequirements.Count > 0)
                    throw new InvalidOperationException("请先在软件中心完成转换器安装、更新或修复。");
                converterRequests.Add(requestId); converterRequestOrder.Enqueue(requestId);
                while (converterRequestOrder.Count > 128) converterRequests.Remove(converterRequestOrder.Dequeue());
                if (operation == "clear")
                {
                    converterFiles.Clear(); converterRevision++; converterMessage = "文件队列已清空"; return ConverterSnapshot(0);
                }
                if (operation == "reveal")
                {
                    int index = (int)command["index"]; object raw; string output;
                    if (index >= converterFiles.Count || !converterFiles[index].TryGetValue("outputPath", out raw) ||
                        (output = raw as string) == null || !File.Exists(output))
                        throw new IOException("结果文件不存在。");
                    // Quotes are stripped from the output path so it stays a single quoted
                    // argument to /select.
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + output.Replace("\"", "") + "\"") { UseShellExecute = true });
                    return ConverterSnapshot(0);
                }
                if (operation == "convert" && converterFiles.Count == 0)
                    throw new InvalidDataException("请先添加 CDR 文件。");
                // Raising the revision tells polling clients that the snapshot has changed.
                converterBusy = true; converterRevision++;
                converterMessage = operation == "convert" ? "正在转换，可以返回软件中心，完成后回到此页查看结果。" : "正在准备…";
                // The conversion is started without being awaited, so the snapshot returned here
                // already shows busy as true.
                RunNativeConverterAsync(owner, sessionStore.Load(), operation, command, product);
                return ConverterSnapshot(0);
            }
            catch (Exception error)
            {
                // Every failure, including the product checks and index checks above, becomes a
                // "rejected" reply carrying a friendly message.
                return new SessionBrokerResponse { Status = "rejected", Message = FriendlyError(error, "DispatchNativeConverter") };
            }
        }

        private SessionBrokerResponse ConverterSnapshot(int offset)
        {
            // A snapshot returns at most 100 files starting at offset, and total lets the client
            // page. For example, with 250 files and offset 200 it returns 50 files and a total of
            // 250.
            return new SessionBrokerResponse
            {
                Ok = true, Status = "ready",
                Payload = new Dictionary<string, object>
                {
                    ["revision"] = converterRevision, ["busy"] = converterBusy, ["message"] = converterMessage,
                    ["engine"] = converterEngine, ["total"] = converterFiles.Count, ["offset"] = offset,
                    ["files"] = converterFiles.Skip(offset).Take(100).ToArray()
                }
            };
        }
    }
}
