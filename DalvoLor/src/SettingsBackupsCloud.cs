/*
 * Sends one settings-backup command for product "print" or "font" to a fixed HTTPS endpoint, with
 * the token as a Bearer header, and returns the JSON reply as a dictionary. The action and id are
 * checked first, the action picks the HTTP method, and a body is built from the fields that action
 * requires. Request and response sizes are capped, and status codes are mapped to exceptions. One
 * HttpClient, with redirects off and a 20-second timeout, is owned and disposed with the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalvoLor;

internal sealed class SettingsBackupsCloud : IDisposable
{
    private const string Endpoint = "https://www.dalvolor.example/api/public/v1/settings-backups/";
    private readonly HttpClient http;
    private readonly JavaScriptSerializer json;

    internal async Task<Dictionary<string, object?>> ExecuteAsync(
        string token,
        string product,
        Dictionary<string, object?> command,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("请先登录汇墨账号。");
        if (product != "print" && product != "font") throw new InvalidDataException("备份产品无效。");
        // A missing or non-string action becomes "" and is rejected below.
        string action = command.TryGetValue("action", out var actionObject) ? actionObject as string ?? "" : "";
        if (action is not ("list" or "read" or "create" or "update" or "delete")) throw new InvalidDataException("备份操作无效。");
        string id = command.TryGetValue("id", out var rawId) ? rawId as string ?? "" : "";
        // Read, update and delete need an id that is either "legacy" or 36 characters of hex
        // digits and hyphens.
        if ((action == "read" || action == "update" || action == "delete") &&
            id != "legacy" && !Regex.IsMatch(id, "^[0-9a-fA-F-]{36}$", RegexOptions.CultureInvariant))
            throw new InvalidDataException("备份标识无效。");
        string url = Endpoint + product + (id.Length == 0 ? "" : "/" + id);
        // The "legacy" id may be read or deleted but not updated.
        if (action == "update" && id == "legacy") throw new InvalidDataException("请将旧自动同步配置另存为新备份。");
        var method = action switch { "create" => HttpMethod.Post, "update" => HttpMethod.Put, "delete" => HttpMethod.Delete, _ => HttpMethod.Get };
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (method != HttpMethod.Get)
        {
            var fields = new Dictionary<string, object?>();
            // Create sends name and settings, update sends revision and settings, and delete sends
            // revision. Any other keys in command are not sent.
            foreach (var field in action switch { "create" => new[] { "name", "settings" }, "update" => new[] { "revision", "settings" }, _ => new[] { "revision" } })
            {
                if (!command.TryGetValue(field, out var value)) throw new InvalidDataException("备份参数不完整。");
                fields[field] = value;
            }
            var payload = json.Serialize(fields);
            // The limit counts UTF-8 bytes of the serialized body, not characters.
            if (Encoding.UTF8.GetByteCount(payload) > 819_200) throw new InvalidDataException("备份内容过大。");
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        }
        // ResponseHeadersRead lets the body be streamed, so the size cap below applies while
        // reading.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            throw new InvalidOperationException("账号登录已失效，请在平台重新登录。");
        if (response.StatusCode == HttpStatusCode.Conflict) throw new InvalidOperationException("备份已有变化，请刷新列表后重试。");
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException(action == "list" || action == "create" ? "备份服务暂不可用，请稍后重试。" : "备份已不存在，请刷新列表。");
        // Redirects are not followed, so a 3xx reply also lands here as an IOException.
        if (!response.IsSuccessStatusCode) throw new IOException("云端备份暂不可用，本机配置已保留。");
        // A missing Content-Length makes this comparison false, and the read loop enforces the cap
        // instead.
        if (response.Content.Headers.ContentLength > 870_400L) throw new InvalidDataException("备份响应过大。");
        using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            int count = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
            if (count == 0) break;
            if (output.Length + count > 870_400L) throw new InvalidDataException("备份响应过大。");
            output.Write(buffer, 0, count);
        }
        // This decoder throws on invalid UTF-8 bytes rather than substituting characters.
        return json.Deserialize<Dictionary<string, object?>>(new UTF8Encoding(false, true).GetString(output.ToArray()))
               ?? throw new InvalidDataException("备份响应无效。");
    }

    public void Dispose() => http.Dispose();

    public SettingsBackupsCloud()
    {
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
        json = new JavaScriptSerializer { MaxJsonLength = 12 * 1024 * 1024 + 8192 };
    }
}
