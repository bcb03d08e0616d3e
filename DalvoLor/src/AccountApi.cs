/*
 * Wraps the account service's HTTP API for the desktop client: login, registration, password
 * reset, QQ desktop login, device entitlement and seats, invites, telemetry, print quota and
 * product tickets. Each operation builds a relative path and a body, passes them to SendAsync with
 * an optional bearer token, and turns the returned dictionary into a typed result through
 * ReadString, ReadInt, ReadProfile and ReadSession. OnlineTokenAsync keeps a stored online session
 * fresh through the three delegates set by ConfigureSessionPersistence, runs one renewal at a time
 * behind a semaphore, and backs off per identity after a failed renewal. Device-bound calls take
 * an isCurrentSession check and repeat it around their awaits, so work done for a replaced session
 * ends in cancellation instead of a result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public sealed partial class AccountApi : IDisposable
    {
        /// <summary>
        /// Ends with a slash so that relative paths such as "auth/login" resolve beneath this
        /// segment; QqPasswordResetUrl also appends directly to it.
        /// </summary>
        private const string ApiBaseUrl = "https://www.dalvolor.example/api/";
        private readonly HttpClient http;
        /// <summary>
        /// Parses response and request JSON into Dictionary&lt;string, object&gt;, with nested
        /// objects also as dictionaries, which every Read helper below relies on.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Returns the identity that is active now; compared before and after each renewal so a
        /// session switch aborts the work.
        /// </summary>
        private Func<string> currentIdentity;
        /// <summary>
        /// Reads the stored session dictionary (token, refreshToken, accountId, validUntil) for an
        /// identity.
        /// </summary>
        private Func<string, Dictionary<string, object>> readOnlineSession;
        /// <summary>
        /// Persists a renewed session; a false return makes OnlineTokenAsync cancel instead of
        /// handing out the new token.
        /// </summary>
        private Func<string, Dictionary<string, object>, bool> writeOnlineSession;
        /// <summary>
        /// Initial and maximum count of one, so only one renewal runs at a time across all
        /// identities; the retry map below is only touched while it is held.
        /// </summary>
        private readonly SemaphoreSlim renewal = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Maps an identity to the UTC time before which no new renewal request is sent: 30 seconds
        /// after a failure, one hour after a 404, removed after a success.
        /// </summary>
        private readonly Dictionary<string, DateTime> renewalRetry = new Dictionary<string, DateTime>();
        /// <summary>
        /// Takes the handler so it can be replaced; the public constructor passes a default
        /// HttpClientHandler. Each request has 25 seconds before timing out.
        /// </summary>
        internal AccountApi(HttpMessageHandler handler)
        { http = new HttpClient(handler) { BaseAddress = new Uri(ApiBaseUrl), Timeout = TimeSpan.FromSeconds(25) }; }
        /// <summary>
        /// Until this is called with all three delegates, OnlineTokenAsync skips renewal and
        /// returns the identity as given.
        /// </summary>
        internal void ConfigureSessionPersistence(
            Func<string> current,
            Func<string, Dictionary<string, object>> read,
            Func<string, Dictionary<string, object>, bool> write)
        {
            currentIdentity = current;
            readOnlineSession = read;
            writeOnlineSession = write;
        }

        /// <summary>
        /// Returns a bearer token for the identity, renewing it when it is missing, within 60
        /// seconds of expiry, or equal to rejectedBearer. Passing the token the server just refused
        /// forces a new one instead of the same one coming back. When no bearer can be had yet, the
        /// identity string itself is returned, which is also what the desktop-session request sends
        /// as its token.
        /// </summary>
        internal async Task<string> OnlineTokenAsync(string identity, CancellationToken cancel, string rejectedBearer = null)
        {
            if (readOnlineSession == null || currentIdentity == null || writeOnlineSession == null) { return identity; }
            await renewal.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // The active identity may have changed while this call waited for the semaphore;
                // renewing for a stale identity would overwrite the wrong session.
                if (currentIdentity() != identity) { throw new OperationCanceledException(); }
                var session = readOnlineSession(identity);
                var bearer = ReadString(session, "token");
                var forceRenewal = rejectedBearer != null && bearer == rejectedBearer;
                // Seconds left before the stored expiry; a missing validUntil counts as zero,
                // meaning expired. Example: validUntil 1000 and now 950 give 50, which is not
                // above 60, so renewal proceeds.
                long remaining = session.TryGetValue("validUntil", out var validUntil)
                    ? Convert.ToInt64(validUntil) - DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    : 0;
                if (bearer.Length > 0 && remaining > 60 && !forceRenewal) { return bearer; }
                // Inside the back-off window no request is sent; the caller gets the best value
                // still usable.
                if (renewalRetry.TryGetValue(identity, out var retryAfter) && DateTime.UtcNow < retryAfter)
                {
                    // No stored bearer: fall back to the identity. A bearer that has not expired
                    // and was not rejected is still returned. Otherwise the caller gets a 503
                    // error.
                    if (bearer.Length == 0) { return identity; }
                    if (remaining > 0 && !forceRenewal) { return bearer; }
                    throw new AccountApiException(503, "账号正在恢复，请稍后重试。");
                }
                // An empty refresh token selects the desktop-session endpoint, sending no body and
                // the identity as token; otherwise the refresh endpoint gets the refresh token in
                // its body and no bearer.
                var refreshToken = ReadString(session, "refreshToken");
                Dictionary<string, object> renewed;
                try
                {
                    renewed = await SendRawAsync(
                        HttpMethod.Post,
                        refreshToken.Length == 0 ? "auth/desktop-session" : "auth/refresh",
                        refreshToken.Length == 0 ? null : new { refreshToken },
                        refreshToken.Length == 0 ? identity : null,
                        cancel).ConfigureAwait(false);
                }
                catch (AccountApiException exception) when (exception.StatusCode == 401)
                { throw new AccountSessionExpiredException("登录已失效，请重新登录。", ""); }
                catch (Exception exception) when (!(exception is AccountSessionExpiredException) && !cancel.IsCancellationRequested)
                {
                    // A 401 was turned into a session-expired error above and sets no back-off.
                    // Any other failure, unless cancellation was requested, blocks renewal for an
                    // hour on 404 and for 30 seconds otherwise, then falls back as in the back-off
                    // branch or rethrows the original exception.
                    renewalRetry[identity] = DateTime.UtcNow.AddSeconds((exception as AccountApiException)?.StatusCode == 404 ? 3600 : 30);
                    if (bearer.Length == 0) { return identity; }
                    if (remaining > 0 && !forceRenewal) { return bearer; }
                    throw;
                }
                // Checked again because the identity may have switched during the network call.
                if (currentIdentity() != identity) { throw new OperationCanceledException(); }
                bearer = ReadString(renewed, "token");
                refreshToken = ReadString(renewed, "refreshToken");
                var expiresInSeconds = ReadInt(renewed, "expiresInSeconds", 0);
                // Expiry must be between 1 and 3600 seconds. This error is raised outside the
                // catch, so it sets no back-off and nothing is written.
                if (bearer.Length == 0 || refreshToken.Length == 0 || expiresInSeconds <= 0 || expiresInSeconds > 3600)
                {
                    throw new AccountApiException(503, "账号续期响应无效，请稍后重试。");
                }
                // validUntil uses the local clock at the time of writing. Example:
                // expiresInSeconds 900 stores now+900, and the stored bearer is reused for roughly
                // 840 seconds before the 60-second margin starts another renewal.
                var replacement = new Dictionary<string, object>
                {
                    ["token"] = bearer,
                    ["refreshToken"] = refreshToken,
                    ["accountId"] = ReadString(accountObjectOrEmpty(renewed, "account"), "id"),
                    ["validUntil"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresInSeconds
                };
                // A refused write keeps any back-off entry and returns no token.
                if (!writeOnlineSession(identity, replacement)) { throw new OperationCanceledException(); }
                // A successful renewal clears the back-off, so the next failure starts a fresh
                // window.
                renewalRetry.Remove(identity);
                return bearer;
            }
            finally { renewal.Release(); }
        }

        public AccountApi() : this(new HttpClientHandler()) { }

        /// <summary>
        /// Uses this machine's device id and an empty install proof.
        /// </summary>
        public Task<Dictionary<string, object>> ClaimCurrentDeviceAsync(
            AccountSession owner,
            Func<bool> isCurrentSession,
            CancellationToken cancellationToken)
        {
            return ClaimCurrentDeviceAsync(
                owner,
                AccountDeviceContext.CurrentDeviceId(),
                "",
                isCurrentSession,
                cancellationToken);
        }

        /// <summary>
        /// Fetches the account's entitlement for this product and device id, with the device id
        /// escaped into the query string.
        /// </summary>
        internal async Task<Dictionary<string, object>> ClaimCurrentDeviceAsync(
            AccountSession owner,
            string deviceId,
            string installProof,
            Func<bool> isCurrentSession,
            CancellationToken cancellationToken)
        {
            // Checks cancellation and session identity before sending, so no request leaves for a
            // session that has already been replaced.
            cancellationToken.ThrowIfCancellationRequested();
            if (!isCurrentSession()) { throw new OperationCanceledException(); }
            var entitlement = await SendAsync(
                HttpMethod.Get,
                "app/account/entitlement?productKey=photo-layout-tool&deviceId=" +
                Uri.EscapeDataString(deviceId),
                null,
                owner.Token,
                cancellationToken).ConfigureAwait(false);
            // Checked again after the await so an entitlement fetched for a session that was
            // replaced meanwhile is never returned.
            cancellationToken.ThrowIfCancellationRequested();
            if (!isCurrentSession()) { throw new OperationCanceledException(); }
            return entitlement;
        }

        internal async Task<Dictionary<string, object>> ProductSeatsAsync(
            AccountSession owner,
            string action,
            string targetDeviceId,
            string requestId,
            int expectedAmount,
            Func<bool> isCurrentSession,
            CancellationToken cancellationToken)
        {
            // Fills in the current device id and an empty install proof, then delegates.
            return await ProductSeatsAsync(
                owner,
                action,
                targetDeviceId,
                requestId,
                expectedAmount,
                AccountDeviceContext.CurrentDeviceId(),
                "",
                isCurrentSession,
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// "read" is a plain GET of the seat list. Any other action is posted with the request id
        /// and expected amount. For "unbind" the posted device is targetDeviceId, for other actions
        /// it is this device.
        /// </summary>
        internal async Task<Dictionary<string, object>> ProductSeatsAsync(
            AccountSession owner,
            string action,
            string targetDeviceId,
            string requestId,
            int expectedAmount,
            string deviceId,
            string installProof,
            Func<bool> isCurrentSession,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!isCurrentSession()) { throw new OperationCanceledException(); }
            if (action == "read")
            {
                return await SendAsync(
                    HttpMethod.Get,
                    "app/account/product-seats?deviceId=" + Uri.EscapeDataString(deviceId),
                    null,
                    owner.Token,
                    cancellationToken).ConfigureAwait(false);
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (!isCurrentSession()) { throw new OperationCanceledException(); }
            // deviceName is the machine name, so the server can label the seat for this computer.
            var result = await SendAsync(HttpMethod.Post, "app/account/product-seats", new
            {
                productKey = "photo-layout-tool",
                action,
                deviceId = action == "unbind" ? targetDeviceId : deviceId,
                deviceName = Environment.MachineName,
                installProof,
                requestId,
                expectedAmount
            }, owner.Token, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (!isCurrentSession()) { throw new OperationCanceledException(); }
            // After an unbind the seat list is fetched again and returned in place of the unbind
            // response; other actions return the POST response itself.
            return action == "unbind"
                ? await ProductSeatsAsync(
                    owner,
                    "read",
                    "",
                    "",
                    0,
                    deviceId,
                    installProof,
                    isCurrentSession,
                    cancellationToken).ConfigureAwait(false)
                : result;
        }

        /// <summary>
        /// Blank username or password throws before any request. Only the username is trimmed; the
        /// password is sent exactly as typed.
        /// </summary>
        public async Task<AccountSession> LoginAsync(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                throw new InvalidOperationException("请输入账号和密码。");
            }
            var payload = await SendAsync(HttpMethod.Post, "auth/login", new { username = username.Trim(), password }).ConfigureAwait(false);
            return ReadSession(payload);
        }

        /// <summary>
        /// offset is clamped to 0 through 100000 and formatted with the invariant culture; for
        /// example -5 becomes 0 and 250000 becomes 100000.
        /// </summary>
        public Task<Dictionary<string, object>> ReadInviteHistoryAsync(
            string token,
            CancellationToken cancellationToken,
            int offset = 0)
        {
            return SendAsync(
                HttpMethod.Get,
                string.Format(
                    CultureInfo.InvariantCulture,
                    "app/account/invite/history?offset={0}",
                    Math.Max(0, Math.Min(100000, offset))),
                null,
                token,
                cancellationToken);
        }

        /// <summary>
        /// Posts the event batch under schema version 2 together with the device id and platform
        /// version.
        /// </summary>
        internal Task<Dictionary<string, object>> ReportPlatformUsageAsync(
            string token,
            string deviceId,
            string platformVersion,
            List<PlatformUsageEvent> events,
            CancellationToken cancellationToken)
        {
            return SendAsync(
                HttpMethod.Post,
                "app/telemetry/events",
                new
                {
                    schemaVersion = 2,
                    deviceId,
                    platformVersion,
                    events
                },
                token,
                cancellationToken);
        }

        /// <summary>
        /// Builds a new device context to supply the device id and install proof.
        /// </summary>
        public Task RedeemInviteCodeWithDeviceAsync(
            AccountSession owner,
            string code,
            Func<bool> isCurrentSession,
            CancellationToken cancellationToken)
        {
            var device = new AccountDeviceContext();
            return RedeemInviteCodeWithDeviceAsync(
                owner,
                code,
                device.DeviceId,
                device.InstallProof,
                isCurrentSession,
                cancellationToken);
        }

        /// <summary>
        /// Sends a heartbeat for the device first, marked with source "platform-invite", and only
        /// then redeems the code. The session check runs before each call, so a session switched in
        /// between stops the redeem.
        /// </summary>
        internal async Task RedeemInviteCodeWithDeviceAsync(
            AccountSession owner,
            string code,
            string deviceId,
            string installProof,
            Func<bool> isCurrentSession,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!isCurrentSession()) { throw new OperationCanceledException(); }
            // The assembly version, or an empty string when it has none.
            var version = typeof(AccountApi).Assembly.GetName().Version?.ToString() ?? "";
            await SendAsync(HttpMethod.Post, "app/heartbeat", new
            {
                productKey = "photo-layout-tool",
                deviceId,
                installProof,
                appVersion = version,
                deviceName = "印广云",
                platform = "Windows",
                source = "platform-invite"
            }, owner.Token, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (!isCurrentSession()) { throw new OperationCanceledException(); }
            // The same code is sent both as code and as inviteToken.
            await SendAsync(HttpMethod.Post, "app/account/invite/redeem", new
            {
                productKey = "photo-layout-tool",
                deviceId,
                installProof,
                appVersion = version,
                code,
                inviteToken = code
            }, owner.Token, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The email is trimmed; a blank one throws before any request.
        /// </summary>
        public async Task SendRegistrationEmailVerificationCodeAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) { throw new InvalidOperationException("请输入邮箱地址。"); }
            await SendAsync(HttpMethod.Post, "auth/email-verification-code", new { email = email.Trim() }).ConfigureAwait(false);
        }

        /// <summary>
        /// All four fields must be non-blank. Device id, install proof and hardware fingerprint are
        /// collected best-effort: if collection throws, registration still proceeds with null
        /// device fields and an empty fingerprint.
        /// </summary>
        public async Task<AccountSession> RegisterAsync(string username, string password, string email, string emailVerificationCode)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(emailVerificationCode))
            {
                throw new InvalidOperationException("请填写账号、邮箱验证码和密码。");
            }
            AccountDeviceContext registrationDevice = null;
            var hardwareFingerprint = "";
            try
            {
                registrationDevice = new AccountDeviceContext();
                // The fingerprint is computed on the thread pool via Task.Run, keeping it off the
                // caller's thread.
                hardwareFingerprint = await Task.Run(AccountDeviceContext.RewardHardwareFingerprint).ConfigureAwait(false);
            }
            catch
            {
            }
            // inviteCode comes from PackageInviteSource.Read; unlike the QQ start path below, an
            // exception there is not caught here.
            var payload = await SendAsync(HttpMethod.Post, "auth/register", new
            {
                username = username.Trim(),
                password,
                email = email.Trim(),
                emailVerificationCode = emailVerificationCode.Trim(),
                deviceId = registrationDevice?.DeviceId,
                installProof = registrationDevice?.InstallProof,
                hardwareFingerprint,
                inviteCode = PackageInviteSource.Read()
            }).ConfigureAwait(false);
            return ReadSession(payload);
        }

        public async Task SendPasswordResetEmailCodeAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) { throw new InvalidOperationException("请输入注册邮箱。"); }
            await SendAsync(HttpMethod.Post, "auth/password/email-code", new { email = email.Trim() }).ConfigureAwait(false);
        }

        /// <summary>
        /// All three fields must be non-blank; email and code are trimmed but the password is not.
        /// A successful reset returns a new session like a login does.
        /// </summary>
        public async Task<AccountSession> ResetPasswordByEmailAsync(string email, string code, string password)
        {
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(password))
            {
                throw new InvalidOperationException("请填写邮箱、验证码和新密码。");
            }
            var payload = await SendAsync(HttpMethod.Post, "auth/password/email-reset", new
            {
                email = email.Trim(),
                code = code.Trim(),
                password
            }).ConfigureAwait(false);
            return ReadSession(payload);
        }

        /// <summary>
        /// Builds the address only; no request is made. The return target is escaped so it survives
        /// as a single query value.
        /// </summary>
        public static string QqPasswordResetUrl()
        {
            var returnTo = Uri.EscapeDataString("https://www.dalvolor.example/account.html");
            return ApiBaseUrl + "auth/qq/password-reset?returnTo=" + returnTo;
        }

        /// <summary>
        /// Starts a QQ desktop login and validates what the server returns before any of it reaches
        /// a browser. Device data is gathered best-effort as in registration; if the invite source
        /// cannot be read, "invalid" is sent in its place.
        /// </summary>
        public async Task<QqDesktopLogin> StartQqLoginAsync()
        {
            AccountDeviceContext registrationDevice = null;
            var hardware = "";
            var source = "";
            try
            {
                registrationDevice = new AccountDeviceContext();
                hardware = await Task.Run(AccountDeviceContext.RewardHardwareFingerprint).ConfigureAwait(false);
            }
            catch
            {
            }
            try { source = PackageInviteSource.Read(); }
            catch { source = "invalid"; }
            var payload = await SendAsync(
                HttpMethod.Post,
                "auth/qq/desktop/start",
                new
                {
                    deviceId = registrationDevice?.DeviceId,
                    installProof = registrationDevice?.InstallProof,
                    hardwareFingerprint = hardware,
                    inviteCode = source
                }).ConfigureAwait(false);
            var loginId = ReadString(payload, "loginId");
            var pollSecret = ReadString(payload, "pollSecret");
            var authUrl = ReadString(payload, "authUrl");
            // All three values are needed: loginId and pollSecret for polling, authUrl for the
            // browser.
            if (string.IsNullOrWhiteSpace(loginId)
                || string.IsNullOrWhiteSpace(pollSecret)
                || string.IsNullOrWhiteSpace(authUrl))
            { throw new InvalidOperationException("QQ 登录初始化失败，请稍后重试。"); }
            Uri requestedUrl;
            // authUrl must be absolute https and its host either exactly qq.com or ending in
            // ".qq.com". Example: "graph.qq.com" passes, while "otherqq.com" and "qq.com.example"
            // fail both tests.
            if (!Uri.TryCreate(authUrl, UriKind.Absolute, out requestedUrl)
                || requestedUrl.Scheme != Uri.UriSchemeHttps
                || !(string.Equals(requestedUrl.Host, "qq.com", StringComparison.OrdinalIgnoreCase)
                    || requestedUrl.Host.EndsWith(".qq.com", StringComparison.OrdinalIgnoreCase)))
            { throw new InvalidOperationException("QQ 登录地址未通过安全检查。"); }
            return new QqDesktopLogin
            {
                LoginId = loginId,
                PollSecret = pollSecret,
                AuthUrl = requestedUrl.AbsoluteUri,
                PollIntervalMilliseconds = Math.Max(
                    1000,
                    ReadInt(payload, "pollIntervalMs", 1500))
            };
        }

        /// <summary>
        /// Polls at most 150 times, waiting the interval before each request: at 1500 ms that is
        /// about 225 seconds plus request time. "authorized" returns the session, "expired" or
        /// "failed" throw, and any other status keeps polling. The token is passed to the delay but
        /// not to the status request.
        /// </summary>
        public async Task<AccountSession> WaitForQqLoginAsync(QqDesktopLogin login, CancellationToken cancellationToken)
        {
            for (var attempt = 0; attempt < 150; attempt++)
            {
                await Task.Delay(login.PollIntervalMilliseconds, cancellationToken).ConfigureAwait(false);
                var payload = await SendAsync(HttpMethod.Post, "auth/qq/desktop/status", new
                {
                    loginId = login.LoginId,
                    pollSecret = login.PollSecret
                }).ConfigureAwait(false);
                var status = ReadString(payload, "status");
                if (string.Equals(status, "authorized", StringComparison.OrdinalIgnoreCase))
                {
                    return ReadSession(payload);
                }
                if (string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("QQ 登录已失效，请重新登录。");
                }
            }
            throw new TimeoutException("QQ 登录等待超时，请重新登录。");
        }

        /// <summary>
        /// Accepts the profile either nested under "account" or at the top level of the payload.
        /// </summary>
        public async Task<AccountProfile> MeAsync(string token)
        {
            var payload = await SendAsync(HttpMethod.Get, "auth/me", null, token).ConfigureAwait(false);
            object account;
            if (payload.TryGetValue("account", out account) && account is Dictionary<string, object> nested)
            {
                payload = nested;
            }
            return ReadProfile(payload);
        }

        /// <summary>
        /// eligible is true only when its string form parses as a boolean true: a JSON true becomes
        /// "True" and passes, while "yes" or 1 give false.
        /// </summary>
        public async Task<UpdateAccess> UpdateAccessAsync(string token, string productKey, string channel, CancellationToken cancellationToken)
        {
            var payload = await SendAsync(HttpMethod.Get, "app/update-access?productKey=" + Uri.EscapeDataString(productKey) + "&channel=" + Uri.EscapeDataString(channel), null, token, cancellationToken).ConfigureAwait(false);
            object eligibleValue;
            bool eligible = payload.TryGetValue("eligible", out eligibleValue) && bool.TryParse(Convert.ToString(eligibleValue), out var parsed) && parsed;
            return new UpdateAccess { Eligible = eligible, Reason = ReadString(payload, "reason") };
        }

        /// <summary>
        /// A blank token means there is nothing to end on the server, so no request is sent.
        /// </summary>
        public async Task LogoutAsync(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) { return; }
            await SendAsync(HttpMethod.Post, "auth/logout", null, token).ConfigureAwait(false);
        }
        /// <summary>
        /// Requests a product ticket for a device. productKey and deviceId are required and
        /// trimmed, a null clientVersion becomes empty, and clockRecoveryNonce is only sent when
        /// non-null. The display name falls back to the username when name is blank; missing
        /// sub-objects become empty dictionaries.
        /// </summary>
        public async Task<SessionBrokerResponse> IssueProductTicketAsync(string token, string productKey, string deviceId, string clientVersion, CancellationToken cancellationToken, string clockRecoveryNonce = null)
        {
            if (string.IsNullOrWhiteSpace(productKey) || string.IsNullOrWhiteSpace(deviceId)) { throw new InvalidOperationException("产品标识或设备码缺失。"); }
            var request = new Dictionary<string, object> { ["productKey"] = productKey.Trim(), ["deviceId"] = deviceId.Trim(), ["clientVersion"] = (clientVersion ?? "").Trim() };
            if (clockRecoveryNonce != null) { request["clockRecoveryNonce"] = clockRecoveryNonce; }
            var payload = await SendAsync(HttpMethod.Post, "app/session/ticket", request, token, cancellationToken).ConfigureAwait(false);
            var account = payload.TryGetValue("account", out var accountValue) && accountValue is Dictionary<string, object> accountObject ? ReadProfile(accountObject) : new AccountProfile();
            return new SessionBrokerResponse
            {
                Ok = true,
                Status = "authorized",
                Ticket = ReadString(payload, "ticket"),
                ExpiresInSeconds = ReadInt(payload, "expiresInSeconds", 0),
                ProductKey = ReadString(payload, "productKey"),
                DeviceId = ReadString(payload, "deviceId"),
                AccountId = account.Id,
                AccountName = string.IsNullOrWhiteSpace(account.Name) ? account.Username : account.Name,
                Account = accountObjectOrEmpty(payload, "account"),
                Entitlement = accountObjectOrEmpty(payload, "entitlement"),
                License = accountObjectOrEmpty(payload, "license"),
                Device = accountObjectOrEmpty(payload, "device"),
                Payload = payload
            };
        }

        /// <summary>
        /// Forwards an arbitrary product request: the method is trimmed and upper-cased, and
        /// leading slashes are removed from the path so it stays relative to the API base.
        /// </summary>
        public async Task<SessionBrokerResponse> ProductApiRequestAsync(string token, string method, string pathAndQuery, string bodyJson, CancellationToken cancellationToken)
        {
            var httpMethod = new HttpMethod((method ?? "").Trim().ToUpperInvariant());
            object body = null;
            if (!string.IsNullOrWhiteSpace(bodyJson))
            {
                // The JSON text "null" deserializes to null and is rejected here; malformed JSON
                // throws from the serializer itself.
                body = json.Deserialize<Dictionary<string, object>>(bodyJson) ?? throw new InvalidOperationException("产品请求内容无效。");
            }
            var payload = await SendAsync(httpMethod, (pathAndQuery ?? "").TrimStart('/'), body, token, cancellationToken).ConfigureAwait(false);
            return new SessionBrokerResponse { Ok = true, Status = "completed", Payload = payload };
        }

        /// <summary>
        /// Returns the nested object under key, or a new empty dictionary when it is missing or not
        /// an object, so callers never get null.
        /// </summary>
        private static Dictionary<string, object> accountObjectOrEmpty(Dictionary<string, object> payload, string key)
        { return payload.TryGetValue(key, out var value) && value is Dictionary<string, object> dict ? dict : new Dictionary<string, object>(); }

        /// <summary>
        /// "quote" is a GET with the escaped device id. An empty action posts to the collection
        /// root. Any other action must be exactly 36 lowercase hex digits or hyphens followed by
        /// "/complete", the shape of a hyphenated GUID, or it throws before any request.
        /// </summary>
        internal Task<Dictionary<string, object>> HrRequestAsync(
            string token, string deviceId, string action, object body, CancellationToken ct)
        {
            if (action == "quote") return SendAsync(
                HttpMethod.Get, "app/hr-downloads/quote?deviceId="
                + Uri.EscapeDataString(deviceId), null, token, ct);
            if (action != "" && !Regex.IsMatch(action,
                "^[a-f0-9-]{36}/complete$")) throw new
                InvalidDataException("无效下载操作。");
            return SendAsync(HttpMethod.Post,
                "app/hr-downloads" + (action == "" ? "" : "/" + action), body, token, ct);
        }

        /// Calls only the account API's fixed print quota endpoints.
        internal async Task<SessionBrokerResponse> PrintQuotaAsync(
            string token,
            string operation,
            string deviceId,
            Dictionary<string, object> body,
            CancellationToken cancellationToken)
        {
            // Maps each allowed operation name to a fixed path and method; any other name throws
            // InvalidDataException.
            string path;
            HttpMethod method;
            if (operation == "print-quota-status")
            {
                path = "print/quota";
                method = HttpMethod.Get;
            }
            else if (operation == "print-quota-reserve")
            {
                path = "print/quota/reserve";
                method = HttpMethod.Post;
                // Reserve and report create a body when none is given and set deviceId,
                // overwriting any value the caller put there; the status GET passes the body
                // unchanged.
                if (body == null) { body = new Dictionary<string, object>(); }
                body["deviceId"] = deviceId;
            }
            else if (operation == "print-quota-report")
            {
                path = "print/quota/report";
                method = HttpMethod.Post;
                if (body == null) { body = new Dictionary<string, object>(); }
                body["deviceId"] = deviceId;
            }
            else { throw new InvalidDataException("打印额度操作无效。"); }
            var payload = await SendAsync(
                method, path, body, token, cancellationToken).ConfigureAwait(false);
            return new SessionBrokerResponse { Ok = true, Status = "completed", Payload = payload };
        }

        /// <summary>
        /// Same as the full overload with CancellationToken.None, so calls through it cannot be
        /// cancelled.
        /// </summary>
        private Task<Dictionary<string, object>> SendAsync(HttpMethod method, string path, object body, string token)
        { return SendAsync(method, path, body, token, CancellationToken.None); }

        /// <summary>
        /// A session needs a non-blank token and an account object; either missing throws rather
        /// than returning a partial session.
        /// </summary>
        private AccountSession ReadSession(Dictionary<string, object> payload)
        {
            var token = ReadString(payload, "token");
            if (string.IsNullOrWhiteSpace(token)) { throw new InvalidOperationException("服务器未返回登录会话。"); }
            object accountValue;
            if (!payload.TryGetValue("account", out accountValue) || !(accountValue is Dictionary<string, object> account))
            { throw new InvalidOperationException("服务器未返回账号资料。"); }
            return new AccountSession { Token = token, Account = ReadProfile(account) };
        }

        /// <summary>
        /// Missing keys become empty strings, never null.
        /// </summary>
        private static AccountProfile ReadProfile(Dictionary<string, object> value)
        {
            return new AccountProfile
            {
                Id = ReadString(value, "id"),
                Username = ReadString(value, "username"),
                Phone = ReadString(value, "phone"),
                Name = ReadString(value, "name"),
                QqNickname = ReadString(value, "qqNickname")
            };
        }

        /// <summary>
        /// The JSON text "null" yields an empty dictionary. Parse errors are replaced by one
        /// generic message and the original exception is discarded.
        /// </summary>
        private Dictionary<string, object> ParseObject(string text)
        {
            try { return json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>(); }
            catch { throw new InvalidOperationException("服务器返回了无法识别的数据。"); }
        }

        /// <summary>
        /// Same parsing without throwing: on failure value is an empty dictionary and the result is
        /// false.
        /// </summary>
        private bool TryParseObject(string text, out Dictionary<string, object> value)
        {
            try
            {
                value = json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>();
                return true;
            }
            catch { value = new Dictionary<string, object>(); return false; }
        }

        /// <summary>
        /// Returns the object under "data" when the response uses that envelope, otherwise the root
        /// unchanged.
        /// </summary>
        private static Dictionary<string, object> Unwrap(Dictionary<string, object> root)
        {
            object data;
            if (root.TryGetValue("data", out data) && data is Dictionary<string, object> nested) { return nested; }
            return root;
        }

        /// <summary>
        /// Prefers the message inside "data", then the root message. A blank message or "success"
        /// is replaced by a generic failure text, so an error never shows "success".
        /// </summary>
        private static string ReadError(Dictionary<string, object> root)
        {
            var nested = ReadString(Unwrap(root), "message");
            if (string.IsNullOrWhiteSpace(nested)) { nested = ReadString(root, "message"); }
            return string.IsNullOrWhiteSpace(nested) || string.Equals(nested, "success", StringComparison.OrdinalIgnoreCase) ? "服务器请求失败，请稍后重试。" : nested;
        }

        /// <summary>
        /// A missing key gives "", and so does a present null, because Convert.ToString of a null
        /// object returns an empty string.
        /// </summary>
        private static string ReadString(Dictionary<string, object> value, string key)
        {
            object raw;
            return value.TryGetValue(key, out raw) ? Convert.ToString(raw) ?? "" : "";
        }

        /// <summary>
        /// Parses the string form of the value. Example: 1500 gives 1500, while "abc", 1.5 or
        /// 5000000000, which does not fit an int, all give fallback.
        /// </summary>
        private static int ReadInt(Dictionary<string, object> value, string key, int fallback)
        {
            object raw;
            int parsed;
            return value.TryGetValue(key, out raw) && int.TryParse(Convert.ToString(raw), out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Disposing the HttpClient also disposes the handler passed to the constructor, so that
        /// handler is not usable afterwards.
        /// </summary>
        public void Dispose() { http.Dispose(); }
    }
}
