using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    /// <summary>
    /// Shared runtime packs: each signed runtime-pack bundle is extracted into its own folder
    /// under the pack root; the state root keeps one record per pack id and the signed envelopes
    /// by their SHA-256 under "manifests"; the lease root (by default "leases" in the state root)
    /// keeps one lease record per product.
    /// </summary>
    public sealed class RuntimePackStore
    {
        private const string PackIdPattern = "^[a-z0-9][a-z0-9.-]{2,79}$";
        private readonly string packRoot;
        private readonly string stateRoot;
        private readonly string leaseRoot;

        public RuntimePackStore() : this(null, null, null) { }

        public RuntimePackStore(string packRoot, string stateRoot, string leaseRoot)
        {
            this.packRoot = Path.GetFullPath(packRoot ?? PlatformLocations.RuntimePackRoot);
            this.stateRoot = Path.GetFullPath(stateRoot ?? PlatformLocations.RuntimePackStateRoot);
            this.leaseRoot = Path.GetFullPath(leaseRoot ?? Path.Combine(this.stateRoot, "leases"));
        }

        /// <summary>
        /// The installed record, or null when the pack was never imported. Nothing is hashed here.
        /// </summary>
        public RuntimePackState Read(string packId)
        {
            var path = Path.Combine(stateRoot, SafePackId(packId) + ".json");
            if (!File.Exists(path)) return null;
            RuntimePackState state;
            try { state = Json().Deserialize<RuntimePackState>(File.ReadAllText(path, Encoding.UTF8)); }
            catch (ArgumentException) { state = null; }
            catch (InvalidOperationException) { state = null; }
            if (state == null || state.SchemaVersion != 1 || !string.Equals(state.PackId, packId, StringComparison.Ordinal))
                throw new InvalidDataException("共享运行包安装记录无效：" + packId);
            return state;
        }

        /// <summary>
        /// Re-checks the stored envelope's signature and hashes every signed file of the active
        /// folder. Returns null when the pack is not installed.
        /// </summary>
        public RuntimePackState ReadVerified(string packId, CatalogSource trust, Action<int> progress = null, CancellationToken cancellation = default(CancellationToken))
        {
            var state = Read(packId);
            if (state == null) return null;
            VerifyTree(state.ActiveRoot, SignedFiles(Identity(state), trust), null, progress, cancellation);
            return state;
        }

        /// <summary>
        /// Opens every signed file of the exact pack version with FileShare.Read and hashes it
        /// through the open handle, so the leased files cannot change while the lease lives. The
        /// version before the last import is still found in PreviousRoot.
        /// </summary>
        public RuntimePackUseLease AcquireExact(RuntimePackExactReference reference, CatalogSource trust)
        {
            var state = Read(reference.PackId) ?? throw new InvalidOperationException("缺少共享运行包：" + reference.PackId);
            var root = string.Equals(state.ManifestSha256, reference.ManifestSha256, StringComparison.OrdinalIgnoreCase)
                ? state.ActiveRoot : state.PreviousRoot;
            if (string.IsNullOrWhiteSpace(root)) throw new InvalidDataException("共享运行包的已安装版本已变化，请从示例平台修复：" + reference.PackId);
            var files = SignedFiles(reference, trust);
            var held = new List<FileStream>();
            try
            {
                var signed = VerifyTree(root, files, held, null, CancellationToken.None);
                return new RuntimePackUseLease(Path.GetFullPath(root), held, signed);
            }
            catch
            {
                foreach (var stream in held) stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Verifies the bundle, extracts it into a new folder, runs the pack's own health check
        /// and then records the folder as active. Importing the manifest that is already active
        /// and intact changes nothing.
        /// </summary>
        public RuntimePackState Import(string bundlePath, CatalogSource trust)
        {
            // The bundle stays open for reading, so it cannot be rewritten between the inspection
            // and the extraction.
            using (new FileStream(Path.GetFullPath(bundlePath), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var bundle = InspectBundle(bundlePath, trust);
                var manifest = bundle.Manifest;
                var files = DeclaredFiles(manifest.Route);
                var manifestSha256 = ReleasePolicySnapshot.Hash(bundle.Envelope);
                Directory.CreateDirectory(stateRoot);
                using (new FileStream(Path.Combine(stateRoot, manifest.PackId + ".json.import-lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    var previous = Read(manifest.PackId);
                    if (previous != null && previous.ManifestSha256 == manifestSha256 && Directory.Exists(previous.ActiveRoot))
                    {
                        try
                        {
                            VerifyTree(previous.ActiveRoot, files, null, null, CancellationToken.None);
                            return previous;
                        }
                        catch (InvalidDataException) { }
                        catch (IOException) { }
                    }
                    var name = Regex.Replace(manifest.Version, "[^A-Za-z0-9.-]", "_") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    var staging = Path.Combine(packRoot, manifest.PackId, ".s-" + name);
                    var final = Path.Combine(packRoot, manifest.PackId, name);
                    Directory.CreateDirectory(staging);
                    try
                    {
                        using (var archive = ZipFile.OpenRead(Path.GetFullPath(bundlePath)))
                        {
                            foreach (var entry in archive.Entries)
                            {
                                ProductComponentFile file;
                                if (!files.TryGetValue(entry.FullName.Replace('\\', '/'), out file)) continue;
                                var target = VerifiedComponentReuse.SafePath(staging, file.Path, false);
                                Directory.CreateDirectory(Path.GetDirectoryName(target));
                                using (var input = entry.Open())
                                using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                    input.CopyTo(output);
                            }
                        }
                        // What was written to disk is hashed again, so the folder holds exactly the
                        // signed files.
                        VerifyTree(staging, files, null, null, CancellationToken.None);
                        if (string.Equals(manifest.HealthCheckMode, "process", StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrWhiteSpace(manifest.HealthCheckRelativePath))
                        {
                            ProductHealthCheck.Run(
                                VerifiedComponentReuse.SafePath(staging, manifest.HealthCheckRelativePath, false),
                                manifest.HealthCheckArguments, manifest.HealthCheckTimeoutSeconds,
                                new Dictionary<string, string>());
                        }
                        Directory.Move(staging, final);
                    }
                    catch
                    {
                        try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
                        throw;
                    }
                    CatalogSecurity.WriteEnvelopeAtomically(ManifestPath(manifestSha256), bundle.Envelope);
                    var state = new RuntimePackState
                    {
                        PackId = manifest.PackId,
                        Version = manifest.Version,
                        Abi = manifest.Abi,
                        CoreProfile = manifest.Route.CoreProfile ?? "",
                        ActiveRoot = final,
                        PreviousRoot = previous?.ActiveRoot ?? "",
                        ManifestSha256 = manifestSha256,
                        TreeSha256 = manifest.TreeSha256.ToLowerInvariant(),
                        InstalledAt = DateTime.UtcNow.ToString("O"),
                    };
                    CatalogSecurity.WriteEnvelopeAtomically(Path.Combine(stateRoot, state.PackId + ".json"), Json().Serialize(state));
                    return state;
                }
            }
        }

        /// <summary>
        /// Verifies the signed envelope of a runtime-pack bundle and every other archive entry
        /// against it: each entry must be declared once, with its declared length and SHA-256, and
        /// every declared file must be present.
        /// </summary>
        public static (RuntimePackBundleManifest Manifest, string Envelope) InspectBundle(string bundlePath, CatalogSource trust)
        {
            var envelope = OfflineBundleImporter.ReadEnvelope(bundlePath);
            var manifest = ParseManifest(envelope, trust);
            var files = DeclaredFiles(manifest.Route);
            using (var archive = ZipFile.OpenRead(Path.GetFullPath(bundlePath)))
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in archive.Entries)
                {
                    var path = entry.FullName.Replace('\\', '/');
                    // Folder entries carry no data.
                    if (path == "envelope.json" || path.EndsWith("/", StringComparison.Ordinal) && entry.Length == 0) continue;
                    ProductComponentFile file;
                    if (!files.TryGetValue(path, out file) || !seen.Add(path) || entry.Length != file.SizeBytes)
                        throw new InvalidDataException("运行包包含未声明、重复或长度不符的条目。");
                    using (var stream = entry.Open())
                        if (!string.Equals(OfflineBundleImporter.Hash(stream), file.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("运行包条目摘要不匹配。");
                }
                if (seen.Count != files.Count) throw new InvalidDataException("运行包内容闭包不完整。");
            }
            return (manifest, envelope);
        }

        /// <summary>
        /// Ids of the packs whose record is valid and whose active folder exists.
        /// </summary>
        public IReadOnlyCollection<string> MountedPackIds()
        {
            var mounted = new List<string>();
            if (!Directory.Exists(stateRoot)) return mounted;
            foreach (var path in Directory.EnumerateFiles(stateRoot, "*.json", SearchOption.TopDirectoryOnly))
            {
                var packId = Path.GetFileNameWithoutExtension(path);
                if (!Regex.IsMatch(packId, PackIdPattern)) continue;
                RuntimePackState state;
                try { state = Read(packId); }
                catch (InvalidDataException) { continue; }
                if (state != null && Directory.Exists(state.ActiveRoot)) mounted.Add(state.PackId);
            }
            return mounted;
        }

        /// <summary>
        /// Records which packs a product uses and which it retains for rollback or migration. A
        /// product that holds no pack any more has its lease record removed.
        /// </summary>
        public void UpdateProductLease(string productKey, IEnumerable<string> packIds, IEnumerable<string> retainedPackIds = null)
        {
            var lease = new RuntimePackLeaseState
            {
                ProductKey = PlatformStateStore.SafeProductKey(productKey),
                PackIds = (packIds ?? Enumerable.Empty<string>()).Select(SafePackId).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                RetainedPackIds = (retainedPackIds ?? Enumerable.Empty<string>()).Select(SafePackId).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                UpdatedAt = DateTime.UtcNow.ToString("O"),
            };
            lease.UnavailableRetainedPackIds = lease.RetainedPackIds.Where(id => Read(id) == null).ToList();
            var path = Path.Combine(leaseRoot, lease.ProductKey + ".json");
            if (lease.PackIds.Count == 0 && lease.RetainedPackIds.Count == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            CatalogSecurity.WriteEnvelopeAtomically(path, Json().Serialize(lease));
        }

        /// <summary>
        /// SHA-256 over the sorted "path, size, hash" lines of the files the route declares; the
        /// signed manifest carries it as TreeSha256.
        /// </summary>
        internal static string TreeSha256(ProductRoute route)
        {
            return ReleasePolicySnapshot.Hash(string.Concat(DeclaredFiles(route).Values
                .OrderBy(file => file.Path, StringComparer.Ordinal)
                .Select(file => file.Path + "\n" + file.SizeBytes + "\n" + file.Sha256.ToLowerInvariant() + "\n")));
        }

        private static RuntimePackBundleManifest ParseManifest(string envelope, CatalogSource trust)
        {
            if (trust == null) throw new InvalidDataException("缺少运行包验签配置。");
            // The signature is checked before any field is read.
            var manifest = Json().Deserialize<RuntimePackBundleManifest>(CatalogSecurity.VerifyPayload(envelope, trust))
                ?? throw new InvalidDataException("运行包签名清单无效。");
            if (manifest.SchemaVersion != 1 || manifest.Kind != "runtime-pack" || !Regex.IsMatch(manifest.PackId ?? "", PackIdPattern)
                || !Regex.IsMatch(manifest.Version ?? "", "^[0-9]+\\.[0-9]+\\.[0-9]+(?:[-+][A-Za-z0-9.-]+)?$")
                || string.IsNullOrWhiteSpace(manifest.Abi) || manifest.Route == null
                || !string.Equals(TreeSha256(manifest.Route), manifest.TreeSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("运行包签名清单身份或文件树摘要无效。");
            return manifest;
        }

        /// <summary>
        /// The files of the route's components keyed by their pack-relative path with forward
        /// slashes; a component's target "." is the pack root.
        /// </summary>
        private static Dictionary<string, ProductComponentFile> DeclaredFiles(ProductRoute route)
        {
            var files = new Dictionary<string, ProductComponentFile>(StringComparer.OrdinalIgnoreCase);
            foreach (var component in route.Components ?? new List<ProductComponent>())
            {
                var target = (component.TargetRelativePath ?? ".").Replace('\\', '/');
                foreach (var file in component.Files ?? new List<ProductComponentFile>())
                {
                    var path = (target == "." ? "" : target.TrimEnd('/') + "/") + (file.Path ?? "").Replace('\\', '/');
                    if (path == "envelope.json" || path.Contains(':') || path.Split('/').Any(part => part.Length == 0 || part == "." || part == "..")
                        || file.SizeBytes < 0 || !Regex.IsMatch(file.Sha256 ?? "", "^[A-Fa-f0-9]{64}$") || files.ContainsKey(path))
                        throw new InvalidDataException("运行包文件清单无效。");
                    files.Add(path, new ProductComponentFile { Path = path, SizeBytes = file.SizeBytes, Sha256 = file.Sha256 });
                }
            }
            if (files.Count == 0) throw new InvalidDataException("运行包文件清单为空。");
            return files;
        }

        /// <summary>
        /// Loads the stored envelope named by the manifest hash, re-checks its signature and
        /// requires the signed identity to match the reference.
        /// </summary>
        private Dictionary<string, ProductComponentFile> SignedFiles(RuntimePackExactReference identity, CatalogSource trust)
        {
            var path = ManifestPath(identity.ManifestSha256);
            if (!File.Exists(path)) throw new InvalidDataException("共享运行包签名清单缺失：" + identity.PackId);
            var envelope = File.ReadAllText(path, Encoding.UTF8);
            var manifest = ParseManifest(envelope, trust);
            if (ReleasePolicySnapshot.Hash(envelope) != identity.ManifestSha256.ToLowerInvariant() || manifest.PackId != identity.PackId
                || manifest.Version != identity.Version || manifest.Abi != identity.Abi
                || !string.Equals(manifest.TreeSha256, identity.TreeSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("共享运行包记录与签名清单不一致：" + identity.PackId);
            return DeclaredFiles(manifest.Route);
        }

        /// <summary>
        /// Hashes every signed file below root in chunks, reporting whole percents and honouring
        /// cancellation. With held set, each opened stream is kept for the caller's lease.
        /// </summary>
        private static List<RuntimePackLeasedFile> VerifyTree(string root, Dictionary<string, ProductComponentFile> files, List<FileStream> held, Action<int> progress, CancellationToken cancellation)
        {
            var signed = new List<RuntimePackLeasedFile>();
            long total = Math.Max(1, files.Values.Sum(file => file.SizeBytes)), done = 0;
            var reported = -1;
            var buffer = new byte[1024 * 1024];
            foreach (var file in files.Values)
            {
                cancellation.ThrowIfCancellationRequested();
                var stream = new FileStream(VerifiedComponentReuse.SafePath(root, file.Path, false), FileMode.Open, FileAccess.Read, FileShare.Read);
                try
                {
                    using (var sha = SHA256.Create())
                    {
                        if (stream.Length != file.SizeBytes) throw new InvalidDataException("共享运行包文件已损坏：" + file.Path);
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            done += read;
                            var percent = (int)(done * 100 / total);
                            if (progress != null && percent != reported) progress(reported = percent);
                        }
                        sha.TransformFinalBlock(buffer, 0, 0);
                        if (!string.Equals(BitConverter.ToString(sha.Hash).Replace("-", ""), file.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("共享运行包文件已损坏：" + file.Path);
                    }
                }
                finally
                {
                    if (held == null) stream.Dispose(); else held.Add(stream);
                }
                signed.Add(new RuntimePackLeasedFile(file.Path, file.SizeBytes, file.Sha256.ToLowerInvariant()));
            }
            return signed;
        }

        private string ManifestPath(string manifestSha256)
        {
            if (!Regex.IsMatch(manifestSha256 ?? "", "^[A-Fa-f0-9]{64}$")) throw new InvalidDataException("共享运行包清单摘要无效。");
            return Path.Combine(stateRoot, "manifests", manifestSha256.ToLowerInvariant() + ".json");
        }

        private static RuntimePackExactReference Identity(RuntimePackState state)
        {
            return new RuntimePackExactReference { PackId = state.PackId, Version = state.Version, Abi = state.Abi, TreeSha256 = state.TreeSha256, ManifestSha256 = state.ManifestSha256 };
        }

        private static string SafePackId(string packId)
        {
            if (!Regex.IsMatch(packId ?? "", PackIdPattern)) throw new InvalidDataException("共享运行包标识无效。");
            return packId;
        }

        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }; }
    }
}
