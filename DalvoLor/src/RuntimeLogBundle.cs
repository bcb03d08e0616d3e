using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    /// <summary>
    /// Packs the fixed log files of one product, or of all products, into a ZIP of UTF-8 text
    /// entries for support. The platform's own logs are always included. Every file goes in as a
    /// redacted tail, and manifest.json lists the versions and the status of every file, so a
    /// missing log shows as missing instead of silently lacking.
    /// </summary>
    internal sealed class RuntimeLogBundle
    {
        /// <summary>
        /// Each product's log files: 'L' is under local app data, 'R' under roaming app data, 'P'
        /// under the platform's local root and 'M' under the machine diagnostics root. The
        /// launcher's startup-&lt;product&gt;.log is added for every product but the platform.
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, (char Root, string Path)[]> Products =
            new Dictionary<string, (char Root, string Path)[]>(StringComparer.Ordinal)
            {
                ["dalvolor-platform"] = new[] {
                    ('P', "diagnostics/runtime-events.jsonl"), ('P', "diagnostics/workspace-startup.log"),
                    ('P', "diagnostics/webview-failure.txt"), ('P', "feedback/last-transport-error.txt"),
                    ('M', "maintenance-events.jsonl") },
                ["erp-font-manager"] = new (char, string)[0],
                ["receive-assistant"] = new[] {
                    ('L', "OrganizerStandalone/channel.log"), ('L', "OrganizerStandalone/diagnostic.log") },
                ["file-print-assistant"] = new[] { ('L', "DalvoLor/PrintAssistant-Beta/logs/platform-access.jsonl") },
                ["photo-layout-tool"] = new[] {
                    ('R', "DalvoLor/ManagedProducts/photo-layout-tool/diagnostics/runtime-events.jsonl"),
                    ('R', "DalvoLor/ManagedProducts/photo-layout-tool/diagnostics/inference-runtime.json"),
                    ('L', "DalvoLor/ManagedProducts/photo-layout-tool/launcher/launcher.log"),
                    ('L', "DalvoLor/PhotoLayoutTool-TauriPreview/logs/bridge-bootstrap.json"),
                    ('L', "DalvoLor/PhotoLayoutTool-TauriPreview/logs/startup.jsonl"),
                    ('L', "DalvoLor/PhotoLayoutTool-TauriPreview/logs/ui-runtime-error.json"),
                    ('L', "DalvoLor/PhotoLayoutTool-TauriPreview/logs/bridge-rpc-last.json"),
                    ('L', "DalvoLor/PhotoLayoutTool-TauriPreview/logs/native-drag-drop-last.json") },
                ["photo-layout-tool-beta"] = new[] {
                    ('R', "DalvoLor/ManagedProducts/photo-layout-tool-beta/diagnostics/runtime-events.jsonl"),
                    ('L', "DalvoLor/PhotoLayoutTool-TauriBeta/logs/bridge-bootstrap.json"),
                    ('L', "DalvoLor/PhotoLayoutTool-TauriBeta/logs/startup.jsonl"),
                    ('L', "DalvoLor/PhotoLayoutTool-TauriBeta/logs/ui-runtime-error.json"),
                    ('L', "DalvoLor/PhotoLayoutTool-TauriBeta/logs/bridge-rpc-last.json"),
                    ('L', "DalvoLor/PhotoLayoutTool-TauriBeta/logs/native-drag-drop-last.json") },
                ["cdr-export-plugin"] = new (char, string)[0],
                ["cdr-version-converter"] = new[] { ('P', "diagnostics/converter-window.log") },
                ["valtatix-erp"] = new (char, string)[0]
            };

        private readonly string localAppData;
        private readonly string roamingAppData;
        private readonly string localPlatformRoot;
        private readonly bool localVerification;

        internal RuntimeLogBundle(string localAppData, string roamingAppData, string localPlatformRoot, bool localVerification)
        {
            this.localAppData = localAppData;
            this.roamingAppData = roamingAppData;
            this.localPlatformRoot = localPlatformRoot;
            this.localVerification = localVerification;
        }

        /// <summary>
        /// includeDiagnostics adds the ten newest unified error reports and the system summary;
        /// the installation-failure capture leaves them out because its feedback diagnostics
        /// already carry both.
        /// </summary>
        internal byte[] Build(string productKey, bool allProducts, Func<string, string> versionOf, bool includeDiagnostics)
        {
            if (!Products.ContainsKey(productKey)) throw new InvalidDataException("没有该软件的运行日志。");
            var keys = allProducts ? Products.Keys.ToList() : new[] { PlatformUsageContract.PlatformKey, productKey }.Distinct().ToList();
            var versions = new Dictionary<string, string>();
            var statuses = new Dictionary<string, string>();
            using (var stream = new MemoryStream())
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    foreach (var key in keys)
                    {
                        versions[key] = versionOf(key) ?? "";
                        var files = Products[key].ToList();
                        if (key != PlatformUsageContract.PlatformKey) files.Add(('P', "startup-" + key + ".log"));
                        foreach (var file in files)
                        {
                            // Under local verification only the platform's own folders are read,
                            // as in the feedback diagnostics.
                            if (localVerification && file.Root != 'P') continue;
                            string root = file.Root == 'L' ? localAppData : file.Root == 'R' ? roamingAppData
                                : file.Root == 'P' ? localPlatformRoot : PlatformLocations.MachineDiagnosticsRoot;
                            string entry = key + "/" + Path.GetFileName(file.Path);
                            string text = FeedbackService.TailStatus(
                                Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar)),
                                file.Path.StartsWith("startup-", StringComparison.Ordinal) ? 16 * 1024 : 256 * 1024,
                                out string status);
                            statuses[entry] = status;
                            if (text.Length > 0) Add(archive, entry, FeedbackService.Redact(text));
                        }
                    }
                    object system = null;
                    if (includeDiagnostics)
                    {
                        string errors = Path.Combine(localAppData, "DalvoLor", "diagnostics", "errors");
                        try
                        {
                            if (Directory.Exists(errors))
                                foreach (var report in new DirectoryInfo(errors).GetFiles("*.json").OrderByDescending(item => item.LastWriteTimeUtc).Take(10))
                                {
                                    string entry = "errors/" + report.Name;
                                    string text = FeedbackService.TailStatus(report.FullName, 64 * 1024, out string status);
                                    statuses[entry] = status;
                                    if (text.Length > 0) Add(archive, entry, ErrorDiagnostic.Clean(text, 8192));
                                }
                        }
                        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { statuses["errors"] = "read_failed"; }
                        system = new
                        {
                            windows = Environment.OSVersion.ToString(),
                            osx64 = Environment.Is64BitOperatingSystem,
                            processx64 = Environment.Is64BitProcess,
                            runtime = Environment.Version.ToString()
                        };
                    }
                    Add(archive, "manifest.json", new JavaScriptSerializer().Serialize(new
                    {
                        schema = 1,
                        productKey,
                        allProducts,
                        generatedAt = DateTimeOffset.Now.ToString("O"),
                        versions,
                        files = statuses,
                        system,
                        notice = "仅包含固定日志文件的脱敏尾部；状态不是 ok 或 truncated 的文件未打包。不包含照片、账号密码或客户文件。"
                    }));
                }
                return stream.ToArray();
            }
        }

        private static void Add(ZipArchive archive, string name, string text)
        {
            using (var writer = new StreamWriter(archive.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
                writer.Write(text);
        }
    }
}
