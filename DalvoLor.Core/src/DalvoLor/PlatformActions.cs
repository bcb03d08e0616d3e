/*
 * Holds two static helpers. ProductPrerequisitePolicy checks that each route of a listed product
 * declares the runtime prerequisite ids its product key requires. Win7 editions of three products
 * get a separate rule: pinned to Windows 6.1 and a matching architecture, with only an exact
 * prerequisite set. ProductRecoveryEntry copies an embedded executable into a folder keyed by a
 * hash of the launcher path and records the launcher's directory beside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace DalvoLor
{
    public static class ProductPrerequisitePolicy
    {
        public static void Validate(SoftwareProduct product)
        {
            string[] required;
            // Products without a table entry are not checked at all.
            if (!RequiredByProduct.TryGetValue(product.ProductKey, out required)) return;
            foreach (var route in product.Routes)
            {
                // Declared ids are compared case-insensitively in the missing-id check below.
                var declared = new HashSet<string>(route.Prerequisites.Select(item => item.Id), StringComparer.OrdinalIgnoreCase);
                var routeRequired = required;
                if (product.ProductKey.Equals("photo-layout-tool", StringComparison.OrdinalIgnoreCase)
                    || product.ProductKey.Equals("photo-layout-tool-beta", StringComparison.OrdinalIgnoreCase)
                    || product.ProductKey.Equals("file-print-assistant", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: file-print-assistant on win7-x86 needs webview2-win7-109-x86 and
                    // dotnet-framework-4.8. It throws if the route is not exactly 6.1–6.1, if the
                    // architecture is not x86, or if any other id is declared. That last test uses
                    // string.Equals and is case-sensitive.
                    if (route.Edition == "win7-x64" || route.Edition == "win7-x86")
                    {
                        const int win7 = 6;
                        string arch = route.Edition == "win7-x86" ? "x86" : "x64";
                        string webView = arch == "x86" ? "webview2-win7-109-x86" : "webview2-win7-109-x64";
                        routeRequired = product.ProductKey.Equals("file-print-assistant", StringComparison.OrdinalIgnoreCase)
                            ? new[] { webView, "dotnet-framework-4.8" }
                            : new[] { webView };
                        if (route.MinimumWindowsMajor != win7 || route.MinimumWindowsMinor != 1
                            || route.MaximumWindowsMajor != win7 || route.MaximumWindowsMinor != 1
                            || PlatformArchitecture.PackageArchitecture(route.Architecture) != arch
                            || declared.Any(id => !Array.Exists(routeRequired, id.Equals)))
                            throw new InvalidDataException(product.ProductKey + " Win7 路线必须限定 Windows 6.1 及匹配的架构，且不得携带现代系统组件。");
                    }
                }
                // Non-Win7 routes need the full table entry, while Win7 routes need the reduced
                // set chosen above.
                var missing = routeRequired.Where(id => !declared.Contains(id)).ToArray();
                if (missing.Length > 0)
                    throw new InvalidDataException(product.ProductKey + " 路线 " + route.Edition + " 缺少平台强制系统前置：" + string.Join(", ", missing));
            }
        }
        public static void Validate(SoftwareCatalog catalog)
        {
            // Every product is validated except one exact v5 release that declares no
            // prerequisites on any route.
            foreach (var product in catalog.Products)
            {
                // 历史 v5 产物在最终商店必须字节级不变；新系统前置从 v6 开始强制。
                if (catalog.CatalogVersion == 5 && string.Equals(product.ProductKey, "photo-layout-tool", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(product.Version, "3.3.39", StringComparison.OrdinalIgnoreCase)
                    && product.ReleaseSequence == 2
                    && product.Routes.All(route => route.Prerequisites.Count == 0))
                    continue;
                Validate(product);
            }
        }

        private static readonly Dictionary<string, string[]> RequiredByProduct = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["valtatix-erp"] = new[] { "webview2-evergreen" },
            ["photo-layout-tool"] = new[] { "webview2-evergreen", "dotnet-desktop-8-x64" },
            ["photo-layout-tool-beta"] = new[] { "webview2-evergreen", "dotnet-desktop-8-x64" },
            ["file-print-assistant"] = new[] { "webview2-evergreen", "dotnet-desktop-8-x64" },
            ["cdr-export-plugin"] = new[] { "webview2-evergreen", "dotnet-framework-4.8", "dotnet-desktop-8-x64", "dotnet-aspnetcore-8-x64" }
        };
    }

    public static class ProductRecoveryEntry
    {
        // Neither the product version nor a channel is part of the identity:
        // the host for one product launcher serves it for every client.
        public static string PathFor(string launcher, bool allUsers = false)
        {
            // The full path is upper-cased, so paths that differ only in case hash to the same
            // folder. SHA-256 gives 32 bytes, which become 64 hex characters once the dashes are
            // removed.
            string logicalIdentity = System.IO.Path.GetFullPath(launcher).ToUpperInvariant();
            using (var sha = SHA256.Create())
            {
                string id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(logicalIdentity))).Replace("-", "");
                // allUsers selects the machine-wide program data folder. Otherwise the per-user
                // local app data folder is used.
                string root = Environment.GetFolderPath(allUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData);
                return System.IO.Path.Combine(root, "DalvoLor", "ProductLaunchers", id, "DalvoLorProductEntry.exe");
            }
        }
        /// <summary>
        /// True when the existing path is the launcher itself, or its per-user or all-users
        /// recovery entry, compared case-insensitively.
        /// </summary>
        public static bool Matches(string existing, string launcher)
            => string.Equals(System.IO.Path.GetFullPath(existing), System.IO.Path.GetFullPath(launcher), StringComparison.OrdinalIgnoreCase)
               || string.Equals(System.IO.Path.GetFullPath(existing), PathFor(launcher), StringComparison.OrdinalIgnoreCase)
               || string.Equals(System.IO.Path.GetFullPath(existing), PathFor(launcher, true), StringComparison.OrdinalIgnoreCase);
        public static string Ensure(string launcher, bool allUsers = false)
        {
            // Only a launcher with this exact file name gets a recovery entry. Any other path is
            // returned unchanged.
            if (!string.Equals(System.IO.Path.GetFileName(launcher), "DalvoLorLauncher.exe", StringComparison.OrdinalIgnoreCase)) return launcher;
            string destination = PathFor(launcher, allUsers);
            using (var input = typeof(ProductRecoveryEntry).Assembly.GetManifestResourceStream("DalvoLor.ProductEntry.exe")
                ?? throw new InvalidOperationException("缺少软件启动恢复组件。"))
            using (var memory = new MemoryStream())
            {
                input.CopyTo(memory);
                byte[] bytes = memory.ToArray();
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination));
                // The file is rewritten only when its bytes differ. It goes to a temp file first,
                // then File.Replace or File.Move puts it in place, so the destination is never
                // half-written. The finally block removes a leftover temp file.
                if (!File.Exists(destination) || !File.ReadAllBytes(destination).SequenceEqual(bytes))
                {
                    string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.WriteAllBytes(temporary, bytes);
                    try { if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination); }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                }
                // The hint holds the launcher's directory and is rewritten only when its text
                // differs.
                string hint = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(destination), "platform-path.txt");
                string location = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(launcher));
                if (!File.Exists(hint) || File.ReadAllText(hint) != location) File.WriteAllText(hint, location, new UTF8Encoding(false));
                return destination;
            }
        }
    }
}
