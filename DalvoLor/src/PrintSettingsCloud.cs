using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalvoLor;

/// <summary>
/// Reads and writes the print assistant's auto-sync settings of the signed-in account. As in
/// FontSettingsSync, a write names the cloud revision it replaces, the reply must report the next
/// revision, and 409 means the cloud changed in between.
/// </summary>
internal sealed class PrintSettingsCloud : IDisposable
{
    private const string Endpoint = "https://www.dalvolor.example/api/public/v1/print-settings";
    private readonly HttpClient http;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 12 * 1024 * 1024 + 8192 };

    // Redirects are disabled so the bearer token is sent only to the fixed endpoint.
    public PrintSettingsCloud() : this(new HttpClientHandler { AllowAutoRedirect = false }) { }

    internal PrintSettingsCloud(HttpMessageHandler handler)
    {
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
    }

    internal async Task<SessionBrokerResponse> ExecuteAsync(
        string onlineToken,
        string accountId,
        bool write,
        string bodyJson,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(onlineToken) || string.IsNullOrWhiteSpace(accountId)) throw new InvalidOperationException("请先登录印广云账号。");
        long revision = 0;
        Dictionary<string, object> fields = null;
        if (write)
        {
            // The body is capped at 819,200 UTF-8 bytes like a settings backup. expectedAccountId
            // was checked by the broker; only revision and settings go to the cloud.
            if (string.IsNullOrWhiteSpace(bodyJson) || Encoding.UTF8.GetByteCount(bodyJson) > 819_200) throw new InvalidDataException("打印配置内容无效或过大。");
            var command = json.Deserialize<Dictionary<string, object>>(bodyJson) ?? throw new InvalidDataException("打印配置请求无效。");
            if (command.Keys.Any(key => key is not ("expectedAccountId" or "revision" or "settings"))
                || !command.TryGetValue("revision", out var revisionValue) || revisionValue is not (int or long)
                || (revision = Convert.ToInt64(revisionValue)) < 0
                || !command.TryGetValue("settings", out var settings) || settings is not Dictionary<string, object>)
                throw new InvalidDataException("打印配置请求无效。");
            fields = new Dictionary<string, object> { ["revision"] = revision, ["settings"] = settings };
        }
        using var request = new HttpRequestMessage(write ? HttpMethod.Put : HttpMethod.Get, Endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", onlineToken);
        if (fields != null) request.Content = new StringContent(json.Serialize(fields), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            return new SessionBrokerResponse { Ok = false, Status = "login_required", Message = "账号登录已失效，请在平台重新登录。" };
        if (write && response.StatusCode == HttpStatusCode.Conflict)
            return new SessionBrokerResponse { Ok = false, Status = "conflict", Message = "云端打印配置已有新修改，请刷新后重试。" };
        if (!response.IsSuccessStatusCode) throw new IOException("云同步暂不可用，本机配置已保留。");
        // The 870,400-byte cap is checked on the declared length and again while streaming.
        if (response.Content.Headers.ContentLength > 870_400L) throw new InvalidDataException("打印配置响应过大。");
        using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            int count = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
            if (count == 0) break;
            if (output.Length + count > 870_400L) throw new InvalidDataException("打印配置响应过大。");
            output.Write(buffer, 0, count);
        }
        var cloud = json.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(output.ToArray()))
                    ?? throw new InvalidDataException("打印配置响应无效。");
        // A saved write must report exactly the next revision (sent 7, saved 8).
        if (write && (!cloud.TryGetValue("revision", out var saved) || saved is not (int or long) || Convert.ToInt64(saved) != revision + 1))
            throw new InvalidDataException("云端未确认保存的打印配置，本机配置已保留。");
        return new SessionBrokerResponse { Ok = true, Status = write ? "saved" : "ready", AccountId = accountId, Payload = cloud };
    }

    public void Dispose() => http.Dispose();
}
