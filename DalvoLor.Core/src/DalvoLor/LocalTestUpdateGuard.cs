/*
 * Checks the JSON receipt left by a local test deployment against the installed product state and,
 * only when every check passes, returns the receipt's source version. PreservesLocalSource then
 * takes that version and decides whether a target release would roll back the local build.
 * ReadSourceVersion returns an empty string when there is no receipt or when the receipt names a
 * different active version directory. Any other mismatch throws InvalidDataException, as do
 * oversized or incomplete receipts and listed files whose SHA-256 no longer matches disk. An empty
 * result makes PreservesLocalSource return false, so callers can pass one call's result straight
 * to the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    /// <summary>
    /// Reads the local test deployment receipt of the installed payload and decides whether
    /// a target release would undo that local test build.
    /// </summary>
    public static class LocalTestUpdateGuard
    {
        public static string ReadSourceVersion(string receiptPath, PlatformProductState installed)
        {
            if (!File.Exists(receiptPath))
            {
                return "";
            }
            // The file size is capped at 1 MiB before it is read, which matches the serializer's
            // MaxJsonLength.
            if (new FileInfo(receiptPath).Length > 1024 * 1024)
            {
                throw new InvalidDataException("本机测试覆盖记录过大，已保留当前软件。");
            }
            var serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024, RecursionLimit = 128 };
            var receipt = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(receiptPath));
            // Missing keys and non-string values both read as "", so a numeric productKey counts
            // as absent.
            Func<string, string> text = key =>
                receipt != null && receipt.TryGetValue(key, out var value) && value is string result ? result : "";
            if (receipt == null || text("productKey").Length == 0 || text("activeVersionDirectory").Length == 0)
            {
                throw new InvalidDataException("本机测试覆盖身份不完整，已保留当前软件。");
            }
            // A receipt for another version directory is treated as stale rather than invalid, so
            // it yields no source version instead of an error.
            if (!SamePath(text("activeVersionDirectory"), installed.ActiveVersionDirectory))
            {
                return "";
            }
            if (text("productKey") != installed.ProductKey || text("channel") != "test" || text("installedVersion") != installed.Version)
            {
                throw new InvalidDataException("本机测试覆盖与当前载荷身份不符，已保留当前软件。");
            }
            var deploymentScope = text("deploymentScope");
            // An empty scope is accepted here, but the next check rejects it unless the installed
            // channel is "test".
            if (deploymentScope.Length != 0 &&
                deploymentScope != "registered-local-test" &&
                deploymentScope != "current-stable-to-local-test")
            {
                throw new InvalidDataException("本机测试覆盖范围未知，已保留当前软件。");
            }
            // For example, an installed stable release with no deploymentScope throws, and so does
            // a baselineReleaseId that differs from the installed ReleaseId.
            if ((installed.Channel != "test" && deploymentScope.Length == 0) ||
                (text("baselineReleaseId").Length > 0 && text("baselineReleaseId") != installed.ReleaseId))
            {
                throw new InvalidDataException("本机测试覆盖与受管基线不符，已保留当前软件。");
            }
            // The source version must parse and must not be below the installed one: installed
            // 2.3.0 with source 2.2.9 throws. schemaVersion must deserialize to the integer 1.
            if (!Version.TryParse(text("sourceVersion"), out _) ||
                PlatformUpdatePolicy.CompareVersion(text("sourceVersion"), installed.Version) < 0 ||
                !receipt.TryGetValue("schemaVersion", out object schemaVersion) ||
                !object.Equals(schemaVersion, 1))
            {
                throw new InvalidDataException("本机测试覆盖记录不完整，已保留当前软件。");
            }
            var evidenceCount = 0;
            // Both arrays must be present even when empty, and together they must hold between 1
            // and 4096 entries.
            foreach (var key in new[] { "replacedFiles", "addedFiles" })
            {
                if (!receipt.TryGetValue(key, out object rawFiles) || !(rawFiles is System.Collections.IEnumerable files) || rawFiles is string)
                {
                    throw new InvalidDataException("本机测试覆盖记录缺少文件证明，已保留当前软件。");
                }
                foreach (var file in files)
                {
                    // The counter is incremented before the other checks, so a 4097th entry
                    // throws. Each hash must be exactly 64 hex characters.
                    if (++evidenceCount > 4096 ||
                        !(file is Dictionary<string, object> item) ||
                        !item.TryGetValue("path", out object rawPath) ||
                        !(rawPath is string relativePath) ||
                        !item.TryGetValue("sha256", out object rawHash) ||
                        !(rawHash is string expectedHash) ||
                        expectedHash.Length != 64 ||
                        expectedHash.Any(c => !Uri.IsHexDigit(c)))
                    {
                        throw new InvalidDataException("本机测试覆盖文件记录无效，已保留当前软件。");
                    }
                    if (Path.IsPathRooted(relativePath))
                    {
                        throw new InvalidDataException("本机测试覆盖必须使用当前载荷内的相对路径。");
                    }
                    // Backslashes are turned into forward slashes before the path is resolved
                    // under the active version directory.
                    var path = VerifiedComponentReuse.SafePath(installed.ActiveVersionDirectory, relativePath.Replace('\\', '/'), false);
                    // Walks from the file up through every existing ancestor to the drive root and
                    // rejects any reparse point along the way.
                    for (var current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                    {
                        if ((File.Exists(current) || Directory.Exists(current)) &&
                            (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        {
                            throw new InvalidDataException("本机测试覆盖路径经过链接，已保留当前软件。");
                        }
                    }
                    // A listed file that no longer exists makes File.OpenRead throw rather than
                    // produce a mismatch.
                    using (var stream = File.OpenRead(path))
                    using (var hash = SHA256.Create())
                    {
                        if (!string.Equals(
                            BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", ""),
                            expectedHash,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("本机测试覆盖文件已变化，已保留当前软件。");
                        }
                    }
                }
            }
            if (evidenceCount == 0)
            {
                throw new InvalidDataException("本机测试覆盖没有文件证明，已保留当前软件。");
            }
            return text("sourceVersion");
        }

        /// <summary>
        /// The local build is kept when the target is not newer: with source 1.4.0, target 1.4.0
        /// returns true and target 1.5.0 returns false.
        /// </summary>
        public static bool PreservesLocalSource(string sourceVersion, string targetVersion)
        {
            return sourceVersion.Length != 0 &&
                PlatformUpdatePolicy.CompareVersion(targetVersion, sourceVersion) <= 0;
        }

        /// <summary>
        /// Blank paths never match. Both sides are made absolute, stripped of trailing separators
        /// and compared without regard to case.
        /// </summary>
        private static bool SamePath(string left, string right)
        {
            return !string.IsNullOrWhiteSpace(left) &&
                !string.IsNullOrWhiteSpace(right) &&
                string.Equals(
                    Path.GetFullPath(left).TrimEnd('\\', '/'),
                    Path.GetFullPath(right).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
        }
    }
}
