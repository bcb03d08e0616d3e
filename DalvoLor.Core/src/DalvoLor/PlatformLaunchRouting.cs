/*
 * Chooses which program folder a launch should use, and moves launches from the legacy
 * machine-wide folder to the per-user folder only after a completed migration. A migration receipt
 * is read as JSON and checked against the expected source and target paths. The target must also
 * have all four program files with identical, parseable file versions. Failures throw instead of
 * falling back, so a broken migration surfaces as an error rather than a silent launch of the old
 * copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public static class PlatformLaunchRouting
    {
        /// <summary>
        /// Fills in the standard legacy, per-user, receipt and machine-state locations.
        /// </summary>
        public static string Resolve(string existingRoot)
        {
            return Resolve(existingRoot,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DalvoLor"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DalvoLor"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvoLor", "Platform", "state", "current-user-migration-complete.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalvoLor", "Platform", "state"));
        }

        public static string Resolve(string existingRoot, string legacyRoot, string userRoot, string receiptPath, string expectedSourceState = "")
        {
            string root = Full(existingRoot);
            // Any root other than the legacy one is returned unchanged, with no receipt check.
            if (!string.Equals(root, Full(legacyRoot), StringComparison.OrdinalIgnoreCase)) return root;
            // Without a receipt the migration is treated as not done, and the legacy root stays in
            // use.
            if (!File.Exists(receiptPath)) return root;
            RequireMigrationReceipt(receiptPath, root, userRoot, expectedSourceState);
            string target = Full(userRoot); NoLinks(target);
            string[] files = { "DalvoLor.exe", "DalvoLor.Core.dll", "DalvoLorLauncher.exe", "DalvoLorMaintenance.exe" };
            foreach (string name in files)
            {
                string path = Path.Combine(target, name); NoLinks(path);
                if (!File.Exists(path)) throw new FileNotFoundException("当前用户平台安装不完整，请修复平台后重试。", path);
            }
            string[] versions = files.Select(name => FileVersionInfo.GetVersionInfo(Path.Combine(target, name)).FileVersion).ToArray();
            if (versions.Any(version => !Version.TryParse(version, out _)) ||
                versions.Distinct(StringComparer.Ordinal).Count() != 1)
                throw new InvalidDataException("平台更新尚未完成，请修复平台后重试。");
            return target;
        }
        /// <summary>
        /// Receipts larger than 64 KiB are refused before parsing, and parse errors are rewrapped
        /// as InvalidDataException so callers filter a single type. Source state is compared only
        /// when an expected value is supplied; empty path fields in the receipt make Full throw,
        /// which rejects them as well.
        /// </summary>
        public static void RequireMigrationReceipt(string receiptPath, string sourceProgram, string targetProgram, string expectedSourceState = "")
        {
            NoLinks(receiptPath);
            if (new FileInfo(receiptPath).Length > 64 * 1024) throw new InvalidDataException("当前用户迁移记录无效，请修复平台后重试。");
            MigrationReceipt receipt;
            try { receipt = new JavaScriptSerializer().Deserialize<MigrationReceipt>(File.ReadAllText(receiptPath)); }
            catch (ArgumentException error) { throw new InvalidDataException("当前用户迁移记录无效，请修复平台后重试。", error); }
            catch (InvalidOperationException error) { throw new InvalidDataException("当前用户迁移记录无效，请修复平台后重试。", error); }
            if (receipt == null || receipt.schemaVersion <= 0 || !receipt.sourceRetained ||
                receipt.copiedFiles < 0 || receipt.copiedBytes < 0 ||
                !string.Equals(Full(receipt.sourceProgram), Full(sourceProgram), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Full(receipt.targetProgram), Full(targetProgram), StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty(expectedSourceState) &&
                !string.Equals(Full(receipt.sourceState), Full(expectedSourceState), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("当前用户迁移记录无效，请修复平台后重试。");
        }
        /// <summary>
        /// Builds one quoted command-line argument: backslashes before a quote or the end are
        /// doubled and quotes are escaped. For example, C:\dir\ becomes "C:\dir\\" and a"b becomes
        /// "a\"b".
        /// </summary>
        public static string Quote(string value) { return "\"" + Regex.Replace(value, @"(\\*)(""|$)", match => new string('\\', match.Groups[1].Length * 2) + (match.Groups[2].Value == "\"" ? "\\\"" : "")) + "\""; }
        private static string Full(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new InvalidDataException("平台安装路径无效。");
            return Path.GetFullPath(path).TrimEnd('\\', '/');
        }
        private static void NoLinks(string path)
        {
            for (string value = path; !string.IsNullOrEmpty(value); value = Path.GetDirectoryName(value))
                if ((File.Exists(value) || Directory.Exists(value)) && (File.GetAttributes(value) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("平台安装入口经过链接，请修复安装。");
        }
        /// <summary>
        /// Property names match the JSON keys. The counts default to -1 and sourceRetained to
        /// false, so a receipt that omits them fails validation.
        /// </summary>
        private sealed class MigrationReceipt
        {
            public int schemaVersion { get; set; }
            public string sourceProgram { get; set; } = "";
            public string sourceState { get; set; } = "";
            public string targetProgram { get; set; } = "";
            public string targetState { get; set; } = "";
            public string migratedUtc { get; set; } = "";
            public bool sourceRetained { get; set; }
            public long copiedFiles { get; set; } = -1;
            public long copiedBytes { get; set; } = -1;
        }
    }
}
