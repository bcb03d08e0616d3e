using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;

namespace DalvoLor
{
    internal static class ProductVersionCleanup
    {
        /// <summary>
        /// Folder names look like "1.2.3-beta-42-0a1b2c3d": version, optional tag, release sequence
        /// (group 1), then eight hex digits. Only folders in this shape are ever listed, queued or
        /// retired.
        /// </summary>
        private static readonly Regex Slot = new Regex(@"^\d+\.\d+\.\d+(?:-[A-Za-z0-9._-]+)?-(\d+)-[a-fA-F0-9]{8}$");

        internal static string[] Snapshot(string versionsRoot)
        {
            try
            {
                CheckAncestors(versionsRoot);
                return Directory.GetDirectories(versionsRoot)
                    .Where(path => Slot.IsMatch(Path.GetFileName(path)))
                    .ToArray();
            }
            catch (Exception error) when (IsDeferred(error))
            {
                Trace.TraceWarning("Version cleanup deferred: " + error.Message);
                return Array.Empty<string>();
            }
        }

        internal static void Queue(
            string versionsRoot,
            PlatformProductState committed,
            string[] candidates,
            string installationRoot)
        {
            foreach (var candidate in candidates)
            {
                try
                {
                    if (!CanRetire(candidate, committed, versionsRoot))
                        continue;
                    var fullPath = Path.GetFullPath(candidate);
                    if (!Directory.Exists(fullPath))
                        continue;
                    CheckAncestors(fullPath);
                    ProductTransactionEngine.ValidateOwnedVersion(
                        committed.ProductKey,
                        fullPath,
                        installationRoot);
                    // The key is the full path, so queuing the same folder twice overwrites one
                    // entry.
                    committed.DeferredVersionCleanup[fullPath] = installationRoot;
                }
                catch (Exception error) when (IsDeferred(error))
                {
                    Trace.TraceWarning("Version retirement queue deferred for {0}: {1}", candidate, error.Message);
                }
            }
        }

        internal static bool CanRetire(
            string candidate,
            PlatformProductState current,
            string versionsRoot,
            bool alreadyQueued = false)
        {
            // Active, previous and retained versions are never retired, even when already queued.
            if (Same(candidate, current.ActiveVersionDirectory) ||
                Same(candidate, current.PreviousVersionDirectory) ||
                ProductInstallationMigration.IsRetained(current, candidate))
            {
                return false;
            }
            var fullPath = Path.GetFullPath(candidate);
            var match = Slot.Match(Path.GetFileName(fullPath));
            // A candidate must sit directly under versionsRoot; a matching name nested deeper is
            // refused. Sequences newer than the committed release are kept unless the entry was
            // already queued, e.g. sequence 42 with ReleaseSequence 41 stays.
            return Same(Path.GetDirectoryName(fullPath), versionsRoot) &&
                   match.Success &&
                   long.TryParse(match.Groups[1].Value, out var sequence) &&
                   (alreadyQueued || sequence <= current.ReleaseSequence);
        }

        internal static bool TryDelete(string candidate, Func<bool>? mayContinue)
        {
            if (!Directory.Exists(candidate))
                return true;
            CheckAncestors(candidate);
            // The whole tree is checked for reparse points before anything is deleted, so a link
            // found deep inside leaves the folder untouched.
            if (!CheckTree(candidate, mayContinue))
                return false;
            // mayContinue is polled between steps; a false answer stops the work and reports
            // false, leaving a partial tree that a later call can finish.
            if ((mayContinue != null && !mayContinue()) || IsRunning(candidate, mayContinue))
                return false;
            return DeleteTree(candidate, mayContinue);
        }

        private static bool Same(string? first, string? second)
        {
            return !string.IsNullOrWhiteSpace(first) &&
                   !string.IsNullOrWhiteSpace(second) &&
                   string.Equals(Path.GetFullPath(first!).TrimEnd('\\', '/'),
                       Path.GetFullPath(second!).TrimEnd('\\', '/'),
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// These failures postpone cleanup to a later run instead of failing the caller.
        /// </summary>
        private static bool IsDeferred(Exception error)
        {
            return error is IOException || error is UnauthorizedAccessException ||
                   error is SecurityException || error is ArgumentException ||
                   error is NotSupportedException;
        }

        private static void CheckAncestors(string path)
        {
            // Walks every ancestor up to the root, so a link anywhere above the path aborts the
            // operation with an IOException rather than following it elsewhere.
            for (var current = new DirectoryInfo(path); current != null; current = current.Parent)
                CheckLink(current);
        }

        private static void CheckLink(FileSystemInfo node)
        {
            // Refresh is needed because attributes on a FileSystemInfo are cached from when it was
            // created or enumerated.
            node.Refresh();
            if ((node.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Version cleanup skips reparse points.");
        }

        private static bool CheckTree(string path, Func<bool>? mayContinue)
        {
            if (mayContinue != null && !mayContinue()) return false;
            foreach (var node in new DirectoryInfo(InstallationIoPath.ForIo(path, true)).GetFileSystemInfos())
            {
                if (mayContinue != null && !mayContinue()) return false;
                CheckLink(node);
                if (node is DirectoryInfo && !CheckTree(node.FullName, mayContinue)) return false;
            }
            return true;
        }

        private static bool IsRunning(string directory, Func<bool>? mayContinue)
        {
            // The trailing separator stops "...\v1" from matching a process under "...\v10".
            var prefix = directory.TrimEnd('\\') + "\\";
            var processes = Process.GetProcesses();
            try
            {
                foreach (var process in processes)
                {
                    // A withdrawn permission counts as "running" so the caller does not delete.
                    if (mayContinue != null && !mayContinue()) return true;
                    // Processes whose main module cannot be read are skipped, so a program whose
                    // path is unreadable is not detected.
                    try { if ((process.MainModule?.FileName ?? "").StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true; }
                    catch (Exception error) when (error is System.ComponentModel.Win32Exception || error is InvalidOperationException || error is NotSupportedException) { }
                }
                return false;
            }
            finally
            {
                foreach (var process in processes) process.Dispose();
            }
        }

        private static bool DeleteTree(string path, Func<bool>? mayContinue)
        {
            if (mayContinue != null && !mayContinue()) return false;
            CheckAncestors(path);
            foreach (var node in new DirectoryInfo(InstallationIoPath.ForIo(path, true)).GetFileSystemInfos())
            {
                if (mayContinue != null && !mayContinue()) return false;
                CheckLink(node);
                if (node is DirectoryInfo)
                {
                    if (!DeleteTree(node.FullName, mayContinue)) return false;
                }
                else
                {
                    // Clears read-only and similar attributes, which would otherwise make Delete
                    // fail.
                    node.Attributes = FileAttributes.Normal;
                    node.Delete();
                }
            }
            if (mayContinue != null && !mayContinue()) return false;
            // Non-recursive delete: any entry that appeared after enumeration makes this throw
            // instead of being removed unchecked.
            Directory.Delete(path, false);
            return true;
        }
    }
}
