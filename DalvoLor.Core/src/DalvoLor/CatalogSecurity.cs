/*
 * Verifies RSA-SHA256 signed envelopes whose Payload holds JSON for a release policy or software
 * catalog, and caches the last verified envelope text, key and payload under one lock.
 * VerifyPayload checks the source, returns the cached payload when both the envelope text and the
 * key match, and otherwise parses the envelope, checks its signature, refreshes the cache and
 * clears the cached revision. VerifyPolicy and VerifiedPolicyRevision build on it to parse the
 * policy and remember its revision. VerifyPolicyFile takes a separate streaming path for files
 * that reads, hashes and verifies without touching the cache. WriteEnvelopeAtomically stores
 * envelope text through a temporary file.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

namespace DalvoLor
{
    public static class CatalogSecurity
    {
        /// <summary>
        /// Guards the four cached fields below; each method that reads or writes them takes this
        /// lock, and nested calls re-enter it because Monitor locks are reentrant.
        /// </summary>
        static readonly object verificationGate = new object();
        /// <summary>
        /// Cache key is the exact envelope text plus the key XML; since blank keys are rejected
        /// before lookup, the cleared state can never produce a hit.
        /// </summary>
        static string verifiedEnvelope = "";
        static string verifiedTrustRoot = "";
        static string verifiedPayload = "";
        /// <summary>
        /// Revision of the policy in the cached payload; null until VerifyPolicy parses it, and
        /// reset whenever a different envelope is verified.
        /// </summary>
        static long? verifiedRevision;

        public static void ReleaseVerificationCache()
        {
            lock (verificationGate)
            {
                // Clearing the trust root alone already forces the next VerifyPayload to
                // re-verify, since a non-blank key never equals it.
                verifiedEnvelope = verifiedTrustRoot = verifiedPayload = "";
                verifiedRevision = null;
            }
        }

        public static ReleasePolicy VerifyPolicy(string envelopeText, CatalogSource source)
        {
            lock (verificationGate)
            {
                var policy = ReadJson<ReleasePolicy>(VerifyPayload(envelopeText, source))
                             ?? throw new InvalidDataException("统一发布策略正文无效。");
                // Stored under the same lock as the payload it came from, so
                // VerifiedPolicyRevision can answer without parsing again.
                verifiedRevision = policy.PolicyRevision;
                return policy;
            }
        }

        // File policies are bounded and parsed through a forward-only streaming reader.
        public static ReleasePolicy VerifyPolicyFile(
            string path,
            CatalogSource source,
            out string digest)
        {
            // Same precondition VerifyPayload enforces, repeated because this path never goes
            // through VerifyPayload.
            if (!source.Enabled || string.IsNullOrWhiteSpace(source.RsaPublicKeyXml))
            {
                throw new InvalidDataException("远程软件目录未启用或未配置验签公钥。");
            }

            EmbeddedJsonDependency.EnsureLoaded();
            using (var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                65536,
                FileOptions.SequentialScan))
            {
                // Accepts 1 byte up to 32 MiB; an empty file or anything larger is rejected before
                // reading.
                if (stream.Length <= 0 || stream.Length > 32L * 1024 * 1024)
                {
                    throw new InvalidDataException("更新策略文件大小无效。");
                }

                SignedCatalogEnvelope envelope;
                // The final true leaves the stream open when this reader is disposed, so the
                // second pass can reuse it.
                using (var leftReader = new StreamReader(
                    stream,
                    Encoding.UTF8,
                    true,
                    65536,
                    true))
                {
                    // The digest covers the decoded text re-encoded as UTF-8, so a byte order mark
                    // skipped by the reader is not part of it; the result is 64 lowercase hex
                    // characters.
                    digest = BitConverter.ToString(HashUtf8(leftReader))
                        .Replace("-", "")
                        .ToLowerInvariant();
                }
                // Hashing consumed the stream; without rewinding, the second reader would see end
                // of file and deserialize nothing.
                stream.Position = 0;
                using (var reader = new StreamReader(
                    stream,
                    Encoding.UTF8,
                    true,
                    65536,
                    true))
                {
                    // UTF-8 decoding never yields more chars than bytes, so a buffer of byte
                    // length plus one lets a single rent hold the whole text; the 32 MiB bound
                    // keeps the checked cast from overflowing.
                    envelope = DeserializeReader<SignedCatalogEnvelope>(
                        reader,
                        checked((int)stream.Length + 1))
                        ?? throw new InvalidDataException("远程软件目录格式无效。");
                }

                VerifySignature(envelope, source);
                // For files of 8 MiB or more, a forced blocking collection of all generations
                // releases the large text buffers.
                if (stream.Length >= 8 * 1024 * 1024)
                {
                    GC.Collect(2, GCCollectionMode.Forced, true);
                }

                // The payload goes through ReadJson, so the 32 Mi character limit is checked again
                // on the parsed payload.
                return ReadJson<ReleasePolicy>(envelope.Payload)
                    ?? throw new InvalidDataException("统一发布策略正文无效。");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static T DeserializeReader<T>(
            TextReader reader,
            int envelopeBufferLength)
        {
            try
            {
                // DateParseHandling.None keeps date-like strings as strings, and the custom pool
                // supplies one buffer sized by the caller.
                using (var jsonReader = new JsonTextReader(reader)
                {
                    MaxDepth = 100,
                    DateParseHandling = DateParseHandling.None,
                    ArrayPool = new EnvelopeReadBuffer(envelopeBufferLength)
                })
                {
                    // Type names and $-metadata are ignored, so the JSON cannot choose which types
                    // are created; CheckAdditionalContent rejects any non-whitespace text after
                    // the root value.
                    var serializer = JsonSerializer.Create(
                        new JsonSerializerSettings
                        {
                            TypeNameHandling = TypeNameHandling.None,
                            MetadataPropertyHandling
                                = MetadataPropertyHandling.Ignore,
                            DateParseHandling = DateParseHandling.None,
                            CheckAdditionalContent = true,
                            MaxDepth = 100
                        });
                    return serializer.Deserialize<T>(jsonReader);
                }
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("更新策略 JSON 无效。", exception);
            }
        }

        /// <summary>
        /// Hands out a new array of at least the configured length on each rent; Return drops
        /// arrays and leaves them to the garbage collector.
        /// </summary>
        private sealed class EnvelopeReadBuffer
            : Newtonsoft.Json.IArrayPool<char>
        {
            private readonly int length;

            internal EnvelopeReadBuffer(int length)
            {
                this.length = length;
            }

            public char[] Rent(int minimumLength)
            {
                return new char[Math.Max(minimumLength, length)];
            }

            public void Return(char[] array)
            {
            }
        }

        /// <summary>
        /// Encodes 16K-char chunks with a stateful encoder; flush false carries a surrogate pair
        /// split across chunks into the next call, and the final flush emits whatever is still
        /// pending.
        /// </summary>
        static byte[] HashUtf8(TextReader reader)
        {
            using (var digest = SHA256.Create())
            {
                var encoder = Encoding.UTF8.GetEncoder();
                var characters = new char[16 * 1024];
                var bytes = new byte[Encoding.UTF8.GetMaxByteCount(
                    characters.Length)];
                int read;
                while ((read = reader.Read(characters, 0, characters.Length)) != 0)
                {
                    var count = encoder.GetBytes(
                        characters,
                        0,
                        read,
                        bytes,
                        0,
                        false);
                    digest.TransformBlock(bytes, 0, count, bytes, 0);
                }

                var final = encoder.GetBytes(characters, 0, 0, bytes, 0, true);
                digest.TransformFinalBlock(bytes, 0, final);
                return digest.Hash;
            }
        }

        /// <summary>
        /// A cache hit in VerifyPayload keeps any stored revision; a miss re-verifies and clears
        /// it, after which VerifyPolicy parses the payload and sets it again.
        /// </summary>
        internal static long VerifiedPolicyRevision(string envelopeText, CatalogSource source)
        {
            lock (verificationGate)
            {
                // Re-run the public-key root/size proof when the cached envelope or key changes.
                VerifyPayload(envelopeText, source);
                if (!verifiedRevision.HasValue) VerifyPolicy(envelopeText, source);
                return verifiedRevision.Value;
            }
        }

        internal static T ReadJson<T>(string text)
        {
            EmbeddedJsonDependency.EnsureLoaded();
            return DeserializeJson<T>(text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static T DeserializeJson<T>(string text)
        {
            // Null text or more than 32 Mi characters is rejected before any parsing.
            if (text == null || text.Length > 32 * 1024 * 1024)
            {
                throw new InvalidDataException("更新策略大小无效。");
            }
            try
            {
                // Unlike the file path, trailing content after the root value is not checked here.
                return JsonConvert.DeserializeObject<T>(
                    text,
                    new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.None,
                        MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                        DateParseHandling = DateParseHandling.None,
                        MaxDepth = 100
                    });
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("更新策略 JSON 无效。", exception);
            }
        }

        /// <summary>
        /// Catalog counterpart of VerifyPolicy; it shares the payload cache but leaves the revision
        /// untouched.
        /// </summary>
        public static SoftwareCatalog VerifyEnvelope(string envelopeText,
                                                     CatalogSource source)
        {
            return ReadJson<SoftwareCatalog>(VerifyPayload(envelopeText, source))
                   ?? throw new InvalidDataException("远程软件目录正文无效。");
        }

        public static string VerifyPayload(string envelopeText, CatalogSource source)
        {
            if (!source.Enabled || string.IsNullOrWhiteSpace(source.RsaPublicKeyXml))
            {
                throw new InvalidDataException("远程软件目录未启用或未配置验签公钥。");
            }
            lock (verificationGate)
            {
                // Both values must match exactly; the same envelope checked against a different
                // key is verified again from scratch.
                if (envelopeText == verifiedEnvelope && source.RsaPublicKeyXml == verifiedTrustRoot)
                {
                    return verifiedPayload;
                }
                return VerifyPayloadUncached(envelopeText, source);
            }
        }

        /// <summary>
        /// Callers must hold verificationGate, because this writes the shared cache fields.
        /// </summary>
        private static string VerifyPayloadUncached(
            string envelopeText,
            CatalogSource source)
        {
            var envelope = ReadJson<SignedCatalogEnvelope>(envelopeText);
            if (envelope == null) throw new InvalidDataException("远程软件目录格式无效。");
            VerifySignature(envelope, source);
            // The cache is written only after the signature passes, so a failed check leaves the
            // previous verified entry in place.
            verifiedEnvelope = envelopeText;
            verifiedTrustRoot = source.RsaPublicKeyXml;
            verifiedPayload = envelope.Payload;
            verifiedRevision = null;
            return envelope.Payload;
        }

        static void VerifySignature(
            SignedCatalogEnvelope envelope,
            CatalogSource source)
        {
            if (envelope.Payload == null
                || envelope.Payload.Length > 32 * 1024 * 1024)
            {
                throw new InvalidDataException("更新策略正文大小无效。");
            }
            // The algorithm name is compared case-insensitively, so "rsa-sha256" also passes.
            if (!string.Equals(envelope.Algorithm, "RSA-SHA256",
                               StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("远程软件目录签名算法不受支持。");
            }
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(source.RsaPublicKeyXml);
                    using (var reader = new StringReader(envelope.Payload))
                    {
                        // The signature is checked over the SHA-256 of the payload's UTF-8 bytes,
                        // using PKCS#1 v1.5 through VerifyHash.
                        var hash = HashUtf8(reader);
                        var signature = Convert.FromBase64String(envelope.Signature);
                        var hashOid = CryptoConfig.MapNameToOID("SHA256");
                        if (!rsa.VerifyHash(hash, hashOid, signature))
                        {
                            throw new InvalidDataException("远程软件目录签名校验失败。");
                        }
                    }
                }
            }
            catch (FormatException)
            {
                throw new InvalidDataException("远程软件目录签名格式无效。");
            }
            catch (CryptographicException)
            {
                throw new InvalidDataException("远程软件目录签名校验失败。");
            }
        }

        /// <summary>
        /// Text goes to path plus ".tmp" as UTF-8 without a byte order mark, then replaces the
        /// existing file or is moved into place; a temp file left behind is overwritten on the next
        /// call.
        /// </summary>
        public static void WriteEnvelopeAtomically(string path, string envelopeText)
        {
            Directory.CreateDirectory(
                Path.GetDirectoryName(path)
                ?? throw new InvalidDataException("软件目录缓存路径无效。"));
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, envelopeText, new UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Replace(temporary, path, null);
            }
            else
            {
                File.Move(temporary, path);
            }
        }
    }
}
