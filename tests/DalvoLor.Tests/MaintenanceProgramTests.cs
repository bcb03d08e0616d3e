using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace DalvoLor.Tests
{
    /// <summary>
    /// DalvoLorMaintenance.exe started the way its user does, with mono, from a per-user install
    /// in a temporary HOME (the layout the code resolves under Mono).
    /// </summary>
    public sealed class MaintenanceProgramTests : IDisposable
    {
        private readonly UserInstall install = new UserInstall();

        public void Dispose() { install.Dispose(); }

        [Fact]
        public void RuntimeIdentityReportWritesTheResolvedLocations()
        {
            var result = install.ResultFile();
            var run = install.Maintenance("--runtime-identity-report", "--result-b64", result.Argument);
            Assert.Equal(0, run.Code);
            var report = File.ReadAllLines(result.Path);
            Assert.Equal("identity=production", report[0]);
            Assert.Equal("programRoot=" + install.ProgramRoot, report[1]);
            Assert.Equal("stateRoot=" + install.StateRoot, report[3]);
            Assert.StartsWith("pipeName=DalvoLor.SessionBroker.production.v1.", report[4]);
        }

        [Fact]
        public void CheckPlatformUninstallListsInstalledProductsWithExitCode3()
        {
            install.WriteState(new PlatformProductState { ProductKey = "demo-tool", ProductName = "Demo" });
            var result = install.ResultFile();
            var run = install.Maintenance("--check-platform-uninstall", "--result-b64", result.Argument);
            Assert.Equal(3, run.Code);
            Assert.Equal("- Demo (demo-tool)", File.ReadAllText(result.Path));
        }

        [Fact]
        public void CleanupRetiredPhotoQueuesVersionsBelow3541()
        {
            var versions = Path.Combine(install.ProgramRoot, "Apps", "photo-layout-tool", "versions");
            var active = Path.Combine(versions, "3.5.41-2-0a1b2c3d");
            var retired = Path.Combine(versions, "3.5.40-1-0a1b2c3d");
            Directory.CreateDirectory(active);
            Directory.CreateDirectory(retired);
            install.WriteState(new PlatformProductState
            {
                ProductKey = "photo-layout-tool", ProductName = "证件照", Version = "3.5.41", ReleaseSequence = 2,
                ActiveVersionDirectory = active, InstallationRoot = Path.Combine(install.ProgramRoot, "Apps")
            });
            Assert.Equal(0, install.Maintenance("--cleanup-retired-photo").Code);
            // The folder itself is deleted through the \\?\ long-path form, which only Windows
            // resolves; here the retirement stays queued in the state.
            Assert.Equal(new[] { retired }, install.ReadState("photo-layout-tool").DeferredVersionCleanup.Keys);
        }

        [Fact]
        public void UninstallAllProductsWithNothingInstalledReadsTheShippedCatalog()
        {
            var result = install.ResultFile();
            var run = install.Maintenance("--uninstall-all-products", "--result-b64", result.Argument);
            Assert.Equal(0, run.Code);
            Assert.Equal("已卸载全部已安装软件。用户数据已保留。", File.ReadAllText(result.Path));
        }

        [Fact]
        public void UninstallLegacyRemovesTheLegacyFolderAndRecord()
        {
            var legacy = Path.Combine(install.Home, ".local", "share", "Programs", "DemoLegacy");
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "demo.exe"), "x");
            var record = Path.Combine(install.Home, "legacy-state.json");
            File.WriteAllText(record, new JavaScriptSerializer().Serialize(new { InstallLocation = legacy }));
            install.WriteCatalog(new SoftwareProduct { ProductKey = "demo-tool", Name = "Demo", LegacyInstalledStatePaths = { record } });
            var run = install.Maintenance("uninstall-legacy", "demo-tool");
            Assert.False(Directory.Exists(legacy));
            Assert.False(File.Exists(record));
            // The closing shell refresh is shell32's SHChangeNotify, which needs Windows.
            Assert.Equal(2, run.Code);
            Assert.Contains("DllNotFoundException", run.Error);
        }

        [Fact]
        public void ImportRuntimeBundleInstallsTheSignedPack()
        {
            using (var key = new RSACryptoServiceProvider(2048))
            {
                install.Trust(key);
                var file = Encoding.UTF8.GetBytes("runtime");
                var route = new ProductRoute { Components = { new ProductComponent { Files = { UserInstall.FileOf("lib/runtime.txt", file) } } } };
                var bundle = Path.Combine(install.Home, "demo.ygybundle");
                using (var zip = ZipFile.Open(bundle, ZipArchiveMode.Create))
                {
                    UserInstall.Write(zip, "envelope.json", UserInstall.Sign(key, new Dictionary<string, object>
                    {
                        ["schemaVersion"] = 1, ["kind"] = "runtime-pack", ["packId"] = "demo-runtime-v1", ["version"] = "1.0.0",
                        ["abi"] = "demo-abi", ["route"] = route, ["treeSha256"] = RuntimePackStore.TreeSha256(route)
                    }));
                    UserInstall.Write(zip, "lib/runtime.txt", file);
                }
                var result = install.ResultFile();
                var run = install.Maintenance("--import-runtime-bundle", UserInstall.Base64(bundle), "--result-b64", result.Argument);
                Assert.Equal(0, run.Code);
                Assert.Equal("demo-runtime-v1 1.0.0 runtimePacks=1 prerequisites=0", File.ReadAllText(result.Path));
                Assert.True(File.Exists(Path.Combine(install.DataRoot, "state", "runtime-packs", "demo-runtime-v1.json")));
            }
        }

        [Fact]
        public void VerifyIntegratedInputsAcceptsASignedIntegratedDirectory()
        {
            using (var key = new RSACryptoServiceProvider(2048))
            {
                install.Trust(key);
                var directory = Path.Combine(install.Home, "integrated");
                Directory.CreateDirectory(Path.Combine(directory, "objects"));
                var (policy, releaseId) = UserInstall.SignedPolicy(key, "photo-layout-tool", Path.Combine(directory, "objects"));
                File.WriteAllBytes(Path.Combine(directory, "release-policy-envelope.json"), policy);
                File.WriteAllBytes(Path.Combine(directory, "integrated-install.json"), UserInstall.Sign(key, new Dictionary<string, object>
                {
                    ["SchemaVersion"] = 1, ["Kind"] = "integrated-photo-install-v1", ["ProductVersion"] = "3.5.41", ["ReleaseId"] = releaseId,
                    ["PolicySha256"] = ReleasePolicySnapshot.Hash(Encoding.UTF8.GetString(policy)), ["Edition"] = "win10-win11-x64",
                    ["IncludeHrModels"] = false, ["Bundles"] = new object[0]
                }));
                var result = install.ResultFile();
                var run = install.Maintenance("--verify-integrated-inputs", directory, "--integrated-path-plain", "--result-b64", result.Argument);
                Assert.Equal(0, run.Code);
                Assert.Equal("", File.ReadAllText(result.Path));
            }
        }

        [Fact]
        public void MissingProductKeyGetsTheUsageAnswer()
        {
            var run = install.Maintenance("install");
            Assert.Equal(1, run.Code);
            Assert.StartsWith("Usage: DalvoLorMaintenance", run.Error);
        }
    }

    /// <summary>
    /// The built programs copied into $HOME/.local/share/Programs/DalvoLor of a temporary HOME,
    /// and started there with mono and that HOME.
    /// </summary>
    internal sealed class UserInstall : IDisposable
    {
        private readonly bool localVerification;
        public string Home { get; } = Path.Combine(Path.GetTempPath(), "dalvolor-home-" + Guid.NewGuid().ToString("N"));
        public string ProgramRoot => Path.Combine(Home, ".local", "share", "Programs", "DalvoLor");
        /// <summary>LocalPlatformRoot; per-user state and diagnostics live under it too.</summary>
        public string DataRoot => Path.Combine(Home, ".local", "share", "DalvoLor", localVerification ? "Platform.LocalVerification" : "Platform");
        public string StateRoot => Path.Combine(DataRoot, "state", "products");

        public UserInstall(bool localVerification = false)
        {
            this.localVerification = localVerification;
            Directory.CreateDirectory(ProgramRoot);
            foreach (var name in new[] { "DalvoLor.Core.dll", "DalvoLorMaintenance.exe", "DalvoLorLauncher.exe", "catalog.json", "catalog-source.json" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(ProgramRoot, name));
            if (localVerification) File.WriteAllText(Path.Combine(ProgramRoot, PlatformRuntimeIdentity.LocalVerificationMarkerName), "");
        }

        public void Dispose()
        {
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }

        public (int Code, string Output, string Error) Maintenance(params string[] args) => Run("DalvoLorMaintenance.exe", args);

        public (int Code, string Output, string Error) Run(string program, params string[] args)
        {
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(ProgramRoot, program) }.Concat(args).Select(arg => "\"" + arg + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            start.EnvironmentVariables["HOME"] = Home;
            // Mono takes LocalApplicationData from XDG_DATA_HOME when it is set; without a display
            // the launcher's message box fails at once instead of waiting for a click.
            foreach (var name in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "DISPLAY", "MONO_REGISTRY_PATH" })
                start.EnvironmentVariables.Remove(name);
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException(program + " did not exit.");
                }
                return (process.ExitCode, output.Result, error.Result);
            }
        }

        public (string Path, string Argument) ResultFile()
        {
            var path = Path.Combine(Home, "result-" + Guid.NewGuid().ToString("N") + ".txt");
            return (path, Base64(path));
        }

        public void WriteState(PlatformProductState state) => new PlatformStateStore(StateRoot).Write(state);

        public PlatformProductState ReadState(string productKey) => new PlatformStateStore(StateRoot).Read(productKey);

        public void WriteCatalog(params SoftwareProduct[] products)
        {
            File.WriteAllText(Path.Combine(ProgramRoot, "catalog.json"),
                new JavaScriptSerializer().Serialize(new SoftwareCatalog { SchemaVersion = 2, CatalogVersion = 1, Products = products.ToList() }));
        }

        /// <summary>catalog-source.json trusting the test's own key.</summary>
        public void Trust(RSACryptoServiceProvider key)
        {
            File.WriteAllText(Path.Combine(ProgramRoot, "catalog-source.json"),
                new JavaScriptSerializer().Serialize(new CatalogSource { Enabled = true, RsaPublicKeyXml = key.ToXmlString(false) }));
        }

        public static byte[] Sign(RSACryptoServiceProvider key, object payload)
        {
            var json = new JavaScriptSerializer();
            var text = json.Serialize(payload);
            return Encoding.UTF8.GetBytes(json.Serialize(new SignedCatalogEnvelope
            {
                Algorithm = "RSA-SHA256", Payload = text,
                Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), "SHA256"))
            }));
        }

        /// <summary>
        /// A release policy, signed with key, whose stable target is one release of productKey:
        /// photo.exe with content, its content object written into objectsRoot.
        /// </summary>
        public static (byte[] Policy, string ReleaseId) SignedPolicy(RSACryptoServiceProvider key, string productKey, string objectsRoot)
        {
            var release = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                ["Product"] = new SoftwareProduct
                {
                    ProductKey = productKey, Name = productKey, Version = "3.5.41", ReleaseSequence = 1, Status = "ready", EntryRelativePath = "photo.exe",
                    Routes = { new ProductRoute { Components = { new ProductComponent { ArchiveType = "content-v1", Files = { FileOf("photo.exe", Encoding.UTF8.GetBytes("photo"), objectsRoot) } } } } }
                },
                ["DataCompatibilityEpoch"] = "1", ["MinimumUpdaterVersion"] = "0.0.1", ["promotionEligible"] = true
            });
            var releaseId = ReleasePolicySnapshot.Hash(release);
            return (Sign(key, new Dictionary<string, object>
            {
                ["SchemaVersion"] = 1, ["PolicyRevision"] = 1, ["ExpiresUtc"] = DateTimeOffset.UtcNow.AddDays(1).ToString("O"),
                ["Releases"] = new[] { new ImmutableRelease { ReleaseId = releaseId, Payload = release } },
                ["Targets"] = new Dictionary<string, object> { ["stable"] = new Dictionary<string, string> { [productKey] = releaseId } }
            }), releaseId);
        }

        /// <summary>
        /// With objectsRoot, the file is one deflated content object, written there as
        /// &lt;download-sha256&gt;.ygyobj and named at the URL the code builds for it.
        /// </summary>
        public static ProductComponentFile FileOf(string path, byte[] content, string objectsRoot = null)
        {
            var file = new ProductComponentFile { Path = path, SizeBytes = content.Length, Sha256 = Sha256(content) };
            if (objectsRoot == null) return file;
            var stream = new MemoryStream();
            using (var deflate = new DeflateStream(stream, CompressionMode.Compress, true)) deflate.Write(content, 0, content.Length);
            var packed = stream.ToArray();
            var download = Sha256(packed);
            File.WriteAllBytes(Path.Combine(objectsRoot, download + ".ygyobj"), packed);
            file.Objects.Add(new ContentObject
            {
                Sha256 = file.Sha256, SizeBytes = content.Length, DownloadSha256 = download, DownloadSizeBytes = packed.Length,
                Url = "https://cdn.dalvolor.example/downloads/dalvolor/objects/v1/" + download + ".ygyobj"
            });
            return file;
        }

        private static string Sha256(byte[] content) => BitConverter.ToString(SHA256.Create().ComputeHash(content)).Replace("-", "").ToLowerInvariant();

        public static void Write(ZipArchive zip, string name, byte[] bytes)
        {
            using (var stream = zip.CreateEntry(name).Open()) stream.Write(bytes, 0, bytes.Length);
        }

        public static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }
}
