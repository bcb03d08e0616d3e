using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DalvoLor.Tests
{
    public sealed class SystemPrerequisiteInstallerTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "DalvoLor-prereq-" + Guid.NewGuid().ToString("N"));
        private readonly byte[] installer = Enumerable.Range(0, 5000).Select(index => (byte)(index * 7)).ToArray();

        public SystemPrerequisiteInstallerTests() { Directory.CreateDirectory(root); }

        public void Dispose() { Directory.Delete(root, true); }

        private SystemPrerequisiteDefinition Definition(string uri = "") => new SystemPrerequisiteDefinition
        {
            Id = "test-component", DisplayName = "测试组件", InstallUri = uri, SizeBytes = installer.Length,
            Sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(installer)).Replace("-", ""),
        };

        [Fact]
        public async Task ImportedInstaller_LandsInCache_AndIsReusedWithoutDownload()
        {
            var extracted = Path.Combine(root, "extracted.exe");
            File.WriteAllBytes(extracted, installer);
            var cache = Path.Combine(root, "cache");
            var definition = Definition();

            SystemPrerequisiteInstaller.ImportVerifiedInstaller(extracted, definition, cache);

            var cached = Path.Combine(cache, definition.Sha256.ToLowerInvariant() + ".exe");
            Assert.Equal(new[] { cached }, Directory.GetFiles(cache));
            Assert.Equal(installer, File.ReadAllBytes(cached));
            // The verified cache entry is what a later download returns; the network is not used.
            using (var client = new HttpClient(new NoNetwork()))
                Assert.Equal(cached, await SystemPrerequisiteInstaller.DownloadVerifiedAsync(definition,
                    new Progress<InstallProgressInfo>(), CancellationToken.None, cache, client));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Import_RefusesInstallerThatDoesNotMatchTrustedEntry(bool wrongSize)
        {
            var extracted = Path.Combine(root, "extracted.exe");
            var bytes = (byte[])installer.Clone();
            bytes[100] ^= 1;
            File.WriteAllBytes(extracted, wrongSize ? installer.Take(4999).ToArray() : bytes);
            var cache = Path.Combine(root, "cache");

            Assert.Throws<InvalidDataException>(() =>
                SystemPrerequisiteInstaller.ImportVerifiedInstaller(extracted, Definition(), cache));
            Assert.Empty(Directory.GetFiles(cache));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Download_KeepsOnlyVerifiedInstaller(bool tampered)
        {
            var served = (byte[])installer.Clone();
            if (tampered) served[0] ^= 1;
            var port = FreePort();
            using (var listener = new HttpListener())
            using (var client = new HttpClient())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // The listener answers one request; disposing it ends the server task.
                _ = Task.Run(async () =>
                {
                    var context = await listener.GetContextAsync();
                    context.Response.ContentLength64 = served.Length;
                    context.Response.OutputStream.Write(served, 0, served.Length);
                    context.Response.Close();
                });
                var definition = Definition("http://127.0.0.1:" + port + "/installer.exe");
                var cache = Path.Combine(root, "downloads");
                var download = SystemPrerequisiteInstaller.DownloadVerifiedAsync(definition,
                    new Progress<InstallProgressInfo>(), CancellationToken.None, cache, client);

                if (tampered)
                {
                    await Assert.ThrowsAsync<InvalidDataException>(() => download);
                    Assert.Empty(Directory.GetFiles(cache));
                }
                else
                {
                    var path = await download;
                    Assert.Equal(Path.Combine(cache, definition.Sha256.ToLowerInvariant() + ".exe"), path);
                    Assert.Equal(new[] { path }, Directory.GetFiles(cache));
                    Assert.Equal(installer, File.ReadAllBytes(path));
                }
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private sealed class NoNetwork : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
                => throw new InvalidOperationException("network used");
        }
    }
}
