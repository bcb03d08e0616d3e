/*
 * Gives two fixed machine-wide locations, one under Program Files and one for product state under
 * the common application data folder, plus private checks for path values read from a receipt
 * dictionary. ReceiptRoot requires a string field, SameRoot compares its normalized form with an
 * expected root, Root normalizes the path and rejects drive roots, and NoLinks rejects any
 * existing component that is a reparse point.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DalvoLor
{
    /// <summary>
    /// Pure authority contract for recovering a retained current-user ERP client.
    /// </summary>
    public static class ExistingCurrentUserLegacyClient
    {
        public static string LegacyProgramRoot
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "DalvoLor");
            }
        }

        public static string LegacyProductsRoot
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "DalvoLor",
                    "Platform",
                    "state",
                    "products");
            }
        }

        private static bool ReceiptRoot(
            Dictionary<string, object> receipt,
            string field,
            string expected)
        {
            object value;
            // A missing or non-string field returns false, but a string that is not rooted or that
            // resolves to a drive root throws from Root instead.
            return receipt.TryGetValue(field, out value) &&
                   value is string &&
                   SameRoot((string)value, expected);
        }

        private static bool SameRoot(string path, string expected)
        {
            // A blank path is false before Root runs; the expected value is compared as given,
            // ignoring case.
            return !string.IsNullOrWhiteSpace(path) && string.Equals(
                Root(path),
                expected,
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool Inside(string path, string root)
        {
            // Appending the separator keeps C:\App from matching C:\Apple\x; the root itself does
            // not count as inside.
            return path.StartsWith(
                root + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
        }

        private static string Root(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                throw new InvalidDataException("保留软件路径无效。");

            string root = Path.GetFullPath(path).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            // After trimming, C:\ becomes C:, which has length 2, so drive roots are rejected.
            if (root.Length <= 3)
                throw new InvalidDataException("保留软件路径不能是磁盘根目录。");

            NoLinks(root);
            return root;
        }

        private static void NoLinks(string path)
        {
            // Walks up through each parent until GetDirectoryName returns null past the root;
            // components that do not exist are skipped.
            for (string current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) &&
                    (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("保留软件路径不能经过链接。");
                }
            }
        }
    }
}
