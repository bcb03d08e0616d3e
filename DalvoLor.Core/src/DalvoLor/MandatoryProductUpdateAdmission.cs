/*
 * Works out the minimum version a mandatory update requires for an installed product, using a
 * signed release policy envelope stored on disk. ReadRequiredVersion admits a local catalog source
 * only when it names the approved policy address and carries a public key. It then hands the
 * envelope to ReadRequiredVersionFromEnvelope, which verifies it and reduces it to a
 * product-to-minimum map for each channel, updater version and architecture, caching that map in
 * static fields under a lock. Failures, an expired policy or an unlisted product all yield an
 * empty string, not a requirement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public static partial class MandatoryProductUpdateAdmission
    {
        private const string ApprovedPolicyUrl =
            "https://cdn.dalvolor.example/downloads/dalvolor/v2/release-policy.json";
        /// <summary>
        /// Bounds both the envelope file size and the serializer's MaxJsonLength to 32 MiB.
        /// </summary>
        private const int MaximumPolicyBytes = 32 * 1024 * 1024;
        private static readonly object PolicyGate = new object();
        /// <summary>
        /// Cache identity: the source text and envelope hash that the cached maps came from, plus
        /// that policy's expiry; all are read and written only under PolicyGate.
        /// </summary>
        private static string verifiedSource = "";
        private static string verifiedPolicyHash = "";
        private static string verifiedExpiresUtc = "";
        /// <summary>
        /// Maps a selection key to a product-key-to-minimum map; clearing at eight entries keeps it
        /// at eight or fewer.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>>
            selectedMinimumVersions = new Dictionary<string, Dictionary<string, string>>();

        public static string ReadRequiredVersion(string baseDirectory, PlatformProductState installed,
            string currentUpdaterVersion)
        {
            // Runs outside the try block, so whatever CatalogChannels.Require throws is not turned
            // into an empty result.
            var channel = CatalogChannels.Require(installed.Channel);
            try
            {
                // This private local source is admitted by the
                // installer; its data never becomes release authority and
                // cannot select an alternate trust or fetch route.
                var sourcePath = Path.Combine(Path.GetFullPath(baseDirectory), "catalog-source.json");
                var envelopePath = Path.Combine(
                    PlatformLocations.LocalPlatformRoot,
                    "release-policy-envelope.json");
                // A missing source or envelope, or an envelope over the size cap, simply means no
                // requirement is known.
                if (!File.Exists(sourcePath) || !File.Exists(envelopePath) ||
                    new FileInfo(envelopePath).Length > MaximumPolicyBytes)
                {
                    return "";
                }
                var serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = MaximumPolicyBytes;
                var sourceText = File.ReadAllText(sourcePath, Encoding.UTF8);
                var source = serializer.Deserialize<CatalogSource>(sourceText);
                // The URL comparison is ordinal and exact, so a source pointing elsewhere, even
                // one differing only in case, is not admitted.
                if (source == null || !source.Enabled ||
                    !String.Equals(source.ReleasePolicyUrl, ApprovedPolicyUrl, StringComparison.Ordinal) ||
                    String.IsNullOrWhiteSpace(source.RsaPublicKeyXml))
                {
                    return "";
                }
                return ReadRequiredVersionFromEnvelope(
                    File.ReadAllText(envelopePath, Encoding.UTF8),
                    sourceText,
                    source,
                    installed,
                    currentUpdaterVersion,
                    channel);
            }
            catch (Exception exception)
            {
                if (exception is IOException || exception is UnauthorizedAccessException ||
                    exception is InvalidDataException || exception is ArgumentException ||
                    exception is InvalidOperationException || exception is CryptographicException)
                {
                    // An unreadable admission envelope must never become a
                    // release chosen by the edge. The login result remains
                    // as the independent compatibility guard.
                    return "";
                }
                throw;
            }
        }

        private static string ReadRequiredVersionFromEnvelope(string envelope, string sourceText,
            CatalogSource source, PlatformProductState installed, string currentUpdaterVersion,
            string channel)
        {
            // The envelope hash, together with the source text, decides whether cached selections
            // still apply.
            var policyHash = ReleasePolicySnapshot.Hash(envelope);
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaximumPolicyBytes };
            lock (PolicyGate)
            {
                // Joins channel, updater version and process architecture with pipes, so the same
                // policy is selected separately for each combination.
                var selectionKey = channel + "|" +
                    currentUpdaterVersion + "|" + PlatformArchitecture.ProcessArchitecture;
                var sameSource = verifiedSource == sourceText && verifiedPolicyHash == policyHash;
                Dictionary<string, string> minimums;
                DateTimeOffset expires;
                string minimumVersion;
                // Verification and parsing run only when the source or envelope changed or this
                // key has not been selected yet; otherwise the cached map is reused.
                if (!sameSource || !selectedMinimumVersions.TryGetValue(selectionKey, out minimums))
                {
                    var payload = CatalogSecurity.VerifyPayload(envelope, source);
                    // Production endpoints can sign every pre-198/199 catalog.
                    // A top-level floor map from 1.0.28 or later with a future
                    // window is the explicit administrative opt-in. Its
                    // listed/catch-all product and compatibility floors remain
                    // authoritative for every retired catalog version.
                    string unrestrictedExpiry;
                    // A policy with no non-blank minimum anywhere maps to an empty dictionary, so
                    // the product lookup below misses and no update is required.
                    if (TryReadUnrestrictedPolicy(payload, out unrestrictedExpiry))
                    {
                        minimums = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    else
                    {
                        var policy = serializer.Deserialize<ReleasePolicy>(payload);
                        DateTimeOffset policyExpires;
                        if (policy == null || !DateTimeOffset.TryParse(policy.ExpiresUtc, out policyExpires) ||
                            policyExpires <= DateTimeOffset.UtcNow)
                        {
                            return "";
                        }
                        var selected = policy.Select(
                            channel, policyHash, currentUpdaterVersion,
                            PlatformArchitecture.ProcessArchitecture, null);
                        // ToDictionary throws ArgumentException if two selected products share a
                        // key ignoring case; the outer catch turns that into an empty result.
                        minimums = selected.Products.ToDictionary(
                            item => item.ProductKey,
                            item => item.MinimumAllowedVersion,
                            StringComparer.OrdinalIgnoreCase);
                        unrestrictedExpiry = policy.ExpiresUtc;
                    }
                    // A changed source invalidates every cached selection, and clearing at eight
                    // entries keeps the map bounded when many keys arrive for one policy.
                    if (!sameSource || selectedMinimumVersions.Count >= 8)
                        selectedMinimumVersions.Clear();
                    verifiedSource = sourceText;
                    verifiedPolicyHash = policyHash;
                    verifiedExpiresUtc = unrestrictedExpiry;
                    selectedMinimumVersions[selectionKey] = minimums;
                }
                // Expiry is rechecked on each call, cache hits included, so a cached policy stops
                // producing requirements once its window passes.
                if (!DateTimeOffset.TryParse(verifiedExpiresUtc, out expires) ||
                    expires <= DateTimeOffset.UtcNow)
                {
                    return "";
                }
                if (!minimums.TryGetValue(installed.ProductKey, out minimumVersion))
                    return "";
                // The comparison against the installed version is left to RequiredVersion, given a
                // product carrying only the selected minimum.
                return RequiredVersion(new SoftwareProduct { MinimumAllowedVersion = minimumVersion }, installed);
            }
        }

        /// <summary>
        /// Reads only the fields needed to decide whether the policy sets any mandatory version.
        /// </summary>
        private sealed class AdmissionPolicyProjection
        {
            public int SchemaVersion { get; set; }
            public long PolicyRevision { get; set; }
            public string ExpiresUtc { get; set; } = "";
            public Dictionary<string, Dictionary<string, string>> MandatoryProductVersions { get; set; }
            public Dictionary<string, List<AdmissionCompatibilityProjection>> ProductCompatibilityTargets { get; set; }
        }

        private sealed class AdmissionCompatibilityProjection
        {
            public Dictionary<string, string> MandatoryProductVersions { get; set; }
        }

        /// <summary>
        /// Returns true only for schema 1, a revision of at least 1, an unexpired window, and no
        /// non-blank minimum in the top-level map or any compatibility profile. A null profile list
        /// or a null profile counts as restrictive. On true it passes the policy expiry out for the
        /// cache.
        /// </summary>
        private static bool TryReadUnrestrictedPolicy(string payload, out string expiresUtc)
        {
            expiresUtc = "";
            try
            {
                var policy = CatalogSecurity.ReadJson<AdmissionPolicyProjection>(payload);
                DateTimeOffset expires;
                if (policy == null || policy.SchemaVersion != 1 || policy.PolicyRevision < 1 ||
                    !DateTimeOffset.TryParse(policy.ExpiresUtc, out expires) || expires <= DateTimeOffset.UtcNow)
                {
                    return false;
                }
                if (policy.MandatoryProductVersions != null && policy.MandatoryProductVersions.Values.Any(minimums =>
                    minimums != null && minimums.Values.Any(value => !String.IsNullOrWhiteSpace(value)))) return false;
                if (policy.ProductCompatibilityTargets != null)
                {
                    foreach (var profiles in policy.ProductCompatibilityTargets.Values)
                    {
                        if (profiles == null || profiles.Any(profile => profile == null))
                            return false;
                        if (profiles.Any(profile => profile.MandatoryProductVersions != null &&
                            profile.MandatoryProductVersions.Values.Any(value => !String.IsNullOrWhiteSpace(value))))
                            return false;
                    }
                }
                expiresUtc = policy.ExpiresUtc;
                return true;
            }
            catch (InvalidDataException)
            {
                // An InvalidDataException while reading the projection sends the payload down the
                // full ReleasePolicy path instead of counting it as unrestricted.
                return false;
            }
        }
    }
}
