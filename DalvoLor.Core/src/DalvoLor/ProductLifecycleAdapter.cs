/*
 * Chooses and validates the lifecycle adapter a product may use, and finds local CorelDRAW
 * installations that an add-on can be placed into. ProductLifecycleAdapterFactory checks a
 * product's migration contract, adapter id and installation kind, and creates the CorelDRAW
 * adapter only for coreldraw-addon-v1. CorelDrawInstallDetector scans the Corel folders under
 * Program Files for CorelDRW.exe and builds one target per executable, with its add-on folders and
 * running state. It limits add-on paths to ValtaTixExport folders inside an Addons folder under
 * the known roots, and can close the running processes of one exact executable.
 * ProductLifecycleInstallSession carries install metadata plus rollback and commit callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalvoLor
{
    /// <summary>
    /// Holds per-install metadata and the rollback and commit actions. Missing actions become
    /// no-ops, so Rollback and Commit can be called whether or not actions were supplied.
    /// </summary>
    public sealed class ProductLifecycleInstallSession
    {
        private readonly Action rollback; private readonly Action commit;
        /// <summary>
        /// A caller-supplied dictionary is used as given and keeps its own comparer; only the
        /// default dictionary ignores key case.
        /// </summary>
        public ProductLifecycleInstallSession(Dictionary<string, string> metadata = null, Action rollback = null, Action commit = null) { Metadata = metadata ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); this.rollback = rollback ?? (() => { }); this.commit = commit ?? (() => { }); }
        public Dictionary<string, string> Metadata { get; }
        public void Rollback() { rollback(); }
        public void Commit() { commit(); }
    }
    public static class ProductLifecycleAdapterFactory
    {
        public static void ValidateProduct(SoftwareProduct product)
        {
            // The process-plugin and migration checks run first, so their errors surface before
            // any adapter check.
            ProcessPluginContract.Validate(product); ProductInstallationMigration.ValidateDefinition(product);
            // A blank adapter id counts as none, and ids are compared ignoring case in the checks
            // below.
            var id = string.IsNullOrWhiteSpace(product.LifecycleAdapter) ? "none" : product.LifecycleAdapter;
            if (!string.Equals(id, "none", StringComparison.OrdinalIgnoreCase) && !string.Equals(id, "coreldraw-addon-v1", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(product.Name + " 使用了未知生命周期适配器。 ");
            if (!string.Equals(product.InstallationKind, "application", StringComparison.OrdinalIgnoreCase) && !product.IsPlatformPlugin) throw new InvalidDataException(product.Name + " 使用了未知安装类型。 ");
            // Ties the CorelDRAW adapter to this one key in both directions: the key in ready
            // status must use it, and no other key may. For example, cdr-export-plugin with status
            // planned may still use none.
            if (string.Equals(product.ProductKey, "cdr-export-plugin", StringComparison.OrdinalIgnoreCase) && string.Equals(product.Status, "ready", StringComparison.OrdinalIgnoreCase) && !string.Equals(id, "coreldraw-addon-v1", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("CDR 插件 ready 路线必须使用 CorelDRAW 安装适配器。");
            if (!string.Equals(product.ProductKey, "cdr-export-plugin", StringComparison.OrdinalIgnoreCase) && !string.Equals(id, "none", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(product.Name + " 不允许使用 CorelDRAW 安装适配器。");
            // The audited case is the cdr key with coreldraw-addon-v1, contract version 0, an
            // empty mode, and no capabilities or data policy entries; null lists count as empty.
            var audited = string.Equals(product.ProductKey, "cdr-export-plugin", StringComparison.OrdinalIgnoreCase) && string.Equals(id, "coreldraw-addon-v1", StringComparison.OrdinalIgnoreCase) && product.PluginContractVersion == 0 && string.IsNullOrEmpty(product.PluginMode) && (product.Capabilities?.Count ?? 0) == 0 && (product.DataPolicy?.Count ?? 0) == 0;
            // A platform plugin may use an adapter other than none only in that audited case.
            if (product.IsPlatformPlugin && !string.Equals(id, "none", StringComparison.OrdinalIgnoreCase) && !audited) throw new InvalidDataException("平台插件不允许使用独立宿主安装适配器。");
        }
        public static IProductLifecycleAdapter Create(string adapterId)
        {
            // Blank or none in any case means no adapter and returns null, while any other unknown
            // id throws.
            if (string.IsNullOrWhiteSpace(adapterId) || string.Equals(adapterId, "none", StringComparison.OrdinalIgnoreCase)) return null;
            if (string.Equals(adapterId, "coreldraw-addon-v1", StringComparison.OrdinalIgnoreCase)) return new CorelDrawLifecycleAdapter();
            throw new InvalidDataException("未知生命周期适配器：" + adapterId);
        }
        /// <summary>
        /// Data epochs are decimal revision numbers, such as "2" and "3" of the font manager.
        /// </summary>
        public static bool SupportsDataEpoch(string productKey, string epoch) { return Regex.IsMatch(epoch ?? "", "^[0-9]{1,9}$"); }
        /// <summary>
        /// Only a product with a lifecycle adapter has an adapter that judges its transition.
        /// </summary>
        public static bool TransitionExecutes(SoftwareProduct product) { return !string.IsNullOrWhiteSpace(product.LifecycleAdapter) && !string.Equals(product.LifecycleAdapter, "none", StringComparison.OrdinalIgnoreCase); }
    }
    /// <summary>
    /// Strings default to empty and the folder list to a new empty list, so a target built with an
    /// initializer has no null members unless a caller sets them.
    /// </summary>
    public sealed class CorelDrawInstallTarget
    {
        public string Id { get; set; } = ""; public string DisplayName { get; set; } = ""; public string Detail { get; set; } = ""; public string ExecutablePath { get; set; } = ""; public List<string> AddonDirectories { get; set; } = new List<string>(); public bool IsRunning { get; set; }
    }
    public sealed class CorelDrawInstallDetector : ICorelDrawInstallTargetProvider
    {
        private readonly string[] programFilesRoots; private readonly string roamingCorelRoot;
        /// <summary>
        /// The default roots are the Program Files and Program Files (x86) folders plus the roaming
        /// Corel folder under the user's application data.
        /// </summary>
        public CorelDrawInstallDetector() : this(new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Corel")) { }
        /// <summary>
        /// Blank roots are dropped and the rest are normalised and de-duplicated ignoring case, so
        /// two identical roots are scanned once.
        /// </summary>
        public CorelDrawInstallDetector(IEnumerable<string> programFilesRoots, string roamingCorelRoot) { this.programFilesRoots = programFilesRoots.Where(item => !string.IsNullOrWhiteSpace(item)).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); this.roamingCorelRoot = Path.GetFullPath(roamingCorelRoot); }
        public IReadOnlyList<CorelDrawInstallTarget> Discover()
        {
            var list = new List<CorelDrawInstallTarget>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in programFilesRoots) foreach (var executable in EnumerateCorelExecutables(Path.Combine(root, "Corel"), 0)) {
                // An executable reached twice through different roots is listed once.
                var full = Path.GetFullPath(executable); if (!seen.Add(full)) continue; var version = FileVersionInfo.GetVersionInfo(full);
                // The year comes from the file description, or else from a 19xx or 20xx run in the
                // path. The major version comes from the file's major version part, or else from
                // the leading number of the product version.
                var year = ParseYear(version.FileDescription) ?? ParseYear(full); var major = version.FileMajorPart > 0 ? version.FileMajorPart : ParseMajor(version.ProductVersion);
                // Every target gets the Addons\ValtaTixExport folder next to its executable.
                var display = year.HasValue ? string.Format("CorelDRAW {0}", year.Value) : major > 0 ? string.Format("CorelDRAW {0}", major) : "CorelDRAW"; var dirs = new List<string> { Path.Combine(Path.GetDirectoryName(full) ?? "", "Addons", "ValtaTixExport") };
                // With a known year, the per-suite roaming Programs64 and Draw\Programs64 folders
                // are added, but only where they already exist.
                if (year.HasValue) { AddRoamingTarget(dirs, string.Format("CorelDRAW Graphics Suite {0}", year.Value), "Programs64"); AddRoamingTarget(dirs, string.Format("CorelDRAW Graphics Suite {0}", year.Value), Path.Combine("Draw", "Programs64")); }
                // The id joins the major version, or unknown, with a 12-character hash of the full
                // path, so it repeats across runs for one install and differs between installs of
                // the same version. IsRunning is a snapshot taken at discovery.
                list.Add(new CorelDrawInstallTarget { Id = "coreldraw-" + (major > 0 ? major.ToString() : "unknown") + "-" + ShortHash(full), DisplayName = display, Detail = major > 0 ? string.Format("内部版本 {0} · {1}", major, Path.GetDirectoryName(full)) : Path.GetDirectoryName(full) ?? "", ExecutablePath = full, AddonDirectories = dirs.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), IsRunning = IsExecutableRunning(full) });
            }
            // Newest year first, with names without a year sorting as 0 and then alphabetically.
            // For example, CorelDRAW 2024 comes before CorelDRAW 2021, which comes before
            // CorelDRAW 25.
            return list.OrderByDescending(item => ParseYear(item.DisplayName) ?? 0).ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        public bool IsSafeAddonDirectory(string path)
        {
            // Accepts only a folder named ValtaTixExport whose parent is Addons, located under a
            // Program Files Corel root or the roaming Corel root.
            if (string.IsNullOrWhiteSpace(path)) return false; var full = Path.GetFullPath(path); if (!string.Equals(Path.GetFileName(full), "ValtaTixExport", StringComparison.OrdinalIgnoreCase)) return false;
            var addons = Directory.GetParent(full); if (addons == null || !string.Equals(addons.Name, "Addons", StringComparison.OrdinalIgnoreCase)) return false;
            // IsChildOf requires a separator after the root, so a sibling such as CorelX does not
            // count as inside Corel.
            return programFilesRoots.Any(root => IsChildOf(full, Path.Combine(root, "Corel"))) || IsChildOf(full, roamingCorelRoot);
        }
        public void Stop(CorelDrawInstallTarget target)
        {
            // Only processes whose main module is this exact executable are touched, so another
            // CorelDRAW installation keeps running.
            var expected = Path.GetFullPath(target.ExecutablePath); var processes = FindExactProcesses(expected);
            try {
                // Every process is asked to close its window first, with failures ignored, before
                // any waiting, so all of them can shut down together.
                foreach (var process in processes) { try { process.CloseMainWindow(); } catch { } }
                foreach (var process in processes) {
                    // Each process gets 2.5 s to exit, then is killed and given 5 s more. A
                    // failure throws without waiting on the remaining processes, though the
                    // finally block still disposes every handle.
                    try { if (!process.HasExited && !process.WaitForExit(2500)) { process.Kill(); if (!process.WaitForExit(5000)) throw new InvalidOperationException("无法关闭 " + target.DisplayName + "，请手动结束后重试。"); } }
                    catch (InvalidOperationException) { throw; } catch (Exception exception) { throw new InvalidOperationException("无法关闭 " + target.DisplayName + "，请手动结束后重试。", exception); }
                }
            } finally { foreach (var process in processes) process.Dispose(); }
        }
        private void AddRoamingTarget(List<string> targets, string suiteName, string programsRelativePath)
        {
            var programs = Path.Combine(Path.Combine(roamingCorelRoot, suiteName), programsRelativePath);
            if (!Directory.Exists(programs)) return; targets.Add(Path.Combine(programs, "Addons", "ValtaTixExport"));
        }
        private static IEnumerable<string> EnumerateCorelExecutables(string directory, int depth)
        {
            // Depth 0 is the Corel folder and recursion stops past depth 6, so at most seven
            // folder levels are searched.
            if (depth > 6 || !Directory.Exists(directory)) yield break; string[] files, directories;
            // Reparse-point folders are not followed, and a folder that can't be read yields
            // nothing instead of failing the scan.
            try { files = Directory.EnumerateFiles(directory, "CorelDRW.exe", SearchOption.TopDirectoryOnly).ToArray(); directories = Directory.EnumerateDirectories(directory).Where(item => (File.GetAttributes(item) & FileAttributes.ReparsePoint) == 0).ToArray(); }
            catch { yield break; }
            // Files at this level are yielded before those of subfolders.
            foreach (var file in files) yield return file; foreach (var item in directories) foreach (var file in EnumerateCorelExecutables(item, depth + 1)) yield return file;
        }
        private static bool IsExecutableRunning(string executablePath)
        {
            // Each process handle is disposed whether or not it matches, and errors on one process
            // are skipped.
            foreach (var process in Process.GetProcessesByName("CorelDRW")) { try { if (IsExactProcess(process, executablePath)) return true; } catch { } finally { process.Dispose(); } }
            return false;
        }
        /// <summary>
        /// A process whose module path can't be read, for example one denied access, counts as not
        /// matching.
        /// </summary>
        private static bool IsExactProcess(Process process, string executablePath) { try { return string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? ""), Path.GetFullPath(executablePath), StringComparison.OrdinalIgnoreCase); } catch { return false; } }
        private static Process[] FindExactProcesses(string executablePath)
        {
            var processes = new List<Process>();
            // Matching handles stay open for the caller to dispose, and the rest are disposed at
            // once.
            foreach (var process in Process.GetProcessesByName("CorelDRW")) { if (IsExactProcess(process, executablePath)) processes.Add(process); else process.Dispose(); }
            return processes.ToArray();
        }
        /// <summary>
        /// For example, "24.1.0" gives 24, while a null or non-numeric start gives 0.
        /// </summary>
        private static int ParseMajor(string version) { return int.TryParse((version ?? "").Split('.').FirstOrDefault(), out var major) ? major : 0; }
        /// <summary>
        /// Takes the first 19xx or 20xx run anywhere in the text; for example, "Graphics Suite
        /// 2023" gives 2023, and no match gives null.
        /// </summary>
        private static int? ParseYear(string value) { var match = Regex.Match(value ?? "", "(?:19|20)\\d{2}"); return !match.Success || !int.TryParse(match.Value, out var year) ? (int?)null : year; }
        private static bool IsChildOf(string path, string root) { var normalized = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; return Path.GetFullPath(path).StartsWith(normalized, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Takes the first 12 hex characters of SHA-256 over the lowercased UTF-8 path, so the same
        /// path in different casing gives one id.
        /// </summary>
        private static string ShortHash(string value) { using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value.ToLowerInvariant()))).Replace("-", "").Substring(0, 12).ToLowerInvariant(); }
    }
}
