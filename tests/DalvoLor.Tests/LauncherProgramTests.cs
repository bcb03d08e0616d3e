using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DalvoLor.Tests
{
    /// <summary>
    /// DalvoLorLauncher.exe started with mono from a per-user install in the local-verification
    /// identity, which skips the platform session.
    /// </summary>
    public sealed class LauncherProgramTests : IDisposable
    {
        private readonly UserInstall install = new UserInstall(localVerification: true);

        public void Dispose() { install.Dispose(); }

        [Theory]
        [InlineData("demo-tool", new[] { "--open", "a b", "" }, "[--open][a b][]")]
        [InlineData("receive-assistant", new string[0], "[--background]")]
        public void StartsTheInstalledProduct(string productKey, string[] arguments, string expected)
        {
            var version = Path.Combine(install.ProgramRoot, "Apps", productKey, "versions", "1.0.0-1-0a1b2c3d");
            Directory.CreateDirectory(version);
            var started = Path.Combine(install.Home, "started.txt");
            // The entry is a script (mono starts a file that is not a managed exe directly); it
            // writes its arguments aside first, each in brackets, so the file appears complete.
            var entry = Path.Combine(version, "demo.exe");
            File.WriteAllText(entry, "#!/bin/sh\nprintf '[%s]' \"$@\" > '" + started + ".tmp' && mv '" + started + ".tmp' '" + started + "'\n");
            Process.Start("chmod", "+x " + entry).WaitForExit();
            install.WriteState(new PlatformProductState
            {
                ProductKey = productKey, ProductName = "Demo", Version = "1.0.0",
                ActiveVersionDirectory = version, EntryRelativePath = "demo.exe"
            });
            var run = install.Run("DalvoLorLauncher.exe", new[] { "--product", productKey }.Concat(arguments).ToArray());
            Assert.Equal(0, run.Code);
            for (var attempt = 0; attempt < 100 && !File.Exists(started); attempt++) Thread.Sleep(100);
            Assert.Equal(expected, File.ReadAllText(started).Trim());
            Assert.Contains("stage=process-created", File.ReadAllText(Path.Combine(install.DataRoot, "startup-" + productKey + ".log")));
        }

        [Fact]
        public void BackgroundStartOfAProductNotInstalledIsLoggedNotShown()
        {
            // The platform has run once, so its local root (where the launcher logs) exists.
            Directory.CreateDirectory(install.DataRoot);
            var run = install.Run("DalvoLorLauncher.exe", "--product", "receive-assistant");
            Assert.Equal(1, run.Code);
            Assert.Contains("stage=background-deferred-InvalidOperationException",
                File.ReadAllText(Path.Combine(install.DataRoot, "startup-receive-assistant.log")));
        }
    }
}
