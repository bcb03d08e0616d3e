using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace DalvoLor.Tests
{
    public class PlatformServicesTests
    {
        [Fact]
        public async Task SuccessReturnsTheDataObjectOfARequestSentWithTheBearer()
        {
            using (var server = new LocalServer(request => (200, "{\"data\":{\"total\":2},\"message\":\"success\"}")))
            using (var api = server.AccountApi())
            {
                var result = await api.ReadInviteHistoryAsync("identity-1", CancellationToken.None, 5);
                Assert.Equal(2, result["total"]);
                Assert.False(result.ContainsKey("message"));
                var seen = Assert.Single(server.Requests);
                Assert.Equal("GET /api/app/account/invite/history?offset=5 Bearer identity-1", seen);
            }
        }

        [Fact]
        public async Task UnauthorizedSignsTheSessionOut()
        {
            using (var server = new LocalServer(request => (401, "{\"message\":\"token expired\"}")))
            using (var api = server.AccountApi())
            {
                await Assert.ThrowsAsync<AccountSessionExpiredException>(() => api.ReadInviteHistoryAsync("identity-1", CancellationToken.None));
            }
        }

        [Theory]
        [InlineData(404, "{\"message\":\"邀请记录不可用\"}", "邀请记录不可用")]
        [InlineData(422, "{\"data\":{\"message\":\"偏移无效\"}}", "偏移无效")]
        [InlineData(503, "<html>busy</html>", "服务器请求失败，请稍后重试。")]
        public async Task OtherFailuresCarryStatusAndServerMessage(int status, string body, string message)
        {
            using (var server = new LocalServer(request => (status, body)))
            using (var api = server.AccountApi())
            {
                var error = await Assert.ThrowsAsync<AccountApiException>(() => api.ReadInviteHistoryAsync("identity-1", CancellationToken.None));
                Assert.Equal(status, error.StatusCode);
                Assert.Equal(message, error.Message);
            }
        }

        [Fact]
        public async Task RefusedOnlineBearerIsRenewedOnceAndTheRequestRetried()
        {
            using (var server = new LocalServer(request =>
                request.StartsWith("POST /api/auth/refresh -", StringComparison.Ordinal)
                    ? (200, "{\"token\":\"online-2\",\"refreshToken\":\"refresh-2\",\"expiresInSeconds\":600,\"account\":{\"id\":\"a-1\"}}")
                    : request.EndsWith("Bearer online-2", StringComparison.Ordinal) ? (200, "{\"total\":1}") : (401, "{}")))
            using (var api = server.AccountApi())
            {
                var session = new Dictionary<string, object>
                {
                    ["token"] = "online-1", ["refreshToken"] = "refresh-1", ["accountId"] = "a-1",
                    ["validUntil"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600
                };
                Dictionary<string, object> saved = null;
                api.ConfigureSessionPersistence(() => "identity-1", identity => session, (identity, value) => { saved = value; return true; });
                var result = await api.ReadInviteHistoryAsync("identity-1", CancellationToken.None);
                Assert.Equal(1, result["total"]);
                Assert.Equal("online-2", saved["token"]);
                Assert.Equal(new[] {
                    "GET /api/app/account/invite/history?offset=0 Bearer online-1",
                    "POST /api/auth/refresh - {\"refreshToken\":\"refresh-1\"}",
                    "GET /api/app/account/invite/history?offset=0 Bearer online-2" }, server.Requests);
            }
        }

        [Fact]
        public void LogBundleHoldsTheProductAndPlatformLogsRedactedWithAManifest()
        {
            using (var folders = new TempFolders())
            {
                folders.Write("platform/diagnostics/runtime-events.jsonl", "{\"event\":\"start\",\"auth\":\"Bearer abc.def\"}\n");
                folders.Write("roaming/DalvoLor/ManagedProducts/photo-layout-tool/diagnostics/runtime-events.jsonl", "photo event\n");
                folders.Write("platform/startup-photo-layout-tool.log", "stage=ready\n");
                folders.Write("local/OrganizerStandalone/channel.log", "organizer\n");
                folders.Write("local/DalvoLor/diagnostics/errors/e1.json", "{\"code\":\"X\"}");
                var bundle = new RuntimeLogBundle(folders.Path("local"), folders.Path("roaming"), folders.Path("platform"), false)
                    .Build("photo-layout-tool", false, key => key == "dalvolor-platform" ? "1.2.3.4" : "2.0.0", true);
                var entries = Read(bundle);
                Assert.Equal(new[] { "dalvolor-platform/runtime-events.jsonl", "errors/e1.json", "manifest.json",
                    "photo-layout-tool/runtime-events.jsonl", "photo-layout-tool/startup-photo-layout-tool.log" }, entries.Keys.OrderBy(key => key, StringComparer.Ordinal));
                Assert.Contains("Bearer [redacted]", entries["dalvolor-platform/runtime-events.jsonl"]);
                Assert.DoesNotContain("abc.def", entries["dalvolor-platform/runtime-events.jsonl"]);
                Assert.Equal("photo event\n", entries["photo-layout-tool/runtime-events.jsonl"]);
                var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(entries["manifest.json"]);
                var versions = (Dictionary<string, object>)manifest["versions"];
                Assert.Equal("1.2.3.4", versions["dalvolor-platform"]);
                Assert.Equal("2.0.0", versions["photo-layout-tool"]);
                Assert.Equal("missing", ((Dictionary<string, object>)manifest["files"])["photo-layout-tool/launcher.log"]);
            }
        }

        [Fact]
        public void LogBundleUnderLocalVerificationReadsOnlyThePlatformFolder()
        {
            using (var folders = new TempFolders())
            {
                folders.Write("roaming/DalvoLor/ManagedProducts/photo-layout-tool/diagnostics/runtime-events.jsonl", "photo event\n");
                folders.Write("platform/startup-photo-layout-tool.log", "stage=ready\n");
                var bundle = new RuntimeLogBundle(folders.Path("local"), folders.Path("roaming"), folders.Path("platform"), true)
                    .Build("photo-layout-tool", false, key => "1.0.0", false);
                Assert.Equal(new[] { "manifest.json", "photo-layout-tool/startup-photo-layout-tool.log" }, Read(bundle).Keys.OrderBy(key => key, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void QueueFeaturesRefusesABodyForAnotherAccount()
        {
            using (var folders = new TempFolders())
            {
                var store = new SessionStore(folders.Path("platform"));
                store.Save(new AccountSession { Token = "identity-1", Account = new AccountProfile { Id = "a-1" } });
                var usage = new PlatformUsageService(store, new AccountApi(), folders.Path("telemetry"));
                Func<string, string> body = account => "{\"expectedAccountId\":\"" + account + "\",\"events\":[{\"eventId\":\"" + account
                    + "-event-0000000000\",\"occurredAt\":\"" + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "\",\"featureKey\":\"install\",\"outcome\":\"success\"}]}";
                var refused = usage.QueueFeatures("identity-1", "dalvolor-platform", body("a-2"));
                Assert.False(refused.Ok);
                Assert.Equal("account_changed", refused.Status);
                var queued = usage.QueueFeatures("identity-1", "dalvolor-platform", body("a-1"));
                Assert.Equal("queued", queued.Status);
                Assert.Equal(new[] { "a-1-event-0000000000" }, (string[])queued.Payload["queued"]);
            }
        }

        [Fact]
        public async Task PrintSettingsWriteSendsRevisionAndSettingsAndReportsAConflict()
        {
            int calls = 0;
            using (var server = new LocalServer(request => ++calls == 1 ? (200, "{\"revision\":8}") : (409, "{}")))
            using (var cloud = new PrintSettingsCloud(server.Handler()))
            {
                const string body = "{\"expectedAccountId\":\"a-1\",\"revision\":7,\"settings\":{\"copies\":2}}";
                var saved = await cloud.ExecuteAsync("online-1", "a-1", true, body, CancellationToken.None);
                Assert.Equal("saved", saved.Status);
                Assert.Equal("PUT /api/public/v1/print-settings Bearer online-1 {\"revision\":7,\"settings\":{\"copies\":2}}", server.Requests[0]);
                var conflict = await cloud.ExecuteAsync("online-1", "a-1", true, body, CancellationToken.None);
                Assert.False(conflict.Ok);
                Assert.Equal("conflict", conflict.Status);
            }
        }

        [Fact]
        public async Task AnInterruptedFontSettingsDownloadIsAConflictOnTheNextAutomaticRun()
        {
            const string core = "{\"schemaVersion\":1,\"categories\":[],\"assignments\":{}}";
            const string preview = "{\"text\":\"\",\"size\":28}";
            string cloudSettings = "{\"schemaVersion\":1,\"categories\":[{\"id\":\"c1\",\"name\":\"常用\"}],\"assignments\":{},\"preview\":" + preview + "}";
            using (var folders = new TempFolders())
            using (var server = new LocalServer(request => (200, "{\"revision\":4,\"settings\":" + cloudSettings + ",\"updatedAt\":\"2026-12-17\"}")))
            using (var sync = new FontSettingsSync(server.Handler(), folders.Path("sync")))
            {
                // The owner record and the baseline already belong to this account; only the cloud changed since.
                string hash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("a-1"))).Replace("-", "").ToLowerInvariant();
                folders.Write("sync/local-owner.json", "{\"schemaVersion\":1,\"accountHash\":\"" + hash + "\",\"pending\":false}");
                folders.Write("sync/" + hash + ".json", "{\"schemaVersion\":1,\"accountId\":\"a-1\",\"revision\":3,\"settings\":{\"schemaVersion\":1,\"categories\":[],\"assignments\":{},\"preview\":" + preview + "}}");
                Func<CancellationToken, Task<Dictionary<string, object>>> export = _ => Task.FromResult(new Dictionary<string, object>
                    { ["settings"] = FontSettingsSnapshot.Parse(core), ["localRevision"] = new string('a', 64) });
                Func<Dictionary<string, object>> request = () => new Dictionary<string, object> { ["mode"] = "auto", ["preview"] = FontSettingsSnapshot.Parse(preview) };

                await Assert.ThrowsAsync<IOException>(() => sync.ExecuteAsync("online-1", "a-1", request(), export,
                    (settings, revision, cancellation) => throw new IOException("interrupted"), () => { }, CancellationToken.None));
                var next = await sync.ExecuteAsync("online-1", "a-1", request(), export,
                    (settings, revision, cancellation) => Task.CompletedTask, () => { }, CancellationToken.None);
                Assert.Equal("conflict", next["status"]);
            }
        }

        [Fact]
        public async Task EveryCatalogLoadIsBoundToItsPolicySnapshot()
        {
            using (var folders = new TempFolders())
            using (var key = new RSACryptoServiceProvider(2048))
            {
                folders.Write("programs/catalog.json", File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json")));
                folders.Write("programs/catalog-source.json", new JavaScriptSerializer().Serialize(new CatalogSource
                    { Enabled = true, ReleasePolicyUrl = CatalogService.PublicReleasePolicyUrl, RsaPublicKeyXml = key.ToXmlString(false) }));
                Directory.CreateDirectory(folders.Path("objects"));
                var policy = new PolicyServer(UserInstall.SignedPolicy(key, "demo-tool", folders.Path("objects")).Policy);
                using (var catalogs = new CatalogService(folders.Path("programs"), folders.Path("platform"), policy, new PlatformStateStore(folders.Path("state"))))
                {
                    await catalogs.LoadAsync("stable", "");
                    var (catalog, fromSource) = await catalogs.LoadAsync("stable", "");
                    Assert.True(fromSource);
                    Assert.Equal(new[] { HttpStatusCode.OK, HttpStatusCode.NotModified }, policy.Answers.ToArray());
                    Assert.Equal(catalog.ReleasePolicyEnvelopePath, ReleasePolicySnapshot.Require(catalog, catalog.Products.Single()));
                }
            }
        }

        [Fact]
        public async Task AReadyPlatformPluginNeedsNoEntryPath()
        {
            using (var folders = new TempFolders())
            {
                var plugin = new SoftwareProduct
                {
                    ProductKey = "demo-plugin", Name = "demo-plugin", Version = "1.0.0", ReleaseSequence = 1, Status = "ready", InstallationKind = "platform-plugin",
                    Routes = { new ProductRoute { Components = { new ProductComponent { ComponentId = "main", ArchiveType = "content-v1", TargetRelativePath = "demo", Files = { UserInstall.FileOf("demo.dll", Encoding.UTF8.GetBytes("demo"), Directory.CreateDirectory(folders.Path("objects")).FullName) } } } } }
                };
                folders.Write("programs/catalog.json", new JavaScriptSerializer().Serialize(new SoftwareCatalog { SchemaVersion = 2, CatalogVersion = 1, Products = { plugin } }));
                using (var catalogs = new CatalogService(folders.Path("programs"), folders.Path("platform"), null, new PlatformStateStore(folders.Path("state"))))
                    Assert.Equal("demo-plugin", (await catalogs.LoadAsync()).Catalog.Products.Single().ProductKey);
            }
        }

        /// <summary>The release policy URL: the signed policy with its ETag, 304 to a request that carries it.</summary>
        private sealed class PolicyServer : HttpMessageHandler
        {
            private readonly byte[] policy;
            private readonly EntityTagHeaderValue etag = new EntityTagHeaderValue("\"policy-1\"");
            internal List<HttpStatusCode> Answers { get; } = new List<HttpStatusCode>();
            internal PolicyServer(byte[] policy) { this.policy = policy; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var response = request.Headers.IfNoneMatch.Contains(etag)
                    ? new HttpResponseMessage(HttpStatusCode.NotModified)
                    : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(policy) };
                response.Headers.ETag = etag;
                Answers.Add(response.StatusCode);
                return Task.FromResult(response);
            }
        }

        private static Dictionary<string, string> Read(byte[] zip)
        {
            using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                return archive.Entries.ToDictionary(entry => entry.FullName, entry => new StreamReader(entry.Open(), Encoding.UTF8).ReadToEnd());
        }

        private sealed class TempFolders : IDisposable
        {
            private readonly string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dalvolor-platform-services-" + Guid.NewGuid().ToString("N"));
            internal string Path(string name) { return System.IO.Path.Combine(root, name); }
            internal void Write(string relative, string text)
            {
                string path = Path(relative.Replace('/', System.IO.Path.DirectorySeparatorChar));
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
            }
            public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }

        /// <summary>
        /// Answers on 127.0.0.1 and records each request as "METHOD path bearer-or-dash [body]";
        /// its handler sends the fixed production addresses to this listener instead.
        /// </summary>
        private sealed class LocalServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly Uri address;
            internal List<string> Requests { get; } = new List<string>();

            internal LocalServer(Func<string, (int Status, string Body)> answer)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                address = new Uri("http://127.0.0.1:" + port + "/");
                listener.Prefixes.Add(address.ToString());
                listener.Start();
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = await listener.GetContextAsync(); } catch { return; }
                        string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        string authorization = context.Request.Headers["Authorization"];
                        string seen = context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " "
                            + (authorization ?? "-") + (body.Length > 0 ? " " + body : "");
                        lock (Requests) Requests.Add(seen);
                        var reply = answer(seen);
                        byte[] bytes = Encoding.UTF8.GetBytes(reply.Body);
                        context.Response.StatusCode = reply.Status;
                        context.Response.ContentLength64 = bytes.Length;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
            }

            internal HttpMessageHandler Handler() { return new ToListener(address); }
            internal AccountApi AccountApi() { return new AccountApi(Handler()); }
            public void Dispose() { listener.Close(); }

            private sealed class ToListener : DelegatingHandler
            {
                private readonly Uri address;
                internal ToListener(Uri address) : base(new HttpClientHandler()) { this.address = address; }
                protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
                {
                    request.RequestUri = new Uri(address, request.RequestUri.PathAndQuery);
                    return base.SendAsync(request, cancellationToken);
                }
            }
        }
    }
}
