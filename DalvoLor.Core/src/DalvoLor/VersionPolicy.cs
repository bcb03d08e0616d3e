/*
 * Holds checks used around catalog updates and converter launch. Remote catalog revisions must not
 * fall below the bundled or cached revision, and download URLs must be HTTPS on one fixed host.
 * The converter contract pins the exact process-plugin shape a converter product must declare. The
 * launch lease re-verifies the installed converter's files against the signed release proof and
 * keeps each one open for reading until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalvoLor
{
    public static class CatalogUpdatePolicy
    {
        /// <summary>
        /// Floor is the larger of bundled and cached (0 when nothing is cached). With bundled 5 and
        /// cached 7: remote 6 fails, remote 7 passes only if it matches the cached envelope, and
        /// remote 8 passes.
        /// </summary>
        public static void ValidateRemoteVersion(
            long bundledVersion,
            long? cachedVersion,
            long remoteVersion,
            bool matchesCachedEnvelope)
        {
            var floor = Math.Max(bundledVersion, cachedVersion ?? 0);
            if (remoteVersion < floor)
            {
                throw new InvalidDataException("远程软件目录发布序列发生回退，已拒绝使用。");
            }
            if (cachedVersion != null
                && remoteVersion == cachedVersion.Value
                && !matchesCachedEnvelope)
            {
                throw new InvalidDataException("远程软件目录复用了已有发布序列，已拒绝覆盖。");
            }
        }

    }

    public static class CdnDownloadPolicy
    {
        public static void Validate(string url)
        {
            // Requires an absolute https URL on the default port 443, with no user info and
            // exactly the fixed host compared case-insensitively, so subdomains and other ports
            // fail.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || !uri.IsDefaultPort
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.Equals(uri.Host,
                                  "cdn.dalvolor.example",
                                  StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("下载仅允许印广云腾讯 CDN，禁止直连源站。请联系管理员修正下载目录。");
            }
        }
    }

    /// <summary>
    /// Launch-side P011 profile. The value intentionally duplicates the native
    /// invariant; the core is pinned by signed release policy and package hash.
    /// </summary>
    public static class CdrConverterContract
    {
        public const string ProductKey = "cdr-version-converter";
        public const string CoreProfile = "p011-cdr-native-v1";
        public const string EntryRelativePath = "DalvoLor.CdrConverter.exe";
        public const string DataRootEnvironment
            = "DALVOLOR_PLUGIN_DATA_ROOT";
        /// <summary>
        /// Null state returns false, so callers get false instead of an exception.
        /// </summary>
        public static bool UsesNativeProcess(PlatformProductState state)
            => state != null
               && state.ProductKey == ProductKey
               && state.EntryRelativePath == EntryRelativePath
               && ProcessPluginContract.IsProcessPlugin(state)
               && state.PluginContractVersion == 1
               && state.LifecycleAdapter == "none";
        public static string DataRoot => System.IO.Path.Combine(
            PlatformLocations.LocalPlatformRoot,
            "plugin-data",
            ProductKey);
        public static void Validate(SoftwareProduct product)
        {
            // Because && binds tighter than ||, the check ends early when the key differs, or when
            // the entry path differs and no route uses CoreProfile; a product with the right key
            // and either the right entry or such a route gets the full check.
            if (product.ProductKey != ProductKey
                || product.EntryRelativePath != EntryRelativePath
                && (product.Routes?.Any(route =>
                    route?.CoreProfile == CoreProfile) != true)) return;
            // Every route must be a non-null x64 route on CoreProfile whose runtime pack, binding
            // and prerequisite lists exist and are empty; at least one route is required.
            if (!product.IsProcessPlugin
                || product.PluginContractVersion != 1
                || product.LifecycleAdapter != "none"
                || product.EntryRelativePath != EntryRelativePath
                || product.HealthCheckArguments != "--health-check"
                && product.HealthCheckArguments != "--portable-health-check"
                || product.Routes == null
                || product.Routes.Count == 0
                || product.Routes.Any(route => route == null
                    || route.CoreProfile != CoreProfile
                    || route.Architecture != "x64"
                    || route.RequiredRuntimePacks == null
                    || route.RequiredRuntimePacks.Count != 0
                    || route.RuntimePackBindings == null
                    || route.RuntimePackBindings.Count != 0
                    || route.Prerequisites == null
                    || route.Prerequisites.Count != 0))
            {
                throw new InvalidDataException(
                    "原生 CDR 转换器的受管进程合同无效，请从印广云修复。");
            }
        }
    }

    /// <summary>
    /// Keeps the exact signed component files open while the core child process may read them.
    /// This closes the verify-then-launch window.
    /// </summary>
    public sealed class CdrConverterLaunchLease : IDisposable
    {
        /// <summary>
        /// Streams opened with FileShare.Read, so other processes cannot write the files while the
        /// lease holds them.
        /// </summary>
        readonly System.Collections.Generic.List<System.IO.FileStream> files = new System.Collections.Generic.List<System.IO.FileStream>();

        public static CdrConverterLaunchLease Open(string baseDirectory,
            PlatformProductState installed)
        {
            // Returns null for products that are not the native converter, so callers must handle
            // a null lease.
            if (!CdrConverterContract.UsesNativeProcess(installed)) return null;
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Trust settings come from catalog-source.json in baseDirectory, while the policy
            // envelope is read only when the proof asks for it.
            var trust = serializer.Deserialize<CatalogSource>(System.IO.File.ReadAllText(
                System.IO.Path.Combine(baseDirectory, "catalog-source.json"), System.Text.Encoding.UTF8))
                ?? throw new System.IO.InvalidDataException("缺少平台组件验签配置，请修复印广云。");
            return Open(new PlatformStateStore(null), installed, trust,
                () => System.IO.File.ReadAllText(System.IO.Path.Combine(
                    PlatformLocations.LocalPlatformRoot,
                    "release-policy-envelope.json"),
                    System.Text.Encoding.UTF8));
        }

        public static CdrConverterLaunchLease Open(PlatformStateStore store,
            PlatformProductState installed, CatalogSource trust, System.Func<string> readCurrentPolicy)
        {
            if (!CdrConverterContract.UsesNativeProcess(installed)) return null;
            var lease = new CdrConverterLaunchLease();
            try
            {
                var entry = ProductTransactionEngine.ResolveExecutable(installed);
                ProcessPluginContract.ValidateOwnedExecutableLocation(installed, entry);
                var proof = InstalledProductReleaseProof.ReadProduct(store, installed, trust, readCurrentPolicy);
                // SingleOrDefault also throws if more than one route matches the installed
                // edition.
                var route = proof.Routes.SingleOrDefault(item => item.Edition == installed.Edition);
                if (route == null) throw new System.IO.InvalidDataException("转换器签名安装路线缺失，请修复转换器。");
                var system = new PlatformSystemProfile { WindowsVersion = WindowsCompatibility.CurrentWindowsVersion, Architecture = PlatformArchitecture.OperatingSystemArchitecture };
                if (!ProductRoutePolicy.IsSystemCompatible(route, system)) throw new System.IO.InvalidDataException("此转换器不支持当前 Windows 系统。");
                var signed = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var component in route.Components)
                {
                    if (component.Files.Count == 0) throw new System.IO.InvalidDataException("转换器缺少签名文件清单。");
                    var directory = VerifiedComponentReuse.SafePath(installed.ActiveVersionDirectory, component.TargetRelativePath, true);
                    foreach (var signedFile in component.Files)
                    {
                        var path = VerifiedComponentReuse.SafePath(directory, signedFile.Path, false);
                        // Checking before and after opening catches a link swapped in between the
                        // check and the open.
                        RejectReparse(path);
                        // Paths are compared case-insensitively, so two manifest entries that
                        // resolve to the same file count as duplicates.
                        if (!signed.Add(path)) throw new System.IO.InvalidDataException("转换器签名文件重复。");
                        var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                        lease.files.Add(stream); RejectReparse(path);
                        // Size and hash are taken from the stream that stays open, so the verified
                        // bytes are the ones held by the lease; ToString produces uppercase hex,
                        // hence the case-insensitive compare.
                        using (var sha = System.Security.Cryptography.SHA256.Create())
                            if (stream.Length != signedFile.SizeBytes || !string.Equals(System.BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), signedFile.Sha256, System.StringComparison.OrdinalIgnoreCase))
                                throw new System.IO.InvalidDataException("转换器文件完整性校验失败，请在软件中心修复。");
                    }
                }
                if (!signed.Contains(entry)) throw new System.IO.InvalidDataException("转换器入口未被签名清单覆盖。");
                // Depth-first walk over the active version directory: any reparse point fails, and
                // any file outside the verified set fails, after GetFullPath normalizes its path
                // for lookup.
                var pending = new System.Collections.Generic.Stack<string>();
                pending.Push(installed.ActiveVersionDirectory);
                while (pending.Count > 0)
                {
                    foreach (var entryPath in System.IO.Directory.EnumerateFileSystemEntries(pending.Pop()))
                    {
                        var attributes = System.IO.File.GetAttributes(entryPath);
                        if ((attributes & System.IO.FileAttributes.ReparsePoint) != 0) throw new System.IO.InvalidDataException("转换器版本目录包含链接，请从软件中心修复。");
                        if ((attributes & System.IO.FileAttributes.Directory) != 0) pending.Push(entryPath);
                        else if (!signed.Contains(System.IO.Path.GetFullPath(entryPath))) throw new System.IO.InvalidDataException("转换器版本目录包含未签名文件，请从软件中心修复。");
                    }
                }
                return lease;
            }
            catch { lease.Dispose(); throw; }
        }

        static void RejectReparse(string path)
        {
            // Checks the path and then each parent up to the root; for C:\a\b\f.dll that is f.dll,
            // b, a and C:\, then GetDirectoryName returns null and the loop ends.
            for (var current = path; !string.IsNullOrEmpty(current); current = System.IO.Path.GetDirectoryName(current))
                if ((System.IO.File.GetAttributes(current) & System.IO.FileAttributes.ReparsePoint) != 0)
                    throw new System.IO.InvalidDataException("转换器签名文件不能通过链接加载。");
        }

        /// <summary>
        /// Clearing after closing makes a second Dispose do nothing.
        /// </summary>
        public void Dispose() { foreach (var file in files) file.Dispose(); files.Clear(); }
    }
}
