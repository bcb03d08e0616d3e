/*
 * Decides which managed AI design product owns a requesting bridge executable, checking by size
 * and SHA-256 against the release route's signed file list. Resolve tries each candidate product
 * for a service scope. It requires the executable to sit under that product's active version
 * directory and to be the selected signed bridge, or to be accepted by an optional local-test
 * override. It then rechecks that the install did not change meanwhile and returns the product
 * key. Verified files stay open with read sharing. Inside a BeginRequest lease they are handed to
 * the lease; otherwise they are closed before returning. DescribeInstalledRuntime runs the same
 * file checks and returns a description.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public static class ManagedAiDesignConsumer
    {
        private const string RuntimePointer = "components/processing-runtime/active.json";
        private const string BridgeName = "AiDesignBridge.exe";
        /// <summary>
        /// AsyncLocal gives each async flow its own list; outside a lease the value is null.
        /// </summary>
        private static readonly AsyncLocal<List<FileStream>> RequestFiles = new AsyncLocal<List<FileStream>>();

        public static IDisposable BeginRequest() => new RequestLease();

        public static string Resolve(string serviceScope, string executable,
            PlatformStateStore store, CatalogSource trust, Func<string> readCurrentPolicy,
            Func<PlatformProductState, ProductRoute, string, List<FileStream>, bool> localTestOverride = null)
        {
            // For photo-layout-tool the beta product is tried before ai-design. An unknown scope
            // produces no candidates, and Resolve then returns null.
            var products = serviceScope == "photo-layout-tool"
                ? new[] { "ai-design-beta", "ai-design" }
                : serviceScope == "ai-design-beta" || serviceScope == "ai-design"
                ? new[] { serviceScope }
                : Array.Empty<string>();
            foreach (var product in products)
            {
                var state = store.Read(product);
                if (state == null || string.IsNullOrWhiteSpace(state.ActiveVersionDirectory)) continue;
                try
                {
                    var root = Path.GetFullPath(state.ActiveVersionDirectory).TrimEnd('\\', '/');
                    var executablePath = Path.GetFullPath(executable);
                    // Appending the separator keeps a sibling such as C:\App\1.0x from matching
                    // root C:\App\1.0. An executable outside this root moves the search to the
                    // next product.
                    if (!executablePath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                    ProductTransactionEngine.ValidateOwnedVersion(product, root, state.InstallationRoot);
                    if (state.EntryRelativePath != "AiDesign.exe" || state.InstallationKind != "application")
                        throw new InvalidDataException("AI 制图安装身份无效，请从印广云修复。");

                    var installed = InstalledProductReleaseProof.ReadProduct(store, state, trust, readCurrentPolicy);
                    // SingleOrDefault throws InvalidOperationException if two routes share the
                    // edition, and the catch below turns that into UnauthorizedAccessException.
                    var route = installed.Routes.SingleOrDefault(item => item.Edition == state.Edition)
                        ?? throw new InvalidDataException("AI 制图安装路线缺失。");
                    var files = new List<FileStream>();
                    try
                    {
                        var signedFiles = SignedFiles(root, route);
                        var selectedBridge = SelectBridge(root, signedFiles, files);
                        if (selectedBridge == null ||
                            !string.Equals(executablePath, selectedBridge, StringComparison.OrdinalIgnoreCase) ||
                            OpenSignedFile(selectedBridge, signedFiles[selectedBridge], files) == null)
                        {
                            // Streams from the failed attempt are closed, so the override starts
                            // with an empty list to fill with its own files.
                            foreach (var file in files) file.Dispose();
                            files.Clear();
                            if (localTestOverride == null || !localTestOverride(state, route, executablePath, files))
                                throw new UnauthorizedAccessException("AI 制图会话请求来源无效。");
                        }

                        // The state is re-read so that an install changed during verification is
                        // rejected instead of being reported as the owner.
                        var current = store.Read(product);
                        if (current == null || current.ReleaseId != state.ReleaseId || current.Version != state.Version ||
                            current.Channel != state.Channel || current.Edition != state.Edition ||
                            !string.Equals(current.ActiveVersionDirectory, state.ActiveVersionDirectory, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("AI 制图安装已改变，请重试。");

                        // Inside a lease the open streams move to the lease, and clearing the
                        // local list keeps the finally block from closing them.
                        var adopted = RequestFiles.Value;
                        if (adopted != null)
                        {
                            adopted.AddRange(files);
                            files.Clear();
                        }
                        return product;
                    }
                    finally
                    {
                        foreach (var file in files) file.Dispose();
                    }
                }
                catch (Exception ex) when (ex is InvalidDataException || ex is IOException ||
                    ex is CryptographicException || ex is ArgumentException || ex is InvalidOperationException || ex is FormatException)
                {
                    throw new UnauthorizedAccessException("AI 制图来源校验未通过，请从印广云修复。", ex);
                }
            }
            // Reached when no candidate's active directory contains the executable.
            return null;
        }

        public static object DescribeInstalledRuntime(PlatformStateStore store,
            PlatformProductState state, CatalogSource trust, Func<string> readCurrentPolicy)
        {
            if ((state.ProductKey != "ai-design-beta" && state.ProductKey != "ai-design") ||
                state.Status != "installed" || state.EntryRelativePath != "AiDesign.exe" ||
                state.InstallationKind != "application")
                throw new InvalidDataException("请在印广云软件中心安装 AI 制图。");
            var root = Path.GetFullPath(state.ActiveVersionDirectory).TrimEnd('\\', '/');
            ProductTransactionEngine.ValidateOwnedVersion(state.ProductKey, root, state.InstallationRoot);
            var installed = InstalledProductReleaseProof.ReadProduct(store, state, trust, readCurrentPolicy);
            var route = installed.Routes.SingleOrDefault(item => item.Edition == state.Edition)
                ?? throw new InvalidDataException("AI 制图安装路线缺失，请修复软件。");
            var system = new PlatformSystemProfile {
                WindowsVersion = WindowsCompatibility.CurrentWindowsVersion,
                Architecture = PlatformArchitecture.OperatingSystemArchitecture
            };
            // The route must fit the running Windows version and OS architecture before any file
            // is checked.
            if (!ProductRoutePolicy.IsSystemCompatible(route, system))
                throw new InvalidDataException("AI 制图运行时不支持当前系统。");
            var signedFiles = SignedFiles(root, route);
            var files = new List<FileStream>();
            try
            {
                var selectedBridge = SelectBridge(root, signedFiles, files);
                if (selectedBridge == null || OpenSignedFile(selectedBridge, signedFiles[selectedBridge], files) == null)
                    throw new InvalidDataException("AI 制图后台文件有变化，请在软件中心修复。");
                // Paths are reported relative to the root with forward slashes:
                // C:\A\1.0\components\x\a.dll becomes components/x/a.dll. The streams are closed
                // afterward, so the hashes describe the files only as they were at this call.
                return new
                {
                    productKey = state.ProductKey,
                    version = state.Version,
                    channel = state.Channel,
                    installationRoot = root,
                    bridgePath = selectedBridge,
                    files = signedFiles.Select(entry => new
                    {
                        path = entry.Key.Substring(root.Length + 1).Replace('\\', '/'),
                        sha256 = entry.Value.Sha256,
                        sizeBytes = entry.Value.SizeBytes
                    }).ToArray()
                };
            }
            finally
            {
                foreach (var file in files) file.Dispose();
            }
        }

        /// <summary>
        /// Each file path is resolved in two steps, first the component target under the root and
        /// then the file under that target. Two entries that resolve to the same path, compared
        /// without case, make ToDictionary throw ArgumentException.
        /// </summary>
        private static Dictionary<string, ProductComponentFile> SignedFiles(string root, ProductRoute route) =>
            route.Components
                .SelectMany(component => component.Files.Select(file => new
                {
                    Path = VerifiedComponentReuse.SafePath(VerifiedComponentReuse.SafePath(root, component.TargetRelativePath, true), file.Path, false),
                    File = file
                }))
                .ToDictionary(item => item.Path, item => item.File, StringComparer.OrdinalIgnoreCase);

        private static string SelectBridge(string root,
            Dictionary<string, ProductComponentFile> signedFiles, List<FileStream> files)
        {
            var pointer = VerifiedComponentReuse.SafePath(root, RuntimePointer, false);
            if (!signedFiles.TryGetValue(pointer, out var pointerFile))
            {
                // Without a runtime pointer, use the sole signed bridge.
                var bridges = signedFiles.Keys.Where(path => Path.GetFileName(path).Equals(BridgeName, StringComparison.OrdinalIgnoreCase)).ToArray();
                // Zero signed bridges, or more than one, gives no selection.
                return bridges.Length == 1 ? bridges[0] : null;
            }
            // A pointer whose signed size is outside 1 to 4096 bytes is rejected before it is
            // opened.
            if (pointerFile.SizeBytes < 1 || pointerFile.SizeBytes > 4096) return null;
            var pointerStream = OpenSignedFile(pointer, pointerFile, files);
            if (pointerStream == null) return null;
            // The strict UTF-8 decoder throws on invalid bytes. leaveOpen keeps the stream, which
            // is tracked in files, open after the reader is disposed.
            using (var reader = new StreamReader(pointerStream, new UTF8Encoding(false, true), false, 4096, leaveOpen: true))
            {
                var active = new JavaScriptSerializer().Deserialize<ActiveRuntime>(reader.ReadToEnd());
                // The version must start with a letter or digit and contain at most 80 characters
                // with no slashes, so it names one folder under versions. For example, "1.2.0"
                // selects components/processing-runtime/versions/1.2.0/AiDesignBridge.exe.
                if (active == null || active.schemaVersion != 1 || active.component != "processing-runtime" ||
                    !Regex.IsMatch(active.version, @"\A[A-Za-z0-9][A-Za-z0-9._-]{0,79}\z")) return null;
                var path = VerifiedComponentReuse.SafePath(root, "components/processing-runtime/versions/" + active.version + "/AiDesignBridge.exe", false);
                return signedFiles.ContainsKey(path) ? path : null;
            }
        }

        /// <summary>
        /// The reparse check runs before and after the open, and the stream is added to files
        /// before hashing so the caller closes it even on a mismatch. FileShare.Read keeps writers
        /// out while the stream is open. A size mismatch returns null without hashing, and a match
        /// rewinds the stream to the start.
        /// </summary>
        private static FileStream OpenSignedFile(string path, ProductComponentFile expected, List<FileStream> files)
        {
            ManagedProductDataPaths.RequireNoReparse(path);
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            files.Add(stream);
            ManagedProductDataPaths.RequireNoReparse(path);
            using (var sha256 = SHA256.Create())
            {
                if (stream.Length != expected.SizeBytes ||
                    !BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase))
                    return null;
                stream.Position = 0;
                return stream;
            }
        }

        /// <summary>
        /// Shape of the runtime pointer JSON. The property names match its keys.
        /// </summary>
        private sealed class ActiveRuntime
        {
            public int schemaVersion { get; set; }
            public string component { get; set; } = "";
            public string version { get; set; } = "";
        }

        /// <summary>
        /// The previous list is captured when the lease is created and restored on Dispose, so
        /// nested leases unwind in order. Disposing the lease closes every stream it adopted.
        /// </summary>
        private sealed class RequestLease : IDisposable
        {
            private readonly List<FileStream> previous = RequestFiles.Value;
            private readonly List<FileStream> files = new List<FileStream>();
            internal RequestLease() => RequestFiles.Value = files;
            public void Dispose()
            {
                foreach (var file in files) file.Dispose();
                files.Clear();
                RequestFiles.Value = previous;
            }
        }
    }
}
