/*
 * Reads a signed recovery proof for font maintenance and holds the files and objects it checked
 * until the caller releases them. Open first confirms that the current Windows user and session
 * match the context. It then reads a size-capped JSON proof and its detached signature and
 * verifies them with an RSA public key embedded in the assembly. Finally it binds the proof to the
 * host's current file hashes, to the registered helper path and to the helper's size and hash. The
 * file streams, the RSA object and the platform identity hold all go into one Lease, which is
 * disposed on any failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace DalvoLor
{
    internal static class FontMaintenanceRecoveryLocalProof
    {
        /// <summary>
        /// The signature is read from this name with ".sig" appended, in the same directory.
        /// </summary>
        internal const string FileName = "font-maintenance-recovery.local.json";
        internal const string Purpose = "font-maintenance-recovery.local.v1";
        /// <summary>
        /// Every field is compared in ValidateBinding or ValidateHelper, so a field added here has
        /// no effect until one of them checks it.
        /// </summary>
        internal sealed class Proof
        {
            public int SchemaVersion { get; set; }
            public int ProtocolVersion { get; set; }
            public string Purpose { get; set; } = "";
            public string Channel { get; set; } = "";
            public string ProductKey { get; set; } = "";
            public string Version { get; set; } = "";
            public string HostRoot { get; set; } = "";
            public string HelperPath { get; set; } = "";
            public long HelperSize { get; set; }
            public string HelperSha256 { get; set; } = "";
            public string HostExeSha256 { get; set; } = "";
            public string HostCoreSha256 { get; set; } = "";
            public string UserSid { get; set; } = "";
            public int SessionId { get; set; }
        }
        internal sealed class Lease : IDisposable
        {
            internal string Executable = "";
            internal string Directory = "";
            internal readonly List<IDisposable> Held = new List<IDisposable>();
            public void Dispose()
            {
                // Disposal runs in reverse order of acquisition. Clear makes a second Dispose call
                // do nothing.
                for (var i = Held.Count - 1; i >= 0; i--) Held[i].Dispose();
                Held.Clear();
            }
        }
        /// <summary>
        /// Any mismatch gives the same exception. Channel must be "test" when isTest is set and
        /// "stable" otherwise. UserSid and both host hashes are compared ordinally, so letter case
        /// matters here, unlike the helper hash in ValidateHelper.
        /// </summary>
        internal static void ValidateBinding(
            Proof proof,
            string hostRoot,
            string helperRoot,
            string registeredExecutable,
            string sid,
            int session,
            string mainHash,
            string coreHash,
            bool isTest)
        {
            if (proof == null || proof.SchemaVersion != 1 || proof.ProtocolVersion != 1 ||
                proof.Purpose != Purpose ||
                proof.Channel != (isTest ? "test" : "stable") ||
                proof.ProductKey != "erp-font-manager" || proof.Version != "1.0.60.0" ||
                !SamePath(proof.HostRoot, hostRoot) || proof.HostExeSha256 != mainHash ||
                proof.HostCoreSha256 != coreHash || proof.UserSid != sid ||
                proof.SessionId != session)
                throw new InvalidDataException("字体本机恢复证明与已验证宿主不匹配。");
            // Open passes the proof directory as helperRoot, so the helper must sit beside the
            // proof. expectedHelper is not normalised, so helperRoot must already be a full path
            // in the form GetFullPath produces.
            var expectedHelper = Path.Combine(helperRoot,
                "DalvoLor.Platform.exe");
            if (!string.Equals(Path.GetFullPath(proof.HelperPath), expectedHelper,
                    StringComparison.OrdinalIgnoreCase) ||
                !SamePath(registeredExecutable, proof.HelperPath))
                throw new InvalidDataException("字体本机恢复证明与已验证宿主不匹配。");
        }
        internal static Lease Open(string directory, FontMaintenanceContext context)
        {
            var result = new Lease();
            try
            {
                // GetDirectoryName returns null for a root path such as "C:\", which is rejected
                // here.
                var hostRoot = Path.GetDirectoryName(Path.GetFullPath(context.PlatformExecutable)) ??
                    throw new InvalidDataException("字体恢复宿主路径无效。");
                using (var user = WindowsIdentity.GetCurrent())
                using (var process = Process.GetCurrentProcess())
                {
                    // A missing SID gives null, which never equals the context SID. This check
                    // runs before any file is opened.
                    if (user.User?.Value != context.UserSid ||
                        process.SessionId != context.SessionId)
                        throw new InvalidDataException("字体本机恢复用户或会话不符。");
                    var registered = new PlatformStateStore(null).Read("erp-font-manager") ??
                        throw new InvalidDataException("字体本机恢复缺少当前登记安装。");
                    var registeredExecutable = ProductTransactionEngine.ResolveExecutable(registered);
                    ProcessPluginContract.ValidateOwnedExecutableLocation(
                        registered,
                        registeredExecutable);
                    // The proof may be up to 16384 bytes and the signature up to 4096. Both
                    // streams stay open in the lease.
                    var safe = VerifiedComponentReuse.SafePath(directory, FileName, false);
                    var proofBytes = ReadBounded(safe, 16384, ref result);
                    var signatureBytes = ReadBounded(safe + ".sig", 4096, ref result);
                    using (var stream = typeof(FontMaintenanceRecoveryLocalProof)
                        .Assembly.GetManifestResourceStream(
                        "DalvoLor.StandaloneLocalAuthority.blob") ??
                        throw new InvalidDataException("缺少现有本机来源登记公钥。"))
                    using (var blob = new MemoryStream())
                    {
                        stream.CopyTo(blob);
                        using (var key = CngKey.Import(
                            blob.ToArray(), CngKeyBlobFormat.GenericPublicBlob))
                        {
                            var rsa = new RSACng(key);
                            // The RSA object is put in the lease before VerifyData, so it is
                            // released if verification throws. It must also outlive this block
                            // because TrustedUiModuleStore receives it.
                            result.Held.Add(rsa);
                            // The signature covers the exact raw bytes, checked with SHA-256 and
                            // PKCS#1 v1.5 padding. The JSON is only deserialized after this check
                            // passes.
                            if (!rsa.VerifyData(proofBytes, signatureBytes,
                                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                                throw new CryptographicException("字体本机恢复证明签名无效。");
                            var proof = ApprovedUpdateBatch.Json.Deserialize<Proof>(
                                Encoding.UTF8.GetString(proofBytes)) ??
                                throw new InvalidDataException("字体本机恢复证明为空。");
                            // FileVersion is null when the executable has no version resource, and
                            // an empty string is used instead.
                            var version = FileVersionInfo.GetVersionInfo(
                                context.PlatformExecutable).FileVersion ?? "";
                            var trust = new TrustedUiModuleStore(
                                hostRoot,
                                "erp-font-manager",
                                "main-ui",
                                version,
                                1,
                                rsa);
                            // Whatever HoldVerifiedPlatformIdentity returns is kept in the lease
                            // and released with it.
                            result.Held.Add(trust.HoldVerifiedPlatformIdentity());
                            // Both host hashes are computed now: the platform executable and
                            // DalvoLor.Core.dll from the same host root.
                            ValidateBinding(
                                proof, hostRoot, directory, registeredExecutable,
                                context.UserSid, context.SessionId,
                                ApprovedUpdateBatch.FileHash(context.PlatformExecutable),
                                ApprovedUpdateBatch.FileHash(Path.Combine(
                                    hostRoot, "DalvoLor.Core.dll")),
                                PlatformRuntimeIdentity.IsOnlineTest);
                            // The helper is opened with FileShare.Read before it is hashed. While
                            // the lease holds this stream, no other opener can gain write access,
                            // so the size and hash checked below describe the file that stays in
                            // place.
                            var helper = new FileStream(
                                registeredExecutable, FileMode.Open,
                                FileAccess.Read, FileShare.Read);
                            result.Held.Add(helper);
                            ValidateHelper(proof, helper.Length,
                                ApprovedUpdateBatch.FileHash(registeredExecutable));
                            result.Executable = registeredExecutable;
                            result.Directory = directory;
                            return result;
                        }
                    }
                }
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }
        /// <summary>
        /// The hash is compared without regard to case, so "AB12" matches "ab12". The size must
        /// match exactly.
        /// </summary>
        internal static void ValidateHelper(Proof proof, long actualLength,
            string actualHash)
        {
            if (!string.Equals(proof.HelperSha256, actualHash,
                    StringComparison.OrdinalIgnoreCase) || proof.HelperSize != actualLength)
                throw new InvalidDataException("字体本机恢复助手身份不符。");
        }
        internal static bool SamePath(string left, string right)
        {
            // A relative path on either side gives false. Trailing separators are trimmed and case
            // is ignored, so "C:\App\" and "c:\app" match.
            return Path.IsPathRooted(left) && Path.IsPathRooted(right) && string.Equals(
                Path.GetFullPath(left).TrimEnd('\\', '/'),
                Path.GetFullPath(right).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        private static byte[] ReadBounded(string file, int maximum, ref Lease result)
        {
            FontMaintenanceLease.RequirePlainPath(file);
            var stream = new FileStream(file, FileMode.Open,
                FileAccess.Read, FileShare.Read);
            // The stream joins the lease before the size check, so a rejected file is still closed
            // when Open disposes the lease.
            result.Held.Add(stream);
            // An empty file or one larger than maximum is rejected. With a maximum of 4096, a
            // 4097-byte signature fails here.
            if (stream.Length < 1 || stream.Length > maximum)
                throw new InvalidDataException("字体本机恢复证明大小无效。");
            var data = new byte[checked((int)stream.Length)];
            var read = 0;
            // Read may return fewer bytes than asked for, so this loops until the buffer is full.
            // A zero count means the file shrank after Length was read.
            while (read < data.Length)
            {
                var count = stream.Read(data, read, data.Length - read);
                if (count == 0) throw new EndOfStreamException();
                read += count;
            }
            return data;
        }
    }
}
