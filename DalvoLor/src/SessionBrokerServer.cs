/*
 * Runs a local broker that answers requests from product client processes: account status, cloud
 * print settings and backups, feedback, the optional photo model, print quota, proxied account API
 * calls and requests to show platform windows. Start writes a descriptor file, then builds the
 * transport with DispatchAsync as its handler and starts usage reporting. DispatchAsync loads the
 * stored session token once per request, normalizes the operation name and routes it through one
 * switch. Most branches first check that the calling process runs from the active install
 * directory of the product it names. Photo-model import progress is shared state guarded by a
 * single lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace DalvoLor
{
    /// <summary>
    /// Owns the transport, the usage service and the two cloud clients, and releases them in
    /// Dispose. Start does nothing once a transport exists.
    /// </summary>
    public sealed class SessionBrokerServer : IDisposable
    {
        /// <summary>
        /// The store is read again at several points, through Load for the bare token and
        /// LoadSavedSession for token plus account. This lets a branch notice that the login
        /// changed while a remote call was in flight.
        /// </summary>
        private readonly SessionStore sessionStore;
        private readonly AccountApi accountApi;
        /// <summary>
        /// Built in the constructor from the same store and account API. Start starts it and
        /// Dispose disposes it; the telemetry and print-report branches feed it through
        /// QueueFeatures and Record.
        /// </summary>
        internal PlatformUsageService Usage { get; }
        private readonly ProductAccessService productAccess;
        /// <summary>
        /// Shared serializer with its default length limit. The backup branch and
        /// ValidateProductApiRequest create their own instances instead.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer json =
            new System.Web.Script.Serialization.JavaScriptSerializer();
        private readonly FeedbackService feedbackService;
        private readonly PrintSettingsCloud printSettingsCloud = new PrintSettingsCloud();
        private readonly SettingsBackupsCloud settingsBackupsCloud = new SettingsBackupsCloud();
        /// <summary>
        /// Called with true for show-login and with false for show-platform, and as the fallback
        /// for show-native-workspace.
        /// </summary>
        private readonly Action<bool> showPlatform;
        /// <summary>
        /// Arguments are a module name, a product key and a version string, for example
        /// ("product-update", productKey, request.ClientVersion) or ("organizer",
        /// "receive-assistant", "").
        /// </summary>
        private readonly Action<string, string, string> showSharedModule;
        /// <summary>
        /// Stays null until Start runs. Start uses it as its already-started flag, and Dispose
        /// skips it when it is still null.
        /// </summary>
        private SessionBrokerTransport transport;
        /// <summary>
        /// Optional hooks set from outside. When a hook is null, its branch returns a fixed
        /// fallback response instead of calling it.
        /// </summary>
        public Func<string, string, bool, Task<SessionBrokerResponse>> ReadProductUpdate { get; set; }
        public Action ShowNativeWorkspace { get; set; }
        public Func<Task<SessionBrokerResponse>> ReadStartupStatus { get; set; }
        public Func<string, string, string, Task<SessionBrokerResponse>> DownloadPhotoModel { get; set; }
        /// <summary>
        /// Called with a null path by open-photo-model and with the parsed path by
        /// import-photo-model. In both cases its response goes back to the client unchanged.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<SessionBrokerResponse>> importPhotoModel;
        /// <summary>
        /// Guards modelImportStatus and the Invalidate and Status calls made on the lazily built
        /// photo model in the methods below.
        /// </summary>
        private readonly object modelImportGate = new object();
        /// <summary>
        /// Replaces any earlier snapshot with a new one. runtimeReady is always false while a
        /// snapshot exists. Progress is clamped only from below, so -5 is stored as 0 and 150 stays
        /// 150.
        /// </summary>
        public void SetPhotoModelImportStatus(bool busy, int progress, string message)
        {
            lock (modelImportGate)
            {
                modelImportStatus = new Dictionary<string, object>{
                    {"runtimeReady", false}, {"busy", busy}, {"progress", Math.Max(0,progress)}, {"message", message}};
            }
        }
        /// <summary>
        /// Drops the snapshot and invalidates the model, so the next status read falls through to
        /// PhotoModel.Status().
        /// </summary>
        public void CompletePhotoModelImport()
        {
            lock (modelImportGate)
            {
                PhotoModel.Invalidate(); modelImportStatus = null;
            }
        }
        /// <summary>
        /// Returns a copy of the snapshot so callers cannot change the shared dictionary. Without
        /// verify, any snapshot wins. With verify, only a busy snapshot is kept. A finished
        /// snapshot is discarded and the model invalidated before fresh status is read. For
        /// example, a snapshot with busy=false read with verify=true yields PhotoModel.Status()
        /// after invalidation.
        /// </summary>
        private Dictionary<string, object> ReadPhotoModelStatus(bool verify)
        {
            lock (modelImportGate)
            {
                // The (bool) cast assumes the "busy" entry set by SetPhotoModelImportStatus is
                // present.
                if (modelImportStatus != null && (!verify || (bool)modelImportStatus["busy"]))
                    return new Dictionary<string, object>(modelImportStatus);
                if (verify)
                {
                    modelImportStatus = null;
                    PhotoModel.Invalidate();
                }
                return PhotoModel.Status();
            }
        }
        /// <summary>
        /// Null means no import progress has been reported since the last completion or verify.
        /// </summary>
        private Dictionary<string,object> modelImportStatus;
        private OptionalPhotoModel photoModel;
        /// <summary>
        /// Built on first access from catalog-source.json in the application base directory. A JSON
        /// body that deserializes to null throws InvalidDataException, and a missing file throws
        /// from File.ReadAllText, so the first status read can fail this way.
        /// </summary>
        private OptionalPhotoModel PhotoModel
        {
            get
            {
                return photoModel ?? (photoModel = new OptionalPhotoModel(
                    new RuntimePackStore(null, null, null),
                    json.Deserialize<CatalogSource>(File.ReadAllText(
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog-source.json"))) ??
                    throw new InvalidDataException("缺少模型包验签配置。")));
            }
        }
        /// <summary>
        /// Touches only an already built model and never forces the catalog file to be read.
        /// </summary>
        public void InvalidatePhotoModel() { if (photoModel != null) photoModel.Invalidate(); }
        /// <summary>
        /// Thin pass-through to ProductAccessService for callers outside the broker dispatch.
        /// </summary>
        public Task<SessionBrokerResponse> ReadProductAccessAsync(string product, string version, CancellationToken cancel)
        {
            return productAccess.ReadAsync(product, version, cancel);
        }
        internal Task<SessionBrokerResponse> RecoverOrganizerClockAsync(string version, string nonce, CancellationToken cancel)
        {
            return productAccess.RecoverOrganizerClockAsync(version, nonce, cancel);
        }
        /// <summary>
        /// Usage and productAccess are both built from the same store and account API passed in
        /// here, so all three see the same session.
        /// </summary>
        public SessionBrokerServer(
            SessionStore sessionStore,
            AccountApi accountApi,
            FeedbackService feedbackService,
            Action<bool> showPlatform,
            Action<string, string, string> showSharedModule,
            Func<string, CancellationToken, Task<SessionBrokerResponse>> importPhotoModel)
        {
            this.sessionStore = sessionStore;
            this.accountApi = accountApi;
            Usage = new PlatformUsageService(sessionStore, accountApi);
            productAccess = new ProductAccessService(sessionStore, accountApi);
            this.feedbackService = feedbackService;
            this.showPlatform = showPlatform;
            this.showSharedModule = showSharedModule;
            this.importPhotoModel = importPhotoModel;
        }

        /// <summary>
        /// Order matters: the local access revision is changed and broker.json, which names the
        /// pipe, is written before the transport is created and started. Usage reporting starts
        /// last.
        /// </summary>
        public void Start()
        {
            // A second call returns here, so the descriptor is not rewritten and no second
            // transport is created.
            if (transport != null)
            {
                return;
            }
            LocalAccessRevision.Change(PlatformLocations.LocalPlatformRoot);
            WriteDescriptor();
            transport = new SessionBrokerTransport(SessionBrokerProtocol.PipeName, DispatchAsync);
            transport.Start();
            Usage.Start();
        }

        /// <summary>
        /// Warms product access for two fixed product keys. For each product that is installed, it
        /// takes the x.y.z version from the entry executable and calls productAccess.ReadAsync,
        /// discarding the response. Cancellation ends the whole loop. Any other exception skips
        /// just that product.
        /// </summary>
        public async Task PrepareLocalAccessAsync(CancellationToken cancellationToken)
        {
            foreach (string productKey in new string[] {
                "valtatix-erp",
                "cdr-version-converter"
            })
            {
                try
                {
                    // Reads the state with a null root, unlike ResolveManagedProductClient, which
                    // passes PlatformLocations.StateRoot.
                    var state = new PlatformStateStore(null).Read(productKey);
                    if (state == null || state.Status != "installed")
                    {
                        continue;
                    }
                    // The entry path is resolved to a full path so that segments such as ".."
                    // cannot move it outside the active version directory unnoticed.
                    string exe = Path.GetFullPath(Path.Combine(
                        state.ActiveVersionDirectory, state.EntryRelativePath));
                    string rootPath = Path.GetFullPath(state.ActiveVersionDirectory)
                        .TrimEnd(Path.DirectorySeparatorChar);
                    // The separator is appended so that a sibling directory sharing the prefix,
                    // such as "...\1.2b" against root "...\1.2", does not count as inside.
                    if (!exe.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // GetVersionInfo throws for a missing file, which the empty catch turns into a
                    // skip.
                    string version = FileVersionInfo.GetVersionInfo(exe).ProductVersion;
                    string systemVersion = Regex.Match(
                        version ?? state.Version, @"\d+\.\d+\.\d+").Value;
                    if (systemVersion.Length > 0)
                    {
                        await productAccess.ReadAsync(productKey, systemVersion, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Handler passed to the transport. It receives the client process id alongside the request
        /// and returns one response per request. Exceptions thrown from branches, such as
        /// UnauthorizedAccessException and InvalidDataException, are not caught here and propagate
        /// to the transport.
        /// </summary>
        private async Task<SessionBrokerResponse> DispatchAsync(
            SessionBrokerRequest request,
            uint clientProcessId,
            CancellationToken cancellationToken)
        {
            // Checked before anything else, so a client on any protocol version other than 1 gets
            // only this mismatch answer.
            if (request.ProtocolVersion != 1)
            {
                return new SessionBrokerResponse
                {
                    Ok = false,
                    Status = "protocol_mismatch",
                    Message = "会话协议版本不兼容。"
                };
            }

            // Loaded once per request. Later comparisons with sessionStore.Load() or the saved
            // session check against this snapshot to detect a login switch during awaits.
            string token = sessionStore.Load();
            // A null operation becomes empty and falls to the default branch. Case and surrounding
            // spaces are ignored, so " Ping " is handled as "ping".
            string operation = (request.Operation ?? "").Trim().ToLowerInvariant();

            switch (operation)
            {
                case "telemetry-events":
                {
                    // The resolved key can differ from the requested one, for example the beta key
                    // for a beta install. That resolved key is what gets recorded as the reporter.
                    string reporter = ResolveManagedProductClient(
                        request.ProductKey, clientProcessId);
                    // 录入必须由已验证的产品客户端进程发起。
                    return Usage.QueueFeatures(token, reporter, request.BodyJson);
                }
                case "telemetry-launch":
                {
                    // The checked cast throws OverflowException for ids above int.MaxValue instead
                    // of wrapping to a negative id.
                    string launcher = Path.GetFullPath(PlatformUpdateGuard.ReadProcessPath(
                        checked((int)clientProcessId)));
                    // Only the launcher executable next to this assembly may report launches. The
                    // comparison is on full paths, ignoring case.
                    if (!string.Equals(launcher, Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                            "DalvoLorLauncher.exe"),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new UnauthorizedAccessException("启动统计来源不匹配。");
                    }
                    int clientProcess;
                    // The body carries the launched product's process id as plain decimal text.
                    // "4120" is accepted, while "0", "-3" and "abc" are rejected.
                    if (!int.TryParse(request.BodyJson, out clientProcess) || clientProcess <= 0)
                    {
                        throw new InvalidDataException("启动统计进程无效。");
                    }
                    // The product key is then verified against the launched process, not the
                    // launcher, so a launch counts only for a process running from that product's
                    // active directory.
                    string productKey = ResolveManagedProductClient(
                        request.ProductKey, checked((uint)clientProcess));
                    // Records a launch event with an empty feature name. The response reports
                    // "queued" rather than waiting for delivery.
                    Usage.Record(token, productKey, "launch", "",
                        "success", null, null);
                    return new SessionBrokerResponse { Ok = true, Status = "queued" };
                }
                case "read-print-settings-cloud":
                case "write-print-settings-cloud":
                {
                    // The caller check runs before the product check. The product comparison is
                    // ordinal and case-sensitive here, unlike the print-quota branch.
                    AssertManagedProductClient(request.ProductKey, clientProcessId);
                    if (request.ProductKey != "file-print-assistant")
                    {
                        throw new UnauthorizedAccessException("该产品不能读取打印配置。");
                    }
                    var current = sessionStore.LoadSavedSession();
                    // A saved session counts only when its token equals the token loaded for this
                    // request and it carries a non-blank account id.
                    string cloudAccountId = current == null || current.Account == null
                        ? null : current.Account.Id;
                    if (current == null || current.Token != token || string.IsNullOrWhiteSpace(cloudAccountId))
                    {
                        return new SessionBrokerResponse
                        {
                            Ok = false,
                            Status = "login_required",
                            Message = "请先登录印广云账号。"
                        };
                    }
                    // Writes must name the account the client believes it is syncing, compared
                    // ordinally with the current account id. Reads skip this check.
                    if (operation == "write-print-settings-cloud")
                    {
                        object expected;
                        if (!((json.Deserialize<Dictionary<string, object>>(
                                request.BodyJson ?? "") ?? new Dictionary<string, object>())
                            .TryGetValue("expectedAccountId", out expected))
                            || !string.Equals(Convert.ToString(expected), cloudAccountId, StringComparison.Ordinal))
                        {
                            return new SessionBrokerResponse { Ok = false,
                                Status = "account_changed", Message = "登录账号已切换，请重新开启云同步。" };
                        }
                    }
                    // The work runs through CloudSettingsSyncQueue with the cancellation token it
                    // supplies. The session is checked before and after the remote call, and a
                    // response produced under a different token or account is replaced by
                    // account_changed.
                    return await CloudSettingsSyncQueue.RunAsync(async syncToken =>
                    {
                        var stillCurrent = sessionStore.LoadSavedSession();
                        if (stillCurrent == null || stillCurrent.Token != token
                            || stillCurrent.Account == null || stillCurrent.Account.Id != cloudAccountId)
                        {
                            return new SessionBrokerResponse { Ok = false,
                                Status = "account_changed", Message = "登录账号已切换，请重新开启云同步。" };
                        }
                        // A fresh online token is obtained for each run from the stored session
                        // token.
                        string onlineToken = await accountApi.OnlineTokenAsync(token, syncToken).ConfigureAwait(false);
                        var response = await printSettingsCloud.ExecuteAsync(onlineToken, cloudAccountId,
                            operation == "write-print-settings-cloud", request.BodyJson ?? "", syncToken).ConfigureAwait(false);
                        var after = sessionStore.LoadSavedSession();
                        return after == null || after.Token != token || after.Account == null
                            || after.Account.Id != cloudAccountId
                            ? new SessionBrokerResponse { Ok = false,
                                Status = "account_changed", Message = "登录账号已切换，请重新开启云同步。" }
                            : response;
                    }, cancellationToken).ConfigureAwait(false);
                }
                case "print-settings-backups":
                {
                    AssertManagedProductClient(request.ProductKey, clientProcessId);
                    if (request.ProductKey != "file-print-assistant")
                    {
                        throw new UnauthorizedAccessException("该产品不能访问打印备份。");
                    }
                    var current = sessionStore.LoadSavedSession();
                    string backupAccountId = current == null || current.Account == null ? null : current.Account.Id;
                    if (current == null || current.Token != token || string.IsNullOrWhiteSpace(backupAccountId))
                    {
                        return new SessionBrokerResponse { Ok = false,
                            Status = "login_required", Message = "请先登录印广云账号。" };
                    }
                    Dictionary<string,object> backupCommand;
                    // This serializer caps the backup body at 819200 characters. Backup bodies may
                    // carry more data than other requests.
                    var backupJson = new System.Web.Script.Serialization.JavaScriptSerializer()
                        { MaxJsonLength = 819200 };
                    backupCommand = backupJson.Deserialize<Dictionary<string,object>>(request.BodyJson ?? "");
                    if (backupCommand == null)
                    {
                        throw new InvalidDataException("备份请求无效。");
                    }
                    object action;
                    // Only an action equal to "list" skips the account check. Any other action,
                    // including a missing one, must carry an expectedAccountId matching the
                    // current account.
                    if (!backupCommand.TryGetValue("action", out action) || !Equals(action, "list"))
                    {
                        object expected;
                        if (!backupCommand.TryGetValue("expectedAccountId", out expected)
                            || !string.Equals(Convert.ToString(expected), backupAccountId, StringComparison.Ordinal))
                        {
                            return new SessionBrokerResponse { Ok = false, Status = "account_changed",
                                Message = "登录账号已切换，请刷新备份。" };
                        }
                    }
                    // Removed before forwarding, so the backup service receives only the command
                    // fields.
                    backupCommand.Remove("expectedAccountId");
                    return await CloudSettingsSyncQueue.RunAsync(async syncToken =>
                    {
                        var backupCurrent = sessionStore.LoadSavedSession();
                        if (backupCurrent == null || backupCurrent.Token != token
                            || backupCurrent.Account == null || backupCurrent.Account.Id != backupAccountId)
                        {
                            return new SessionBrokerResponse { Ok = false, Status = "account_changed",
                                Message = "登录账号已切换，请刷新备份。" };
                        }
                        string onlineToken = await accountApi.OnlineTokenAsync(token, syncToken).ConfigureAwait(false);
                        // The backups are requested under the "print" category. On success the
                        // result is wrapped with the account id it was read for.
                        var backup = await settingsBackupsCloud.ExecuteAsync(
                            onlineToken, "print", backupCommand, syncToken).ConfigureAwait(false);
                        backupCurrent = sessionStore.LoadSavedSession();
                        return backupCurrent == null || backupCurrent.Token != token
                            || backupCurrent.Account == null || backupCurrent.Account.Id != backupAccountId
                            ? new SessionBrokerResponse { Ok = false, Status = "account_changed",
                                Message = "登录账号已切换，请刷新备份。" }
                            : new SessionBrokerResponse { Ok = true, Status = "ready",
                                AccountId = backupAccountId, Payload = backup };
                    }, cancellationToken).ConfigureAwait(false);
                }
                case "ping":
                {
                    // No caller check is made. The status reflects only whether a token is stored,
                    // without contacting the account service.
                    return new SessionBrokerResponse
                    {
                        Ok = true,
                        Status = string.IsNullOrWhiteSpace(token) ? "login_required" : "signed_in"
                    };
                }
                case "account-status":
                {
                    AssertManagedProductClient(request.ProductKey, clientProcessId);
                    var current = sessionStore.LoadSavedSession();
                    // AccountId is filled only when the saved session's token matches the token
                    // loaded for this request; otherwise it is empty.
                    return new SessionBrokerResponse
                    {
                        Ok = true,
                        Status = string.IsNullOrWhiteSpace(token) ? "login_required" : "signed_in",
                        AccountId = current?.Token == token ? current.Account.Id : ""
                    };
                }
                case "show-login":
                {
                    // The window branches below make no caller check. They only invoke UI
                    // callbacks and report the request as handled.
                    showPlatform(true);
                    return new SessionBrokerResponse { Ok = true, Status = "login_required" };
                }
                case "show-organizer":
                {
                    showSharedModule("organizer", "receive-assistant", "");
                    return new SessionBrokerResponse { Ok = true, Status = "shown" };
                }
                case "show-converter":
                {
                    // Unlike the other show branches, this one reports "requested" rather than
                    // "shown".
                    showSharedModule("converter", "cdr-version-converter", "");
                    return new SessionBrokerResponse { Ok = true, Status = "requested" };
                }
                case "show-font-workspace":
                {
                    showSharedModule("font-workspace", "erp-font-manager", "");
                    return new SessionBrokerResponse { Ok = true, Status = "shown" };
                }
                case "installation-startup-status":
                {
                    // A null hook returns ui_starting. The hook's task is awaited without
                    // ConfigureAwait(false), unlike most awaits in this method.
                    return ReadStartupStatus == null
                        ? new SessionBrokerResponse { Ok = false, Status = "ui_starting" }
                        : await ReadStartupStatus();
                }
                case "show-platform":
                {
                    showPlatform(false);
                    return new SessionBrokerResponse { Ok = true, Status = "shown" };
                }
                // Uses the ShowNativeWorkspace hook when set, otherwise falls back to showing the
                // platform without the login flag.
                case "show-native-workspace":
                {
                    (ShowNativeWorkspace ?? (() => showPlatform(false)))();
                    return new SessionBrokerResponse { Ok = true, Status = "shown" };
                }
                case "request-product-update":
                case "product-update-status":
                {
                    // The resolved key, not the requested one, is passed to the hook and to the
                    // update module.
                    string productKey = ResolveManagedProductClient(
                        request.ProductKey, clientProcessId);
                    if (ReadProductUpdate == null)
                    {
                        return new SessionBrokerResponse { Ok = false, Status = "unavailable" };
                    }
                    var response = await ReadProductUpdate(
                        productKey, request.ClientVersion,
                        operation == "request-product-update").ConfigureAwait(false);
                    // The hook is told whether this is a request (true) or a status query (false).
                    // A request that finds an update opens the product-update module with the
                    // client's version, and the status is rewritten to "accepted".
                    if (operation == "request-product-update" && response.Ok
                        && response.Status == "update_available")
                    {
                        showSharedModule("product-update", productKey, request.ClientVersion);
                        response.Status = "accepted";
                    }
                    return response;
                }
                case "export-runtime-logs":
                {
                    string productKey = ResolveManagedProductClient(
                        request.ProductKey, clientProcessId);
                    var builder = new RuntimeLogBundle(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        PlatformLocations.LocalPlatformRoot,
                        PlatformRuntimeIdentity.IsLocalVerification);
                    var states = new PlatformStateStore(null);
                    // Versions for the bundle come from this assembly for the platform key and
                    // from recorded install state for other keys. An unknown product yields an
                    // empty string.
                    byte[] bundle = builder.Build(productKey, false, key =>
                        key == "dalvolor-platform"
                            ? typeof(SessionBrokerServer).Assembly.GetName().Version.ToString()
                            : states.Read(key)?.Version ?? "",
                        true);
                    // The limit is 1048576 bytes (1 MiB) of zip data. Since Base64 grows data by
                    // about four thirds, the largest payload string is roughly 1.4 million
                    // characters.
                    if (bundle.Length > 1048576)
                    {
                        return new SessionBrokerResponse { Ok = false,
                            Status = "bundle_too_large", Message = "日志包超过直接导出上限，请从平台导出。" };
                    }
                    return new SessionBrokerResponse { Ok = true, Status = "exported",
                        ProductKey = productKey,
                        Payload = new Dictionary<string, object> {
                            {"zipBase64", Convert.ToBase64String(bundle)} }
                    };
                }
                case "open-about":
                case "open-feedback":
                {
                    AssertManagedProductClient(request.ProductKey, clientProcessId);
                    // Uses the raw operation text, so "Open-Feedback" still picks the feedback
                    // module through the case-insensitive EndsWith. The unresolved
                    // request.ProductKey is what gets passed on.
                    string requested = request.Operation ?? "";
                    showSharedModule(
                        requested.EndsWith("feedback", StringComparison.OrdinalIgnoreCase) ? "feedback" : "about",
                        request.ProductKey, request.ClientVersion);
                    return new SessionBrokerResponse { Ok = true, Status = "shown",
                        ProductKey = request.ProductKey };
                }
                case "open-photo-model":
                case "quote-photo-model-download":
                case "photo-model-status":
                case "photo-model-verify":
                case "import-photo-model":
                case "download-photo-model":
                {
                    AssertManagedProductClient(request.ProductKey, clientProcessId);
                    // After the caller check, the product must also be one that OptionalPhotoModel
                    // supports. The branch then splits into online (quote, download), import
                    // (open, import) and status (status, verify) paths.
                    if (!OptionalPhotoModel.Supports(request.ProductKey))
                    {
                        throw new UnauthorizedAccessException("该产品不支持证件照模型包。");
                    }
                    if (operation == "quote-photo-model-download" || operation == "download-photo-model")
                    {
                        // Only the online paths need a login and Windows 10 or later. Local import
                        // and status reads work without a token.
                        if (string.IsNullOrWhiteSpace(token))
                        {
                            return new SessionBrokerResponse { Ok = false, Status = "login_required",
                                Message = "在线下载 HR 模型需要登录；本地导入和使用仍免费。" };
                        }
                        if (PlatformSystemProfile.Current().WindowsVersion.Major < 10)
                        {
                            throw new InvalidOperationException("HR 在线模型包目前仅支持 Win10/11，未扣积分。");
                        }
                        if (operation == "quote-photo-model-download")
                        {
                            // The quote is requested with the client-supplied device id and
                            // returned as the payload.
                            var quote = await accountApi.HrRequestAsync(
                                token, request.DeviceId, "quote", null, cancellationToken);
                            return new SessionBrokerResponse { Ok = true, Status = "quote", Payload = quote };
                        }
                        // A download needs a body carrying the sha256 the client confirmed from
                        // the quote. That value is passed to the hook as text.
                        var downloadBody = json.Deserialize<Dictionary<string, object>>(request.BodyJson);
                        object sha256;
                        if (downloadBody == null || !downloadBody.TryGetValue("sha256", out sha256))
                        {
                            throw new InvalidDataException("请先确认下载信息。");
                        }
                        if (DownloadPhotoModel == null)
                        {
                            // This response carries a message but no Status value.
                            return new SessionBrokerResponse { Ok = false, Message = "请更新印广云平台后重试。" };
                        }
                        return await DownloadPhotoModel(token, request.DeviceId, Convert.ToString(sha256) ?? "");
                    }
                    if (operation == "open-photo-model")
                    {
                        return await importPhotoModel(null, cancellationToken).ConfigureAwait(false);
                    }
                    if (operation == "import-photo-model")
                    {
                        string importPath;
                        try
                        {
                            // Parse failures of these four exception types become invalid_request
                            // responses. Any other exception propagates.
                            importPath = OptionalPhotoModel.ParseImportPath(request.BodyJson);
                        }
                        catch (Exception ex) when (ex is ArgumentException || ex is InvalidDataException
                            || ex is IOException || ex is NotSupportedException)
                        {
                            return new SessionBrokerResponse { Ok = false,
                                Status = "invalid_request", Message = ex.Message };
                        }
                        return await importPhotoModel(importPath, cancellationToken).ConfigureAwait(false);
                    }
                    // photo-model-status reads without verify, while photo-model-verify may
                    // discard a finished import snapshot first, as described in
                    // ReadPhotoModelStatus.
                    return new SessionBrokerResponse { Ok = true, Status = "model",
                        Payload = ReadPhotoModelStatus(operation == "photo-model-verify") };
                }
                case "submit-feedback-v2":
                case "submit-feedback":
                {
                    AssertManagedProductClient(request.ProductKey, clientProcessId);
                    // Feedback needs a stored token and is submitted under the account returned by
                    // MeAsync for that token.
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        return new SessionBrokerResponse
                        {
                            Ok = false,
                            Status = "login_required",
                            Message = "请先登录印广云账号后再提交反馈。"
                        };
                    }
                    // A body that deserializes to null is treated as an empty object, which then
                    // fails the description check below.
                    var feedbackBody = json.Deserialize<Dictionary<string, object>>(request.BodyJson ?? "") ?? new Dictionary<string, object>();
                    string description = feedbackBody.TryGetValue("description", out object descriptionObject)
                        ? Convert.ToString(descriptionObject) ?? ""
                        : "";
                    // Diagnostics default to on when the key is absent. A present value goes
                    // through Convert.ToBoolean, so false or "false" turns them off.
                    bool includeDiagnostics = !feedbackBody.TryGetValue("includeDiagnostics", out object diagnosticsObject)
                        || Convert.ToBoolean(diagnosticsObject);
                    // An all-space description is rejected. The 4000-character limit applies to
                    // the untrimmed text.
                    if (description.Trim().Length == 0)
                    {
                        return new SessionBrokerResponse
                        {
                            Ok = false,
                            Status = "invalid_request",
                            Message = "请先填写问题描述。"
                        };
                    }
                    if (description.Length > 4000)
                    {
                        return new SessionBrokerResponse
                        {
                            Ok = false,
                            Status = "invalid_request",
                            Message = "问题描述不能超过 4000 字。"
                        };
                    }
                    try
                    {
                        var currentAccount = await accountApi.MeAsync(token).ConfigureAwait(false);
                        // A fresh FeedbackService is created for each submission and disposed when
                        // the branch ends. The injected feedbackService field is not used here.
                        using (var productFeedback = new FeedbackService(true))
                        {
                            if (feedbackBody.TryGetValue("attachments", out object attachmentObjects))
                            {
                                var attachments = json.ConvertToType<
                                    List<Dictionary<string, string>>>(attachmentObjects);
                                // At most six attachments are allowed. Each must have a dataUrl of
                                // at most 140000 characters, and a missing name defaults to a
                                // fixed file name.
                                if (attachments == null || attachments.Count > 6)
                                {
                                    throw new InvalidDataException("最多添加 6 张图片。");
                                }
                                foreach (var attachment in attachments)
                                {
                                    if (!attachment.TryGetValue("dataUrl", out string dataUrl)
                                        || dataUrl.Length > 140000)
                                    {
                                        throw new InvalidDataException("截图过大，请重新选择。");
                                    }
                                    productFeedback.AddImage(request.ProductKey,
                                        attachment.TryGetValue("name", out string name) ? name : "截图.jpg",
                                        dataUrl);
                                }
                            }
                            // The draft is loaded after the images are added, then filled with the
                            // description and contact from the body.
                            var draft = productFeedback.Load(request.ProductKey);
                            draft.Description = description;
                            draft.Contact = feedbackBody.TryGetValue("contact", out object contactObject)
                                ? Convert.ToString(contactObject) ?? ""
                                : "";
                            // AI context is copied only when diagnostics are included and the
                            // value is a JSON object. Only the seven listed fields are copied.
                            if (includeDiagnostics
                                && feedbackBody.TryGetValue("aiContext", out object aiContextObject)
                                && aiContextObject is Dictionary<string, object> source)
                            {
                                draft.AiContext = new Dictionary<string, string>();
                                foreach (string field in new[] {
                                    "mode", "provider", "phase", "blockedReason", "lastStage",
                                    "lastCode", "hasInput"})
                                {
                                    if (source.TryGetValue(field, out object value))
                                    {
                                        string text = Convert.ToString(value) ?? "";
                                        // A field is kept only if its text is at most 80
                                        // characters of word characters, dots or hyphens.
                                        // "gpu-stage.2" is kept, while "a b" or an 81-character
                                        // value is dropped silently.
                                        if (text.Length <= 80 && Regex.IsMatch(
                                            text, @"^[\w.-]*$", RegexOptions.CultureInvariant))
                                        {
                                            draft.AiContext[field] = text;
                                        }
                                    }
                                }
                            }
                            draft.IncludeDiagnostics = includeDiagnostics;
                            // A non-blank issue number returned by the service is appended to the
                            // confirmation message.
                            string issueNumber = await productFeedback.SubmitAsync(
                                draft,
                                ProductDisplayName(request.ProductKey),
                                request.ClientVersion,
                                new AccountSession { Token = token, Account = currentAccount },
                                cancellationToken).ConfigureAwait(false);
                            return new SessionBrokerResponse
                            {
                                Ok = true,
                                Status = "submitted",
                                Message = string.IsNullOrWhiteSpace(issueNumber)
                                    ? "反馈已提交。"
                                    : "反馈已提交，编号 " + issueNumber,
                                ProductKey = request.ProductKey
                            };
                        }
                    }
                    catch (AccountSessionExpiredException)
                    {
                        // ClearIfCurrent returning false means a different token is already
                        // stored. The client is then told the account switched instead of being
                        // asked to log in.
                        if (!sessionStore.ClearIfCurrent(token))
                        {
                            return new SessionBrokerResponse { Ok = false,
                                Status = "superseded", Message = "账号已切换，正在刷新。" };
                        }
                        return new SessionBrokerResponse
                        {
                            Ok = false,
                            Status = "login_required",
                            Message = "账号登录已失效，请重新登录。"
                        };
                    }
                }
                case "product-access":
                {
                    AssertManagedProductClient(request.ProductKey, clientProcessId);
                    // No token check happens here; the product access service decides what an
                    // anonymous caller gets.
                    return await productAccess.ReadAsync(
                        request.ProductKey, request.ClientVersion, cancellationToken).ConfigureAwait(false);
                }
                case "product-ticket":
                {
                    AssertManagedProductClient(request.ProductKey, clientProcessId);
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        return new SessionBrokerResponse { Ok = false,
                            Status = "login_required", Message = "请先登录印广云。" };
                    }
                    try
                    {
                        // The device id comes from this machine's account context, never from the
                        // request.
                        string deviceId = AccountDeviceContext.CurrentDeviceId();
                        var response = await accountApi.IssueProductTicketAsync(
                            token, request.ProductKey, deviceId, request.ClientVersion, cancellationToken)
                            .ConfigureAwait(false);
                        // A successful ticket is returned only if the stored token is still the
                        // one used to obtain it.
                        return sessionStore.Load() == token
                            ? response
                            : new SessionBrokerResponse { Ok = false,
                                Status = "superseded", Message = "账号已切换，正在刷新。" };
                    }
                    catch (AccountApiException ex)
                        when (ex.StatusCode >= 400 && ex.StatusCode < 500)
                    {
                        return new SessionBrokerResponse { Ok = false,
                            Status = "denied", Message = ErrorDiagnostic.Clean(ex.Message, 240) };
                    }
                    catch (AccountSessionExpiredException)
                    {
                        if (!sessionStore.ClearIfCurrent(token))
                        {
                            return new SessionBrokerResponse { Ok = false,
                                Status = "superseded", Message = "账号已切换，正在刷新。" };
                        }
                        return new SessionBrokerResponse { Ok = false, Status = "login_required",
                            Message = "账号登录已失效，请重新登录。" };
                    }
                }
                case "print-quota-reserve":
                case "print-quota-status":
                case "print-quota-report":
                {
                    AssertManagedProductClient(request.ProductKey, clientProcessId);
                    // Here the product key is compared ignoring case. Status, reserve and report
                    // all share the login requirement and body validation.
                    if (!string.Equals(request.ProductKey,
                        "file-print-assistant", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new UnauthorizedAccessException("该产品不能使用打印额度。");
                    }
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        return new SessionBrokerResponse { Ok = false,
                            Status = "login_required", Message = "请先登录印广云。" };
                    }
                    // Runs outside the try, so InvalidDataException or UnauthorizedAccessException
                    // from body validation propagates rather than becoming a response.
                    var quotaBody = ParsePrintQuotaBody(operation, request.BodyJson);
                    try
                    {
                        var response = await accountApi.PrintQuotaAsync(
                            token, operation, AccountDeviceContext.CurrentDeviceId(),
                            quotaBody, cancellationToken).ConfigureAwait(false);
                        object jobId;
                        // A successful report with a jobId also records a usage event. Its receipt
                        // id is derived from product, feature and job id, so the same job id
                        // always yields the same receipt id.
                        if (operation == "print-quota-report" && response.Ok
                            && quotaBody != null && quotaBody.TryGetValue("jobId", out jobId))
                        {
                            Usage.Record(token, "file-print-assistant",
                                "feature", "print.report",
                                "success", null,
                                PlatformUsageContract.ReceiptEventId(
                                    "file-print-assistant",
                                    "print.report",
                                    Convert.ToString(jobId) ?? ""));
                        }
                        // The quota response is returned only if the stored token has not changed
                        // during the call.
                        return sessionStore.Load() == token ? response : new SessionBrokerResponse
                        {
                            Ok = false, Status = "superseded", Message = "账号已切换，正在刷新。" };
                    }
                    catch (AccountApiException ex)
                        when (ex.StatusCode >= 400 && ex.StatusCode < 500)
                    {
                        return new SessionBrokerResponse { Ok = false,
                            Status = "rejected", Message = ErrorDiagnostic.Clean(ex.Message, 240) };
                    }
                    catch (AccountSessionExpiredException)
                    {
                        if (!sessionStore.ClearIfCurrent(token))
                        {
                            return new SessionBrokerResponse { Ok = false,
                                Status = "superseded", Message = "账号已切换，正在刷新。" };
                        }
                        return new SessionBrokerResponse { Ok = false, Status = "login_required",
                            Message = "账号登录已失效，请重新登录。" };
                    }
                }
                case "product-api":
                {
                    AssertManagedProductClient(request.ProductKey, clientProcessId);
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        return new SessionBrokerResponse { Ok = false,
                            Status = "login_required", Message = "请先登录印广云。" };
                    }
                    // Validation runs before any network call, and its exceptions propagate to the
                    // transport.
                    ValidateProductApiRequest(request);
                    try
                    {
                        // The method, path and body are forwarded as the client sent them once
                        // validation has passed.
                        var response = await accountApi.ProductApiRequestAsync(
                            token, request.Method, request.PathAndQuery, request.BodyJson, cancellationToken)
                            .ConfigureAwait(false);
                        return sessionStore.Load() == token
                            ? response
                            : new SessionBrokerResponse { Ok = false,
                                Status = "superseded", Message = "账号已切换，正在刷新。" };
                    }
                    catch (AccountApiException ex)
                        when (ex.StatusCode >= 400 && ex.StatusCode < 500)
                    {
                        // 账号/额度/模型校验拒绝是用户可修正的请求结果，不能拆掉 Broker 连接。
                        return new SessionBrokerResponse { Ok = false,
                            Status = "rejected", Message = ErrorDiagnostic.Clean(ex.Message, 240) };
                    }
                    catch (AccountSessionExpiredException)
                    {
                        // Same expiry handling as the other account branches: superseded when
                        // another token is already stored, login_required when this token was
                        // cleared.
                        if (!sessionStore.ClearIfCurrent(token))
                        {
                            return new SessionBrokerResponse { Ok = false,
                                Status = "superseded", Message = "账号已切换，正在刷新。" };
                        }
                        return new SessionBrokerResponse { Ok = false, Status = "login_required",
                            Message = "账号登录已失效，请重新登录。" };
                    }
                }
                default:
                {
                    // Any operation not listed above, including an empty one, ends here.
                    return new SessionBrokerResponse
                    {
                        Ok = false,
                        Status = "unsupported_operation",
                        Message = "不支持的会话操作。"
                    };
                }
            }
        }

        /// <summary>
        /// Validates quota bodies and returns the parsed dictionary, or null for status queries.
        /// Status must have an empty body. Reserve and report need a non-empty body of at most 2048
        /// characters that never names deviceId or accountId, with "faces" an integer from 1 to
        /// 500.
        /// </summary>
        private Dictionary<string, object> ParsePrintQuotaBody(string operation, string bodyJson)
        {
            if (operation == "print-quota-status")
            {
                if (!string.IsNullOrWhiteSpace(bodyJson))
                {
                    throw new InvalidDataException("打印额度状态请求无效。");
                }
                return null;
            }
            if (string.IsNullOrWhiteSpace(bodyJson) || bodyJson.Length > 2048)
            {
                throw new InvalidDataException("打印额度请求无效。");
            }
            var body = json.Deserialize<Dictionary<string, object>>(bodyJson)
                ?? throw new InvalidDataException("打印额度请求无效。");
            if (body.ContainsKey("deviceId") || body.ContainsKey("accountId"))
            {
                throw new UnauthorizedAccessException("打印额度电脑和账号由印广云平台确定。");
            }
            int sheetCount;
            // faces goes through Convert.ToString, so 12 and "12" both pass, while 12.5, 0 and 501
            // fail.
            if (!body.TryGetValue("faces", out object sheets)
                || !int.TryParse(Convert.ToString(sheets), out sheetCount)
                || sheetCount < 1 || sheetCount > 500)
            {
                throw new InvalidDataException("打印面数无效。");
            }
            if (operation == "print-quota-reserve")
            {
                // A reserve body must have exactly the keys faces, dayKey and requestId. dayKey
                // must have a four-two-two digit shape with hyphens, and requestId must be 16 to
                // 64 letters, digits, underscores or hyphens. Any extra key makes the count differ
                // from three.
                if (body.Count != 3 || !body.TryGetValue("dayKey", out object dayKey)
                    || !Regex.IsMatch(Convert.ToString(dayKey) ?? "", @"^\d{4}-\d{2}-\d{2}$",
                        RegexOptions.CultureInvariant)
                    || !body.TryGetValue("requestId", out object requestId)
                    || !Regex.IsMatch(Convert.ToString(requestId) ?? "", @"^[A-Za-z0-9_-]{16,64}$",
                        RegexOptions.CultureInvariant))
                {
                    throw new InvalidDataException("打印额度预留请求无效。");
                }
            }
            else if (operation == "print-quota-report")
            {
                Guid grant;
                // A report body must have exactly the keys faces, grantId and jobId. grantId must
                // parse as a Guid, and jobId must be 8 to 160 letters, digits, underscores or
                // hyphens.
                if (body.Count != 3 || !body.TryGetValue("grantId", out object grantObject)
                    || !Guid.TryParse(Convert.ToString(grantObject), out grant)
                    || !body.TryGetValue("jobId", out object jobId)
                    || !Regex.IsMatch(Convert.ToString(jobId) ?? "", @"^[A-Za-z0-9_-]{8,160}$",
                        RegexOptions.CultureInvariant))
                {
                    throw new InvalidDataException("打印额度回执无效。");
                }
            }
            return body;
        }

        /// <summary>
        /// Allows a product to call only listed account API paths with matching methods, and only
        /// for its own product key and device id. Throws UnauthorizedAccessException or
        /// InvalidDataException on any mismatch, so nothing is sent.
        /// </summary>
        private static void ValidateProductApiRequest(SessionBrokerRequest request)
        {
            // Only the three managed product keys in IsManagedProduct, compared ignoring case, may
            // use the proxy at all.
            if (!IsManagedProduct(request.ProductKey))
            {
                throw new UnauthorizedAccessException("该产品尚未开通账号代理接口。");
            }
            Uri absolute;
            // Leading slashes are trimmed and a fixed base is prefixed so the path always parses
            // as part of one absolute URI. Uri resolves dot segments first, so
            // "a/../payments/balance" is compared as "/payments/balance".
            if (!Uri.TryCreate("https://broker.local/" + (request.PathAndQuery ?? "").TrimStart('/'),
                UriKind.Absolute, out absolute))
            {
                throw new InvalidDataException("产品请求地址无效。");
            }
            string method = (request.Method ?? "").Trim().ToUpperInvariant();
            // Only the path takes part in the allow-list match. The query is checked separately
            // for product and device scope.
            string path = absolute.AbsolutePath;
            // The allow-list pairs methods with fixed paths, plus patterns: order lookups by an id
            // starting with "YGY", then 14 digits and 12 uppercase letters or digits, and
            // prompt-template actions on an id of 1 to 80 letters, digits, underscores or hyphens.
            bool allowed =
                (method == "GET" && (path == "/app/account/entitlement"
                    || path == "/app/account/devices" || path == "/payments/products"
                    || path == "/payments/balance" || path == "/prompt-templates"
                    || path == "/payments/credits/consumption" || path == "/payments/credits/history"
                    || path == "/payments/orders/active"
                    || path == "/prompt-templates/me/templates" || path == "/prompt-templates/me/favorites")) ||
                (method == "POST" && (path == "/app/account/claim-current-device"
                    || path == "/app/account/invite/redeem" || path == "/app/account/codes/redeem"
                    || path == "/app/heartbeat" || path == "/payments/orders"
                    || path == "/prompt-templates"))
                || (method == "GET" && Regex.IsMatch(path,
                    @"^/payments/orders/YGY\d{14}[A-Z0-9]{12}$", RegexOptions.CultureInvariant))
                || ((method == "GET" || method == "PATCH") && Regex.IsMatch(path,
                    @"^/prompt-templates/[A-Za-z0-9_-]{1,80}$",
                    RegexOptions.CultureInvariant))
                || (method == "POST" && Regex.IsMatch(path,
                    @"^/prompt-templates/[A-Za-z0-9_-]{1,80}/(?:unpublish|events|reports)$", RegexOptions.CultureInvariant))
                || ((method == "PUT" || method == "DELETE") && Regex.IsMatch(path,
                    @"^/prompt-templates/[A-Za-z0-9_-]{1,80}/(?:like|favorite)$", RegexOptions.CultureInvariant));
            if (!allowed)
            {
                throw new UnauthorizedAccessException("该账号接口不允许由产品调用。");
            }
            var query = System.Web.HttpUtility.ParseQueryString(absolute.Query);
            string queryProduct = query["productKey"];
            string queryDevice = query["deviceId"];
            // If the query names a product, it must be the caller's product, compared ignoring
            // case. A device id, if present, must match exactly. Absent values are allowed.
            if (!string.IsNullOrWhiteSpace(queryProduct) && !string.Equals(queryProduct, request.ProductKey, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("产品请求范围不匹配。");
            }
            if (!string.IsNullOrWhiteSpace(queryDevice) && !string.Equals(queryDevice, request.DeviceId, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("设备请求范围不匹配。");
            }
            // The body is parsed only when non-blank. The same productKey and deviceId scope rules
            // apply to top-level body fields.
            if (!string.IsNullOrWhiteSpace(request.BodyJson))
            {
                var body = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(request.BodyJson);
                if (body == null)
                {
                    throw new InvalidDataException("产品请求内容无效。");
                }
                object bodyProduct;
                if (body.TryGetValue("productKey", out bodyProduct) && !string.Equals(Convert.ToString(bodyProduct), request.ProductKey, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UnauthorizedAccessException("产品请求范围不匹配。");
                }
                object bodyDevice;
                if (body.TryGetValue("deviceId", out bodyDevice) && !string.Equals(Convert.ToString(bodyDevice), request.DeviceId, StringComparison.Ordinal))
                {
                    throw new UnauthorizedAccessException("设备请求范围不匹配。");
                }
            }
        }

        /// <summary>
        /// Runs the same caller check and discards the resolved key.
        /// </summary>
        private static void AssertManagedProductClient(string productKey, uint clientProcessId)
        {
            ResolveManagedProductClient(productKey, clientProcessId);
        }
        /// <summary>
        /// Finds the executable of the calling process and returns the product key whose active
        /// version directory contains it. A request for photo-layout-tool also accepts a process
        /// running from the photo-layout-tool-beta install, and then returns the beta key. On
        /// failure it writes a diagnostic entry and throws.
        /// </summary>
        private static string ResolveManagedProductClient(string productKey, uint clientProcessId)
        {
            // The checked cast throws OverflowException for process ids above int.MaxValue.
            string executable = Path.GetFullPath(PlatformUpdateGuard.ReadProcessPath(
                checked((int)clientProcessId)));
            string[] keys = string.Equals(productKey, "photo-layout-tool",
                StringComparison.OrdinalIgnoreCase)
                ? new string[] { "photo-layout-tool",
                    "photo-layout-tool-beta" }
                : new string[] { productKey };
            var states = new PlatformStateStore(PlatformLocations.StateRoot);
            var activeRoots = new List<string>();
            foreach (string candidateKey in keys)
            {
                var state = states.Read(PlatformStateStore.SafeProductKey(candidateKey));
                // Every candidate's active directory, or "missing" when there is no state, is
                // collected for the rejection diagnostic.
                activeRoots.Add(candidateKey + "=" + (state?.ActiveVersionDirectory ?? "missing"));
                if (state == null || string.IsNullOrWhiteSpace(state.ActiveVersionDirectory))
                {
                    continue;
                }
                string rootPath = Path.GetFullPath(state.ActiveVersionDirectory)
                    .TrimEnd(Path.DirectorySeparatorChar);
                // Uses the same separator-terminated prefix test as PrepareLocalAccessAsync, so a
                // sibling directory sharing the root's name prefix does not match.
                if (executable.StartsWith(rootPath + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return candidateKey;
                }
            }
            var exception = new UnauthorizedAccessException("产品会话请求来源未通过印广云校验。");
            // The context records the requested key, process id, executable path and each
            // candidate root in the form key=dir, joined with '|'.
            exception.Data["installationContext"] = "product=" + productKey
                + ";clientPid=" + clientProcessId + ";executable=" + executable
                + ";active=" + string.Join("|", activeRoots.ToArray());
            PlatformDiagnosticLog.WriteUser(
                "product-session-caller-rejected", "caller-validation",
                "session-broker",
                productKey, exception);
            throw exception;
        }

        /// <summary>
        /// Checked only by ValidateProductApiRequest. Other branches rely on the install-directory
        /// caller check instead.
        /// </summary>
        private static bool IsManagedProduct(string productKey)
        {
            return string.Equals(productKey,
                "photo-layout-tool",
                StringComparison.OrdinalIgnoreCase) ||
                string.Equals(productKey,
                "photo-layout-tool-beta",
                StringComparison.OrdinalIgnoreCase) ||
                string.Equals(productKey,
                "file-print-assistant",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Used as the product name for feedback submissions. Keys other than the two listed,
        /// including the beta key, are passed through unchanged.
        /// </summary>
        private static string ProductDisplayName(string productKey)
        {
            return string.Equals(productKey,
                "photo-layout-tool",
                StringComparison.OrdinalIgnoreCase) ? "印广云证件照" :
                string.Equals(productKey,
                "file-print-assistant",
                StringComparison.OrdinalIgnoreCase) ? "印广云打印助手" : productKey;
        }
        /// <summary>
        /// Writes broker.json into the local platform root, creating the directory if needed and
        /// replacing any existing file. The content is protocol version 1 and the pipe name, in
        /// UTF-8 without a byte-order mark.
        /// </summary>
        private void WriteDescriptor()
        {
            Directory.CreateDirectory(PlatformLocations.LocalPlatformRoot);
            string content = json.Serialize(new
            {
                protocolVersion = 1,
                pipeName = SessionBrokerProtocol.PipeName
            });
            File.WriteAllText(
                Path.Combine(PlatformLocations.LocalPlatformRoot, "broker.json"),
                content,
                new UTF8Encoding(false));
        }

        /// <summary>
        /// Disposes the transport only if Start created one. Usage and both cloud clients are
        /// disposed either way. The transport field is not cleared, so a later Start returns early.
        /// </summary>
        public void Dispose()
        {
            if (transport != null)
            {
                transport.Dispose();
            }
            Usage.Dispose();
            printSettingsCloud.Dispose();
            settingsBackupsCloud.Dispose();
        }
    }
}
