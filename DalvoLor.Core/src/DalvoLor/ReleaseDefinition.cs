/*
 * Holds release data types and binds a software catalog to the exact policy envelope it was issued
 * with. Bind checks the envelope's SHA-256 against the catalog's hash and its verified revision
 * against the catalog version. Under a per-root named mutex, it then checks the revision against
 * the active envelope, stores a snapshot keyed by hash, and replaces the active file when it
 * differs. Last, it records the snapshot path on the catalog, which Require rechecks before any
 * maintenance proceeds.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Threading;

namespace DalvoLor {
/// <summary>单一真源中的一个不可变发行物；发布目录只能描述它，不得复制第二份产品事实。</summary>
public sealed class ReleaseDefinition {
    public SoftwareProduct Product { get; set; } = new SoftwareProduct();
    public string DataCompatibilityEpoch { get; set; } = "";
    public string MinimumUpdaterVersion { get; set; } = "";
    public List<string> LegacyCompatibleVersions { get; set; } = new List<string>();
}

public sealed class ImmutableRelease {
    public string ReleaseId { get; set; } = "";
    public string Payload { get; set; } = "";
}

/// <summary>把软件列表与其匹配的更新策略快照绑定为不可变身份。</summary>
public static class ReleasePolicySnapshot {
    public static string Hash(string text) {
        // Produces 64 lowercase hex characters from the UTF-8 bytes; catalog hashes are compared
        // case-insensitively, while comparisons with other Hash results are ordinal.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>原子保存可验证的策略快照；相同哈希可共用，哈希或序号不符即失败关闭。</summary>
    public static void Bind(SoftwareCatalog catalog, string envelope, CatalogSource source, string root) {
        string hash = Hash(envelope);
        if (!string.Equals(hash, catalog.PolicySha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("软件列表与更新策略不一致，请刷新软件列表后重试。");
        long revision = CatalogSecurity.VerifiedPolicyRevision(envelope, source);
        if (revision != catalog.CatalogVersion) throw new InvalidDataException("软件列表与更新策略序号不一致。");
        root = Path.GetFullPath(root);
        // The name hashes the upper-cased full path, so root spellings that differ only by case
        // share one lock across processes in the session.
        using (var gate = new Mutex(false, "Local\\YGY.PolicyCache." + Hash(root.ToUpperInvariant()))) {
            bool acquired = false;
            try {
                // An abandoned mutex still grants ownership, so a crashed holder does not block
                // later refreshes; after 20 seconds without ownership the bind fails.
                try { acquired = gate.WaitOne(TimeSpan.FromSeconds(20)); } catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) throw new IOException("另一平台实例正在刷新软件列表，请稍后重试。");
                string activePath = Path.Combine(root, "release-policy-envelope.json");
                bool sameActive = false;
                if (File.Exists(activePath)) {
                    string activeText = File.ReadAllText(activePath, Encoding.UTF8);
                    sameActive = activeText == envelope;
                    // A differing active file has its own revision verified so the old and new
                    // revisions can be compared; identical text reuses the new revision.
                    long activeRevision = sameActive ? revision : CatalogSecurity.VerifiedPolicyRevision(activeText, source);
                    CatalogUpdatePolicy.ValidateRemoteVersion(0, activeRevision, revision, sameActive);
                }
                // Identical envelopes share one snapshot directory, so an existing file there must
                // hash to its directory name.
                string snapshot = Path.Combine(root, "policy-snapshots", hash, "release-policy-envelope.json");
                if (!File.Exists(snapshot)) {
                    CatalogSecurity.WriteEnvelopeAtomically(snapshot, envelope);
                } else if (!string.Equals(Hash(File.ReadAllText(snapshot, Encoding.UTF8)), hash, StringComparison.Ordinal)) {
                    throw new InvalidDataException("本地更新策略快照损坏，已停止维护以保留现有软件。");
                }
                // The active file is replaced only after the snapshot is in place, so the recorded
                // path never points to a missing file.
                if (!sameActive) CatalogSecurity.WriteEnvelopeAtomically(activePath, envelope);
                catalog.ReleasePolicyEnvelopePath = snapshot;
            } finally { if (acquired) gate.ReleaseMutex(); }
        }
    }

    /// <summary>维护动作只允许沿当前软件列表绑定的策略快照继续，防止用旧策略改写当前根。</summary>
    public static string Require(SoftwareCatalog catalog, SoftwareProduct product) {
        if (string.IsNullOrWhiteSpace(product.ReleaseId) || string.IsNullOrWhiteSpace(catalog.PolicySha256))
            throw new InvalidOperationException("尚未取得此软件的有效发布信息，请刷新软件列表后重试。");
        string path = catalog.ReleasePolicyEnvelopePath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new InvalidOperationException("此软件列表的更新策略快照不可用，请刷新软件列表后重试。");
        // Rehashing on each call means a snapshot changed after Bind stops maintenance instead of
        // being used.
        if (!string.Equals(Hash(File.ReadAllText(path, Encoding.UTF8)), catalog.PolicySha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("更新策略快照校验失败，已停止维护以保留现有软件。请刷新软件列表后重试。");
        return path;
    }
}
}
