using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoLor
{
    /// <summary>
    /// Gives local products the access ticket of the signed-in account on this device. A ticket
    /// from app/session/ticket is verified here, kept in the session snapshot and published as an
    /// offline copy. It is reused until it is LocalAccessRevision.RefreshSeconds old or within five
    /// minutes of expiry, and it stays the fallback while the account server cannot be reached. A
    /// refusal by the server records a ProductAccessDenial, which also stops the cached copies.
    /// </summary>
    internal sealed class ProductAccessService
    {
        private readonly SessionStore sessionStore;
        private readonly AccountApi accountApi;
        private readonly string root = PlatformLocations.LocalPlatformRoot;

        internal ProductAccessService(SessionStore sessionStore, AccountApi accountApi)
        {
            this.sessionStore = sessionStore;
            this.accountApi = accountApi;
        }

        internal async Task<SessionBrokerResponse> ReadAsync(string productKey, string clientVersion, CancellationToken cancellationToken)
        {
            string token = sessionStore.Load();
            string account = AccountOf(token);
            if (account.Length == 0) { return LoginRequired(); }
            string deviceId = AccountDeviceContext.CurrentDeviceId();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var cached = sessionStore.ReadProductAccess(token, productKey);
            // A recorded denial is never answered from the cache; only the server can lift it.
            bool denied = ProductAccessDenial.Read(root, account, productKey).Length != 0;
            if (!denied && Usable(cached, productKey, account, deviceId, clientVersion, now, true)) { return cached; }
            using (var request = ProductAccessDenial.BeginRequest(root, account, productKey))
            {
                SessionBrokerResponse issued;
                try
                {
                    issued = await accountApi.IssueProductTicketAsync(
                        token, productKey, deviceId, clientVersion, cancellationToken).ConfigureAwait(false);
                }
                catch (AccountSessionExpiredException)
                {
                    return sessionStore.ClearIfCurrent(token) ? Expired() : Superseded();
                }
                catch (AccountApiException exception) when (exception.StatusCode >= 400 && exception.StatusCode < 500)
                {
                    if (sessionStore.Load() != token) { return Superseded(); }
                    // The refusal is recorded before the stored ticket is dropped, so no reader
                    // can take the old ticket in between.
                    ProductAccessDenial.Mark(root, account, productKey);
                    ProductAccessDenial.InvalidateLegacyConsumers(root, account, productKey);
                    sessionStore.SaveProductAccess(token, productKey, null);
                    return new SessionBrokerResponse { Ok = false, Status = "denied", ProductKey = productKey,
                        Message = ErrorDiagnostic.Clean(exception.Message, 240) };
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Network and server failures keep a stored ticket in use until it expires.
                    if (sessionStore.Load() != token) { return Superseded(); }
                    return !denied && Usable(cached, productKey, account, deviceId, clientVersion, now, false)
                        ? cached
                        : new SessionBrokerResponse { Ok = false, Status = "unavailable", ProductKey = productKey,
                            Message = OfflineProductAccess.RefreshMessage };
                }
                // A sign-out or a denial recorded while the request was in flight wins over its
                // result.
                if (sessionStore.Load() != token || request.Invalidated) { return Superseded(); }
                if (issued.AccountId != account || issued.DeviceId != deviceId || issued.ProductKey != productKey
                    || LocalAccessTicket.Verify(issued.Ticket, productKey, account, deviceId, clientVersion, now) == 0)
                {
                    return new SessionBrokerResponse { Ok = false, Status = "invalid_ticket", ProductKey = productKey,
                        Message = "产品授权票据无效，请稍后重试。" };
                }
                if (!ProductAccessDenial.ClearIfCurrent(root, account, productKey, request.Version))
                {
                    return new SessionBrokerResponse { Ok = false, Status = "unavailable", ProductKey = productKey,
                        Message = OfflineProductAccess.RefreshMessage };
                }
                issued.Payload["ticketKeyId"] = LocalAccessTicket.KeyId;
                issued.Payload["localAccessStatus"] = "ready";
                issued.Payload["localAccess"] = new Dictionary<string, object>
                {
                    ["ticket"] = issued.Ticket,
                    ["clientVersion"] = clientVersion ?? "",
                    ["issuedAt"] = now
                };
                sessionStore.SaveProductAccess(token, productKey, issued);
                OfflineProductAccess.Publish(root, productKey, new SessionBrokerResponse
                {
                    Ok = true,
                    Status = "authorized",
                    Ticket = issued.Ticket,
                    ExpiresInSeconds = issued.ExpiresInSeconds,
                    ProductKey = productKey,
                    AccountId = account,
                    AccountName = issued.AccountName,
                    DeviceId = deviceId,
                    Payload = new Dictionary<string, object> { ["localAccessOnly"] = true, ["ticketKeyId"] = LocalAccessTicket.KeyId }
                });
                return issued;
            }
        }

        /// <summary>
        /// Asks for a receive-assistant ticket that echoes the organizer's nonce, so the signed
        /// serverTime can stand in for a local clock the organizer no longer trusts. The ticket is
        /// not stored: it answers one challenge.
        /// </summary>
        internal async Task<SessionBrokerResponse> RecoverOrganizerClockAsync(string version, string nonce, CancellationToken cancellationToken)
        {
            string token = sessionStore.Load();
            string account = AccountOf(token);
            if (account.Length == 0) { return LoginRequired(); }
            string deviceId = AccountDeviceContext.CurrentDeviceId();
            SessionBrokerResponse issued;
            try
            {
                issued = await accountApi.IssueProductTicketAsync(
                    token, "receive-assistant", deviceId, version, cancellationToken, nonce).ConfigureAwait(false);
            }
            catch (AccountSessionExpiredException)
            {
                return sessionStore.ClearIfCurrent(token) ? Expired() : Superseded();
            }
            catch (AccountApiException exception) when (exception.StatusCode >= 400 && exception.StatusCode < 500)
            {
                return new SessionBrokerResponse { Ok = false, Status = "denied", ProductKey = "receive-assistant",
                    Message = ErrorDiagnostic.Clean(exception.Message, 240) };
            }
            if (sessionStore.Load() != token) { return Superseded(); }
            long serverTime = LocalAccessTicket.VerifyClockProof(issued.Ticket, account, deviceId, version, nonce);
            if (serverTime == 0 || issued.AccountId != account || issued.DeviceId != deviceId)
            {
                return new SessionBrokerResponse { Ok = false, Status = "clock_unverified", ProductKey = "receive-assistant",
                    Message = "无法确认服务器时间，请检查网络后重试。" };
            }
            issued.TrustedUtcSeconds = serverTime;
            return issued;
        }

        /// <summary>
        /// A fresh ticket was issued for this client version under RefreshSeconds ago and outlives
        /// the next five minutes; otherwise the ticket only has to be valid now.
        /// </summary>
        private static bool Usable(SessionBrokerResponse access, string productKey, string account, string deviceId, string clientVersion, long now, bool fresh)
        {
            if (access == null || !access.Ok || access.Status != "authorized" || access.Payload == null
                || !access.Payload.TryGetValue("localAccess", out var value) || !(value is Dictionary<string, object> local)
                || !local.TryGetValue("clientVersion", out var version) || Convert.ToString(version) != (clientVersion ?? "")
                || !local.TryGetValue("issuedAt", out var issuedAt))
            {
                return false;
            }
            if (fresh && now - Convert.ToInt64(issuedAt) >= LocalAccessRevision.RefreshSeconds) { return false; }
            return LocalAccessTicket.Verify(access.Ticket, productKey, account, deviceId, clientVersion, fresh ? now + 300 : now) > 0;
        }

        private string AccountOf(string token)
        {
            var session = sessionStore.LoadSavedSession();
            return !string.IsNullOrWhiteSpace(token) && session != null && session.Token == token ? session.Account.Id : "";
        }

        private static SessionBrokerResponse LoginRequired()
        { return new SessionBrokerResponse { Ok = false, Status = "login_required", Message = "请先登录印广云账号。" }; }

        private static SessionBrokerResponse Expired()
        { return new SessionBrokerResponse { Ok = false, Status = "login_required", Message = "账号登录已失效，请重新登录。" }; }

        private static SessionBrokerResponse Superseded()
        { return new SessionBrokerResponse { Ok = false, Status = "superseded", Message = "账号已切换，正在刷新。" }; }
    }
}
