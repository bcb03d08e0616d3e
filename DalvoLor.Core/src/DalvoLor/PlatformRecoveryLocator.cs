/*
 * Finds existing installations of the platform and checks each one strictly before any recovery
 * uses it. Candidate directories come from uninstall registry entries in both hives and views,
 * plus the fixed per-user and Program Files locations. Inspect runs a fixed sequence of checks on
 * each directory: scope rules, link rejection, hashing the program files, verifying a signed
 * manifest against an embedded public key or matching a historical hash table, then deriving one
 * version and one architecture. It throws on any rejection. Locate keeps the candidates that pass,
 * and ValidateRecovery re-inspects a chosen root and hands the result to ValidateObserved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace DalvoLor
{
    /// <summary>
    /// Resolves and strictly validates the existing platform installation.
    /// </summary>
    public static partial class PlatformRecoveryLocator
    {
        /// <summary>
        /// Read under both the CurrentUser and LocalMachine hives by ReadRegistrations.
        /// </summary>
        public const string RegistrationKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{BFE9E5E5-785E-46B0-A24F-634C9472A6A2}_is1";
        /// <summary>
        /// Read only under LocalMachine; registrations found here get LegacyOnlineTest set.
        /// </summary>
        public const string LegacyOnlineTestRegistrationKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{D9912C48-11C8-42F1-A883-9954A953B8E5}_is1";
        /// <summary>
        /// Inspect hashes these four names; an installation counts as complete only when all four
        /// are present and trusted. HasInstallationEvidence also probes for them.
        /// </summary>
        internal static readonly string[] ProgramFiles = { "DalvoLor.exe", "DalvoLor.Core.dll", "DalvoLorLauncher.exe", "DalvoLorMaintenance.exe" };

        /// <summary>
        /// One candidate root taken from a registry value. Scope is "user" for CurrentUser entries
        /// and "machine" for LocalMachine entries.
        /// </summary>
        internal sealed class Registration
        {
            internal string Root = "";
            internal string Scope = "";
            internal bool LegacyOnlineTest;
        }

        /// <summary>
        /// Target type for JavaScriptSerializer when reading organizer-host.json; the lowercase
        /// property names are the JSON keys. ReadSignedFiles fixes the values it accepts.
        /// </summary>
        internal sealed class Host
        {
            public int version { get; set; }
            public int protocol { get; set; }
            public long generation { get; set; }
            public string productKey { get; set; } = "";
            public string channel { get; set; } = "";
            public List<Client> clients { get; set; } = new List<Client>();
        }

        /// <summary>
        /// A manifest entry whose files map pairs a bare file name with a 64-digit hex SHA-256.
        /// </summary>
        internal sealed class Client
        {
            public string role { get; set; } = "";
            public string productKey { get; set; } = "";
            public string executable { get; set; } = "";
            public Dictionary<string, string> files { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// Gathers the live registry, folder and key inputs; the internal overload takes the same
        /// inputs as parameters.
        /// </summary>
        public static IReadOnlyList<PlatformRecoveryInstallation> Locate()
        {
            return Locate(ReadRegistrations(), UserRoot(), MachineRoots(), ReadAuthority());
        }

        /// <summary>
        /// Inspects one root against the live environment and throws if the root is rejected.
        /// </summary>
        public static PlatformRecoveryInstallation Inspect(string root, string scope)
        {
            return Inspect(root, scope, ReadRegistrations(), UserRoot(), MachineRoots(), ReadAuthority());
        }

        /// <summary>Returns true only for the registered preserved legacy test identity.</summary>
        public static bool IsPreservedLegacyOnlineTest(string root)
        {
            // The marker check runs first, so Inspect only runs when the marker exists. Inspect
            // always runs with machine scope here. Any of the listed failures yields false instead
            // of propagating.
            try
            {
                return File.Exists(Path.Combine(root, "local-verification.identity")) && Inspect(root, "machine").PreserveLegacyOnlineTestIdentity;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is CryptographicException || ex is BadImageFormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs a full inspection at call time and passes that result, together with the caller's
        /// earlier observations, to ValidateObserved.
        /// </summary>
        public static PlatformRecoveryInstallation ValidateRecovery(string root, string scope, string observedVersion, string architecture, string snapshotSha256, string candidateVersion)
        {
            return ValidateObserved(Inspect(root, scope), observedVersion, architecture, snapshotSha256, candidateVersion);
        }

        /// <summary>
        /// Same as the public overload, but uses the supplied registrations, roots and key instead
        /// of reading the environment.
        /// </summary>
        internal static PlatformRecoveryInstallation ValidateRecovery(string root, string scope, string observedVersion, string architecture, string snapshotSha256, string candidateVersion, IEnumerable<Registration> registrations, string userRoot, IEnumerable<string> machineRoots, byte[] authority)
        {
            return ValidateObserved(Inspect(root, scope, registrations, userRoot, machineRoots, authority), observedVersion, architecture, snapshotSha256, candidateVersion);
        }

        internal static IReadOnlyList<PlatformRecoveryInstallation> Locate(IEnumerable<Registration> registrations, string userRoot, IEnumerable<string> machineRoots, byte[] authority)
        {
            // Materialized once, so every Inspect call in the loop sees the same registrations and
            // machine roots.
            var records = registrations.ToArray();
            var machines = machineRoots.ToArray();
            // Candidates are every registered root, then the fixed user root, then each fixed
            // machine root. A registered root that is also a fixed location therefore appears
            // twice.
            var candidates = records.Concat(new[] { new Registration { Root = userRoot, Scope = "user" } })
                .Concat(machines.Select(root => new Registration { Root = root, Scope = "machine" }));
            var found = new List<PlatformRecoveryInstallation>();
            Exception sourceFailure = null;
            foreach (var item in candidates)
            {
                try
                {
                    var inspected = Inspect(item.Root, item.Scope, records, userRoot, machines, authority);
                    // Deduplicates by path, ignoring case and trailing separators, and by scope;
                    // the first accepted inspection is kept.
                    if (!found.Any(row => Same(row.Root, inspected.Root) && row.Scope == inspected.Scope)) found.Add(inspected);
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is CryptographicException || ex is BadImageFormatException)
                {
                    // A rejected candidate is skipped. Its exception is remembered, with the last
                    // one winning, only if the directory holds some platform file. An absent fixed
                    // location therefore stays silent.
                    if (HasInstallationEvidence(item.Root)) sourceFailure = ex;
                }
            }
            // Throws only when nothing passed and some failing directory had platform files. If
            // one candidate passes, every other failure is dropped.
            if (found.Count == 0 && sourceFailure != null)
            {
                throw new InvalidDataException("发现原平台文件但暂时无法核验，已保留原目录和数据。请使用官方完整安装包修复。", sourceFailure);
            }
            // User installations come first, then machine ones, each group ordered by root
            // ignoring case.
            return found.OrderBy(item => item.Scope == "user" ? 0 : 1).ThenBy(item => item.Root, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Returns true if any program, manifest or identity file exists under root. An exception
        /// while probing also counts as evidence, so Locate reports the failure instead of hiding
        /// it.
        /// </summary>
        static bool HasInstallationEvidence(string root)
        {
            try
            {
                return ProgramFiles.Concat(new[] { "organizer-host.json", "organizer-host.json.sig", "current-user-install.identity", "online-test.identity", "local-verification.identity" }).Any(name => File.Exists(Path.Combine(root, name)));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException)
            {
                return true;
            }
        }

        /// <summary>
        /// Checks run from cheapest to costliest: path and scope rules before disk access, then
        /// links and file hashes, the manifest, trust, version and architecture. The method either
        /// returns an accepted installation or throws. It recurses at most one level, because the
        /// recursive call is for a registered root and skips the duplicate branch.
        /// </summary>
        internal static PlatformRecoveryInstallation Inspect(string root, string scope, IEnumerable<Registration> registrations, string userRoot, IEnumerable<string> machineRoots, byte[] authority)
        {
            // After this line, root is a full drive-rooted path without a trailing separator and
            // without reparse points, or the method has already thrown.
            root = Normalize(root);
            if (scope != "user" && scope != "machine") throw new InvalidDataException("恢复安装范围无效。");
            var records = registrations.ToArray();
            bool isUser = Same(root, userRoot);
            bool isMachine = machineRoots.Any(value => Same(root, value));
            // SafeSame makes a malformed registry path simply not match, instead of aborting the
            // inspection.
            bool registered = records.Any(record => record.Scope == scope && SafeSame(record.Root, root));
            // A directory must keep the scope it was installed with. A registration under the
            // other scope, or the other scope's fixed location, rejects the root.
            if (records.Any(record => record.Scope != scope && SafeSame(record.Root, root)) || (scope == "machine" && isUser) || (scope == "user" && isMachine))
            {
                throw new InvalidDataException("恢复必须保留原安装范围，不能改写其他用户或独立软件安装。");
            }
            // Only registered roots or the scope's own fixed location are accepted.
            if (!registered && !(scope == "user" ? isUser : isMachine)) throw new InvalidDataException("此目录不是已登记的平台或官方固定安装位置。");
            if (!registered)
            {
                // An unregistered fixed location is refused if any differently located
                // registration of the same scope inspects as valid. Registrations that fail
                // inspection are ignored.
                foreach (var duplicate in records.Where(record => record.Scope == scope && !SafeSame(record.Root, root)))
                {
                    bool valid = false; try { Inspect(duplicate.Root, scope, records, userRoot, machineRoots, authority); valid = true; } catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is CryptographicException || ex is BadImageFormatException) { }
                    if (valid) throw new InvalidDataException("同一安装范围已有其他有效平台，请选择其登记的原目录恢复。");
                }
            }
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("未找到可识别的原平台组件。");

            // local-verification.identity marks a legacy test instance. It is accepted only on a
            // machine registration from the legacy key for which MatchingMarkerOrigins returns at
            // least one origin.
            bool legacy = File.Exists(Path.Combine(root, "local-verification.identity"));
            string[][] legacyOrigins = legacy ? PlatformLegacyOnlineTestIdentity.MatchingMarkerOrigins(root) : new string[0][];
            bool legacyRegistered = scope == "machine" && records.Any(record => record.LegacyOnlineTest && record.Scope == scope && SafeSame(record.Root, root));
            if (legacy && (!legacyRegistered || legacyOrigins.Length == 0)) throw new InvalidDataException("LOCAL 验证实例保持隔离，不能覆盖为正式平台。");
            // Holds only the program files that exist, as lowercase hex digests with
            // case-insensitive keys.
            var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in ProgramFiles)
            {
                // NoLinks runs before the existence check, so a link anywhere on the path is
                // rejected even when the file is absent.
                string path = Path.Combine(root, name); NoLinks(path);
                if (File.Exists(path))
                {
                    // A program file carrying the standalone marker property belongs to a
                    // different host and rejects the whole directory.
                    if (HasStandaloneIdentity(path)) throw new InvalidDataException("此组件属于独立软件宿主，不能接管为公共平台。");
                    hashes[name] = HashFile(path);
                }
            }
            if (hashes.Count == 0) throw new InvalidDataException("未找到可核验的平台组件，原状态和数据保持不变。");
            // Link checks run before ReadSignedFiles opens either file.
            string organizerPath = Path.Combine(root, "organizer-host.json"), signaturePath = organizerPath + ".sig"; NoLinks(organizerPath); NoLinks(signaturePath);
            Dictionary<string, string> signed = null;
            bool invalidManifest = false;
            // signed is null when both manifest files are absent, or when reading fails, which
            // also sets invalidManifest. Rerunning NoLinks in the handler lets a link rejection
            // escape instead of being absorbed as a bad manifest.
            try { signed = ReadSignedFiles(root, authority); }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is CryptographicException || ex is ArgumentException || ex is InvalidOperationException) { NoLinks(organizerPath); NoLinks(signaturePath); invalidManifest = true; }
            bool legacyProgramsAuthentic = legacy && legacyRegistered && PlatformLegacyOnlineTestIdentity.HasAuthenticPrograms(legacyOrigins, hashes, signed);
            if (legacy && !legacyProgramsAuthentic) throw new CryptographicException("旧线上测试标记未匹配已发布原件或当前验签组件，原安装保持不变。");
            // A file is trusted if its digest equals the signed manifest entry or matches a
            // historical entry.
            var trusted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var historicalMatches = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in hashes)
            {
                string expected;
                if (signed != null && signed.TryGetValue(pair.Key, out expected) && pair.Value == expected) trusted.Add(pair.Key);
                // Historical entries are name|sha256|version|architecture. Only four-part lines
                // with the same name and digest match, and the highest version among them is kept.
                var matches = PlatformRecoveryHistoricalFiles.Entries.Select(line => line.Split('|')).Where(parts => parts.Length == 4 && parts[0] == pair.Key && parts[1] == pair.Value).ToArray();
                if (matches.Length > 0) { trusted.Add(pair.Key); historicalMatches[pair.Key] = matches.OrderByDescending(parts => Version.Parse(parts[2])).First(); }
            }
            // At least one existing program file must be trusted before anything else is derived.
            if (trusted.Count == 0) throw new CryptographicException("存活组件未匹配平台签名或已核对的历史原件，未开始恢复。");
            bool legacyMarker = File.Exists(Path.Combine(root, "online-test.identity"));
            // A registration from the legacy key requires online-test.identity to exist.
            if (records.Any(record => record.LegacyOnlineTest && record.Scope == scope && SafeSame(record.Root, root)) && !legacyMarker)
                throw new InvalidDataException("旧测试登记缺少对应安装标记，原安装保持不变。");
            bool legacyHistoricalReinstall = historicalMatches.Count > 0 && records.Any(record => record.LegacyOnlineTest && record.Scope == "machine" && scope == "machine" && SafeSame(record.Root, root));
            // When the test marker exists without a historical match under a legacy machine
            // registration, at least one file must match the signed manifest.
            if (legacyMarker && !legacyHistoricalReinstall && (signed == null || !hashes.Any(pair => signed.TryGetValue(pair.Key, out string expected) && pair.Value == expected)))
                throw new CryptographicException("旧测试安装缺少与存活组件匹配的平台签名身份，原安装保持不变。");

            Version version = new Version(0, 0, 0, 0);
            var architectures = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pair in hashes)
            {
                Version detected = null;
                // A Win32Exception from reading version info is swallowed only for untrusted
                // files; for a trusted file it propagates.
                try { if (Version.TryParse(FileVersionInfo.GetVersionInfo(Path.Combine(root, pair.Key)).FileVersion, out Version parsed)) detected = parsed; }
                catch (Win32Exception) when (!trusted.Contains(pair.Key)) { }
                // A historical match overrides the file's own version resource.
                if (historicalMatches.TryGetValue(pair.Key, out string[] history)) detected = Version.Parse(history[2]);
                if (detected != null && detected > version) version = detected;
                // Only trusted files vote on architecture. An .exe always votes with its PE
                // machine. A DLL votes directly only when x64; otherwise it falls back to its
                // historical entry's architecture, if any.
                if (trusted.Contains(pair.Key))
                {
                    string executableArchitecture = ReadArchitecture(Path.Combine(root, pair.Key));
                    if (pair.Key.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || executableArchitecture == "x64") architectures.Add(executableArchitecture);
                    else if (historicalMatches.TryGetValue(pair.Key, out history)) architectures.Add(history[3]);
                }
            }
            // Unrecognized headers yield "", which casts no vote. For example, a trusted x64 exe
            // plus a DLL with x64 history gives {x64}, while an x86 exe plus an x64 exe gives two
            // entries and is rejected.
            architectures.Remove("");
            if (version == new Version(0, 0, 0, 0) || architectures.Count != 1) throw new InvalidDataException("无法唯一确认原平台版本或架构，原组件未变。");
            string architecture = architectures.Single();
            // Marks repair when the manifest was unreadable, any program file is missing or
            // untrusted, or a present manifest disagrees with any of the four files. For example,
            // three present files that all match the manifest still give 3 != 4, so the result is
            // true.
            bool partialOrPatched = invalidManifest || hashes.Count != ProgramFiles.Length || hashes.Keys.Any(name => !trusted.Contains(name)) ||
                (signed != null && ProgramFiles.Any(name => !hashes.TryGetValue(name, out string observed) || !signed.TryGetValue(name, out string expected) || observed != expected));
            string identity = Path.Combine(root, "current-user-install.identity");
            if (scope == "user")
            {
                // The size limit is checked before reading. The content must trim to exactly
                // current-user-v1, otherwise a user installation needs repair.
                bool exactIdentity = File.Exists(identity) && new FileInfo(identity).Length <= 128 && File.ReadAllText(identity).Trim() == "current-user-v1";
                if (!exactIdentity) partialOrPatched = true;
            }
            var result = new PlatformRecoveryInstallation
            {
                Root = root,
                Scope = scope,
                Version = VersionText(version),
                Architecture = architecture,
                NeedsRepair = partialOrPatched || !registered || legacyMarker,
                LegacyOnlineTest = legacyMarker,
                PreserveLegacyOnlineTestIdentity = legacyProgramsAuthentic,
                RegistrationMissing = !registered
            };
            // The snapshot is derived from the accepted root, scope, version, architecture and
            // manifest state.
            result.SnapshotSha256 = PlatformRecoverySnapshot.Compute(root, scope, result.Version, architecture, invalidManifest);
            return result;
        }

        /// <summary>
        /// Returns null only when both the manifest and the signature are absent. If only one
        /// exists, ReadBounded fails to open the other and the exception reaches the caller.
        /// </summary>
        internal static Dictionary<string, string> ReadSignedFiles(string root, byte[] authority)
        {
            string organizerPath = Path.Combine(root, "organizer-host.json"), signaturePath = organizerPath + ".sig";
            if (!File.Exists(organizerPath) && !File.Exists(signaturePath)) return null;
            NoLinks(organizerPath); NoLinks(signaturePath);
            // The size limits are 1 MiB for the manifest and 4096 bytes for the signature.
            var source = ReadBounded(organizerPath, 1048576);
            var signature = ReadBounded(signaturePath, 4096);
            // The embedded authority is imported as a CNG generic public key blob.
            using (var key = CngKey.Import(authority, CngKeyBlobFormat.GenericPublicBlob))
            using (var rsa = new RSACng(key))
            {
                // The signature length must equal the key size in bytes, for example 256 for a
                // 2048-bit key. It is then checked as RSA PKCS#1 v1.5 over SHA-256 of the raw
                // manifest bytes, before any JSON is parsed.
                if (signature.Length != rsa.KeySize / 8 || !rsa.VerifyData(source, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new CryptographicException("原平台组件清单签名无效，原安装保持不变。");
                // The strict UTF-8 decoder throws on invalid byte sequences instead of
                // substituting characters.
                var host = new JavaScriptSerializer { MaxJsonLength = 1048576 }.Deserialize<Host>(new UTF8Encoding(false, true).GetString(source));
                // Accepts only version 2, protocol 2, a positive generation, the platform product
                // key, a known channel, and 1 to 64 non-null clients.
                if (host == null || host.version != 2 || host.protocol != 2 || host.generation < 1 || host.productKey != "platform" || !new[] { "stable", "preview", "test" }.Contains(host.channel) ||
                    host.clients == null || host.clients.Count < 1 || host.clients.Count > 64 || host.clients.Any(client => client == null)) throw new InvalidDataException("原平台签名身份无效。");
                // Exactly one client may have the platform role and product key, and its file list
                // must name both core files.
                var clients = host.clients.Where(client => client.role == "platform" && client.productKey == "platform").ToArray();
                if (clients.Length != 1 || clients[0].executable != "DalvoLor.exe" || clients[0].files == null || clients[0].files.Count < 2 || clients[0].files.Count > 64 || !clients[0].files.ContainsKey("DalvoLor.exe") || !clients[0].files.ContainsKey("DalvoLor.Core.dll"))
                    throw new InvalidDataException("原平台签名入口不完整。");
                // Each key must be a bare file name and each value 64 hex digits.
                foreach (var pair in clients[0].files) { FileName(pair.Key); if (!Digest(pair.Value)) throw new InvalidDataException("原平台签名组件哈希无效。"); }
                // Values are lowercased to match HashFile's lowercase output; keys are compared
                // ignoring case.
                return clients[0].files.ToDictionary(pair => pair.Key, pair => pair.Value.ToLowerInvariant(), StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Reads both registry views in both hives. A 32-bit OS skips the 64-bit view. The legacy
        /// key is read only under LocalMachine.
        /// </summary>
        static Registration[] ReadRegistrations()
        {
            var results = new List<Registration>();
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                if (!Environment.Is64BitOperatingSystem && view == RegistryView.Registry64) continue;
                using (var root = RegistryKey.OpenBaseKey(hive, view))
                {
                    foreach (string key in hive == RegistryHive.LocalMachine ? new[] { RegistrationKey, LegacyOnlineTestRegistrationKey } : new[] { RegistrationKey })
                    using (var value = root.OpenSubKey(key))
                    {
                        // A missing key yields empty strings, which RegistrationRoots ignores. The
                        // same root seen in several views is kept repeatedly, and Locate
                        // deduplicates later.
                        foreach (string path in RegistrationRoots(Convert.ToString(value?.GetValue("InstallLocation")) ?? "", Convert.ToString(value?.GetValue("DisplayIcon")) ?? "", Convert.ToString(value?.GetValue("UninstallString")) ?? ""))
                            results.Add(new Registration { Root = path, Scope = hive == RegistryHive.CurrentUser ? "user" : "machine", LegacyOnlineTest = key == LegacyOnlineTestRegistrationKey });
                    }
                }
            }
            return results.ToArray();
        }

        /// <summary>
        /// Collects up to three candidate directories from one uninstall entry. Values that fail
        /// Normalize are dropped silently, and duplicates ignoring case are removed.
        /// </summary>
        internal static string[] RegistrationRoots(string installLocation, string displayIcon, string uninstallString)
        {
            var roots = new List<string>();
            void Accept(string value) { if (string.IsNullOrWhiteSpace(value)) return; try { roots.Add(Normalize(value)); } catch (Exception ex) when (ex is ArgumentException || ex is InvalidDataException || ex is IOException || ex is UnauthorizedAccessException) { } }
            Accept(installLocation.Trim().Trim('"'));
            void AcceptPath(string command, string fileNamePattern)
            {
                // The path must be drive-rooted and end in the given file name, either quoted or
                // followed by end, whitespace or a comma. A comma covers icon indexes such as
                // "C:\x\DalvoLor.exe,0".
                var match = Regex.Match(command.Trim(), "^(?:\"(?<path>[A-Za-z]:[\\\\/].*[\\\\/]" + fileNamePattern + ")\"|(?<path>[A-Za-z]:[\\\\/].*[\\\\/]" + fileNamePattern + "))(?=$|[\\s,])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                // Only the directory of the matched executable becomes a root.
                if (match.Success) Accept(Path.GetDirectoryName(match.Groups["path"].Value));
            }
            AcceptPath(displayIcon, @"DalvoLor\.exe");
            AcceptPath(uninstallString, @"unins[0-9]+\.exe");
            return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        /// <summary>
        /// The fixed per-user location is LocalApplicationData\Programs\DalvoLor.
        /// </summary>
        static string UserRoot() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DalvoLor");
        static string[] MachineRoots()
        {
            // ProgramW6432 supplies the 64-bit Program Files folder when it differs from the
            // folder reported to the process. Empty values are skipped and duplicates removed
            // ignoring case.
            return new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetEnvironmentVariable("ProgramW6432") ?? "" }.Where(root => root.Length > 0).Select(root => Path.Combine(root, "DalvoLor")).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        static byte[] ReadAuthority()
        {
            // Tries the primary key resource, then the fallback, and throws if neither is
            // embedded.
            using (Stream stream = typeof(PlatformRecoveryLocator).Assembly.GetManifestResourceStream("DalvoLor.PlatformRecovery.authority.blob") ?? typeof(PlatformRecoveryLocator).Assembly.GetManifestResourceStream("DalvoLor.StandaloneLocalAuthority.blob") ?? throw new CryptographicException("缺少平台恢复身份公钥。"))
            using (var output = new MemoryStream()) { stream.CopyTo(output); return output.ToArray(); }
        }
        internal static string Normalize(string root)
        {
            // Accepts only drive-rooted paths of the form X:\ or X:/. UNC paths, quotes and
            // control characters are rejected.
            if (string.IsNullOrWhiteSpace(root) || root.Length < 3 || root[1] != ':' || (root[2] != '\\' && root[2] != '/') || !Path.IsPathRooted(root) || root.StartsWith(@"\\", StringComparison.Ordinal) || root.IndexOf('"') >= 0 || root.Any(char.IsControl)) throw new InvalidDataException("平台恢复路径无效。");
            string full = Path.GetFullPath(root).TrimEnd('\\', '/'), standalone = Path.Combine(UserRoot(), "Standalone");
            // A trimmed length of 3 or less rejects drive roots such as C:\, which trims to C:.
            // The Standalone folder under the user root and everything below it are excluded.
            if (full.Length <= 3 || Same(full, standalone) || full.StartsWith(standalone + "\\", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("此目录不能作为公共平台恢复目标。");
            // Any protected folder itself is refused, but descendants are refused only under the
            // Windows and System folders, so C:\Program Files\DalvoLor passes.
            foreach (string protectedRoot in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.System), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }.Where(value => value.Length > 0))
                if (Same(full, protectedRoot) || (full.StartsWith(protectedRoot.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) && (protectedRoot == Environment.GetFolderPath(Environment.SpecialFolder.Windows) || protectedRoot == Environment.GetFolderPath(Environment.SpecialFolder.System)))) throw new InvalidDataException("系统目录不能作为平台恢复目标。");
            // Link rejection runs last, on the full path.
            NoLinks(full); return full;
        }
        /// <summary>
        /// Only left is normalized; right is expected to be a normalized root already. A left value
        /// that cannot be normalized returns false.
        /// </summary>
        static bool SafeSame(string left, string right) { try { return Same(Normalize(left), right); } catch (Exception ex) when (ex is ArgumentException || ex is InvalidDataException || ex is IOException) { return false; } }
        /// <summary>
        /// Compares full paths ignoring case and trailing separators; a blank side is never equal.
        /// </summary>
        internal static bool Same(string left, string right) => !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && string.Equals(Path.GetFullPath(left).TrimEnd('\\', '/'), Path.GetFullPath(right).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        internal static void NoLinks(string path)
        {
            // Walks from the full path up to the drive root. Components that do not exist are
            // skipped, and any existing reparse point throws.
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("平台恢复路径不能经过目录链接。");
        }
        /// <summary>
        /// Rejects anything that is not a single plain file name, including "." and "..".
        /// </summary>
        internal static void FileName(string name) { if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("平台组件路径越界。"); }
        /// <summary>
        /// Requires 64 hex digits in either case.
        /// </summary>
        internal static bool Digest(string value) => value != null && value.Length == 64 && value.All(Uri.IsHexDigit);
        /// <summary>
        /// Output is 64 lowercase hex digits without separators.
        /// </summary>
        internal static string HashFile(string path) { NoLinks(path); using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        static byte[] ReadBounded(string path, int maximum)
        {
            // The size is checked before copying, so empty or oversized files are rejected without
            // being read.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (stream.Length < 1 || stream.Length > maximum) throw new InvalidDataException("平台身份文件大小无效。"); using (var output = new MemoryStream()) { stream.CopyTo(output); return output.ToArray(); } }
        }

        static bool HasStandaloneIdentity(string path)
        {
            // Reads the whole file into memory and looks for a marker byte 1, a zero byte and a
            // length byte, followed by the property name.
            var property = Encoding.UTF8.GetBytes("YgyStandaloneProduct"); var bytes = File.ReadAllBytes(path);
            // The upper bound keeps the 3-byte prefix plus the name inside the buffer.
            for (int offset = 0; offset <= bytes.Length - property.Length - 3; offset++)
            {
                if (bytes[offset] != 1 || bytes[offset + 1] != 0 || bytes[offset + 2] != property.Length) continue;
                bool match = true; for (int j = 0; j < property.Length; j++) if (bytes[offset + 3 + j] != property[j]) { match = false; break; }
                if (match) return true;
            }
            return false;
        }
        /// <summary>
        /// Missing build or revision parts, stored as -1, become 0; for example, 2.1 becomes
        /// 2.1.0.0.
        /// </summary>
        static string VersionText(Version version) => version.Major + "." + version.Minor + "." + Math.Max(0, version.Build) + "." + Math.Max(0, version.Revision);
        static string ReadArchitecture(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var reader = new BinaryReader(stream))
            {
                // Requires at least a 64-byte DOS header beginning with the MZ signature.
                if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D) return "";
                // The PE header offset at byte 60 must leave room for the 4-byte signature and the
                // 2-byte machine field.
                stream.Position = 60; int headerOffset = reader.ReadInt32(); if (headerOffset < 64 || headerOffset > stream.Length - 6) return "";
                stream.Position = headerOffset; if (reader.ReadUInt32() != 0x00004550) return "";
                // Machine 0x8664 maps to x64 and 0x014C to x86; any other value returns "".
                ushort machine = reader.ReadUInt16(); return machine == 0x8664 ? "x64" : machine == 0x014C ? "x86" : "";
            }
        }
    }
}
