/*
 * Validates a shared runtime pack download definition: a lowercase id, a nonblank version, a
 * positive size, a 64-hex-digit SHA-256, a URL accepted by CdnDownloadPolicy, and a URL path
 * ending in .ygybundle.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace DalvoLor {
/// <summary>按产品解除旧主程序的独立共享内核升级死锁并强制 HTTPS 与 SHA-256。</summary>
public static class RuntimePackReleasePolicy {
    public static void Validate(RuntimePackRelease release) {
        // The id pattern needs at least two characters, so "a1" passes while "a" and "A1" fail.
        if (release == null || !Regex.IsMatch(release.PackId ?? "", "^[a-z0-9][a-z0-9.-]+$") ||
            string.IsNullOrWhiteSpace(release.Version) || release.SizeBytes <= 0 ||
            release.Sha256 == null || release.Sha256.Length != 64 ||
            System.Linq.Enumerable.Any(release.Sha256, character => !Uri.IsHexDigit(character)))
            throw new InvalidDataException("共享内核下载定义缺少有效身份、版本、长度或 SHA-256。");
        CdnDownloadPolicy.Validate(release.Url);
        if (!string.Equals(Path.GetExtension(new Uri(release.Url).AbsolutePath), ".ygybundle", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("共享内核下载定义必须指向 .ygybundle。");
    }
}
}
