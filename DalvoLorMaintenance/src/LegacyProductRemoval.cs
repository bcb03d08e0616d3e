/*
 * Finds and removes legacy installations of a product using several sources: Uninstall registry
 * entries under both hives and both registry views, JSON state files, launch executables and
 * install roots that contain programs. Remove gathers candidate directories from all of them,
 * normalizes and de-duplicates them, and checks each against the safety rules before anything is
 * touched. It then stops processes running from those directories, deletes the directories,
 * registry entries, state files and shortcuts in that order, and refreshes the shell. IsInstalled
 * checks the same sources without changing anything. ValidateSafetyPolicy is a self-check that
 * throws InvalidDataException when the path rules do not behave as expected.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace DalvoLor.Maintenance
{
    internal static class LegacyProductRemoval
    {
        /// <summary>
        /// Relative to each hive's base key; Registration.Delete reopens it writable to remove a
        /// matched subkey.
        /// </summary>
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        internal static void Remove(SoftwareProduct product)
        {
            // A product that coexists independently is left entirely alone.
            if (LegacyProductIdentity.CoexistsIndependently(product))
            {
                return;
            }

            List<Registration> registrations = FindRegistrations(product);
            // Only state files that exist after environment expansion are kept; the same list is
            // deleted near the end.
            List<string> stateFiles = product.LegacyInstalledStatePaths
                .Select(Environment.ExpandEnvironmentVariables)
                .Where(File.Exists)
                .ToList();
            // Blank entries, such as a registration with no InstallLocation, are allowed here and
            // dropped when targets are built.
            var candidates = new List<string>();
            candidates.AddRange(registrations.Select(item => item.InstallLocation));
            candidates.AddRange(registrations.Select(item => DirectoryOfFile(item.DisplayIcon)));
            candidates.AddRange(stateFiles.SelectMany(ReadStateDirectories));
            candidates.AddRange(product.LegacyLaunchPaths.Select(Environment.ExpandEnvironmentVariables).Where(File.Exists).Select(DirectoryOfFile));
            // An install root counts only if HasExecutable finds a qualifying .exe somewhere
            // beneath it.
            candidates.AddRange(product.LegacyInstallRoots.Select(Environment.ExpandEnvironmentVariables).Where(HasExecutable));

            // These are the directories named directly by registry entries.
            // ValidateInstallationDirectory uses them to accept an exact LocalAppData directory
            // that sits outside the Programs folder.
            var registeredTargets = new HashSet<string>(
                registrations
                    .SelectMany(item => new[] { item.InstallLocation, DirectoryOfFile(item.DisplayIcon) })
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Select(path => NormalizeDirectory(path.Trim().Trim('"'))),
                StringComparer.OrdinalIgnoreCase);
            // Candidates are unquoted, expanded, made absolute and stripped of trailing
            // separators, then de-duplicated case-insensitively. Only directories that still exist
            // are kept.
            List<string> targets = candidates
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(NormalizeCandidatePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(Directory.Exists)
                .ToList();

            // The operation fails only when nothing at all was found. Registry entries or state
            // files alone are enough to proceed with zero directories.
            if (targets.Count == 0 && registrations.Count == 0 && stateFiles.Count == 0)
            {
                throw new InvalidOperationException(
                    $"没有找到 {product.Name} 可由印广云安全清理的程序或登记。");
            }
            // Every target is validated before any process is stopped or anything is deleted, so a
            // single rejected path aborts the whole removal with nothing changed.
            foreach (string target in targets)
                ValidateInstallationDirectory(target, registeredTargets);

            StopProcesses(targets);

            // Longer paths go first, so nested directories are removed before their parents. A
            // child that is already gone because its parent was deleted is tolerated by
            // DeleteDirectoryIfPresent.
            foreach (string target in targets.OrderByDescending(path => path.Length))
                DeleteDirectoryIfPresent(target);

            foreach (Registration registration in registrations)
                registration.Delete();

            foreach (string stateFile in stateFiles)
                File.Delete(stateFile);

            RemoveLegacyShortcuts(product);
            ProductRegistrationManager.RefreshShell();
        }

        internal static bool IsInstalled(SoftwareProduct product)
        {
            // A coexistence product owns a separate identity and must not be classified
            // as a legacy installation.
            if (LegacyProductIdentity.CoexistsIndependently(product))
                return false;

            // The file-based checks run first; the registry scan happens only when none of them
            // finds evidence.
            if (product.LegacyInstalledStatePaths
                .Select(Environment.ExpandEnvironmentVariables)
                .Any(File.Exists))
            {
                return true;
            }
            if (product.LegacyLaunchPaths
                .Select(Environment.ExpandEnvironmentVariables)
                .Any(File.Exists))
            {
                return true;
            }
            if (product.LegacyInstallRoots
                .Select(Environment.ExpandEnvironmentVariables)
                .Any(HasExecutable))
            {
                return true;
            }
            return FindRegistrations(product).Count > 0;
        }

        internal static void ValidateSafetyPolicy()
        {
            var systemRejected = false;
            // This call is expected to throw. The Program Files folder is equal to an allowed root
            // rather than strictly inside one, so IsChild rejects it.
            try
            {
                ValidateInstallationDirectory(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            }
            catch (InvalidDataException)
            {
                systemRejected = true;
            }
            if (!systemRejected)
                throw new InvalidDataException("旧版卸载安全策略未拒绝 Program Files 根目录。");

            // A fresh folder under LocalAppData\Programs must pass validation. Any exception
            // thrown here propagates and fails the self-check.
            string unregistered = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                "DalvoLorSafetyTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(unregistered);
            try
            {
                // The marker file keeps the empty-directory rule from rejecting the folder.
                File.WriteAllText(Path.Combine(unregistered, "marker.txt"), "test");
                ValidateInstallationDirectory(unregistered);
            }
            finally
            {
                if (Directory.Exists(unregistered))
                    Directory.Delete(unregistered, true);
            }

            // This folder sits directly under LocalAppData, outside every allowed root, so only
            // the registered-target exception can admit it.
            string registeredTarget = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalvoLorRegisteredSafetyTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(registeredTarget);
            try
            {
                File.WriteAllText(Path.Combine(registeredTarget, "marker.txt"), "test");
                systemRejected = false;
                try
                {
                    // Without a registered list, validation must reject this folder.
                    ValidateInstallationDirectory(registeredTarget);
                }
                catch (InvalidDataException)
                {
                    systemRejected = true;
                }
                if (!systemRejected)
                    throw new InvalidDataException("未注册的 LocalAppData 目录不应通过旧版卸载安全策略。");

                // With its own normalized path registered, the same folder must pass.
                ValidateInstallationDirectory(
                    registeredTarget,
                    new[] { NormalizeDirectory(registeredTarget) });
                DeleteDirectoryIfPresent(registeredTarget);
                // The second call confirms that deleting a directory that is already gone is a
                // no-op rather than an error.
                DeleteDirectoryIfPresent(registeredTarget);
            }
            finally
            {
                if (Directory.Exists(registeredTarget))
                    Directory.Delete(registeredTarget, true);
            }

            // Surrounding spaces and quotes must normalize to the same result as the bare path.
            string quotedPath = "  \"" + registeredTarget + "\"  ";
            if (!string.Equals(
                    NormalizeCandidatePath(quotedPath),
                    NormalizeDirectory(registeredTarget),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("带引号的旧版安装位置未正确规范化。");
            }
        }

        /// <summary>
        /// Only DirectoryNotFoundException is swallowed; access errors and locked files still
        /// propagate to the caller.
        /// </summary>
        private static void DeleteDirectoryIfPresent(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        /// <summary>
        /// Rejects the target if it equals, or contains, the platform's own base directory.
        /// Otherwise it must lie strictly inside Program Files, Program Files (x86) or
        /// LocalAppData\Programs, or exactly match a registered target strictly inside
        /// LocalAppData. The directory must also not be empty. For example, C:\Program Files\Foo
        /// passes, while C:\Program Files itself fails.
        /// </summary>
        private static void ValidateInstallationDirectory(
            string path,
            IReadOnlyCollection<string> registeredTargets = null)
        {
            string target = NormalizeDirectory(path);
            string platformRoot = NormalizeDirectory(AppDomain.CurrentDomain.BaseDirectory);
            if (IsSameOrParent(target, platformRoot))
                throw new InvalidDataException("拒绝删除印广云平台自身目录。");

            IEnumerable<string> allowedRoots = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")
                }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(NormalizeDirectory)
                .Distinct(StringComparer.OrdinalIgnoreCase);

            string localAppDataRoot = NormalizeDirectory(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            bool exactRegisteredUserTarget = registeredTargets != null &&
                                             registeredTargets.Contains(target) &&
                                             IsChild(localAppDataRoot, target);
            if (!allowedRoots.Any(root => IsChild(root, target)) && !exactRegisteredUserTarget)
            {
                throw new InvalidDataException(
                    "旧版软件目录不在允许的程序安装范围内，印广云已停止卸载：" + target);
            }
            if (!Directory.EnumerateFileSystemEntries(target).Any())
            {
                throw new InvalidDataException("旧版软件程序目录为空，已停止卸载。");
            }
        }

        /// <summary>
        /// Scans the Uninstall key in all four combinations of the 64-bit or 32-bit view with
        /// CurrentUser or LocalMachine. Matching is by DisplayName through LegacyProductIdentity.
        /// </summary>
        private static List<Registration> FindRegistrations(SoftwareProduct product)
        {
            var result = new List<Registration>();
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey uninstall = root.OpenSubKey(UninstallKeyPath))
                    {
                        // A hive or view without an Uninstall key is simply skipped.
                        if (uninstall == null) continue;
                        foreach (string name in uninstall.GetSubKeyNames())
                        {
                            using (RegistryKey key = uninstall.OpenSubKey(name))
                            {
                                // Subkeys whose names begin with DalvoLor.Product. are never
                                // treated as legacy registrations.
                                if (name.StartsWith("DalvoLor.Product.", StringComparison.OrdinalIgnoreCase))
                                    continue;
                                // If the subkey could not be opened, key is null and every value
                                // read from it becomes an empty string.
                                string displayName = Convert.ToString(key?.GetValue("DisplayName")) ?? "";
                                if (!LegacyProductIdentity.MatchesDisplayName(product, displayName)) continue;
                                result.Add(new Registration
                                {
                                    Hive = hive,
                                    View = view,
                                    SubKeyName = name,
                                    InstallLocation = Convert.ToString(key?.GetValue("InstallLocation")) ?? "",
                                    DisplayIcon = CleanDisplayIcon(Convert.ToString(key?.GetValue("DisplayIcon")) ?? "")
                                });
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Any read or parse failure yields no directories instead of aborting the removal.
        /// </summary>
        private static IEnumerable<string> ReadStateDirectories(string statePath)
        {
            try
            {
                var serializer = new JavaScriptSerializer();
                LegacyState state = serializer.Deserialize<LegacyState>(File.ReadAllText(statePath));
                var result = new List<string>();
                if (state == null) return result;
                if (!string.IsNullOrWhiteSpace(state.InstallLocation)) result.Add(state.InstallLocation);
                if (!string.IsNullOrWhiteSpace(state.ExecutablePath)) result.Add(DirectoryOfFile(state.ExecutablePath));
                return result;
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Processes whose main module path cannot be read are skipped. Any process whose
        /// executable lies inside a target is stopped.
        /// </summary>
        private static void StopProcesses(IReadOnlyCollection<string> targets)
        {
            foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcesses())
            {
                using (process)
                {
                    string path;
                    try { path = process.MainModule?.FileName ?? ""; }
                    catch { continue; }
                    if (!targets.Any(target => IsSameOrParent(NormalizeDirectory(target), Path.GetFullPath(path))))
                        continue;
                    try
                    {
                        // First a graceful close is tried, followed by up to 3 seconds of waiting.
                        // If there is no main window or the process does not exit in time, it is
                        // killed, then given up to 5 more seconds.
                        if (!process.CloseMainWindow() || !process.WaitForExit(3000))
                            process.Kill();
                        process.WaitForExit(5000);
                    }
                    catch
                    {
                        // A failure to stop any process aborts the removal before any directory is
                        // deleted.
                        throw new InvalidOperationException("无法关闭正在运行的旧版软件进程：" + Path.GetFileName(path));
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the .lnk files named after each legacy display name and after the product name.
        /// It searches the user and common Desktop and Start Menu Programs folders, looking only at
        /// their top level.
        /// </summary>
        private static void RemoveLegacyShortcuts(SoftwareProduct product)
        {
            var names = product.LegacyInstalledDisplayNames.Concat(new[] { product.Name }).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string directory in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
            }.Where(Directory.Exists))
            {
                foreach (string name in names)
                {
                    string shortcut = Path.Combine(directory, SafeFileName(name) + ".lnk");
                    if (File.Exists(shortcut)) File.Delete(shortcut);
                }
            }
        }

        /// <summary>
        /// Strips the icon index from a DisplayIcon value. For example, "C:\App\app.exe",0 is
        /// trimmed to C:\App\app.exe",0, the part before the last comma is taken, and the remaining
        /// quote is removed, giving C:\App\app.exe. A comma at index 2 or earlier is not treated as
        /// an index separator.
        /// </summary>
        private static string CleanDisplayIcon(string value)
        {
            string text = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
            int comma = text.LastIndexOf(',');
            if (comma <= 2) return text;
            return text.Substring(0, comma).Trim().Trim('"');
        }

        /// <summary>
        /// Returns an empty string for blank input and for a path with no parent directory.
        /// </summary>
        private static string DirectoryOfFile(string path)
        {
            return string.IsNullOrWhiteSpace(path)
                ? ""
                : Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'))) ?? "";
        }

        internal static string NormalizeCandidatePath(string path)
        {
            return NormalizeDirectory(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
        }

        /// <summary>
        /// Searches recursively and ignores any .exe whose full path contains
        /// "failed-update-quarantine" or "backup", compared case-insensitively. Enumeration errors
        /// count as no executable.
        /// </summary>
        private static bool HasExecutable(string path)
        {
            if (!Directory.Exists(path)) return false;
            try
            {
                return Directory.EnumerateFiles(path, "*.exe", SearchOption.AllDirectories)
                    .Any(file => file.IndexOf("failed-update-quarantine", StringComparison.OrdinalIgnoreCase) < 0 &&
                                 file.IndexOf("backup", StringComparison.OrdinalIgnoreCase) < 0);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removing trailing separators makes C:\A\ and C:\A compare as equal.
        /// </summary>
        private static string NormalizeDirectory(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Checks for a strict descendant only. The separator is appended so that C:\AppX is not
        /// treated as inside C:\App, which means the root must not end with a separator.
        /// </summary>
        private static bool IsChild(string root, string path)
        {
            return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSameOrParent(string parent, string path)
        {
            return string.Equals(parent, path, StringComparison.OrdinalIgnoreCase) || IsChild(parent, path);
        }

        /// <summary>
        /// Every character that is invalid in a file name is replaced with an underscore.
        /// </summary>
        private static string SafeFileName(string value)
        {
            foreach (char invalid in Path.GetInvalidFileNameChars())
                value = value.Replace(invalid, '_');
            return value;
        }

        /// <summary>
        /// Matches the shape of a legacy JSON state file; a missing field keeps its empty default.
        /// </summary>
        private sealed class LegacyState
        {
            public string InstallLocation { get; set; } = "";
            public string ExecutablePath { get; set; } = "";
        }

        /// <summary>
        /// Records where one matching Uninstall subkey lives and the paths read from it, so Delete
        /// can find the subkey again.
        /// </summary>
        private sealed class Registration
        {
            internal RegistryHive Hive { get; set; }
            internal RegistryView View { get; set; }
            internal string SubKeyName { get; set; } = "";
            internal string InstallLocation { get; set; } = "";
            internal string DisplayIcon { get; set; } = "";

            internal void Delete()
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(Hive, View))
                using (RegistryKey uninstall = root.OpenSubKey(UninstallKeyPath, true))
                {
                    // The false argument means a subkey that has already vanished causes no error.
                    // If the Uninstall key is absent, nothing is deleted.
                    uninstall?.DeleteSubKeyTree(SubKeyName, false);
                }
            }
        }
    }
}
