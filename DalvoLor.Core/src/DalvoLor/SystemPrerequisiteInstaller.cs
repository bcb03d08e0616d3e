using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoLor;

/// <summary>
/// Installs the missing system components of a route. Each installer is taken from the cache
/// (downloads/prerequisites under the download cache root, named by its lowercase SHA-256) or
/// downloaded into it, must match the catalog size and SHA-256, and runs silently with elevation.
/// </summary>
public sealed class SystemPrerequisiteInstaller
{
    public async Task InstallAsync(IEnumerable<SystemPrerequisiteRequirement> requirements,
        IProgress<InstallProgressInfo> progress, CancellationToken cancellationToken)
    {
        var detector = new SystemPrerequisiteDetector();
        // Components that are already installed in a sufficient version are skipped.
        var missing = detector.Check(requirements).Where(item => !item.IsSatisfied).ToArray();
        if (missing.Length == 0) return;
        using (var cache = DownloadCacheLocation.BeginUse())
        using (var client = new HttpClient())
        {
            var directory = Path.Combine(cache.Root, "downloads", "prerequisites");
            foreach (var check in missing)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var definition = check.Definition;
                var installer = Path.Combine(directory, definition.Sha256.ToLowerInvariant() + ".exe");
                if (definition.ManualImportOnly)
                {
                    if (!Verified(installer, definition))
                        throw new InvalidOperationException(definition.DisplayName + " 不能自动下载，请先导入包含该组件的基础资源包后重试。");
                }
                else installer = await DownloadVerifiedAsync(definition, progress, cancellationToken, directory, client).ConfigureAwait(false);
                progress?.Report(new InstallProgressInfo { Percent = 100, Label = "正在安装 " + definition.DisplayName, Detail = "请在系统提示中允许安装该组件。" });
                await RunAsync(definition, installer, cancellationToken).ConfigureAwait(false);
            }
        }
        // An installer that exits with 0 but leaves the component undetected is not a success.
        var remaining = SystemPrerequisiteDetector.FormatMissing(detector.Check(requirements));
        if (remaining.Length != 0) throw new InvalidOperationException(remaining);
    }

    /// <summary>
    /// Downloads definition.InstallUri to &lt;directory&gt;/&lt;sha256&gt;.exe.part and moves it to
    /// &lt;sha256&gt;.exe only when its size and SHA-256 match; a verified file already there is
    /// reused without a download. The URI is not checked here: callers pass catalog or policy
    /// checked addresses.
    /// </summary>
    public static async Task<string> DownloadVerifiedAsync(SystemPrerequisiteDefinition definition,
        IProgress<InstallProgressInfo> progress, CancellationToken cancellationToken, string directory, HttpClient client)
    {
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, definition.Sha256.ToLowerInvariant() + ".exe");
        if (Verified(target, definition)) return target;
        var partial = target + ".part";
        try
        {
            using (var response = await client.GetAsync(definition.InstallUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                if (response.Content.Headers.ContentLength is long length && length != definition.SizeBytes)
                    throw new InvalidDataException(definition.DisplayName + " 的下载大小与平台信任清单不符。");
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long total = 0;
                    int read, reported = -1;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) != 0)
                    {
                        total += read;
                        // A body longer than the pinned size stops at once instead of filling the disk.
                        if (total > definition.SizeBytes)
                            throw new InvalidDataException(definition.DisplayName + " 的下载大小与平台信任清单不符。");
                        await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        var percent = (int)(total * 100 / definition.SizeBytes);
                        if (percent == reported) continue;
                        reported = percent;
                        progress?.Report(new InstallProgressInfo
                        {
                            Percent = percent, Label = "正在下载 " + definition.DisplayName,
                            Detail = (total / 1048576.0).ToString("0.0") + " MB / " + (definition.SizeBytes / 1048576.0).ToString("0.0") + " MB",
                        });
                    }
                }
            }
            return Commit(partial, target, definition);
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    /// <summary>
    /// Copies an installer taken from an offline bundle into the prerequisite cache (cacheRoot, or
    /// the default cache when null) under the same name a download would get.
    /// </summary>
    public static void ImportVerifiedInstaller(string extractedExe, SystemPrerequisiteDefinition trusted, string cacheRoot)
    {
        using (var cache = cacheRoot == null ? DownloadCacheLocation.BeginUse() : null)
        {
            var directory = cacheRoot ?? Path.Combine(cache.Root, "downloads", "prerequisites");
            Directory.CreateDirectory(directory);
            var target = Path.Combine(directory, trusted.Sha256.ToLowerInvariant() + ".exe");
            var partial = target + ".part";
            try
            {
                // The copy in the cache is what gets hashed, so only verified bytes are kept.
                File.Copy(extractedExe, partial, true);
                Commit(partial, target, trusted);
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
    }

    private static string Commit(string partial, string target, SystemPrerequisiteDefinition definition)
    {
        if (!Verified(partial, definition))
            throw new InvalidDataException(definition.DisplayName + " 安装程序的大小或摘要与平台信任清单不符，已拒绝使用。");
        if (File.Exists(target)) File.Delete(target);
        File.Move(partial, target);
        return target;
    }

    private static bool Verified(string path, SystemPrerequisiteDefinition definition) =>
        File.Exists(path) && new FileInfo(path).Length == definition.SizeBytes &&
        string.Equals(ApprovedUpdateBatch.FileHash(path), definition.Sha256, StringComparison.OrdinalIgnoreCase);

    private static async Task RunAsync(SystemPrerequisiteDefinition definition, string installer, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(installer, SilentArguments(definition.Id))
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(installer),
        };
        InstallationProcess.RecordPermissionRoute("prerequisite", true);
        int exitCode;
        using (var process = InstallationProcess.StartElevated(start))
        {
            // Cancelling stops the wait only; the system installer is left to finish on its own.
            await Task.Run(() => { while (!process.WaitForExit(500)) cancellationToken.ThrowIfCancellationRequested(); }, cancellationToken).ConfigureAwait(false);
            exitCode = process.ExitCode;
        }
        if (exitCode == 3010 || exitCode == 1641) throw new PrerequisiteRestartRequiredException(definition.DisplayName, exitCode);
        if (exitCode != 0)
        {
            var error = new InvalidOperationException(definition.DisplayName + " 安装未完成（退出代码 " + exitCode + "）。");
            error.Data["maintenanceFailureKind"] = "prerequisite";
            error.Data["nativeExitCode"] = exitCode;
            throw error;
        }
    }

    /// <summary>
    /// The vendors' silent switches: WebView2 bootstrapper/standalone, the .NET Framework offline
    /// installer, and the .NET runtime and Visual C++ bundles.
    /// </summary>
    private static string SilentArguments(string id) =>
        id.StartsWith("webview2-", StringComparison.OrdinalIgnoreCase) ? "/silent /install"
        : string.Equals(id, "dotnet-framework-4.8", StringComparison.OrdinalIgnoreCase) ? "/q /norestart"
        : "/install /quiet /norestart";
}
