/*
 * Resolves where the photo layout tool keeps its roaming, local and identity data, and refuses
 * paths that pass through directory junctions or symbolic links. When the standalone product
 * context is enabled for that product key, the context's roots replace the per-user application
 * data folders. PhotoIdentityRoot chooses the managed root, the legacy root or an error from which
 * folders and JSON marker files exist. DisableLegacyImportAfterCleanup writes the marker that
 * PhotoIdentityRoot later checks, and every path either touches first goes through
 * RequireNoReparse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    public static class ManagedProductDataPaths
    {
        public const string PhotoRelativeRoot = @"DalvoLor\ManagedProducts\photo-layout-tool";
        public const string PhotoBetaRelativeRoot = @"DalvoLor\ManagedProducts\photo-layout-tool-beta";

        /// <summary>
        /// Beta only changes the relative folder under ApplicationData; in standalone mode the flag
        /// is ignored and the context's roaming root is returned.
        /// </summary>
        public static string PhotoRoaming(bool beta = false)
        {
            return StandaloneProductContext.IsEnabled &&
                StandaloneProductContext.ProductKey == "photo-layout-tool"
                ? StandaloneProductContext.RoamingDataRoot
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    beta ? PhotoBetaRelativeRoot : PhotoRelativeRoot);
        }

        public static string PhotoLocal(bool beta = false)
        {
            return StandaloneProductContext.IsEnabled &&
                StandaloneProductContext.ProductKey == "photo-layout-tool"
                ? StandaloneProductContext.LocalDataRoot
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    beta ? PhotoBetaRelativeRoot : PhotoRelativeRoot);
        }

        /// <summary>
        /// Takes the roaming base folder, not a product root, and appends the product folders;
        /// outside standalone mode it has no beta variant and uses the non-beta relative root.
        /// </summary>
        public static string PhotoIdentityRoot(string roamingRoot)
        {
            if (StandaloneProductContext.IsEnabled &&
                StandaloneProductContext.ProductKey == "photo-layout-tool")
            {
                RequireNoReparse(StandaloneProductContext.RoamingDataRoot);
                return StandaloneProductContext.RoamingDataRoot;
            }

            var managedRoot = Path.Combine(roamingRoot, PhotoRelativeRoot);
            RequireNoReparse(managedRoot);
            if (!Directory.Exists(managedRoot))
            {
                // The earlier migration intentionally leaves the previous tool's private data
                // in place. Once this hidden migration is complete, the
                // generic platform cleanup may run naturally, including while
                // the production tool is open. After proving that completion
                // marker, isolate new identity from that old private data;
                // the platform top level has no other Photo source.
                var legacyMarker = Path.Combine(roamingRoot, "DalvoLor", "ManagedProductMigration", "photo-layout-tool.json");
                RequireNoReparse(legacyMarker);
                if (File.Exists(legacyMarker))
                {
                    // Caps the marker at 64 KiB before reading it into memory; a larger file is
                    // treated as invalid instead of being parsed.
                    if (new FileInfo(legacyMarker).Length > 65536)
                        throw new InvalidDataException("证件照迁移历史无效。");
                    var serializer = new JavaScriptSerializer();
                    var marker = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(legacyMarker, Encoding.UTF8));
                    object productKey;
                    object disabled;
                    // The marker counts only when productKey equals the product key and
                    // legacyImportDisabled is the boolean true; a string "true" or a missing field
                    // throws instead of falling back to the legacy root.
                    if (marker == null || !marker.TryGetValue("productKey", out productKey) ||
                        Convert.ToString(productKey) != "photo-layout-tool" ||
                        !marker.TryGetValue("legacyImportDisabled", out disabled) ||
                        !(disabled is bool && (bool)disabled))
                    {
                        throw new InvalidDataException("证件照迁移历史无效，未重新生成安装证明。");
                    }
                    // Returns the managed root even though that directory does not exist yet, so
                    // new identity lands there and not in the old private data.
                    return managedRoot;
                }
                var legacyRoot = Path.Combine(roamingRoot, "DalvoLor", "PhotoLayoutTool");
                RequireNoReparse(legacyRoot);
                return legacyRoot;
            }
            var recovery = Path.Combine(managedRoot, "managed-data-migration.json");
            RequireNoReparse(recovery);
            if (File.Exists(recovery))
            {
                if (new FileInfo(recovery).Length > 65536)
                    throw new InvalidDataException("新版证件照迁移记录无效，请恢复账号身份。");
                var serializer = new JavaScriptSerializer();
                var state = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(recovery, Encoding.UTF8));
                object required;
                // The as bool? cast turns a missing or non-boolean value into null, and null !=
                // false is true, so only an explicit false lets the managed root through.
                if (state == null || !state.TryGetValue("identityRecoveryRequired", out required) ||
                    required as bool? != false)
                {
                    // The managed root remains upgradeable, but equal
                    // fingerprints cannot be blindly server-rebound. A
                    // second install already preserved its own receipt;
                    // canonical recovery resumes from that receipt.
                    throw new InvalidDataException("新版证件照的原安装身份尚未恢复；本地功能可继续使用，请通过正常账号流程恢复。未重新生成安装证明。");
                }
            }
            return managedRoot;
        }

        /// <summary>
        /// Records that legacy import is finished for the photo product or its beta, and ignores
        /// any other key. The file is named after the key, so the photo key writes the
        /// photo-layout-tool.json marker read by PhotoIdentityRoot.
        /// </summary>
        public static void DisableLegacyImportAfterCleanup(string productKey, string roamingRoot)
        {
            if (productKey != "photo-layout-tool" && productKey != "photo-layout-tool-beta")
                return;
            var directory = Path.Combine(
                roamingRoot,
                "DalvoLor",
                "ManagedProductMigration");
            RequireNoReparse(directory);
            Directory.CreateDirectory(directory);
            var path = Path.Combine(
                directory,
                productKey + ".json");
            RequireNoReparse(path);
            // Writing to a uniquely named sibling first and then moving or replacing it means a
            // reader never sees a half-written marker; the GUID suffix keeps concurrent writers
            // apart.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(
                temporary,
                new JavaScriptSerializer().Serialize(new
                {
                    schemaVersion = 1,
                    productKey,
                    legacyImportDisabled = true
                }),
                new UTF8Encoding(false));
            // File.Move fails when the destination exists, so an existing marker is swapped in
            // with File.Replace instead.
            if (File.Exists(path))
                File.Replace(temporary, path, null);
            else
                File.Move(temporary, path);
        }

        /// <summary>
        /// Walks from the full path up through each parent until Path.GetDirectoryName returns null
        /// past the root. It throws if any existing component has the ReparsePoint attribute, and
        /// skips components that do not exist yet, so paths about to be created can still be
        /// checked.
        /// </summary>
        public static void RequireNoReparse(string path)
        {
            var current = Path.GetFullPath(path);
            while (!String.IsNullOrEmpty(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) &&
                    (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("证件照数据路径包含目录联接或符号链接，已停止读取。");
                }
                current = Path.GetDirectoryName(current);
            }
        }
    }
}
