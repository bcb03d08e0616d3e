/*
 * Keeps a per-account cache of catalog display entries as small JSON files under one root folder.
 * Load and Save both map the account to a file name through PathFor and pass every product list
 * through Validate, which checks lengths, ranges and duplicate keys and copies each entry. Save
 * writes only when the serialized bytes differ from the file on disk, using a uniquely named
 * temporary file that is then moved or swapped into place. Expected I/O, encoding and validation
 * errors are absorbed by IsCacheFailure, so Load returns null and Save returns false instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public sealed class CatalogDisplayProduct
    {
        public string ProductKey { get; set; } = "";
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Description { get; set; } = "";
        public string Accent { get; set; } = "";
        public string InstallationKind { get; set; } = "";
        public string PluginMode { get; set; } = "";
        public int PluginContractVersion { get; set; }
        public string LifecycleAdapter { get; set; } = "";
        public bool RequiresLogin { get; set; }
        public string PackageSizeLabel { get; set; } = "";
        public string ActionLabel { get; set; } = "";

        /// <summary>
        /// PackageSizeLabel and ActionLabel are not carried over, and Status is fixed to
        /// "cached-display".
        /// </summary>
        public SoftwareProduct ToProduct()
        {
            return new SoftwareProduct
            {
                ProductKey = ProductKey,
                Name = Name,
                Version = Version,
                ShortDescription = Description,
                Accent = Accent,
                InstallationKind = InstallationKind,
                PluginMode = PluginMode,
                PluginContractVersion = PluginContractVersion,
                LifecycleAdapter = LifecycleAdapter,
                RequiresLogin = RequiresLogin,
                Status = "cached-display",
            };
        }
    }

    public sealed class CatalogDisplaySnapshotStore
    {
        public const int MaximumBytes = 262144;
        public const int MaximumProducts = 128;

        private readonly string root;

        public CatalogDisplaySnapshotStore(string root)
        {
            // Resolved once here, so every later path is absolute; an invalid root throws from the
            // constructor, outside any cache-failure handling.
            this.root = Path.GetFullPath(root);
        }

        private static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer
            {
                MaxJsonLength = MaximumBytes,
                RecursionLimit = 16,
            };
        }

        private sealed class Snapshot
        {
            /// <summary>
            /// Load rejects any file whose schema version is not 1.
            /// </summary>
            public int SchemaVersion { get; set; } = 1;
            public CatalogDisplayProduct[] Products { get; set; } = Array.Empty<CatalogDisplayProduct>();
        }

        public CatalogDisplayProduct[] Load(string accountId)
        {
            try
            {
                var path = PathFor(accountId);
                // A missing file returns null, not an empty array; an empty array is returned only
                // when the file holds zero products.
                if (!File.Exists(path)) { return null; }
                // FileShare.Delete lets Save replace the file while this read is open.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    if (stream.Length <= 0 || stream.Length > MaximumBytes) { return null; }
                    var bytes = new byte[(int)stream.Length];
                    int count = 0;
                    // Read may return fewer bytes than requested, so the loop continues until the
                    // buffer is full or the stream ends; a short read returns null.
                    while (count < bytes.Length)
                    {
                        int read = stream.Read(bytes, count, bytes.Length - count);
                        if (read == 0) { break; }
                        count += read;
                    }
                    if (count != bytes.Length) { return null; }
                    // The throwing UTF-8 decoder turns invalid bytes into
                    // DecoderFallbackException, which IsCacheFailure absorbs.
                    var snapshot = Serializer().Deserialize<Snapshot>(new UTF8Encoding(false, true).GetString(bytes, 0, count));
                    if (snapshot == null || snapshot.SchemaVersion != 1) { return null; }
                    return Validate(snapshot.Products);
                }
            }
            catch (Exception error) when (IsCacheFailure(error))
            {
                return null;
            }
        }

        public bool Save(string accountId, IEnumerable<CatalogDisplayProduct> products)
        {
            string temporary = null;
            try
            {
                if (products == null) { return false; }
                // Taking one item past the limit lets Validate reject oversized input without
                // enumerating all of it. For example, 500 products become 129 taken, Validate
                // throws, and Save returns false.
                var normalized = Validate(products.Take(MaximumProducts + 1).ToArray());
                var bytes = new UTF8Encoding(false).GetBytes(Serializer().Serialize(new Snapshot { Products = normalized }));
                if (bytes.Length > MaximumBytes) { return false; }
                var path = PathFor(accountId);
                // Identical bytes on disk mean nothing is written and the call reports success.
                if (MatchesExisting(path, bytes)) { return true; }
                Directory.CreateDirectory(root);
                temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
                File.WriteAllBytes(temporary, bytes);
                // File.Replace swaps an existing target in one step; File.Move is used when no
                // target exists yet.
                if (File.Exists(path)) { File.Replace(temporary, path, null); }
                else { File.Move(temporary, path); }
                return true;
            }
            catch (Exception error) when (IsCacheFailure(error))
            {
                return false;
            }
            finally
            {
                try
                {
                    // Removes the temporary file if Replace or Move did not consume it, for
                    // example after a failed write.
                    if (temporary != null && File.Exists(temporary)) { File.Delete(temporary); }
                }
                catch (Exception error) when (IsCacheFailure(error)) { }
            }
        }

        static bool MatchesExisting(string path, byte[] bytes)
        {
            if (!File.Exists(path)) { return false; }
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                if (stream.Length != bytes.Length) { return false; }
                // Compares in chunks of at most 8192 bytes; for 20000 bytes, the reads are 8192,
                // 8192 and 3616.
                var buffer = new byte[Math.Min(8192, bytes.Length)];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int count = stream.Read(buffer, 0, Math.Min(buffer.Length, bytes.Length - offset));
                    // A file that ends before its reported length counts as different.
                    if (count == 0) { return false; }
                    for (int index = 0; index < count; index++)
                    {
                        if (buffer[index] != bytes[offset + index]) { return false; }
                    }
                    offset += count;
                }
                return true;
            }
        }

        private string PathFor(string accountId)
        {
            // Null and empty ids both map to guest.json; longer than 512 characters throws.
            var account = accountId ?? "";
            if (account.Length > 512) { throw new InvalidDataException("Display account key is too long."); }
            if (account.Length == 0) { return Path.Combine(root, "guest.json"); }
            using (var sha = SHA256.Create())
            {
                // The account id is hashed to 64 lowercase hex characters, so it never appears in
                // the file name.
                var key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(account))).Replace("-", "").ToLowerInvariant();
                return Path.Combine(root, "account-" + key + ".json");
            }
        }

        private static CatalogDisplayProduct[] Validate(CatalogDisplayProduct[] products)
        {
            if (products == null || products.Length > MaximumProducts) { throw new InvalidDataException("Invalid display product count."); }
            // Keys are compared case-insensitively, so "App" and "app" count as duplicates.
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var normalized = new CatalogDisplayProduct[products.Length];
            for (int index = 0; index < products.Length; index++)
            {
                var product = products[index];
                if (product == null) { throw new InvalidDataException("Missing display product."); }
                Text(product.ProductKey, 96);
                PlatformStateStore.SafeProductKey(product.ProductKey);
                if (!keys.Add(product.ProductKey)) { throw new InvalidDataException("Duplicate display product."); }
                Text(product.Name, 160);
                Text(product.Version, 64);
                Text(product.Description, 1024);
                Text(product.Accent, 64);
                Text(product.InstallationKind, 64);
                Text(product.PluginMode, 64);
                Text(product.LifecycleAdapter, 96);
                Text(product.PackageSizeLabel, 96);
                Text(product.ActionLabel, 32);
                if (product.PluginContractVersion < 0 || product.PluginContractVersion > 10000) { throw new InvalidDataException("Invalid display contract version."); }
                // Each entry is copied into a new object, so the returned array does not share
                // instances with the caller's input.
                normalized[index] = new CatalogDisplayProduct
                {
                    ProductKey = product.ProductKey,
                    Name = product.Name,
                    Version = product.Version,
                    Description = product.Description,
                    Accent = product.Accent,
                    InstallationKind = product.InstallationKind,
                    PluginMode = product.PluginMode,
                    PluginContractVersion = product.PluginContractVersion,
                    LifecycleAdapter = product.LifecycleAdapter,
                    RequiresLogin = product.RequiresLogin,
                    PackageSizeLabel = product.PackageSizeLabel,
                    ActionLabel = product.ActionLabel,
                };
            }
            return normalized;
        }

        private static void Text(string value, int limit)
        {
            if (value == null || value.Length > limit) { throw new InvalidDataException("Invalid display text."); }
        }

        private static bool IsCacheFailure(Exception error)
        {
            // Only these exception types count as cache failures; any other exception propagates
            // to the caller.
            return error is IOException || error is InvalidDataException || error is UnauthorizedAccessException ||
                   error is SecurityException || error is ArgumentException || error is InvalidOperationException ||
                   error is DecoderFallbackException || error is OverflowException;
        }
    }
}
