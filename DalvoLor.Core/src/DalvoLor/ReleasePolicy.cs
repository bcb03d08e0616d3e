/*
 * Turns a release policy into a SoftwareCatalog for one update channel, checking every record it
 * uses along the way. Select first checks the schema, revision and expiry. It confirms that each
 * immutable record's id is the SHA-256 of its payload, merges stable targets with the channel's,
 * and applies mandatory product and platform minimums. It then picks the platform update and
 * runtime packs and validates each product and its routes; any inconsistency ends the call with
 * InvalidDataException. SelectPlatformRecovery runs Select on a copy that keeps only the platform
 * fields, so that catalog has no products or runtime packs.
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
    public sealed class ReleasePolicy
    {
        /// <summary>
        /// Select accepts only 1, while the catalog it builds is stamped with schema 2.
        /// </summary>
        public int SchemaVersion { get; set; }
        /// <summary>
        /// Must be at least 1; it becomes the catalog's CatalogVersion.
        /// </summary>
        public long PolicyRevision { get; set; }
        /// <summary>
        /// Parsed with DateTimeOffset.TryParse; an unparsable value or one at or before the current
        /// UTC time rejects the whole policy.
        /// </summary>
        public string ExpiresUtc { get; set; } = "";
        /// <summary>
        /// Each ReleaseId must equal the lowercase hex SHA-256 of the UTF-8 payload, and each
        /// payload deserializes to a ReleaseDefinition.
        /// </summary>
        public List<ImmutableRelease> Releases { get; set; } = new List<ImmutableRelease>();
        /// <summary>
        /// Audience, then product key, then release id; the requested channel must be present,
        /// except that preview may rely on stable alone.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Targets { get; set; } = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// At most 16 profiles per audience: those without a System replace the audience's base
        /// targets, while those with one overlay targets for matching machines.
        /// </summary>
        public Dictionary<string, List<ProductCompatibilityTarget>> ProductCompatibilityTargets { get; set; } = new Dictionary<string, List<ProductCompatibilityTarget>>();
        /// <summary>
        /// Audience, then product key, then minimum version; a blank version marks the product as
        /// disabled for that audience.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> MandatoryProductVersions { get; set; } = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Only "stable" and "test" keys are accepted; the value is the lowest platform version the
        /// catalog may demand.
        /// </summary>
        public Dictionary<string, string> MandatoryPlatformVersions { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Looked up by ReleaseId and hash-checked when used; payloads deserialize to
        /// PlatformUpdateRelease.
        /// </summary>
        public List<ImmutableRelease> PlatformReleases { get; set; } = new List<ImmutableRelease>();
        /// <summary>
        /// One release id per audience, which has to reference an x64 package.
        /// </summary>
        public Dictionary<string, string> PlatformTargets { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Audience, then "x86" or "x64", then release id; it may repeat the PlatformTargets id but
        /// not contradict it.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> PlatformArchitectureTargets { get; set; } = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// When an audience is present here, its list decides the platform update and the two maps
        /// above are not read for that audience.
        /// </summary>
        public Dictionary<string, List<string>> PlatformCompatibilityTargets { get; set; } = new Dictionary<string, List<string>>();
        /// <summary>
        /// Payloads deserialize to RuntimePackRelease and pass the same hash rule plus
        /// RuntimePackReleasePolicy.Validate.
        /// </summary>
        public List<ImmutableRelease> RuntimePackReleases { get; set; } = new List<ImmutableRelease>();
        /// <summary>
        /// Audience, then pack id, then runtime release id.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> RuntimePackTargets { get; set; } = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Delegates with allowSameVersion false, so a platform update no newer than
        /// currentUpdaterVersion is rejected.
        /// </summary>
        public SoftwareCatalog SelectPlatformRecovery(string? channel, string policySha256, string currentUpdaterVersion,
            string? processArchitecture = null, Version? windowsVersion = null)
            => SelectPlatformRecovery(channel, policySha256, currentUpdaterVersion, processArchitecture, windowsVersion, false);

        public SoftwareCatalog SelectPlatformRecovery(string? channel, string policySha256, string currentUpdaterVersion,
            string? processArchitecture, Version? windowsVersion, bool allowSameVersion)
        {
            // The copy shares the platform collections by reference but gets empty product target
            // maps for all three audiences; Releases, runtime packs and mandatory product versions
            // stay at their empty defaults, so Select finds no product targets.
            var recovery = new ReleasePolicy
            {
                SchemaVersion = SchemaVersion,
                PolicyRevision = PolicyRevision,
                ExpiresUtc = ExpiresUtc,
                Targets = new Dictionary<string, Dictionary<string, string>>
                {
                    ["stable"] = new Dictionary<string, string>(),
                    ["test"] = new Dictionary<string, string>(),
                    ["preview"] = new Dictionary<string, string>()
                },
                PlatformReleases = PlatformReleases,
                PlatformTargets = PlatformTargets,
                PlatformArchitectureTargets = PlatformArchitectureTargets,
                PlatformCompatibilityTargets = PlatformCompatibilityTargets,
                MandatoryPlatformVersions = MandatoryPlatformVersions
            };
            channel = CatalogChannels.Require(channel);
            windowsVersion ??= WindowsCompatibility.CurrentWindowsVersion;
            // Below Windows 6.2.0 the request falls back to the stable channel, the same rule
            // Select applies.
            if (WindowsCompatibility.Compare(windowsVersion, 6, 2, 0) < 0) channel = "stable";
            // The audience check uses this policy's own Targets, because the copy's empty maps
            // would pass it for any channel; preview passes when only stable is configured.
            if (Targets == null || (!Targets.ContainsKey(channel!) && !(channel == "preview" && Targets.ContainsKey("stable"))))
                throw new InvalidDataException("恢复策略缺少更新受众。");
            // Select repeats the schema, revision and expiry checks on the copy.
            var catalog = recovery.Select(channel, policySha256, currentUpdaterVersion, processArchitecture, windowsVersion);
            // 运行器只在独立进程中运行，不需要也不应该调用目标产品迁移、停止或回滚协议；
            // 这里必须先于产品维护协议验证短路，否则会把平台恢复误判为产品维护协议过旧。
            if (catalog.PlatformUpdate == null ||
                PlatformUpdatePolicy.CompareVersion(catalog.PlatformUpdate.Version, currentUpdaterVersion) < (allowSameVersion ? 0 : 1))
                throw new InvalidDataException("当前系统没有适用的平台恢复更新。");
            // The requirement names the platform itself, with the offered version as both target
            // and minimum, so callers see a pending platform upgrade although the catalog lists no
            // products.
            catalog.PlatformUpgradeRequirements.Add(new PlatformUpgradeRequirement
            {
                ProductKey = "platform-upgrade-helper",
                Name = "晨曦平台升级",
                Version = catalog.PlatformUpdate.Version,
                MinimumPlatformVersion = catalog.PlatformUpdate.Version
            });
            return catalog;
        }

        public SoftwareCatalog Select(string? channel, string policySha256, string currentUpdaterVersion,
            string? processArchitecture = null, Version? windowsVersion = null)
        {
            channel = CatalogChannels.Require(channel);
            windowsVersion ??= WindowsCompatibility.CurrentWindowsVersion;
            if (WindowsCompatibility.Compare(windowsVersion, 6, 2, 0) < 0) channel = "stable";
            // Every failed check throws the same exception, so an expired policy and one lacking
            // the channel's targets look alike to the caller.
            if (SchemaVersion != 1 || PolicyRevision < 1 || !DateTimeOffset.TryParse(ExpiresUtc, out var expires) || expires <= DateTimeOffset.UtcNow ||
                Targets == null || (!Targets.ContainsKey(channel!) && !(channel == "preview" && Targets.ContainsKey("stable"))))
                throw new InvalidDataException("统一发布策略无效或已过期。");
            // Raises the JSON size limit to 32 MiB for every deserialization in this call,
            // including those inside the local functions.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
            var releases = new Dictionary<string, ReleaseDefinition>(StringComparer.Ordinal);
            foreach (var immutable in Releases)
            {
                using var sha = SHA256.Create();
                // A record whose payload differs by even one byte from its id, or a second record
                // with the same payload, rejects the policy before any selection happens.
                var actual = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(immutable.Payload))).Replace("-", "").ToLowerInvariant();
                if (actual != immutable.ReleaseId || releases.ContainsKey(actual)) throw new InvalidDataException("不可变发布记录哈希或唯一性错误。");
                releases.Add(actual, serializer.Deserialize<ReleaseDefinition>(immutable.Payload));
            }
            var targets = new Dictionary<string, string>(StringComparer.Ordinal);
            var audienceByProduct = new Dictionary<string, string>(StringComparer.Ordinal);
            // 预览包必须能选择正式发布，否则维护者无法在预览机器上验证生产候选包。
            // 自动更新仍只使用其自身受众指针，不会因为此辅助目标订阅测试发布。
            var audiences = channel == "stable" ? new[] { "stable" } : new[] { "stable", channel! };
            // Stable is processed first, so on test or preview a channel target replaces the
            // stable one only when the tie-break below lets it.
            foreach (var audience in audiences)
            {
                // An audience with no configured map still contributes its compatibility-profile
                // targets, if any.
                var original = Targets.TryGetValue(audience, out var configured) ? configured : new Dictionary<string, string>();
                foreach (var target in EffectiveTargets(audience, original))
                {
                    // Both ids are resolved and checked by GetTargetProduct before comparing, so
                    // an invalid stable id fails here even when the channel would replace it.
                    if (targets.TryGetValue(target.Key, out var existingRelease))
                    {
                        var existingProduct = GetTargetProduct(releases, target.Key, existingRelease);
                        var candidateProduct = GetTargetProduct(releases, target.Key, target.Value);
                        var versionOrder = PlatformUpdatePolicy.CompareVersion(existingProduct.Version, candidateProduct.Version);
                        // The earlier target is kept on a higher version, on the same version with
                        // a higher ReleaseSequence, or on an exact tie outside test. Example:
                        // stable 1.2.0 with sequence 3 against channel 1.2.0 with sequence 3 keeps
                        // stable on preview but takes the test release on test; a channel 1.2.1
                        // wins on both.
                        if (versionOrder > 0 || (versionOrder == 0 &&
                            (existingProduct.ReleaseSequence > candidateProduct.ReleaseSequence ||
                             (audience != "test" && existingProduct.ReleaseSequence == candidateProduct.ReleaseSequence))))
                            continue;
                    }
                    targets[target.Key] = target.Value;
                    // Records which audience supplied the winning target; every route of that
                    // product is later labelled with it.
                    audienceByProduct[target.Key] = audience;
                }
            }
            var mandatoryVersions = new Dictionary<string, string>(StringComparer.Ordinal);
            // Stable minimums load first so that the channel's load can then remove, replace or
            // raise them.
            LoadMandatoryVersions("stable");
            if (channel != "stable") LoadMandatoryVersions(channel!);
            // A mandatory minimum for a product without a selected target counts as a policy error
            // rather than being ignored.
            if (mandatoryVersions.Keys.Any(productKey => !targets.ContainsKey(productKey)))
                throw new InvalidDataException("强制更新目标没有匹配的当前产品发布。");

            // PlatformUpdate starts as the channel's own choice and may be replaced by the stable
            // offer below.
            var catalog = new SoftwareCatalog
            {
                SchemaVersion = 2,
                CatalogVersion = PolicyRevision,
                AllowedDownloadHosts = new List<string> { "cdn.dalvolor.example" },
                PolicySha256 = policySha256,
                PlatformUpdate = SelectPlatformUpdate(channel!)
            };
            // Runs only for test or preview, comparing the stable platform offer with the
            // channel's.
            foreach (var audience in audiences.Where(audience => audience != channel))
            {
                var offered = SelectPlatformUpdate(audience);
                if (offered != null)
                {
                    var order = catalog.PlatformUpdate == null ? 1 : PlatformUpdatePolicy.CompareVersion(offered.Version, catalog.PlatformUpdate.Version);
                    // Stable wins on a higher version, or on the same version with an equal or
                    // higher ReleaseSequence; if the channel offered nothing, any stable offer is
                    // taken.
                    if (order > 0 || (order == 0 && offered.ReleaseSequence >= catalog.PlatformUpdate!.ReleaseSequence))
                        catalog.PlatformUpdate = offered;
                }
            }
            var minimumExplicit = "";
            if (MandatoryPlatformVersions != null)
            {
                // Any key besides stable or test rejects the policy, even when it is not the
                // requested channel.
                if (MandatoryPlatformVersions.Keys.Any(key => key != "stable" && key != "test"))
                    throw new InvalidDataException("必要平台更新受众无效。");
                // A missing stable entry leaves minimumExplicit null, which the blank check below
                // skips.
                MandatoryPlatformVersions.TryGetValue("stable", out minimumExplicit);
                // Only the test channel overrides the stable minimum, and its value wins even when
                // lower; preview uses the stable minimum.
                if (channel == "test" && MandatoryPlatformVersions.TryGetValue(channel!, out var testRequirement))
                    minimumExplicit = testRequirement;
            }
            if (!string.IsNullOrWhiteSpace(minimumExplicit))
            {
                // The minimum must be reachable: the chosen platform update has to be at or above
                // it, or the catalog would demand a version it cannot deliver.
                if (!Version.TryParse(minimumExplicit, out _) || catalog.PlatformUpdate == null ||
                    PlatformUpdatePolicy.CompareVersion(catalog.PlatformUpdate.Version, minimumExplicit!) < 0)
                    throw new InvalidDataException("必要平台更新没有适用的签名版本。");
                // RequiredPlatformVersion is set only when the running updater is below the
                // minimum; an updater already at or above it leaves it unset.
                if (PlatformUpdatePolicy.CompareVersion(currentUpdaterVersion, minimumExplicit!) < 0)
                    catalog.RequiredPlatformVersion = minimumExplicit!;
            }

            var runtimeReleases = new Dictionary<string, RuntimePackRelease>(StringComparer.Ordinal);
            // A null RuntimePackReleases is treated as an empty list.
            foreach (var immutable in RuntimePackReleases ?? new List<ImmutableRelease>())
            {
                using var sha = SHA256.Create();
                var actual = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(immutable.Payload))).Replace("-", "").ToLowerInvariant();
                if (actual != immutable.ReleaseId || runtimeReleases.ContainsKey(actual))
                    throw new InvalidDataException("共享内核不可变发布记录无效。");
                var runtimeRelease = serializer.Deserialize<RuntimePackRelease>(immutable.Payload) ??
                    throw new InvalidDataException("共享内核发布记录无效。");
                RuntimePackReleasePolicy.Validate(runtimeRelease);
                runtimeReleases.Add(actual, runtimeRelease);
            }
            var runtimeByPack = new Dictionary<string, string>(StringComparer.Ordinal);
            var runtimePolicies = RuntimePackTargets ?? new Dictionary<string, Dictionary<string, string>>();
            foreach (var audience in audiences)
            {
                if (!runtimePolicies.TryGetValue(audience, out var selections)) continue;
                foreach (var selection in selections)
                {
                    // Takes the selection when no pack is chosen yet, when either id fails to
                    // resolve, or when the earlier version is not higher, so ties go to the
                    // channel over stable. Unresolvable ids are rejected in the next loop.
                    if (!runtimeByPack.TryGetValue(selection.Key, out var existingId) ||
                        !runtimeReleases.TryGetValue(existingId, out var existing) ||
                        !runtimeReleases.TryGetValue(selection.Value, out var candidate) ||
                        PlatformUpdatePolicy.CompareVersion(existing.Version, candidate.Version) <= 0)
                        runtimeByPack[selection.Key] = selection.Value;
                }
            }
            foreach (var selection in runtimeByPack)
            {
                // The map key must equal the PackId inside the record, so one pack id cannot point
                // at another pack's release.
                if (!runtimeReleases.TryGetValue(selection.Value, out var runtime) || !string.Equals(runtime.PackId, selection.Key, StringComparison.Ordinal))
                    throw new InvalidDataException("共享内核目标未引用匹配的不可变发布记录。");
                catalog.RuntimePacks.Add(runtime);
            }

            foreach (var target in targets)
            {
                // Requires a release whose product key matches the target, a data compatibility
                // epoch, parsable version strings and at least one route.
                if (!releases.TryGetValue(target.Value, out var release) || release.Product == null ||
                    release.Product.ProductKey != target.Key ||
                    string.IsNullOrWhiteSpace(release.DataCompatibilityEpoch) ||
                    !Version.TryParse(release.MinimumUpdaterVersion, out _) || !Version.TryParse(release.Product.Version, out _) ||
                    release.Product.Routes == null || release.Product.Routes.Count == 0)
                    throw new InvalidDataException("发布目标不完整或需要先升级平台维护协议。");
                // An updater older than the release's minimum is tolerated in two cases: the
                // product is the standalone product, or the chosen platform update reaches that
                // minimum. In either case the product becomes an upgrade requirement and is left
                // out of Products.
                if (PlatformUpdatePolicy.CompareVersion(currentUpdaterVersion, release.MinimumUpdaterVersion) < 0)
                {
                    if ((StandaloneProductContext.IsEnabled && target.Key == StandaloneProductContext.ProductKey) ||
                        (catalog.PlatformUpdate != null &&
                         PlatformUpdatePolicy.CompareVersion(catalog.PlatformUpdate.Version, release.MinimumUpdaterVersion) >= 0))
                    {
                        catalog.PlatformUpgradeRequirements.Add(new PlatformUpgradeRequirement
                        {
                            ProductKey = target.Key,
                            Name = release.Product.Name,
                            Version = release.Product.Version,
                            MinimumPlatformVersion = release.MinimumUpdaterVersion
                        });
                        continue;
                    }
                    // Here neither this updater nor the offered platform update can serve the
                    // release, so the policy is rejected.
                    throw new InvalidDataException("发布目标不完整或需要先升级平台维护协议。");
                }
                var product = release.Product;
                ProductLifecycleAdapterFactory.ValidateProduct(product);
                // A release with an installation migration must declare a minimum updater of
                // 0.4.06 or later, and a process plugin one of 0.2.57 or later.
                if (product.InstallationMigration != null &&
                    PlatformUpdatePolicy.CompareVersion(release.MinimumUpdaterVersion, "0.4.06") < 0)
                    throw new InvalidDataException("应用转插件发布未声明所需的平台迁移版本。");
                if (product.IsProcessPlugin &&
                    PlatformUpdatePolicy.CompareVersion(release.MinimumUpdaterVersion, "0.2.57") < 0)
                    throw new InvalidDataException("进程插件发布未声明所需的平台最低版本。");
                // Copies release-level fields onto the product object that the catalog returns.
                product.ReleaseId = target.Value;
                product.DataCompatibilityEpoch = release.DataCompatibilityEpoch;
                product.LegacyCompatibleVersions = release.LegacyCompatibleVersions;
                // Cleared first, so a value carried in the payload never survives unless a
                // mandatory minimum sets it.
                product.MinimumAllowedVersion = "";
                if (mandatoryVersions.TryGetValue(target.Key, out var minimumAllowed))
                {
                    // The minimum must parse and may not exceed the offered version. For example,
                    // minimum 2.1.0 against target 2.0.5 is rejected, while 2.0.5 or lower passes.
                    if (!Version.TryParse(minimumAllowed, out _) || PlatformUpdatePolicy.CompareVersion(product.Version, minimumAllowed!) < 0)
                        throw new InvalidDataException("强制更新最低可运行版本无效或高于当前产品目标。");
                    product.MinimumAllowedVersion = minimumAllowed!;
                }
                foreach (var route in product.Routes)
                {
                    // Every route needs at least one component, and all its components must have
                    // archive type "content-v1".
                    if (route.Components == null || route.Components.Count == 0 ||
                        route.Components.Any(component => component.ArchiveType != "content-v1"))
                        throw new InvalidDataException("新发布记录必须使用完整内容对象，不允许空路线或整包回退。");
                    ContentDownloadPlan.Validate(route);
                    // For example, a stable target chosen on the preview channel gets "stable" on
                    // each route.
                    route.Channel = audienceByProduct[target.Key];
                }
                catalog.Products.Add(product);
            }
            return catalog;

            // Builds one audience's targets. The base is the best System-less compatibility
            // profile, or the configured map if there is none; System profiles matching this
            // machine and updater are laid over it.
            Dictionary<string, string> EffectiveTargets(string audience, Dictionary<string, string> original)
            {
                // SelectCompatibilityProfile also validates the whole profile list, which is what
                // lets Version.Parse below run on MinimumUpdaterVersion without further checks.
                var result = new Dictionary<string, string>(SelectCompatibilityProfile(audience)?.Targets ?? original, StringComparer.Ordinal);
                if (ProductCompatibilityTargets == null ||
                    !ProductCompatibilityTargets.TryGetValue(audience, out var profiles))
                    return result;
                // Architecture defaults to the operating system's here, whereas
                // SelectPlatformUpdate defaults to the process architecture.
                var system = new PlatformSystemProfile
                {
                    WindowsVersion = windowsVersion!,
                    Architecture = processArchitecture ?? PlatformArchitecture.OperatingSystemArchitecture
                };
                // Sorted by ascending MinimumUpdaterVersion, so a profile needing a newer updater
                // overwrites the same product set by an older one.
                foreach (var profile in profiles.Where(item => item.System != null &&
                    PlatformUpdatePolicy.CompareVersion(currentUpdaterVersion, item.MinimumUpdaterVersion) >= 0 &&
                    item.System!.Matches(system)).OrderBy(item => Version.Parse(item.MinimumUpdaterVersion)))
                {
                    foreach (var selected in profile.Targets)
                    {
                        // Each overlay target must resolve to a matching release this updater can
                        // install and that has a route for this system, or the policy is rejected.
                        if (!releases.TryGetValue(selected.Value, out var release) || release.Product == null ||
                            release.Product.ProductKey != selected.Key ||
                            PlatformUpdatePolicy.CompareVersion(currentUpdaterVersion, release.MinimumUpdaterVersion) < 0 ||
                            ProductRoutePolicy.Select(release.Product!.Routes, system) == null)
                            throw new InvalidDataException("系统兼容目标缺少匹配的完整产品路线。");
                        result[selected.Key] = selected.Value;
                    }
                }
                return result;
            }

            // Verifies the hash and requires an enabled record with a parsable version; failures
            // throw, so it never returns null. SingleOrDefault also throws when two records share
            // the id.
            PlatformUpdateRelease? LoadPlatformReleaseById(string id)
            {
                var immutable = PlatformReleases.SingleOrDefault(item => item.ReleaseId == id) ??
                    throw new InvalidDataException("平台更新目标不存在。");
                using var sha = SHA256.Create();
                if (BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(immutable.Payload))).Replace("-", "").ToLowerInvariant() != immutable.ReleaseId)
                    throw new InvalidDataException("平台更新发布记录哈希错误。");
                var release = serializer.Deserialize<PlatformUpdateRelease>(immutable.Payload);
                if (release == null || !release.Enabled || !Version.TryParse(release.Version, out _))
                    throw new InvalidDataException("平台更新发布记录无效。");
                return release;
            }

            // Returns the platform update for one audience, matching this machine's architecture
            // and Windows version, or null.
            PlatformUpdateRelease? SelectPlatformUpdate(string audience)
            {
                var selectedArchitecture = processArchitecture ?? PlatformArchitecture.ProcessArchitecture;
                var windows = windowsVersion ?? WindowsCompatibility.CurrentWindowsVersion;
                if (PlatformCompatibilityTargets != null && PlatformCompatibilityTargets.TryGetValue(audience, out var compatible))
                {
                    // A null list, more than 32 ids, or a duplicate id rejects the policy.
                    if (compatible == null || compatible.Count > 32 || compatible.Distinct(StringComparer.Ordinal).Count() != compatible.Count)
                        throw new InvalidDataException("平台兼容更新目标重复或超出数量限制。");
                    // Every listed id is loaded and checked, even those for other architectures.
                    // Among the matches the highest version wins, then the highest
                    // ReleaseSequence.
                    return compatible.Select(LoadPlatformReleaseById)
                        .Where(item => PlatformArchitecture.PackageArchitecture(item!.Architecture) == selectedArchitecture &&
                            PlatformUpdatePolicy.IsWindowsCompatible(item!, windows))
                        .OrderByDescending(item => Version.Parse(item!.Version))
                        .ThenByDescending(item => item!.ReleaseSequence)
                        .FirstOrDefault();
                }
                // Architecture keys are compared case-insensitively.
                var byArchitecture = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (PlatformTargets.TryGetValue(audience, out var legacyId) && !string.IsNullOrWhiteSpace(legacyId))
                {
                    if (PlatformArchitecture.PackageArchitecture(LoadPlatformReleaseById(legacyId!)?.Architecture) != "x64")
                        throw new InvalidDataException("旧平台更新目标只能引用 x64 安装包。");
                    byArchitecture.Add("x64", legacyId!);
                }
                if (PlatformArchitectureTargets != null && PlatformArchitectureTargets.TryGetValue(audience, out var architectureTargets))
                {
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var pair in architectureTargets)
                    {
                        if ((pair.Key != "x86" && pair.Key != "x64") || !seen.Add(pair.Key) ||
                            PlatformArchitecture.PackageArchitecture(LoadPlatformReleaseById(pair.Value)?.Architecture) != pair.Key)
                            throw new InvalidDataException("平台更新架构目标无效或与安装包不一致。");
                        // Repeating the legacy x64 id is allowed; a different id for x64 rejects
                        // the policy.
                        if (byArchitecture.TryGetValue(pair.Key, out var existingId) && existingId != pair.Value)
                            throw new InvalidDataException("同一频道的平台更新架构目标重复或冲突。");
                        byArchitecture[pair.Key] = pair.Value;
                    }
                }
                var release = byArchitecture.TryGetValue(selectedArchitecture, out var selectedId) ? LoadPlatformReleaseById(selectedId) : null;
                // A release for this architecture that does not suit this Windows version yields
                // no update rather than an error.
                if (release == null || !PlatformUpdatePolicy.IsWindowsCompatible(release, windows!)) return null;
                return release;
            }

            // Merges one audience's mandatory product minimums into mandatoryVersions; it is
            // called for stable first, then for the channel.
            void LoadMandatoryVersions(string audience)
            {
                var own = new Dictionary<string, string>(StringComparer.Ordinal);
                var disabled = new HashSet<string>(StringComparer.Ordinal);

                // Collects the highest minimum per product from one map, while blank values only
                // mark the product disabled.
                void LoadConfigured(Dictionary<string, string>? configured)
                {
                    if (configured == null) return;
                    foreach (var pair in configured)
                    {
                        if (string.IsNullOrWhiteSpace(pair.Value)) disabled.Add(pair.Key);
                        else
                        {
                            if (!Version.TryParse(pair.Value, out _))
                                throw new InvalidDataException("强制更新最低版本无效。");
                            // For example, 1.2 followed by 1.4 for the same product keeps 1.4,
                            // across both the audience map and its profile map.
                            if (!own.TryGetValue(pair.Key, out var existing) ||
                                PlatformUpdatePolicy.CompareVersion(pair.Value, existing) > 0)
                                own[pair.Key] = pair.Value.Trim();
                        }
                    }
                }

                if (MandatoryProductVersions != null && MandatoryProductVersions.TryGetValue(audience, out var audienceItems))
                    LoadConfigured(audienceItems);

                // The base compatibility profile's minimums join those of the audience map, with
                // the higher value winning.
                var compatible = SelectCompatibilityProfile(audience);
                LoadConfigured(compatible?.MandatoryProductVersions);

                // 测试通道应真实观察“当前产品发布”更新；仍保留停止测试通道强制包含 stable 基线的语义。
                if (audience == "test")
                    foreach (var productKey in disabled.Where(key => !own.ContainsKey(key))) mandatoryVersions.Remove(productKey);

                // 仅属于 stable 的强制要求同样适用于 test 和 preview；禁用记录会移除基线，
                // 因此不能在加载前无条件复制基线，否则强制更新会作为级联更新永久残留在测试通道。
                // 同一受众内，更严格的兼容条件覆盖更早的基础条件。
                foreach (var pair in own)
                {
                    // On preview, an equal or higher stable minimum is kept. On stable and test
                    // the audience's value replaces it even when lower, and test has already
                    // dropped stable minimums for products it blanked without setting its own.
                    // Example: stable 2.0 and test 1.5 give 1.5 on test but 2.0 on preview.
                    if (audience == "preview" && mandatoryVersions.TryGetValue(pair.Key, out var existing) &&
                        PlatformUpdatePolicy.CompareVersion(existing, pair.Value) >= 0) continue;
                    mandatoryVersions[pair.Key] = pair.Value;
                }
            }

            // Returns the System-less profile with the highest MinimumUpdaterVersion that the
            // current updater meets, or null. It first rejects a null list, more than 16 profiles
            // or an unparsable minimum, and runs ValidateSystem on each profile.
            ProductCompatibilityTarget? SelectCompatibilityProfile(string audience)
            {
                if (ProductCompatibilityTargets == null || !ProductCompatibilityTargets.TryGetValue(audience, out var profiles)) return null;
                if (profiles == null || profiles.Count > 16 || profiles.Any(profile => !Version.TryParse(profile.MinimumUpdaterVersion, out _)))
                    throw new InvalidDataException("产品兼容更新目标无效。");
                foreach (var profile in profiles) profile.ValidateSystem();
                return profiles.Where(profile => profile.System == null &&
                    PlatformUpdatePolicy.CompareVersion(currentUpdaterVersion, profile.MinimumUpdaterVersion) >= 0)
                    .OrderByDescending(profile => Version.Parse(profile.MinimumUpdaterVersion))
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Resolves a release id to its product, requiring a matching key and a parsable version;
        /// only the target tie-break uses it.
        /// </summary>
        private static SoftwareProduct GetTargetProduct(Dictionary<string, ReleaseDefinition> releases, string productKey, string releaseId)
        {
            if (!releases.TryGetValue(releaseId, out var definition) ||
                definition?.Product == null || definition.Product.ProductKey != productKey ||
                !Version.TryParse(definition.Product.Version, out _))
                throw new InvalidDataException("发布目标未引用匹配的有效产品版本。");
            return definition.Product;
        }

        /// <summary>
        /// Checks in order that the data epoch has a registered lifecycle adapter, then the
        /// adapter's own transition check when the factory says transitions execute, then
        /// ProductTransitionPolicy. The first non-null message becomes the exception text.
        /// </summary>
        public static void ValidateTransition(SoftwareProduct product, PlatformProductState? installed)
        {
            if (!string.IsNullOrWhiteSpace(product.DataCompatibilityEpoch) &&
                !ProductLifecycleAdapterFactory.SupportsDataEpoch(product.ProductKey, product.DataCompatibilityEpoch!))
                throw new InvalidDataException(product.Name + " 的数据修订边界未登记对应的生命周期适配器。");
            var legacy = ProductLifecycleAdapterFactory.TransitionExecutes(product)
                ? ProductLifecycleAdapterFactory.Create(product.LifecycleAdapter).ValidateTransition(product, installed)
                : null;
            if (legacy != null) throw new InvalidDataException(legacy);
            var current = ProductTransitionPolicy.Validate(product, installed);
            if (current != null) throw new InvalidDataException(current);
        }
    }
}
