/*
 * Checks converter requests sent as JSON and turns dropped paths into a capped list of .cdr file
 * entries. Parse limits size and nesting, matches the account, demands the exact field set of the
 * named operation and then checks that operation's values. Import walks files and folders
 * depth-first, skipping reparse points, duplicates and unreadable entries. Both share MaximumFiles
 * as the cap on imported files, read offsets and reveal indexes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    internal static class NativeConverterModel
    {
        internal const int MaximumFiles = 10000;
        /// <summary>
        /// Target versions that a convert request may name.
        /// </summary>
        internal static readonly string[] Versions = { "2026", "2025", "2024", "2023", "2022", "2021", "2020", "2019", "2018", "x8", "x4" };
        /// <summary>
        /// Returns "" for a missing or non-string value, so callers compare strings without null
        /// checks.
        /// </summary>
        internal static string Text(System.Collections.Generic.Dictionary<string, object> value, string key)
        { return value.TryGetValue(key, out object raw) && raw is string text ? text : ""; }
        internal static Dictionary<string, object> Parse(string body, string account)
        {
            // Counts characters, not bytes, and is also passed as the serializer's MaxJsonLength.
            const int limit = 512 * 1024;
            if (string.IsNullOrEmpty(body) || body.Length > limit)
                throw new InvalidDataException("转换请求过大。");
            var serializer = new JavaScriptSerializer { MaxJsonLength = limit, RecursionLimit = 6 };
            Dictionary<string, object> value = serializer.Deserialize<Dictionary<string, object>>(body);
            // An empty account rejects every request, even one whose expectedAccountId is also
            // empty.
            if (value == null || account.Length == 0 || Text(value, "expectedAccountId") != account)
                throw new UnauthorizedAccessException("账号已改变，请重新打开转换页。");
            string operation = Text(value, "operation");
            // Null marks an unknown operation; status and clear carry no fields beyond the common
            // three.
            string[] operationFields = operation == "read" ? new[] { "offset" }
                : operation == "import" ? new[] { "paths" }
                : operation == "convert" ? new[] { "targetVersion", "outputMode", "outputDirectory" }
                : operation == "reveal" ? new[] { "index" }
                : operation == "status" || operation == "clear" ? Array.Empty<string>()
                : null;
            if (operationFields == null)
                throw new InvalidDataException("转换操作无效。");
            // Count equality plus presence of each name means the request must have exactly these
            // keys, so an extra or missing key fails; a read request, for example, must have
            // exactly four. requestId must be 32 hex digits with no dashes.
            string[] expected = new[] { "operation", "expectedAccountId", "requestId" }.Concat(operationFields).ToArray();
            if (expected.Length != value.Count || expected.Any(field => !value.ContainsKey(field))
                || !Guid.TryParseExact(Text(value, "requestId"), "N", out _))
                throw new InvalidDataException("转换请求字段无效。");
            // Offsets page through results 100 at a time, so 0, 100, … up to 10000 pass, and 150
            // or -100 fail; a non-integer value also fails.
            if (operation == "read" && (!(value["offset"] is int offset) || offset < 0 || offset > MaximumFiles || offset % 100 != 0))
                throw new InvalidDataException("文件分页无效。");
            // Valid indexes run from 0 to 9999.
            if (operation == "reveal" && (!(value["index"] is int index) || index < 0 || index >= MaximumFiles))
                throw new InvalidDataException("结果编号无效。");
            if (operation == "import")
            {
                // A string is also IEnumerable, so it is excluded explicitly to require a JSON
                // array.
                if (!(value["paths"] is System.Collections.IEnumerable raw) || value["paths"] is string)
                    throw new InvalidDataException("文件列表无效。");
                object[] paths = raw.Cast<object>().ToArray();
                // Each path must be a non-empty rooted string of at most 259 characters with no
                // NUL character.
                if (paths.Length == 0 || paths.Length > MaximumFiles || paths.Any(p => !(p is string s) || s.Length == 0 || s.Length > 259 || s.Contains('\0') || !Path.IsPathRooted(s)))
                    throw new InvalidDataException("文件路径无效或过长。");
            }
            if (operation == "convert")
            {
                if (!Versions.Contains(Text(value, "targetVersion")) || !(new[] { "source", "custom" }).Contains(Text(value, "outputMode")))
                    throw new InvalidDataException("转换版本或保存方式无效。");
                string outputDirectory = Text(value, "outputDirectory");
                // The is-string test is needed because Text turns a non-string into "". In source
                // mode any short string passes, even an empty one; custom mode also needs a rooted
                // folder that exists now.
                if (!(value["outputDirectory"] is string) || outputDirectory.Length > 259 || outputDirectory.Contains('\0')
                    || (Text(value, "outputMode") == "custom" && (!Path.IsPathRooted(outputDirectory) || !Directory.Exists(outputDirectory))))
                    throw new InvalidDataException("请选择有效的保存文件夹。");
            }
            return value;
        }
        internal static System.Collections.Generic.List<Dictionary<string, object>> Import(System.Collections.Generic.IEnumerable<string> roots, CancellationToken cancel)
        {
            var files = new System.Collections.Generic.List<Dictionary<string, object>>();
            var seenFiles = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenDirectories = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The roots are reversed before being pushed, so the first root is popped first.
            var pending = new System.Collections.Generic.Stack<string>(roots.Reverse());
            int visited = 0;
            // The walk stops quietly once 10000 files are collected; the files found so far are
            // returned.
            while (pending.Count > 0 && files.Count < MaximumFiles)
            {
                cancel.ThrowIfCancellationRequested();
                // Every popped entry counts, folders included, so a huge tree fails instead of
                // running on without limit.
                if (++visited > 100000)
                    throw new InvalidDataException("文件夹内容过多，请分批添加较小的文件夹。");
                string current = pending.Pop();
                try
                {
                    // Normalising first lets the case-insensitive sets treat different spellings
                    // of one path as a duplicate.
                    current = Path.GetFullPath(current);
                    if (current.Length > 259) continue;
                    FileAttributes attr = File.GetAttributes(current);
                    // Symbolic links and junctions are skipped, whether they point at a file or a
                    // folder, so links cannot lead the walk into cycles.
                    if ((attr & FileAttributes.ReparsePoint) != 0) continue;
                    if ((attr & FileAttributes.Directory) != 0)
                    {
                        // A folder reached twice, for example as a root and as a child of another
                        // root, is listed only once.
                        if (!seenDirectories.Add(current)) continue;
                        foreach (string child in Directory.EnumerateFileSystemEntries(current))
                        {
                            // This throw sits inside the try, but the catch filter lets it
                            // propagate.
                            if (pending.Count >= 100000)
                                throw new InvalidDataException("文件夹内容过多，请分批添加。");
                            pending.Push(child);
                        }
                    }
                    else if (Path.GetExtension(current).Equals(".cdr", StringComparison.OrdinalIgnoreCase) && seenFiles.Add(current))
                        files.Add(new Dictionary<string, object>{{"path", current},{"name", Path.GetFileName(current)},{"size", new FileInfo(current).Length}});
                }
                catch (Exception exception) when ((exception is IOException && !(exception is InvalidDataException)) || exception is UnauthorizedAccessException)
                {
                }
            }
            // The list may be empty when nothing matched.
            return files;
        }
    }
}
