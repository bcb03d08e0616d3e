using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoLor
{
    /// <summary>
    /// The transport half of AccountApi: every call goes to a path relative to the api/ base
    /// address, with a JSON body serialized by the shared JavaScriptSerializer.
    /// </summary>
    public sealed partial class AccountApi
    {
        private Task<Dictionary<string, object>> SendAsync(HttpMethod method, string path, object body)
        { return SendRawAsync(method, path, body, null, CancellationToken.None); }

        /// <summary>
        /// With a token, the bearer is the online session that OnlineTokenAsync keeps for it. A 401
        /// on a renewed bearer forces one renewal and one retry; a 401 that renewal cannot mend
        /// signs the session out through AccountSessionExpiredException.
        /// </summary>
        private async Task<Dictionary<string, object>> SendAsync(HttpMethod method, string path, object body, string token, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(token)) { return await SendRawAsync(method, path, body, null, cancellationToken).ConfigureAwait(false); }
            var bearer = await OnlineTokenAsync(token, cancellationToken).ConfigureAwait(false);
            for (var attempt = 0; ; attempt++)
            {
                try { return await SendRawAsync(method, path, body, bearer, cancellationToken).ConfigureAwait(false); }
                catch (AccountApiException exception) when (exception.StatusCode == 401)
                {
                    // The identity itself is not renewable, and a renewal that hands back the
                    // refused bearer has nothing newer to offer.
                    var renewed = attempt == 0 && bearer != token
                        ? await OnlineTokenAsync(token, cancellationToken, bearer).ConfigureAwait(false)
                        : bearer;
                    if (renewed == bearer) { throw new AccountSessionExpiredException("登录已失效，请重新登录。", ""); }
                    bearer = renewed;
                }
            }
        }

        /// <summary>
        /// One request with the given bearer (none when empty) and no renewal, so OnlineTokenAsync
        /// can use it. A non-2xx status throws AccountApiException with the server's message, also
        /// for 401; a 2xx body must be a JSON object and its "data" object is returned when present.
        /// </summary>
        private async Task<Dictionary<string, object>> SendRawAsync(HttpMethod method, string path, object body, string bearer, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(method, path))
            {
                if (!string.IsNullOrWhiteSpace(bearer)) { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer); }
                if (body != null) { request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json"); }
                using (var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // An error page that is not JSON still reports its status, with the
                        // generic message.
                        TryParseObject(text, out var error);
                        throw new AccountApiException((int)response.StatusCode, ReadError(error));
                    }
                    return Unwrap(ParseObject(text));
                }
            }
        }
    }
}
