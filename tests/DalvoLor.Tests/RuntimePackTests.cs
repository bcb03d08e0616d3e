using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace DalvoLor.Tests
{
    public sealed class RuntimePackTests : IDisposable
    {
        private const string PackId = "test-runtime-win-x64-v1";
        private readonly string root = Path.Combine(Path.GetTempPath(), "dalvolor-runtime-pack-" + Guid.NewGuid().ToString("N"));
        private readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>
        {
            ["bin/tool.txt"] = Encoding.UTF8.GetBytes("tool"),
            ["bin/lib/data.bin"] = new byte[] { 1, 2, 3, 4, 5 },
            ["readme.txt"] = Encoding.UTF8.GetBytes("readme"),
        };

        private CatalogSource Trust => new CatalogSource { Enabled = true, RsaPublicKeyXml = key.ToXmlString(false) };
        private RuntimePackStore Store => new RuntimePackStore(Path.Combine(root, "packs"), Path.Combine(root, "state"), null);

        public RuntimePackTests() { Directory.CreateDirectory(root); }

        public void Dispose()
        {
            key.Dispose();
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        [Fact]
        public void SignedBundleIsImportedAndReadBackVerified()
        {
            var bundle = Bundle();
            var inspection = OfflineBundleImporter.Import(bundle, Trust, Store);
            Assert.Equal("runtime-pack", inspection.Kind);
            Assert.Equal(PackId, inspection.BundleId);

            var percents = new List<int>();
            var state = Store.ReadVerified(PackId, Trust, percents.Add);
            Assert.Equal("1.2.0", state.Version);
            Assert.Equal("test-abi-v1", state.Abi);
            Assert.Equal(100, percents.Last());
            Assert.Equal("tool", File.ReadAllText(Path.Combine(state.ActiveRoot, "bin", "tool.txt")));
            Assert.Equal(new[] { PackId }, Store.MountedPackIds());
            // Importing the same intact bundle again keeps the active folder.
            Assert.Equal(state.ActiveRoot, Store.Import(bundle, Trust).ActiveRoot);
        }

        [Fact]
        public void TamperedInstalledFileIsRefused()
        {
            var state = Store.Import(Bundle(), Trust);
            File.WriteAllText(Path.Combine(state.ActiveRoot, "bin", "tool.txt"), "evil");
            Assert.Throws<InvalidDataException>(() => Store.ReadVerified(PackId, Trust));
            Assert.Throws<InvalidDataException>(() => Store.AcquireExact(new RuntimePackExactReference
            {
                PackId = state.PackId, Version = state.Version, Abi = state.Abi,
                TreeSha256 = state.TreeSha256, ManifestSha256 = state.ManifestSha256
            }, Trust));
        }

        [Theory]
        [InlineData("content")]
        [InlineData("extra")]
        [InlineData("key")]
        public void TamperedBundleIsRefused(string tamper)
        {
            var bundle = Bundle(tamper);
            Assert.Throws<InvalidDataException>(() => OfflineBundleImporter.Import(bundle, Trust, Store));
            Assert.Empty(Store.MountedPackIds());
        }

        [Fact]
        public void CopiedRuntimeIsPlacedVerifiedAndLeasedExactly()
        {
            Store.Import(Bundle(), Trust);
            var route = new ProductRoute
            {
                RequiredRuntimePacks = { PackId },
                RuntimePackBindings = { new RuntimePackBinding { PackId = PackId, MountMode = "copy", RelativePath = "bin", TargetRelativePath = "runtime" } }
            };
            var staging = Path.Combine(root, "staging");
            List<CopiedRuntimeSnapshot> snapshots;
            using (var lease = ProductCopiedRuntimes.Acquire(route, Store, Trust))
            {
                Assert.Equal(2, lease.Expected(staging).Count);
                lease.CopyTo(staging);
                lease.Verify(staging);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(Path.Combine(staging, "runtime", "lib", "data.bin")));
                snapshots = lease.Snapshots;
            }
            using (var exact = ProductCopiedRuntimes.Acquire(route, Store, Trust, snapshots, true))
            {
                File.WriteAllText(Path.Combine(staging, "runtime", "tool.txt"), "evil");
                Assert.Throws<InvalidDataException>(() => exact.Verify(staging));
            }
            Assert.Throws<InvalidDataException>(() => ProductCopiedRuntimes.Acquire(route, Store, Trust, new List<CopiedRuntimeSnapshot>(), true));
        }

        [Fact]
        public void ProductLeaseIsRecordedAndReleased()
        {
            Store.Import(Bundle(), Trust);
            var path = Path.Combine(root, "state", "leases", "photo-layout-tool.json");
            Store.UpdateProductLease("photo-layout-tool", new[] { PackId }, new[] { "old-runtime-pack" });
            var lease = new JavaScriptSerializer().Deserialize<RuntimePackLeaseState>(File.ReadAllText(path));
            Assert.Equal(new[] { PackId }, lease.PackIds);
            Assert.Equal(new[] { "old-runtime-pack" }, lease.UnavailableRetainedPackIds);
            Store.UpdateProductLease("photo-layout-tool", Array.Empty<string>());
            Assert.False(File.Exists(path));
        }

        [Theory]
        [InlineData("-c \"[ $OBLETIX_PROBE = ok ]\"", 10, null)]
        [InlineData("-c \"exit 3\"", 10, typeof(InvalidDataException))]
        [InlineData("-c \"sleep 5\"", 1, typeof(TimeoutException))]
        public void HealthCheckRequiresZeroExitWithinTimeout(string arguments, int timeoutSeconds, Type failure)
        {
            var environment = new Dictionary<string, string> { ["OBLETIX_PROBE"] = "ok" };
            var error = Record.Exception(() => ProductHealthCheck.Run("/bin/sh", arguments, timeoutSeconds, environment));
            Assert.Equal(failure, error?.GetType());
        }

        /// <summary>
        /// Builds a .ygybundle whose envelope.json is signed with the test key; tamper changes it
        /// after signing or signs it with another key.
        /// </summary>
        private string Bundle(string tamper = null)
        {
            var route = new ProductRoute
            {
                Components = { new ProductComponent { ComponentId = "runtime", Files = files.Select(file => new ProductComponentFile
                {
                    Path = file.Key, SizeBytes = file.Value.Length,
                    Sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(file.Value)).Replace("-", "").ToLowerInvariant()
                }).ToList() } }
            };
            var json = new JavaScriptSerializer();
            var payload = json.Serialize(new Dictionary<string, object>
            {
                ["schemaVersion"] = 1, ["kind"] = "runtime-pack", ["packId"] = PackId, ["version"] = "1.2.0",
                ["abi"] = "test-abi-v1", ["route"] = route, ["treeSha256"] = RuntimePackStore.TreeSha256(route),
            });
            using (var other = new RSACryptoServiceProvider(2048))
            {
                var signer = tamper == "key" ? other : key;
                var envelope = json.Serialize(new SignedCatalogEnvelope
                {
                    Algorithm = "RSA-SHA256", Payload = payload,
                    Signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(payload), "SHA256"))
                });
                var path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".ygybundle");
                using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    Write(zip, "envelope.json", Encoding.UTF8.GetBytes(envelope));
                    foreach (var file in files)
                        Write(zip, file.Key, tamper == "content" && file.Key == "readme.txt" ? Encoding.UTF8.GetBytes("README") : file.Value);
                    if (tamper == "extra") Write(zip, "bin/planted.dll", new byte[] { 9 });
                }
                return path;
            }
        }

        private static void Write(ZipArchive zip, string name, byte[] bytes)
        {
            using (var stream = zip.CreateEntry(name).Open()) stream.Write(bytes, 0, bytes.Length);
        }
    }
}
