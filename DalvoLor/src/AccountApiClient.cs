/*
 * Provides the device identity and install proof that account calls send, a hardware fingerprint,
 * and the exception and result types those calls use. The constructor first reuses a device id
 * stored in the photo tool's JSON state files. If there is none, it hashes machine values instead.
 * It then loads an install proof. Outside local verification, the proof comes from the photo
 * tool's DPAPI-protected session file when that file exists. Otherwise it is read from, or newly
 * created in, a per-user protected file under the platform root. All protected data is bound to
 * the current Windows user, so another account cannot unprotect it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace DalvoLor
{
    /// <summary>
    /// Carries a numeric status code alongside the message so callers can branch on it.
    /// </summary>
    public sealed class AccountApiException(int statusCode, string message) : InvalidOperationException(message)
    {
        public int StatusCode { get; } = statusCode;
    }

    public sealed class QqDesktopLogin
    {
        public string LoginId { get; set; } = "";
        public string PollSecret { get; set; } = "";
        public string AuthUrl { get; set; } = "";
        public int PollIntervalMilliseconds { get; set; }
    }

    public sealed class UpdateAccess
    {
        public bool Eligible { get; set; }
        public string Reason { get; set; } = "";
    }

    /// <summary>
    /// Code defaults to an empty string when the caller supplies none.
    /// </summary>
    public sealed class AccountSessionExpiredException(string message, string code = "") : UnauthorizedAccessException(message)
    {
        public string Code { get; } = code;
    }

    public sealed class AccountDeviceContext
    {
        public const string ProductKey = "photo-layout-tool";
        public string DeviceId { get; }
        public string InstallProof { get; }
        /// <summary>
        /// DeviceId must be resolved first, because the photo proof's decryption entropy is derived
        /// from it.
        /// </summary>
        public AccountDeviceContext()
        {
            var root = ManagedProductDataPaths.PhotoIdentityRoot(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            DeviceId = ExistingPhotoDeviceId(root) ?? StableDeviceId();
            if (!PlatformRuntimeIdentity.IsLocalVerification)
            {
                // A present photo session file wins and returns early. If it is absent, control
                // falls through to the platform proof below.
                var proofPath = Path.Combine(root, "account_session.dat");
                ManagedProductDataPaths.RequireNoReparse(proofPath);
                if (File.Exists(proofPath))
                {
                    // Files over 4,194,304 bytes (4 MiB) are rejected before being read into
                    // memory.
                    if (new FileInfo(proofPath).Length > 4_194_304)
                        throw new InvalidDataException("证件照安装记录过大，请联系支持。");
                    InstallProof = ReadPhotoInstallProof(File.ReadAllBytes(proofPath), DeviceId);
                    return;
                }
            }

            // The platform proof is created once. The first run writes 32 random bytes as Base64,
            // and later runs decrypt the stored file.
            var proof = Path.Combine(PlatformLocations.LocalPlatformRoot, "invite-install-proof.bin");
            // The same entropy must be used for Protect and Unprotect, so changing it makes
            // existing proof files unreadable.
            var additionalEntropy = Encoding.UTF8.GetBytes("DalvoLor.Platform.InviteInstall.v1");
            Directory.CreateDirectory(PlatformLocations.LocalPlatformRoot);
            if (File.Exists(proof))
            {
                InstallProof = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(proof), additionalEntropy, DataProtectionScope.CurrentUser));
            }
            else
            {
                var random = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
                InstallProof = Convert.ToBase64String(random);
                File.WriteAllBytes(proof, ProtectedData.Protect(Encoding.UTF8.GetBytes(InstallProof), additionalEntropy, DataProtectionScope.CurrentUser));
            }
            // Base64 of 32 random bytes is 44 characters, so this check can only fail for a stored
            // file whose decrypted text is shorter.
            if (InstallProof.Length < 32) throw new InvalidDataException("本机安装证明无效，请联系支持。");
        }

        /// <summary>
        /// Expects the header bytes followed by a DPAPI blob. The entropy is a SHA-256 of a string
        /// that contains the device id, so the file decrypts only with the same DeviceId and the
        /// same Windows user.
        /// </summary>
        internal static string ReadPhotoInstallProof(byte[] encoded, string deviceId)
        {
            var magic = Encoding.UTF8.GetBytes("OBLETIX-ACCOUNT-DPAPI-V1\n");
            // Requires at least one payload byte after the header.
            if (encoded.Length <= magic.Length) throw new InvalidDataException("证件照安装记录无效。");
            for (var i = 0; i < magic.Length; i++) if (encoded[i] != magic[i]) throw new InvalidDataException("证件照安装记录格式不受支持。");
            var protectedPayload = new byte[encoded.Length - magic.Length];
            Buffer.BlockCopy(encoded, magic.Length, protectedPayload, 0, protectedPayload.Length);
            using var sha = SHA256.Create();
            var additionalEntropy = sha.ComputeHash(Encoding.UTF8.GetBytes("photo-layout-tool:" + deviceId + ":account-session"));
            var raw = ProtectedData.Unprotect(protectedPayload, additionalEntropy, DataProtectionScope.CurrentUser);
            try
            {
                var json = new JavaScriptSerializer { MaxJsonLength = 4_194_304 }.Deserialize<Dictionary<string, object?>>(Encoding.UTF8.GetString(raw));
                // The decrypted JSON must carry the expected format tag and an installProof entry,
                // or the record is rejected.
                if (json == null || !json.TryGetValue("format", out var format) || Convert.ToString(format) != "valtatix-account-session/v1" || !json.TryGetValue("installProof", out var value))
                    throw new InvalidDataException("证件照安装记录缺少安装证明。");
                var result = (Convert.ToString(value) ?? "").Trim();
                // After trimming, the proof must be 32 to 512 characters long.
                if (result.Length < 32 || result.Length > 512) throw new InvalidDataException("证件照安装证明无效。");
                return result;
            }
            finally { Array.Clear(raw, 0, raw.Length); }
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the system UUID and the baseboard serial joined by
        /// a pipe character. Every failure path returns an empty string rather than null.
        /// </summary>
        public static string? RewardHardwareFingerprint()
        {
            try
            {
                var values = new List<string>();

                foreach (var query in new[] { "SELECT UUID FROM Win32_ComputerSystemProduct", "SELECT SerialNumber FROM Win32_BaseBoard" })
                {
                    using var searcher = new System.Management.ManagementObjectSearcher(query);
                    searcher.Options.Timeout = TimeSpan.FromSeconds(3);
                    using var results = searcher.Get();
                    foreach (System.Management.ManagementObject resultItem in results)
                    {
                        using var item = resultItem;
                        var value = Convert.ToString(item[query.Contains("UUID") ? "UUID" : "SerialNumber"])?.Trim().ToUpperInvariant() ?? "";
                        // Placeholder checks run on the value with non-alphanumerics stripped, so
                        // "To Be Filled" becomes TOBEFILLED. The unstripped uppercase value is
                        // what gets hashed.
                        var comparable = Regex.Replace(value, "[^A-Z0-9]", "");
                        // A single placeholder-like value, such as one that is all zeros or all F,
                        // aborts the whole fingerprint.
                        if (comparable.Length < 6 ||
                            Regex.IsMatch(comparable, "\\A[0F]+\\z") ||
                            comparable.Contains("DEFAULT") || comparable.Contains("TOBEFILLED") ||
                            comparable.Contains("UNKNOWN") || comparable.Contains("SERIALNUMBER") || comparable.Contains("NOTSPECIFIED")) return "";
                        values.Add(value);
                    }
                }
                // Exactly one result per query is required. Several baseboards, or none, give an
                // empty string.
                if (values.Count != 2) return "";
                using var sha = SHA256.Create();
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("OBLETIX.RewardHardware.v1:" + string.Join("|", values)))).Replace("-", "").ToLowerInvariant();
            }
            catch { return ""; }
        }

        public static string CurrentDeviceId() => CurrentDeviceId(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StableDeviceId);

        /// <summary>
        /// If the managed-products folder or the migration file exists, only the new location is
        /// searched. Otherwise only the older PhotoLayoutTool folder is searched.
        /// </summary>
        internal static string CurrentDeviceId(string roaming, Func<string> fallback)
        {
            var next = Path.Combine(roaming, @"DalvoLor\ManagedProducts\photo-layout-tool");
            var rollback = Path.Combine(roaming, "DalvoLor", "ManagedProductMigration", "photo-layout-tool.json");
            foreach (var root in Directory.Exists(next) || File.Exists(rollback)
                ? new[] { next }
                : new[] { Path.Combine(roaming, "DalvoLor", "PhotoLayoutTool") })
            {
                // Unlike the constructor, this path swallows read and format errors and falls back
                // to the fallback id.
                try { var existing = ExistingPhotoDeviceId(root); if (existing != null) return existing; }
                catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (InvalidOperationException) { }
            }
            return fallback();
        }

        /// <summary>
        /// Scans three state files in order and returns the first deviceId found. A file without a
        /// deviceId is skipped, but an oversized file or an invalid id throws instead of moving on
        /// to the next file.
        /// </summary>
        private static string? ExistingPhotoDeviceId(string root)
        {
            foreach (var file in new[] { "account_state.json", "update_state.json", "account_entitlement_transfer.json" })
            {
                var path = Path.Combine(root, file);
                ManagedProductDataPaths.RequireNoReparse(path);
                if (!File.Exists(path)) continue;
                if (new FileInfo(path).Length > 4_194_304) throw new InvalidDataException("原证件照设备记录过大，请先检查原程序。");
                var data = new JavaScriptSerializer { MaxJsonLength = 4_194_304 }.Deserialize<Dictionary<string, object?>>(File.ReadAllText(path, Encoding.UTF8));
                if (data != null && data.TryGetValue("deviceId", out var value))
                {
                    var result = Convert.ToString(value) ?? "";
                    // Ids must be 6 to 128 characters long, using only letters, digits, underscore
                    // or hyphen.
                    if (!Regex.IsMatch(result, "\\A[A-Za-z0-9_-]{6,128}\\z")) throw new InvalidDataException("原证件照设备记录无效，请先检查原程序。");
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Hashes MachineGuid plus whichever of the three environment variables are set, and throws
        /// if MachineGuid is missing. The result is a fixed prefix followed by the first 32 hex
        /// characters (128 bits) of the hash.
        /// </summary>
        private static string StableDeviceId()
        {
            var values = new List<string>();
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                var machineGuid = Convert.ToString(key?.GetValue("MachineGuid"));
                if (string.IsNullOrEmpty(machineGuid)) throw new InvalidOperationException("无法读取本机设备标识，未提交邀请绑定。");
                values.Add("machine-guid:" + machineGuid);
            }
            foreach (var name in new[] { "COMPUTERNAME", "PROCESSOR_IDENTIFIER", "PROCESSOR_ARCHITECTURE" })
            {
                var value = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrEmpty(value)) values.Add(name.ToLowerInvariant() + ":" + value);
            }
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("photo-layout-tool:" + string.Join("|", values)));
            return "obletix-" + BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant().Substring(0, 32);
        }
    }

}
