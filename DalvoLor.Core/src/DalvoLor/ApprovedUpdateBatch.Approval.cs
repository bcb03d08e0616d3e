/*
 * Builds and checks approvals for a batch of product updates against a signed release policy.
 * CreateApproval sorts and validates the chosen keys, picks each product's route for the current
 * system and records a hash of every route. VerifyApproval later confirms that the policy envelope
 * still hashes to the recorded value and verifies its signature. It then selects the catalog again
 * and rebuilds the approval to compare fingerprints. CanonicalHash and AppendCanonical make route
 * hashes independent of property order, and the smaller helpers derive pipe names and host paths
 * from a checked session id.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using IOFile = System.IO.File;

namespace DalvoLor
{
    public static class ApprovedUpdateBatch
    {
        public const string BootstrapFile = "approved-update-batch-request.json";
        public const string SessionFile = "approved-update-batch-session.bin";

        public static JavaScriptSerializer Json
        {
            // A new serializer is built on every read, with a limit of 34 * 1024 * 1024 = 35651584
            // characters.
            get { return new JavaScriptSerializer { MaxJsonLength = 34 * 1024 * 1024 }; }
        }

        public static string SecureRoot
        {
            get
            {
                // Per-user installs use the user maintenance root unless running in the protected
                // user context; every other case uses the machine sessions folder.
                return PlatformInstallationScope.IsCurrentUser && !TrustedMaintenanceTask.InProtectedUserContext ? PlatformInstallationScope.UserMaintenanceRoot : TrustedMaintenanceTask.MachineSessions;
            }
        }

        public static string PipeName(string sessionId)
        {
            Guid id;
            // The "N" format accepts only 32 hex digits without dashes or braces, so anything else
            // in sessionId is rejected before it reaches a name or path.
            if (!Guid.TryParseExact(sessionId, "N", out id)) { throw new System.IO.InvalidDataException("批量更新会话无效。"); }
            return "OBLETIX.ApprovedUpdates.v1." + sessionId;
        }

        public static string HostPath(string sessionId)
        {
            // Called only for its check: it throws on a malformed id, so the id is a plain folder
            // name when combined into the path.
            PipeName(sessionId);
            return System.IO.Path.Combine(SecureRoot, sessionId, "host", "DalvoLorMaintenance.exe");
        }

        public static string FileHash(string path)
        {
            using (var file = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            using (var sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant(); }
        }

        public static bool SameSecret(string first, string second)
        {
            // Both values must be exactly 64 characters; a null argument throws here.
            if (first.Length != 64 || second.Length != 64) { return false; }
            int difference = 0;
            // Every character pair is XORed into one accumulator, so the loop always runs the full
            // length instead of stopping at the first mismatch.
            for (int index = 0; index < first.Length; index++) { difference |= first[index] ^ second[index]; }
            return difference == 0;
        }

        public static bool UsesCanonicalRoutes(ApprovedBatchApproval approval)
        {
            // An empty product list counts as non-canonical.
            return approval.Products.Count > 0 && approval.Products.All(product => product.RouteHash.StartsWith("canonical-v1:", StringComparison.Ordinal));
        }

        public static string CanonicalHash(object value)
        {
            var builder = new StringBuilder();
            // The serialize/deserialize round trip turns the object into dictionaries, lists and
            // scalars, which AppendCanonical can order. For example, {"b":1,"a":[true]} becomes
            // {"a":[true],"b":1} before hashing.
            AppendCanonical(Json.DeserializeObject(Json.Serialize(value)), builder);
            return ReleasePolicySnapshot.Hash(builder.ToString());
        }

        public static ApprovedBatchApproval CreateApproval(SoftwareCatalog catalog, IEnumerable<string> keys, string channel, string updaterVersion, bool platformApproved = true, bool canonicalRoutes = true)
        {
            var selected = keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();
            Version parsedUpdaterVersion;
            // Keys are sorted ordinally before the checks, so the approval does not depend on the
            // caller's order. More than 64 keys, any duplicate, a policy hash that is not 64
            // characters, an unsupported channel or an unparsable updater version all throw.
            if (selected.Length > 64 || selected.Distinct(StringComparer.Ordinal).Count() != selected.Length || catalog.PolicySha256.Length != 64 || !CatalogChannels.IsSupported(channel) || !Version.TryParse(updaterVersion, out parsedUpdaterVersion)) { throw new System.IO.InvalidDataException("批量更新范围无效。"); }
            var approval = new ApprovedBatchApproval { PolicySha256 = catalog.PolicySha256, Channel = channel, UpdaterVersion = updaterVersion, PlatformSha256 = platformApproved ? (catalog.PlatformUpdate?.Sha256 ?? "") : "", PlatformApproved = platformApproved };
            foreach (var key in selected)
            {
                // SingleOrDefault also throws if two catalog products share the key.
                var product = catalog.Products.SingleOrDefault(item => item.ProductKey == key) ?? throw new System.IO.InvalidDataException("批准的软件不在本次签名策略中。");
                var route = ProductRoutePolicy.Select(product.Routes, PlatformSystemProfile.Current()) ?? throw new System.IO.InvalidDataException("批准的软件没有当前系统路线。");
                CatalogChannels.Require(route.Channel);
                // canonicalRoutes picks between the prefixed order-independent hash and a hash of
                // the raw serialized route; VerifyApproval rebuilds with the same choice.
                approval.Products.Add(new ApprovedBatchProduct { Key = key, ReleaseId = product.ReleaseId, Edition = route.Edition, Channel = route.Channel, RouteHash = canonicalRoutes ? "canonical-v1:" + CanonicalHash(route) : ReleasePolicySnapshot.Hash(Json.Serialize(route)) });
            }
            return approval;
        }

        public static SoftwareCatalog VerifyApproval(ApprovedBatchApproval approval, string envelope, CatalogSource trust)
        {
            return VerifyApproval(approval, envelope, trust, null);
        }

        public static SoftwareCatalog VerifyApproval(ApprovedBatchApproval approval, string envelope, CatalogSource trust, string workerVersion)
        {
            // The envelope's hash must match the recorded policy hash before its signature is
            // checked or its payload parsed.
            if (!string.Equals(ReleasePolicySnapshot.Hash(envelope), approval.PolicySha256, StringComparison.Ordinal)) { throw new System.IO.InvalidDataException("批量更新策略已变化。"); }
            var policy = Json.Deserialize<ReleasePolicy>(CatalogSecurity.VerifyPayload(envelope, trust));
            if (policy == null) { throw new System.IO.InvalidDataException("批量更新签名策略无效。"); }
            Version parsedWorkerVersion;
            if (workerVersion != null && !Version.TryParse(workerVersion, out parsedWorkerVersion)) { throw new System.IO.InvalidDataException("维护组件版本无效。"); }
            // A supplied worker version takes the place of the approval's updater version when the
            // catalog is selected.
            var catalog = policy.Select(approval.Channel, approval.PolicySha256, workerVersion ?? approval.UpdaterVersion, null, null);
            if (workerVersion != null)
            {
                // Collects the minimum platform versions of the approved products plus the
                // catalog-wide requirement, keeps those that CompareVersion ranks above
                // workerVersion, and takes the highest. Ordering uses Version, so "2.10" comes
                // before "2.3".
                var requiredWorker = catalog.PlatformUpgradeRequirements
                    .Where(item => approval.Products.Any(product => product.Key == item.ProductKey))
                    .Select(item => item.MinimumPlatformVersion)
                    .Concat(new[] { catalog.RequiredPlatformVersion })
                    .Where(value => !string.IsNullOrEmpty(value) && PlatformUpdatePolicy.CompareVersion(value, workerVersion) > 0)
                    .OrderByDescending(value => Version.Parse(value))
                    .FirstOrDefault();
                if (requiredWorker != null) { throw new System.InvalidOperationException("本批软件需要维护组件 v" + requiredWorker + "，请先完成对应的平台更新。"); }
            }
            // Rejects a mix of prefixed and legacy route hashes in one approval.
            if (approval.Products.Any(product => product.RouteHash.StartsWith("canonical-v1:", StringComparison.Ordinal)) && !UsesCanonicalRoutes(approval)) { throw new System.IO.InvalidDataException("批量更新路线指纹格式不一致。"); }
            // Rebuilds the approval from the freshly verified catalog with the same keys and
            // flags. Any change in release, route, edition or platform hash gives a different
            // fingerprint and throws.
            if (CreateApproval(catalog, approval.Products.Select(item => item.Key), approval.Channel, approval.UpdaterVersion, approval.PlatformApproved, UsesCanonicalRoutes(approval)).Fingerprint != approval.Fingerprint) { throw new System.IO.InvalidDataException(workerVersion == null ? "本次批准的版本、路线或平台更新已变化。" : "当前维护组件不能执行本次已批准的精确软件路线，请先完成对应的平台更新。"); }
            return catalog;
        }

        static IEnumerable<ProductRoute> ApprovedRoutes(ApprovedBatchBootstrap bootstrap, SoftwareCatalog catalog)
        {
            // Each approved product must have exactly one route matching its recorded edition and
            // channel; Single throws otherwise.
            return bootstrap.Approval.Products.Select(item => catalog.Products.Single(product => product.ProductKey == item.Key).Routes.Single(route => route.Edition == item.Edition && route.Channel == item.Channel));
        }

        public static Func<SystemPrerequisiteDefinition, string, CancellationToken, Task<int>> PrerequisiteExecutor { get; set; }
        public static Action<string, PlatformUpdateRelease, string> PlatformInstallerExecutor { get; set; }

        static void AppendCanonical(object item, StringBuilder builder)
        {
            // Dictionaries are written with keys in ordinal order, so the output does not depend
            // on insertion order.
            var dictionary = item as IDictionary<string, object>;
            if (dictionary != null)
            {
                builder.Append('{'); string separator = "";
                foreach (var key in dictionary.Keys.OrderBy(key => key, StringComparer.Ordinal)) { builder.Append(separator).Append(Json.Serialize(key)).Append(':'); AppendCanonical(dictionary[key], builder); separator = ","; }
                builder.Append('}'); return;
            }
            var values = item as IEnumerable;
            // Strings are excluded because they are IEnumerable and would otherwise be written as
            // arrays of characters.
            if (values != null && !(item is string))
            {
                builder.Append('['); string separator = "";
                foreach (var value in values) { builder.Append(separator); AppendCanonical(value, builder); separator = ","; }
                builder.Append(']'); return;
            }
            builder.Append(Json.Serialize(item));
        }
    }
}
