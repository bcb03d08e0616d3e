/*
 * Runs font-tool commands sent from the workspace web page, and keeps the invite-package
 * preparation state for the same window. ExecuteFontCommandAsync first validates a message and
 * checks login, install state and product access. It then sends the command to the cloud backup
 * service, a local file dialog or the font core process, and checks the session after each await
 * through AssertFontSession, so a logout, a session release or a platform exit turns into a
 * cancellation. ReleaseFontSessionAsync raises the shared epoch and swaps the session token
 * source, which makes every command still in flight stop at its next check. The invite methods
 * share one cancellation source and several owner fields, so starting new work cancels the old
 * work, and the page only sees state for the current account.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using SystemFileAttributes = System.IO.FileAttributes;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace DalvoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Handles one font request from the page and answers through reply with a font-result
        /// object that echoes the request id. capturedTarget is the host snapshot handed in by the
        /// caller, dialogOwner is the parent for the file pickers, and cancellation is linked below
        /// with the window lifetime and the current font session. The apply diagnostic, the usage
        /// record and the final reply come after the try block, so an early return inside try skips
        /// all three, while the finally block still runs.
        /// </summary>
        private async Task ExecuteFontCommandAsync(
            Dictionary<string, object> message,
            Action<object> reply,
            Action<string> hostState,
            FontTargetSnapshot capturedTarget,
            IntPtr dialogOwner,
            CancellationToken cancellation)
        {
            string id = MessageString(message, "id");
            // A missing, malformed or over-long id ends the request with no reply at all. Valid
            // ids are 1 to 80 ASCII letters, digits, underscores or hyphens.
            if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,80}$", RegexOptions.CultureInvariant)) return;
            string method = MessageString(message, "method");
            Stopwatch elapsed = Stopwatch.StartNew();
            // Taken before any await, so the usage record at the end names the owner as it was
            // when the request began.
            string usageOwner = sessionBroker.Usage.CaptureOwner();
            // This value changes only once the core has answered. If an exception is thrown before
            // then, usage is recorded as failure.
            string usageOutcome = "failure";
            string appliedFontId = "";
            FontTargetSnapshot target = null;
            Dictionary<string, object> appliedResult = null;
            Dictionary<string, object> selectionResult = null;
            string failureCode = "";
            // Records whether fontMetadataGate was actually entered, so the finally block releases
            // it only in that case. A Release without a matching wait would raise the semaphore
            // count above its intended limit.
            bool metadataEntered = false;
            object response;
            try
            {
                if (!FontMethods.Contains(method))
                    throw new FontCoreException("UNSUPPORTED_OPERATION", "不支持的字体操作。");
                Dictionary<string, object> parameters;
                object parameterValue;
                // A missing or null params entry means no arguments. Any value that is not a JSON
                // object is rejected.
                if (!message.TryGetValue("params", out parameterValue) || parameterValue == null)
                {
                    parameters = new Dictionary<string, object>();
                }
                else
                {
                    parameters = parameterValue as Dictionary<string, object>
                        ?? throw new InvalidDataException("字体操作参数无效。");
                }
                // Caps the re-serialized parameters at 1048064 UTF-8 bytes, which is 1 MiB
                // (1048576) minus 512.
                if (Encoding.UTF8.GetByteCount(fontSerializer.Serialize(parameters)) > 1048064)
                    throw new InvalidDataException("本次字体操作内容过多，请分批处理。");
                // Shape checks for each method. Later code reads parameters["fontId"], ["action"],
                // ["revision"], ["id"] and ["preview"] by direct indexing, and a missing key there
                // would throw KeyNotFoundException, which the catch block reports as
                // FONT_OPERATION_FAILED.
                FontWorkspaceRequest.Validate(method, parameters);
                // Apply and selection both work on the snapshot passed in by the caller. Every
                // other method leaves target null.
                if (method == "fonts.apply")
                {
                    appliedFontId = (string)parameters["fontId"];
                    target = capturedTarget;
                }
                if (method == "fonts.selection")
                {
                    target = capturedTarget;
                    // hostState receives the target kind, or an empty string when there is no
                    // target, before any check below can throw.
                    hostState(target?.Kind ?? "");
                    // Reading the selection is supported for only one target kind. Any other kind,
                    // including no target at all, gets a successful "disabled" result rather than
                    // an error. This return still runs the finally block, which records a
                    // selection diagnostic with a null result, and that diagnostic shows "no-host"
                    // when target is null.
                    if (target?.Kind != "coreldraw")
                    {
                        reply(new { type = "font-result", id, ok = true, result = new { status = "disabled", fontName = "", reason = "", hostKind = target?.Kind ?? "" } });
                        return;
                    }
                }
                if (method == "fonts.apply") hostState(target?.Kind ?? "");
                // Apply with no host target fails here, before the login and access checks.
                if (method == "fonts.apply" && target == null)
                    throw new FontCoreException("TARGET_NOT_FOUND", "请先在需要切字的软件里选中文字，再点这里的字体。");
                // Refuses work while the platform is exiting or another maintenance operation is
                // running.
                if (platformExitInProgress || operationInProgress)
                    throw new FontCoreException("PLATFORM_BUSY", "平台正在维护软件，请稍后重试。");
                // owner and epoch are the baseline for every later AssertFontSession call. A
                // logout, an account switch or ReleaseFontSessionAsync changes one of them, and
                // the request is cancelled at its next check.
                string owner = sessionStore.Load();
                int epoch = Volatile.Read(ref fontAccessEpoch);
                if (string.IsNullOrWhiteSpace(owner))
                {
                    // Opens the account settings as a side effect, then fails with LOGIN_REQUIRED.
                    OpenAccountSettings();
                    throw new FontCoreException("LOGIN_REQUIRED", "请先登录星桥平台后使用字体工具。");
                }
                using CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(
                    lifetime.Token, fontSession.Token, cancellation);
                // installed is the product state at the start of the command. It is read again
                // after any dialog, and both reads go to
                // ProcessPluginContract.ValidateUnchangedLaunch.
                PlatformProductState installed = new PlatformStateStore().Read("erp-font-manager")
                    ?? throw new FontCoreException("NOT_INSTALLED", "请先在平台安装字体工具。");
                // Installs that do not use the native workspace are refused with UPDATE_REQUIRED.
                if (!FontWorkspaceContract.UsesNativeWorkspace(installed))
                    throw new FontCoreException("UPDATE_REQUIRED", "当前字体版本使用独立窗口，请返回软件列表打开。");
                // A non-empty required version from MandatoryProductUpdateAdmission blocks the
                // command with UPDATE_REQUIRED.
                if (MandatoryProductUpdateAdmission.ReadRequiredVersion(
                    AppDomain.CurrentDomain.BaseDirectory, installed, AppVersion).Length != 0)
                    throw new FontCoreException("UPDATE_REQUIRED", "请先更新字体工具后重试。");
                // The broker's answer decides whether this installed version may be used. It also
                // carries the AccountId that the backup commands and the cloud calls use.
                SessionBrokerResponse access = await sessionBroker.ReadProductAccessAsync(
                    "erp-font-manager", installed.Version, request.Token);
                // Checked right after the await, because the login or epoch may have changed while
                // the broker call was pending.
                AssertFontSession(owner, epoch, request.Token);
                // Any status other than authorized also releases the font session without closing
                // the window. That raises the epoch and cancels every other font request in
                // flight. The status login_required keeps its own code, and every other status
                // becomes ACCESS_REQUIRED. The broker's message is shown when it has one.
                if (!access.Ok || access.Status != "authorized")
                {
                    await ReleaseFontSessionAsync(false);
                    throw new FontCoreException(
                        access.Status == "login_required" ? "LOGIN_REQUIRED" : "ACCESS_REQUIRED",
                        string.IsNullOrWhiteSpace(access.Message) ? "请在平台确认字体工具的使用权限后重试。" : access.Message);
                }
                AssertFontSession(owner, epoch, request.Token);
                // Because && binds tighter than ||, this admits category methods other than
                // categories.list (for example a category rename), plus backups.manage with action
                // "download". These run one at a time through fontMetadataGate. The wait can be
                // cancelled, and the session is checked again once the gate is entered.
                if (method.StartsWith("categories.", StringComparison.Ordinal) && method != "categories.list"
                    || method == "backups.manage" && Equals(parameters["action"], "download"))
                {
                    await fontMetadataGate.WaitAsync(request.Token);
                    metadataEntered = true;
                    AssertFontSession(owner, epoch, request.Token);
                }
                // Import requests must carry no parameters. Paths come only from the dialogs
                // below, and they replace parameters before anything reaches the core.
                if (method == "fonts.import" || method == "fonts.importFolder")
                {
                    if (parameters.Count != 0)
                        throw new InvalidDataException("导入字体请使用平台文件选择器。");
                    if (method == "fonts.import")
                    {
                        using var dialog = new Forms.OpenFileDialog
                        {
                            Title = "选择本地字体",
                            Filter = "字体文件|*.ttf;*.otf;*.ttc;*.otc|所有文件|*.*",
                            Multiselect = true,
                            CheckFileExists = true
                        };
                        // Closing the picker without a choice produces a successful reply with
                        // canceled = true. Because this returns inside try, no usage record is
                        // written.
                        if (dialog.ShowDialog(new FontDialogOwner(dialogOwner)) != Forms.DialogResult.OK)
                        {
                            reply(new { type = "font-result", id, ok = true, result = new { canceled = true } });
                            return;
                        }
                        // More than 256 files is rejected after the dialog closes, so the user has
                        // to pick again.
                        if (dialog.FileNames.Length > 256)
                            throw new InvalidDataException("一次最多选择 256 个字体文件，请分批导入。");
                        // Every chosen path is made absolute before it is sent.
                        parameters = new Dictionary<string, object>
                        {
                            ["paths"] = dialog.FileNames.Select(Path.GetFullPath).ToArray()
                        };
                    }
                    else
                    {
                        // Folder import sends only the chosen folder, as a one-element paths
                        // array.
                        using var folderDialog = new Forms.FolderBrowserDialog
                        {
                            Description = "选择包含本地字体的文件夹"
                        };
                        if (folderDialog.ShowDialog(new FontDialogOwner(dialogOwner)) != Forms.DialogResult.OK)
                        {
                            reply(new { type = "font-result", id, ok = true, result = new { canceled = true } });
                            return;
                        }
                        parameters = new Dictionary<string, object>
                        {
                            ["paths"] = new[] { Path.GetFullPath(folderDialog.SelectedPath) }
                        };
                    }
                    // Checked again because a modal dialog can stay open for a long time while the
                    // login or session changes.
                    AssertFontSession(owner, epoch, request.Token);
                }
                // Reads the install state again after the checks and dialogs. A missing state
                // throws IOException, and a changed one is refused by ValidateUnchangedLaunch,
                // before the core is contacted.
                PlatformProductState current = new PlatformStateStore().Read("erp-font-manager")
                    ?? throw new IOException("字体安装状态已改变。");
                ProcessPluginContract.ValidateUnchangedLaunch(installed, current);
                AssertFontSession(owner, epoch, request.Token);
                // Cloud sync runs inside CloudSettingsSyncQueue with its own inner token, and the
                // session is checked after each step. It exports the local settings and reads the
                // account's cloud snapshot. When the cloud holds settings, it merges them and
                // imports the merge locally, but only if the merge differs from the export.
                if (method == "cloud.sync")
                {
                    Dictionary<string, object> syncResult = await CloudSettingsSyncQueue.RunAsync(
                        async inner =>
                        {
                            Dictionary<string, object> payload = RequireFontPayload(
                                await fontCore.RequestAsync(current, access, "settings.export", new(), inner));
                            AssertFontSession(owner, epoch, inner);
                            string settingsToken = await accountApi.OnlineTokenAsync(owner, inner);
                            AssertFontSession(owner, epoch, inner);
                            var snapshot = await fontBackupsCloud.ReadAsync(settingsToken, access.AccountId, inner);
                            // revision starts at WindowsRevision. If the cloud holds no settings,
                            // or holds settings with no remote change, the final write creates an
                            // entry with this revision.
                            long revision = snapshot.WindowsRevision;
                            string action = "create";
                            string id = "";
                            if (snapshot.Settings.Count != 0)
                            {
                                FontSettingsSync.PreparedMerge merge = FontSettingsSync.MergeAll(
                                    payload["settings"], new[] { snapshot.Settings }, false);
                                FontSettingsSnapshot.Validate(merge.LocalSettings);
                                // The local import passes the localRevision seen at export as
                                // expectedLocalRevision. It is skipped entirely when the merged
                                // settings match what was exported.
                                if (!FontSettingsSync.HasSameSyncData(payload["settings"], merge.LocalSettings))
                                {
                                    var imported = new Dictionary<string, object>
                                    {
                                        ["settings"] = merge.LocalSettings,
                                        ["expectedLocalRevision"] = payload["localRevision"]
                                    };
                                    RequireFontPayload(await fontCore.RequestAsync(
                                        current, access, "settings.import", imported, inner));
                                    AssertFontSession(owner, epoch, inner);
                                }
                                // When the snapshot reports a remote change, three steps follow.
                                // The core first previews the merged cloud JSON as a backup. The
                                // managed backup is then updated at its own id and revision.
                                // Finally the action is reset to create at the slot's revision,
                                // for the final write below.
                                if (snapshot.HasRemoteChange)
                                {
                                    // MaxJsonLength is raised to int.MaxValue because the default
                                    // JavaScriptSerializer limit of 2097152 characters could
                                    // reject large settings.
                                    var parsed = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                                        .Deserialize<object>(merge.CloudSettingsJson);
                                    RequireFontPayload(await fontCore.RequestAsync(
                                        current, access, "settings.previewBackup",
                                        new Dictionary<string, object> { ["settings"] = parsed }, inner));
                                    AssertFontSession(owner, epoch, inner);
                                    // A fresh online token is fetched for the cloud write, since
                                    // the earlier one was obtained before the preview round-trip.
                                    settingsToken = await accountApi.OnlineTokenAsync(owner, inner);
                                    AssertFontSession(owner, epoch, inner);
                                    // The preview is built from the merged cloud JSON and the
                                    // local current time.
                                    string preview = FontBackupsCloud.CreatePreview(
                                        merge.CloudSettingsJson, DateTime.Now);
                                    action = "update";
                                    id = snapshot.ManagedBackup.Id;
                                    revision = snapshot.ManagedBackup.Revision;
                                    await fontBackupsCloud.ManageAsync(
                                        settingsToken, access.AccountId, action, id, null,
                                        merge.CloudSettingsJson, preview, revision, inner);
                                    revision = snapshot.Slot.Revision;
                                    action = "create";
                                    id = "";
                                }
                            }
                            AssertFontSession(owner, epoch, inner);
                            // The final cloud write uses whatever action, id and revision the
                            // branches above left. The settings it uploads are
                            // payload["settings"], the settings exported at the start of the sync.
                            await fontBackupsCloud.ManageAsync(
                                settingsToken, access.AccountId, action, id, "",
                                payload["settings"], "", revision, inner);
                            return new Dictionary<string, object>
                            {
                                ["ok"] = true,
                                ["result"] = new Dictionary<string, object> { ["accountId"] = access.AccountId }
                            };
                        }, request.Token);
                    // Refreshes the user state shown on the page once the sync finishes. The sync
                    // result itself carries only the account id.
                    UpdateWebUserState();
                    reply(new { type = "font-result", id, ok = true, result = syncResult });
                    return;
                }
                if (method == "backups.manage")
                {
                    string backupAction = (string)parameters["action"];
                    // Every action except list must carry the account id the page last saw. If it
                    // differs from the account that access belongs to, the command is refused
                    // before anything is read or written.
                    if (backupAction != "list"
                        && !Equals(parameters["expectedAccountId"], access.AccountId))
                        throw new InvalidOperationException("登录账号已切换，请刷新备份。");
                    var cloudCommand = new Dictionary<string, object> { ["action"] = backupAction };
                    // Only id, name and revision are copied from the page into the cloud command.
                    // Any other key is dropped.
                    foreach (string key in new[] { "id", "name", "revision" })
                    {
                        if (parameters.TryGetValue(key, out object value))
                            cloudCommand[key] = value;
                    }
                    // Create and update take their settings from a fresh local export, never from
                    // the page. Only the preview comes from the page.
                    if (backupAction == "create" || backupAction == "update")
                    {
                        Dictionary<string, object> exported = await fontCore.RequestAsync(
                            current, access, "settings.export", new(), request.Token);
                        AssertFontSession(owner, epoch, request.Token);
                        Dictionary<string, object> exportPayload = RequireFontPayload(exported);
                        cloudCommand["settings"] = FontSettingsSnapshot.WithPreview(
                            exportPayload["settings"], parameters["preview"]);
                    }
                    // Download reads the backup and checks that its revision still equals the one
                    // the page showed. It then appends the backup to a fresh local export and
                    // imports the result. For example, if the page showed revision 7 and the cloud
                    // now holds 8, or if no revision is returned, the command aborts before local
                    // settings are touched.
                    if (backupAction == "download")
                    {
                        string downloadToken = await accountApi.OnlineTokenAsync(owner, request.Token);
                        AssertFontSession(owner, epoch, request.Token);
                        Dictionary<string, object> downloaded = await fontBackupsCloud.ExecuteAsync(
                            downloadToken,
                            "font",
                            new Dictionary<string, object>
                            {
                                ["action"] = "read",
                                ["id"] = parameters["id"]
                            },
                            request.Token);
                        AssertFontSession(owner, epoch, request.Token);
                        if (!downloaded.TryGetValue("revision", out object revision)
                            || FontSettingsSnapshot.Integer(revision)
                                != FontSettingsSnapshot.Integer(parameters["revision"]))
                            throw new InvalidOperationException("备份已有变化，请重新打开设置后重试。");
                        Dictionary<string, object> exported = await fontCore.RequestAsync(
                            current, access, "settings.export", new(), request.Token);
                        AssertFontSession(owner, epoch, request.Token);
                        Dictionary<string, object> local = RequireFontPayload(exported);
                        Dictionary<string, object> merged = FontSettingsSnapshot.Append(
                            local["settings"], downloaded["settings"]);
                        // expectedLocalRevision is the revision from the export made just above.
                        Dictionary<string, object> imported = await fontCore.RequestAsync(
                            current,
                            access,
                            "settings.import",
                            new Dictionary<string, object>
                            {
                                ["settings"] = merged,
                                ["expectedLocalRevision"] = local["localRevision"]
                            },
                            request.Token);
                        AssertFontSession(owner, epoch, request.Token);
                        RequireFontPayload(imported);
                        // The reply reports backup = true rather than returning the backup's
                        // contents.
                        reply(new
                        {
                            type = "font-result",
                            id,
                            ok = true,
                            result = new { accountId = access.AccountId, backup = true }
                        });
                        return;
                    }
                    // List, create, update and any other action go straight to the cloud service
                    // with the filtered command, under a fresh online token.
                    string usageToken = await accountApi.OnlineTokenAsync(owner, request.Token);
                    AssertFontSession(owner, epoch, request.Token);
                    Dictionary<string, object> result = await fontBackupsCloud.ExecuteAsync(
                        usageToken, "font", cloudCommand, request.Token);
                    AssertFontSession(owner, epoch, request.Token);
                    reply(new
                    {
                        type = "font-result",
                        id,
                        ok = true,
                        result = new { accountId = access.AccountId, backup = result }
                    });
                    return;
                }
                // The core takes a host id rather than the snapshot, so the host list is fetched
                // and the snapshot is matched against it. A failing host list is forwarded as the
                // error, and for selection it is also kept for the diagnostic. This early return
                // skips the apply diagnostic and the usage record.
                if (method == "fonts.apply" || method == "fonts.selection")
                {
                    Dictionary<string, object> hosts = await fontCore.RequestAsync(
                        current, access, "hosts.list", new Dictionary<string, object>(), request.Token);
                    AssertFontSession(owner, epoch, request.Token);
                    if (!Equals(hosts["ok"], true))
                    {
                        if (method == "fonts.selection") selectionResult = hosts;
                        reply(new { type = "font-result", id, ok = false, error = hosts["error"] });
                        return;
                    }
                    string hostId = FontTargetTracker.ResolveHostId(target, hosts["result"]);
                    // Parameters are rebuilt so that only fontId and hostId reach the core for
                    // apply, and only hostId for selection.
                    parameters = method == "fonts.apply"
                        ? new Dictionary<string, object>
                        {
                            ["fontId"] = parameters["fontId"],
                            ["hostId"] = hostId
                        }
                        : new Dictionary<string, object> { ["hostId"] = hostId };
                }
                Dictionary<string, object> coreReply = await fontCore.RequestAsync(
                    current, access, method, parameters, request.Token);
                AssertFontSession(owner, epoch, request.Token);
                // Starts from the core's ok flag.
                usageOutcome = Equals(coreReply["ok"], true) ? "success" : "failure";
                // A successful apply counts as success only when its result reports
                // readbackVerified as true. Otherwise usage records "unknown".
                if (method == "fonts.apply" && usageOutcome == "success")
                {
                    bool verified = coreReply.TryGetValue("result", out object verifiedValue)
                        && verifiedValue is Dictionary<string, object> applyMetadata
                        && applyMetadata.TryGetValue("readbackVerified", out object verifiedFlag)
                        && Equals(verifiedFlag, true);
                    usageOutcome = verified ? "success" : "unknown";
                }
                // A successful font list refreshes the diagnostic name cache and adds the core and
                // platform versions to the result. Because this is the same dictionary that goes
                // into the reply below, the page receives both fields. The startup-font attempt is
                // started on the thread pool without being awaited.
                if (method == "fonts.list" && Equals(coreReply["ok"], true))
                {
                    RememberFontDiagnosticNames(coreReply["result"]);
                    if (coreReply["result"] is Dictionary<string, object> list)
                    {
                        list["coreVersion"] = current.Version;
                        list["platformVersion"] = AppVersion;
                        _ = Task.Run(() => TryApplyStartupFontAsync(target, owner, epoch));
                    }
                }
                if (method == "fonts.apply") appliedResult = coreReply;
                if (method == "fonts.selection") selectionResult = coreReply;
                // On success the core's result is passed through as it is. On failure its error
                // object is passed through, so the page sees the core's own code and message.
                response = Equals(coreReply["ok"], true)
                    ? new { type = "font-result", id, ok = true, result = coreReply["result"] }
                    : new { type = "font-result", id, ok = false, error = coreReply["error"] };
            }
            catch (Exception exception)
            {
                // FontCoreException keeps its code. Any OperationCanceledException, including
                // those thrown by AssertFontSession and by the linked token, becomes
                // SESSION_CHANGED. Everything else becomes FONT_OPERATION_FAILED. failureCode is
                // kept for the diagnostics.
                string code = exception is FontCoreException coreException ? coreException.Code
                    : exception is OperationCanceledException ? "SESSION_CHANGED" : "FONT_OPERATION_FAILED";
                failureCode = code;
                string failureMessage = exception is OperationCanceledException
                    ? "字体会话已改变，请重新打开字体工具。" : FriendlyError(exception, "ExecuteFontCommandAsync");
                response = new
                {
                    type = "font-result",
                    id,
                    ok = false,
                    error = new { code, message = ErrorDiagnostic.DisplayMessage(failureMessage) }
                };
            }
            finally
            {
                // Runs for returns inside try as well as for exceptions, so the gate is released
                // and the selection diagnostic is written on every path through the try block.
                if (metadataEntered) fontMetadataGate.Release();
                if (method == "fonts.selection")
                    RecordFontSelection(target, selectionResult, failureCode, elapsed.ElapsedMilliseconds);
            }
            // Reached only when the try block ran to its end or threw, never after one of the
            // early returns inside it.
            if (method == "fonts.apply")
                RecordFontApply(appliedFontId, target, appliedResult, failureCode, elapsed.ElapsedMilliseconds);
            // Usage is recorded only for methods the platform contract counts as features, under
            // the owner captured at the start.
            if (PlatformUsageContract.IsFeature("erp-font-manager", method))
                sessionBroker.Usage.Record(usageOwner, "erp-font-manager", "feature", method,
                    usageOutcome, elapsed.ElapsedMilliseconds, null, "", "", "");
            reply(response);
        }

        /// <summary>
        /// Unwraps a core reply. It returns result when ok is true and result is an object.
        /// Otherwise it throws the core's error as a FontCoreException with the same code and
        /// message, or throws SYNC_UNAVAILABLE when there is no error object. For example,
        /// {ok:false,error:{code:"X",message:"m"}} throws code X, and {ok:true,result:"text"} falls
        /// through to the error path.
        /// </summary>
        private static Dictionary<string, object> RequireFontPayload(Dictionary<string, object> result)
        {
            if (result.TryGetValue("ok", out object ok) && Equals(ok, true)
                && result.TryGetValue("result", out object payload)
                && payload is Dictionary<string, object> values)
                return values;
            if (result.TryGetValue("error", out object error) && error is Dictionary<string, object> failure)
                throw new FontCoreException(MessageString(failure, "code"), MessageString(failure, "message"));
            throw new FontCoreException("SYNC_UNAVAILABLE", "字体设置暂时无法同步，本机数据已保留。");
        }

        /// <summary>
        /// Rebuilds the map from font id to display names that the apply diagnostics use. The map
        /// is cleared first, so a malformed list leaves it empty. Strings longer than 256
        /// characters become empty, entries without an id are skipped, and a repeated id keeps its
        /// last entry. The loop stops as soon as 50000 ids are stored.
        /// </summary>
        private void RememberFontDiagnosticNames(object value)
        {
            fontDiagnosticNames.Clear();
            if (!(value is Dictionary<string, object> list)
                || !list.TryGetValue("fonts", out object fontsValue)
                || !(fontsValue is System.Collections.IEnumerable fonts)) return;
            foreach (object item in fonts)
            {
                if (!(item is Dictionary<string, object> font)) continue;
                string Text(string key) => font.TryGetValue(key, out object raw) && raw is string text && text.Length <= 256 ? text : "";
                string id = Text("id");
                if (id.Length != 0)
                    fontDiagnosticNames[id] = new[] { Text("name"), Text("family"), Text("postScript") };
                if (fontDiagnosticNames.Count >= 50000) return;
            }
        }

        /// <summary>
        /// Adds one apply attempt to an in-memory queue and rewrites the whole queue as JSON in the
        /// platform's diagnostics folder. Fields come from the core's result object, or from its
        /// error object when there is no result object. Any exception is swallowed, so writing
        /// diagnostics cannot change the command's reply.
        /// </summary>
        private void RecordFontApply(string fontId, FontTargetSnapshot target,
            Dictionary<string, object> reply, string failure, long milliseconds)
        {
            try
            {
                Dictionary<string, object> result = reply == null ? null
                    : reply.TryGetValue("result", out object payload) && payload is Dictionary<string, object> values ? values
                    : reply.TryGetValue("error", out object error) ? error as Dictionary<string, object> : null;
                object Value(string key) => result != null && result.TryGetValue(key, out object raw) ? raw : null;
                string Text(string key) => Value(key) as string ?? "";
                // A code reported by the core wins when it is a string of at most 80 characters.
                // Otherwise the code caught by ExecuteFontCommandAsync is used, which is empty
                // when nothing was thrown.
                string code = Value("code") is string reported && reported.Length <= 80 ? reported : failure;
                // Names come from the cache that the last successful fonts.list filled. An id not
                // in the cache records an empty array.
                fontDiagnosticNames.TryGetValue(fontId, out string[] names);
                var diagnostic = new
                {
                    time = DateTimeOffset.UtcNow.ToString("o"),
                    fontId,
                    names = names ?? Array.Empty<string>(),
                    target = target?.Kind ?? "",
                    processId = target?.ProcessId ?? 0u,
                    elapsedMilliseconds = milliseconds,
                    code,
                    writeAcknowledged = Equals(Value("writeAcknowledged"), true),
                    readbackVerified = Equals(Value("readbackVerified"), true),
                    requestedFont = Text("requestedFont"),
                    actualFont = Text("actualFont"),
                    appliedCount = Value("appliedCount") is int count ? count : 0
                };
                // Keeps the 20 most recent attempts, dropping the oldest first.
                fontApplyAttempts.Enqueue(diagnostic);
                while (fontApplyAttempts.Count > 20) fontApplyAttempts.Dequeue();
                string directory = Path.Combine(PlatformLocations.LocalPlatformRoot, "diagnostics");
                Directory.CreateDirectory(directory);
                string final = Path.Combine(directory, "font-apply-recent.json");
                // The file is written to a .tmp sibling first and then moved into place, with
                // File.Replace when the file already exists and File.Move otherwise, so this
                // method never leaves the final file half-written.
                string temporary = final + ".tmp";
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(temporary, fontSerializer.Serialize(new
                {
                    platformVersion = AppVersion,
                    attempts = fontApplyAttempts.ToArray()
                }), new UTF8Encoding(false));
                if (File.Exists(final)) File.Replace(temporary, final, null);
                else File.Move(temporary, final);
            }
            catch { }
        }

        /// <summary>
        /// Works like RecordFontApply but keeps 10 entries. It skips the write when target kind,
        /// process id, status, code and font name all equal the previous entry, so repeating an
        /// identical outcome does not rewrite the file. Time and elapsed milliseconds are not part
        /// of that comparison.
        /// </summary>
        private void RecordFontSelection(FontTargetSnapshot target,
            Dictionary<string, object> reply, string failure, long milliseconds)
        {
            try
            {
                // Unlike in RecordFontApply, a result key whose value is not an object yields null
                // here, not the error object.
                Dictionary<string, object> detail = reply == null ? null
                    : reply.TryGetValue("result", out object payload) ? payload as Dictionary<string, object>
                    : reply.TryGetValue("error", out object error) ? error as Dictionary<string, object> : null;
                string Text(string key, int limit) => detail != null && detail.TryGetValue(key, out object raw)
                    && raw is string text && text.Length <= limit ? text : "";
                string code = Text("code", 80);
                if (code.Length == 0) code = failure;
                // A null target records status "no-host" whatever the reply says.
                string status = target == null ? "no-host" : Text("status", 80);
                string fontName = Text("fontName", 256);
                string fingerprint = fontSerializer.Serialize(new
                {
                    targetKind = target?.Kind ?? "",
                    processId = target?.ProcessId ?? 0u,
                    status,
                    code,
                    fontName
                });
                // lastFontSelectionDiagnostic holds the fingerprint of the last recorded entry and
                // persists across calls.
                if (fingerprint == lastFontSelectionDiagnostic) return;
                lastFontSelectionDiagnostic = fingerprint;
                fontSelectionAttempts.Enqueue(new
                {
                    time = DateTimeOffset.UtcNow.ToString("o"),
                    targetKind = target?.Kind ?? "",
                    processId = target?.ProcessId ?? 0u,
                    status,
                    code,
                    fontName,
                    elapsedMilliseconds = milliseconds
                });
                while (fontSelectionAttempts.Count > 10) fontSelectionAttempts.Dequeue();
                string directory = Path.Combine(PlatformLocations.LocalPlatformRoot, "diagnostics");
                Directory.CreateDirectory(directory);
                string final = Path.Combine(directory, "font-selection-recent.json");
                string temporary = final + ".tmp";
                File.WriteAllText(temporary, fontSerializer.Serialize(new
                {
                    platformVersion = AppVersion,
                    attempts = fontSelectionAttempts.ToArray()
                }), new UTF8Encoding(false));
                if (File.Exists(final)) File.Replace(temporary, final, null);
                else File.Move(temporary, final);
            }
            catch { }
        }

        /// <summary>
        /// The check that ExecuteFontCommandAsync runs after each await. It throws
        /// OperationCanceledException when the token is cancelled, the epoch has moved, the stored
        /// login differs from owner, or the platform is exiting. Each call reloads the stored
        /// session.
        /// </summary>
        private void AssertFontSession(string owner, int epoch, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (epoch != Volatile.Read(ref fontAccessEpoch)
                || sessionStore.Load() != owner || platformExitInProgress)
                throw new OperationCanceledException("字体会话已改变。");
        }

        private void SendFontReply(WebView2 origin, object reply)
        {
            // Drops replies from any WebView that is not the current font window's browser, so an
            // answer meant for a closed or replaced window is never posted.
            if (!ReferenceEquals(origin, fontWindow?.Browser)) return;
            origin?.CoreWebView2?.PostWebMessageAsJson(fontSerializer.Serialize(reply));
        }

        /// <summary>
        /// Ends the current font session. When closeWindow is true, it first retires and closes the
        /// font window and tells the workspace page that its native settings closed. It then raises
        /// the epoch and swaps in a fresh token source before cancelling the old one, so a request
        /// woken by that cancellation already sees the new epoch. It returns the result of
        /// fontCore.CloseAsync, and the old source is disposed only after that call finishes.
        /// </summary>
        private async Task<bool> ReleaseFontSessionAsync(bool closeWindow = true)
        {
            if (closeWindow)
            {
                RetireNativeFontWindow();
                FontWorkspaceWindow window = fontWindow;
                if (window != null)
                    PostWorkspaceJson(webSerializer.Serialize(
                        new { type = "native-font-settings-closed", id = window.NativeSettingsId }));
                // fontWindow is cleared before CloseForShutdown, so SendFontReply already rejects
                // that window's browser while it closes.
                fontWindow = null;
                window?.CloseForShutdown();
            }
            Interlocked.Increment(ref fontAccessEpoch);
            CancellationTokenSource previous = Interlocked.Exchange(
                ref fontSession, new CancellationTokenSource());
            previous.Cancel();
            try
            {
                return await fontCore.CloseAsync();
            }
            finally
            {
                previous.Dispose();
            }
        }

        /// <summary>
        /// Guards maintenance of a product. The converter product key is refused outright while a
        /// conversion is running. The font tool's session is released and must report a clean
        /// close. Every other product key passes.
        /// </summary>
        private async Task RequireFontStoppedForMaintenanceAsync(string productKey)
        {
            if (productKey == "cdr-version-converter" && converterBusy)
                throw new IOException("CDR 转换仍在进行，请完成后再更新或卸载。");
            if (productKey != "erp-font-manager") return;
            if (!await ReleaseFontSessionAsync())
                throw new IOException("字体服务仍在结束工作，程序和数据已保留。请稍后重试维护。");
        }

        /// <summary>
        /// Two sessions are the same invite owner only when both are non-null and share both the
        /// account id and the token, so logging in again with a new token counts as a different
        /// owner.
        /// </summary>
        private static bool SameInviteOwner(AccountSession left, AccountSession right) =>
            left != null && right != null
            && left.Account.Id == right.Account.Id && left.Token == right.Token;

        /// <summary>
        /// Throws OperationCanceledException when cancel is triggered or the current session no
        /// longer matches owner. The invite methods use this as their check.
        /// </summary>
        private void RequireInviteOwner(
            AccountSession owner, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if (!SameInviteOwner(session, owner)) throw new OperationCanceledException();
        }


        /// <summary>
        /// Cancels any invite work and clears every cached owner, preparation, pending update and
        /// verified invite, then reports idle. Cancel comes before Dispose so running work sees the
        /// cancellation, and the field is nulled so later calls never touch the disposed source.
        /// </summary>
        private void ResetInvitePackagePreparation()
        {
            inviteWorkCancellation?.Cancel();
            inviteWorkCancellation?.Dispose();
            inviteWorkCancellation = null;
            autoInviteOwner = null;
            inviteWorkOwner = null;
            invitePreparation = null;
            pendingInviteUpdate = null;
            lastVerifiedInviteOwner = null;
            lastVerifiedInvite = null;
            invitePackageState = "idle";
            SendInvitePackageState();
        }

        private void SendInvitePackageState()
        {
            // Sends nothing until the workspace page is ready.
            if (!WorkspaceClientReady) return;
            // The stored state is shown only when the current session owns the invite work. Any
            // other session sees idle.
            string state = SameInviteOwner(session, inviteWorkOwner)
                ? invitePackageState : "idle";
            PostWorkspaceJson(webSerializer.Serialize(
                new { type = "invite-package-state", state }));
        }

        private void SetInvitePackageState(
            AccountSession owner, string state, CancellationToken cancel)
        {
            // A stale owner or a cancelled token makes this throw before any state changes.
            RequireInviteOwner(owner, cancel);
            // unsupported and unavailable also drop any pending invite update.
            if (state is "unsupported" or "unavailable") pendingInviteUpdate = null;
            invitePackageState = state;
            SendInvitePackageState();
        }

        /// <summary>
        /// Starts background preparation at most once for each owner. autoInviteOwner is set even
        /// when the owner is already doing invite work, and in that case nothing new is started.
        /// </summary>
        private void StartInvitePackagePreparation(AccountSession owner)
        {
            if (SameInviteOwner(autoInviteOwner, owner)) return;
            autoInviteOwner = owner;
            if (SameInviteOwner(inviteWorkOwner, owner)) return;
            _ = PrepareInviteAfterLoginAsync(owner);
        }

        /// <summary>
        /// Wrapper that is started without being awaited. Every exception, including cancellation,
        /// is swallowed.
        /// </summary>
        private async Task PrepareInviteAfterLoginAsync(AccountSession owner)
        {
            try { await PrepareInvitePackageAsync(owner); }
            catch { }
        }

        /// <summary>
        /// When no candidates are given and the same owner's preparation is still running, that
        /// task is returned as it is. Otherwise the previous work is cancelled and disposed, a new
        /// source linked to the window lifetime is created, and preparation starts over. A finished
        /// task or an explicit candidate list always starts fresh.
        /// </summary>
        private Task<PreparedInvite> PrepareInvitePackageAsync(
            AccountSession owner,
            IEnumerable<string> candidates = null)
        {
            if (candidates == null && SameInviteOwner(inviteWorkOwner, owner)
                && invitePreparation is { IsCompleted: false })
                return invitePreparation;
            inviteWorkCancellation?.Cancel();
            inviteWorkCancellation?.Dispose();
            inviteWorkCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                lifetime.Token);
            inviteWorkOwner = owner;
            invitePreparation = PrepareInvitePackageCoreAsync(
                owner, candidates, inviteWorkCancellation.Token);
            return invitePreparation;
        }
    }
}
