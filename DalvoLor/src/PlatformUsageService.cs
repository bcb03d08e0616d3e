using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    /// <summary>
    /// Files usage events of the platform and its products into the per-account
    /// PlatformUsageBuffer and, once started, flushes that buffer to app/telemetry/events every
    /// minute. Events are filed under the account of the session token they were recorded for;
    /// without a signed-in account nothing is kept.
    /// </summary>
    internal sealed class PlatformUsageService : IDisposable
    {
        private static readonly TimeSpan FlushInterval = TimeSpan.FromMinutes(1);
        private readonly SessionStore sessionStore;
        private readonly AccountApi accountApi;
        private readonly PlatformUsageBuffer buffer;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private Task flushing;

        internal PlatformUsageService(SessionStore sessionStore, AccountApi accountApi, string journalRoot = null)
        {
            this.sessionStore = sessionStore;
            this.accountApi = accountApi;
            buffer = new PlatformUsageBuffer(journalRoot ?? Path.Combine(PlatformLocations.LocalPlatformRoot, "telemetry"));
        }

        internal void Start()
        {
            if (flushing == null) { flushing = Task.Run(() => FlushLoopAsync(lifetime.Token)); }
        }

        /// <summary>
        /// The session token at the start of an operation; Record drops the event when that token
        /// is no longer the signed-in one, so it is never filed under a later account.
        /// </summary>
        internal string CaptureOwner() { return sessionStore.Load(); }

        /// <summary>
        /// Never throws: usage must not break the operation it describes. Events the usage
        /// contract refuses are left out by the buffer.
        /// </summary>
        internal void Record(string owner, string productKey, string eventType, string featureKey = "", string outcome = "success",
            long? durationMs = null, string eventId = null, string phase = "", string operationId = "", string targetProductKey = "")
        {
            try
            {
                string account = AccountOf(owner);
                if (account.Length == 0) { return; }
                var item = new PlatformUsageEvent
                {
                    productKey = productKey,
                    version = VersionOf(productKey),
                    eventType = eventType,
                    featureKey = featureKey ?? "",
                    outcome = outcome,
                    audience = Audience(account),
                    durationMs = durationMs,
                    phase = phase ?? "",
                    operationId = operationId ?? "",
                    targetProductKey = targetProductKey ?? ""
                };
                if (eventId != null) { item.eventId = eventId; }
                buffer.Add(account, item);
            }
            catch (Exception exception)
            {
                PlatformDiagnosticLog.WriteUser("usage-record-failed", "record", "platform-usage", productKey, exception);
            }
        }

        /// <summary>
        /// Takes feature events from a verified product. The body names the account the product
        /// believes is signed in; a body for any other account is refused, so events never move
        /// between accounts. The reply lists which of the event ids are queued, already delivered
        /// or rejected, so the product can drop its own copies.
        /// </summary>
        internal SessionBrokerResponse QueueFeatures(string token, string productKey, string bodyJson)
        {
            var events = PlatformUsageContract.ParseFeatures(bodyJson, productKey, VersionOf(productKey));
            string account = AccountOf(token);
            if (account.Length == 0)
            {
                return new SessionBrokerResponse { Ok = false, Status = "login_required", Message = "请先登录印广云账号。" };
            }
            // ParseFeatures has already required expectedAccountId to be a non-empty string.
            var expected = (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(bodyJson)["expectedAccountId"];
            if (!string.Equals(expected, account, StringComparison.Ordinal))
            {
                return new SessionBrokerResponse { Ok = false, Status = "account_changed", Message = "登录账号已切换，使用统计未记录。" };
            }
            string audience = Audience(account);
            var queued = new List<string>();
            foreach (var item in events)
            {
                item.audience = audience;
                if (buffer.Add(account, item)) { queued.Add(item.eventId); }
            }
            var ids = events.Select(item => item.eventId).ToArray();
            return new SessionBrokerResponse
            {
                Ok = true,
                Status = "queued",
                ProductKey = productKey,
                AccountId = account,
                Payload = new Dictionary<string, object>
                {
                    ["queued"] = queued.ToArray(),
                    ["delivered"] = buffer.Delivered(account, ids),
                    ["rejected"] = buffer.Rejected(account, ids)
                }
            };
        }

        private async Task FlushLoopAsync(CancellationToken cancellation)
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    await buffer.FlushAsync(() => AccountOf(sessionStore.Load()), SendAsync, cancellation).ConfigureAwait(false);
                    await Task.Delay(FlushInterval, cancellation).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
            }
        }

        /// <summary>
        /// A batch is sent only with the token of the account it was filed under; after a switch
        /// it waits for that account's next sign-in.
        /// </summary>
        private async Task<PlatformUsageReceipt> SendAsync(string account, List<PlatformUsageEvent> events, CancellationToken cancellation)
        {
            string token = sessionStore.Load();
            if (AccountOf(token) != account) { return null; }
            var response = await accountApi.ReportPlatformUsageAsync(token, AccountDeviceContext.CurrentDeviceId(),
                VersionOf(PlatformUsageContract.PlatformKey), events, cancellation).ConfigureAwait(false);
            return PlatformUsageReceipt.Parse(response, events);
        }

        private string AccountOf(string token)
        {
            var session = sessionStore.LoadSavedSession();
            return !string.IsNullOrWhiteSpace(token) && session != null && session.Token == token ? session.Account.Id : "";
        }

        /// <summary>
        /// The platform reports its own assembly version, a product its recorded installed version.
        /// </summary>
        private static string VersionOf(string productKey)
        {
            return productKey == PlatformUsageContract.PlatformKey
                ? typeof(PlatformUsageService).Assembly.GetName().Version.ToString()
                : new PlatformStateStore(null).Read(productKey)?.Version ?? "";
        }

        private static string Audience(string account)
        {
            string channel = UpdateChannelPreference.Get(account);
            return channel == "stable" || channel == "test" ? channel : "unknown";
        }

        public void Dispose() { lifetime.Cancel(); }
    }
}
