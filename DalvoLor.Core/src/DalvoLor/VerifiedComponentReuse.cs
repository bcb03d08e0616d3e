using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace DalvoLor
{
    /// <summary>
    /// Reuses a previously installed component only when every declared file matches in size and
    /// SHA-256 under one candidate directory.
    /// </summary>
    public static class VerifiedComponentReuse
    {
        public static Dictionary<string, string> Find(ProductComponent component, PlatformProductState previous)
        {
            // An empty component or one with more than 20000 files never qualifies, so hashing
            // work stays bounded.
            if (previous == null || component.Files.Count == 0 || component.Files.Count > 20000)
                return null;
            var candidates = new List<string>();
            string installed;
            if (previous.ComponentTargets.TryGetValue(component.ComponentId, out installed)) candidates.Add(installed);
            candidates.AddRange(component.ReuseTargetRelativePaths);
            // The previously recorded target is tried first, then the declared reuse paths;
            // duplicates differing only in case are skipped.
            foreach (var relative in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var root = SafePath(previous.ActiveVersionDirectory, relative, true);
                    var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var file in component.Files)
                    {
                        var source = SafePath(root, file.Path, false);
                        // A duplicate file path or any mismatch discards this candidate
                        // completely; mixing files from two candidates is never allowed.
                        if (sources.ContainsKey(file.Path) || !Matches(source, file)) { sources.Clear(); break; }
                        sources.Add(file.Path, source);
                    }
                    // Path, I/O and permission failures only reject the current candidate, and the
                    // loop moves on to the next.
                    if (sources.Count == component.Files.Count) return sources;
                }
                catch (InvalidDataException) { }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
            }
            return null;
        }

        public static void Copy(ProductComponent component, Dictionary<string, string> sources, string destination)
        {
            foreach (var file in component.Files)
            {
                var target = SafePath(destination, file.Path, false);
                Directory.CreateDirectory(InstallationIoPath.ForIo(Path.GetDirectoryName(target), false));
                // Overwrite is off, so an existing destination file throws instead of being
                // replaced.
                File.Copy(InstallationIoPath.ForIo(sources[file.Path], false), InstallationIoPath.ForIo(target, false), false);
                // Rehashing after the copy catches a source that changed between Find and Copy.
                if (!Matches(target, file)) throw new InvalidDataException("复用组件文件在装配期间变化，请重试更新。");
            }
        }

        public static bool Matches(string path, ProductComponentFile file)
        {
            path = InstallationIoPath.ForIo(path, false);
            // Size and hash-format checks run before hashing so a mismatch costs no file read; the
            // hash must be exactly 64 hex digits.
            if (!File.Exists(path) || file.SizeBytes < 0 || new FileInfo(path).Length != file.SizeBytes
                || file.Sha256.Length != 64 || file.Sha256.Any(c => !Uri.IsHexDigit(c))) return false;
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create()) return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), file.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        internal static string SafePath(string root, string relative, bool allowRoot = false)
        {
            var full = ValidateRelativePath(root, relative, allowRoot);
            // Every ancestor up to the volume root is checked, so a link anywhere on the path
            // rejects it.
            for (var current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(InstallationIoPath.ForIo(current, false)) || Directory.Exists(InstallationIoPath.ForIo(current, false)))
                    && (File.GetAttributes(InstallationIoPath.ForIo(current, false)) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("组件复用路径不能经过链接。");
            }
            return full;
        }

        internal static string ValidateRelativePath(string root, string relative, bool allowRoot = false)
        {
            // Rejects rooted paths, drive or stream colons and any ".." segment before
            // normalising.
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':') || relative.Split('/', '\\').Contains(".."))
                throw new InvalidDataException("组件复用路径无效。");
            var baseFull = Path.GetFullPath(root).TrimEnd('\\', '/');
            var full = Path.GetFullPath(Path.Combine(baseFull, relative));
            // The trailing separator in the prefix test stops "C:\app" from accepting "C:\app2\x";
            // the root itself passes only when allowRoot is set.
            if (!(allowRoot && string.Equals(full, baseFull, StringComparison.OrdinalIgnoreCase))
                && !full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("组件复用路径越界。");
            return full;
        }
    }
}
