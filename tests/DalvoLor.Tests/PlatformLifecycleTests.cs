using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DalvoLor.Tests
{
    /// <summary>
    /// The platform window's lifecycle side: the prepared platform update it keeps, the update it
    /// selects, and the command lines it hands the maintenance program, read back with that
    /// program's own argument readers.
    /// </summary>
    public sealed class PlatformLifecycleTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "dalvolor-lifecycle-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        private string Updates => Path.Combine(root, "updates");

        private PreparedPlatformUpdateStore Store() =>
            new PreparedPlatformUpdateStore(Path.Combine(root, "prepared-platform-update.json"), Updates, null);

        /// <summary>An installer in the update cache and the release that describes it.</summary>
        private (string Path, PlatformUpdateRelease Release) Installer(string version = "2.1.0")
        {
            var bytes = Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray();
            string sha;
            using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "");
            var release = new PlatformUpdateRelease
            {
                Enabled = true, ReleaseSequence = 7, Version = version, Architecture = "x64", SizeBytes = bytes.Length, Sha256 = sha,
                Url = "https://cdn.dalvolor.example/downloads/dalvolor/DalvoLor-" + version + ".exe"
            };
            Directory.CreateDirectory(Updates);
            var path = Path.Combine(Updates, "DalvoLor-" + version + "-" + sha.Substring(0, 16).ToLowerInvariant() + ".exe");
            File.WriteAllBytes(path, bytes);
            return (path, release);
        }

        [Fact]
        public void PreparedUpdateIsReadBackForTheSameOwnerAndVersion()
        {
            var (path, release) = Installer();
            var now = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);
            Store().Store("token-a", "test", path, release, "2.0.3", now);

            var prepared = Store().Read("token-a", "2.0.3", now.AddDays(1));

            Assert.True(PreparedPlatformUpdateStore.SameRelease(release, prepared.Update));
            Assert.Equal(path, prepared.InstallerPath);
            Assert.Equal("test", prepared.Channel);
        }

        [Theory]
        [InlineData("other-owner")]
        [InlineData("platform-updated")]
        [InlineData("installer-changed")]
        [InlineData("expired")]
        public void PreparedUpdateIsRefused(string change)
        {
            var (path, release) = Installer();
            var now = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);
            Store().Store("token-a", "stable", path, release, "2.0.3", now);
            if (change == "installer-changed") File.WriteAllBytes(path, new byte[4096]);

            var prepared = Store().Read(change == "other-owner" ? "token-b" : "token-a",
                change == "platform-updated" ? "2.1.0" : "2.0.3", change == "expired" ? now.AddDays(8) : now);

            Assert.Null(prepared);
        }

        [Fact]
        public void StoreRefusesAnInstallerThatIsNotTheRelease()
        {
            var (path, release) = Installer();
            release.Sha256 = new string('0', 64);
            Assert.Throws<InvalidDataException>(() => Store().Store("token-a", "stable", path, release, "2.0.3", DateTime.UtcNow));
            Assert.Null(Store().Read("token-a", "2.0.3", DateTime.UtcNow));
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("sequence", false)]
        [InlineData("sha256", false)]
        [InlineData("version", false)]
        public void SameReleaseFollowsTheReleaseIdentity(string change, bool same)
        {
            var release = Installer().Release;
            var other = Installer().Release;
            if (change == "sequence") other.ReleaseSequence++;
            if (change == "sha256") other.Sha256 = new string('a', 64);
            if (change == "version") other.Version = "2.1.1";
            Assert.Equal(same, PreparedPlatformUpdateStore.SameRelease(release, other));
        }

        [Fact]
        public void TrimRemovesOnlyTheStagedFilesOfTheCommittedUpdate()
        {
            var (path, release) = Installer();
            var store = Store();
            store.Store("token-a", "stable", path, release, "2.0.3", DateTime.UtcNow);
            var partial = path + "." + new string('b', 32) + ".part";
            var staged = Path.Combine(root, "prepared-platform-update.json." + Guid.NewGuid().ToString("N") + ".tmp");
            var older = Path.Combine(Updates, "DalvoLor-2.0.3-0123456789abcdef.exe");
            File.WriteAllText(partial, "x");
            File.WriteAllText(staged, "x");
            File.WriteAllText(older, "x");

            store.TrimCommittedStagedFiles();

            Assert.False(File.Exists(partial));
            Assert.False(File.Exists(staged));
            Assert.True(File.Exists(older));
            Assert.NotNull(store.Read("token-a", "2.0.3", DateTime.UtcNow));
        }

        [Theory]
        [InlineData("2.0.9", true)]
        [InlineData("2.1.0", false)]
        [InlineData("2.2.0", false)]
        public void SelectUpdatePicksOnlyANewerRelease(string appVersion, bool picked)
        {
            var release = Installer().Release;
            var catalog = new SoftwareCatalog { PlatformUpdate = release, AllowedDownloadHosts = { "cdn.dalvolor.example" } };
            Assert.Equal(picked ? release : null, PlatformUpdateService.SelectUpdate(catalog, appVersion, "x64"));
        }

        private static readonly Type Maintenance = typeof(DalvoLor.Maintenance.Program);

        private static T Read<T>(string method, params object[] arguments) =>
            (T)Maintenance.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);

        private static string After(string[] args, string flag) => args[Array.IndexOf(args, flag) + 1];

        [Theory]
        [InlineData(false, "", false, "", false)]
        [InlineData(false, "coreldraw-2024-x64", true, @"C:\ProgramData\DalvoLor\Platform\state\products", true)]
        [InlineData(true, "coreldraw-2024-x64", false, "", false)]
        public void InstallAndRepairCommandLinesReadBackInTheMaintenanceProgram(bool repair, string target, bool forceClose,
            string replacedStateRoot, bool automatic)
        {
            var product = new SoftwareProduct { ProductKey = "photo-layout-tool" };
            var route = new ProductRoute { Edition = "win10-win11-x64", Channel = "test" };
            var policy = @"C:\Users\张三\AppData\Local\DalvoLor\Platform\policy snapshots\release-policy-envelope.json";
            var sha = new string('c', 64);

            var args = LifecycleService.InstallArguments(product, route, repair, policy, sha, target, forceClose, replacedStateRoot, automatic).Split(' ');

            Assert.Equal(repair ? "repair" : "install", args[0].TrimStart('-'));
            Assert.Equal("photo-layout-tool", args[1]);
            Assert.Equal("win10-win11-x64", args[2]);
            Assert.Equal(policy, Read<string>("ReadEncodedPath", args, "--release-policy-b64"));
            Assert.Equal(sha, After(args, "--release-policy-sha256"));
            Assert.Equal("test", Read<string>("ReadCatalogChannel", (object)args));
            Assert.Equal(replacedStateRoot, Read<string>("ReadEncodedPath", args, "--replace-state-root-b64"));
            var options = Read<Dictionary<string, string>>("ReadLifecycleOptions", (object)args);
            Assert.Equal(target, options.TryGetValue("coreldraw-target-id", out var id) ? id : "");
            Assert.Equal(forceClose, options.ContainsKey("force-close-coreldraw"));
            Assert.Equal(automatic, args.Contains("--automatic-software-update"));
        }

        [Fact]
        public void RollbackCommandLineCarriesTheSignedPolicyAndChannel()
        {
            var policy = @"C:\Users\a\AppData\Local\DalvoLor\Platform\release-policy-envelope.json";
            var args = LifecycleService.RollbackArguments("erp-font-manager", policy, new string('d', 64), "test").Split(' ');

            Assert.Equal(new[] { "--rollback", "erp-font-manager" }, args.Take(2));
            Assert.Equal(policy, Read<string>("ReadEncodedPath", args, "--release-policy-b64"));
            Assert.Equal(new string('d', 64), After(args, "--release-policy-sha256"));
            Assert.Equal("test", Read<string>("ReadCatalogChannel", (object)args));
        }

        [Theory]
        [InlineData(@"C:\ProgramData\DalvoLor\Platform\state\products")]
        [InlineData("")]
        public void UninstallCommandLineNamesTheManagedStateRoot(string stateRoot)
        {
            var args = LifecycleService.UninstallArguments("receive-assistant", stateRoot).Split(' ');

            Assert.Equal(new[] { "--uninstall", "receive-assistant" }, args.Take(2));
            Assert.Equal(stateRoot, Read<string>("ReadEncodedPath", args, "--state-root-b64"));
        }

        [Fact]
        public async Task OrganizerRequestWithoutTheServiceReadsAsNotReady()
        {
            var result = await OrganizerClient.RequestAsync("organizer-settings", null, CancellationToken.None);

            Assert.Equal(false, result["ok"]);
            Assert.Equal(OrganizerClient.NotReady, result["error"]);
            await Assert.ThrowsAsync<OperationCanceledException>(() =>
                OrganizerClient.RequestAsync("organizer-save", new { }, CancellationToken.None, () => false));
        }

        [Fact]
        public void NativeEventPollTakesAnOversizedFirstEventAndStopsAtTheBudget()
        {
            int total = 0;
            Assert.True(NativeWorkspaceEventBudget.TryAppend(ref total, 2 * 1024 * 1024));
            Assert.False(NativeWorkspaceEventBudget.TryAppend(ref total, 10));
            total = 0;
            Assert.True(NativeWorkspaceEventBudget.TryAppend(ref total, 1024 * 1024 - 10));
            Assert.False(NativeWorkspaceEventBudget.TryAppend(ref total, 11));
            Assert.False(NativeWorkspaceEventBudget.Accepts("notice", new string('x', 64 * 1024 + 1)));
        }
    }
}
