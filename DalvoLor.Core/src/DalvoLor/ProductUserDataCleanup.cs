/*
 * Deletes per-product user data directories under one user's Roaming and Local AppData, and
 * optionally a download cache, limited to whitelisted relative paths per product key. Clean
 * deletes at once. PrepareUninstall builds an UninstallPlan whose AfterUninstall validates before
 * and after running the uninstaller and then deletes. Every target is resolved under its root, and
 * the chain from root to target plus the whole subtree is checked for reparse points so a link
 * cannot steer deletion outside. All validation finishes before the first delete, and read-only
 * attributes are cleared so recursive Directory.Delete succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalvoLor {
public sealed class ProductUserDataCleanupResult {
  public int DeletedDirectoryCount { get; internal set; }
  /// <summary>
  /// True only when at least one existing directory was deleted.
  /// </summary>
  public bool HadData { get { return DeletedDirectoryCount>0; } }
}

public static class ProductUserDataCleanup {
  public sealed class UninstallPlan {
    /// <summary>
    /// paths are resolved absolute targets, and roots are the directories each target must lie
    /// under.
    /// </summary>
    readonly string[] paths,roots;
    /// <summary>
    /// Validating in the constructor makes PrepareUninstall fail before any uninstaller runs.
    /// </summary>
    internal UninstallPlan(string[] paths,string[] roots) { this.paths=paths;this.roots=roots;Validate(); }
    /// <summary>
    /// A missing target is fine, but a file sitting at a target path stops the cleanup.
    /// </summary>
    void Validate() { foreach(var path in paths) { ManagedProductDataPaths.RequireNoReparse(path);if(Directory.Exists(path)) ProductUserDataCleanup.ValidateTree(path,roots);else if(File.Exists(path))throw new InvalidDataException("应用数据目录被文件占用，已停止清理。"); } }
    /// <summary>
    /// The uninstaller runs between two validations because it may alter the tree. If it throws,
    /// nothing is deleted, and only directories that still exist are removed.
    /// </summary>
    public void AfterUninstall(Action uninstall) { Validate();uninstall();Validate(); foreach(var path in paths.Where(Directory.Exists)) { ProductUserDataCleanup.PrepareForDeletion(path);Directory.Delete(path,true); } }
  }
  /// <summary>
  /// These products can be cleaned directly and on uninstall, and IsSupported consults only this
  /// table.
  /// </summary>
  static readonly IReadOnlyDictionary<string,RelativeTarget[]> Targets=new Dictionary<string,RelativeTarget[]>(StringComparer.OrdinalIgnoreCase) {
    ["photo-layout-tool"]=new[]{Roaming(@"DalvoLor\ManagedProducts\photo-layout-tool"),Roaming(@"DalvoLor\PhotoLayoutTool-TauriPreview"),Local(@"DalvoLor\ManagedProducts\photo-layout-tool"),Local(@"DalvoLor\PhotoLayoutTool-TauriPreview")},
    ["photo-layout-tool-beta"]=new[]{Roaming(@"DalvoLor\ManagedProducts\photo-layout-tool-beta"),Roaming(@"DalvoLor\PhotoLayoutTool-TauriBeta"),Local(@"DalvoLor\ManagedProducts\photo-layout-tool-beta"),Local(@"DalvoLor\PhotoLayoutTool-TauriBeta")},
    ["file-print-assistant"]=new[]{Roaming(@"DalvoLor\PrintAssistant-Beta"),Local(@"DalvoLor\PrintAssistant-Beta")},
    ["valtatix-erp"]=new[]{Roaming(@"DalvoLor\PrintAdERP-TauriBeta"),Local(@"DalvoLor\PrintAdERP-TauriBeta")},
    ["font-manager"]=new[]{Local(@"com.dalvolor.font-manager.local")}
  };
  /// <summary>
  /// Uninstall-only products, where an empty array leaves just the shared plugin-data path and any
  /// optional extras.
  /// </summary>
  static readonly IReadOnlyDictionary<string,RelativeTarget[]> UninstallTargets=new Dictionary<string,RelativeTarget[]>(StringComparer.OrdinalIgnoreCase) {
    ["erp-font-manager"]=new[]{Local(@"com.dalvolor.font-manager.local")},
    ["banner-print"]=new[]{Local(@"DalvoLor\BannerPrint")},
    ["cdr-version-converter"]=new RelativeTarget[0],
    ["receive-assistant"]=new[]{Local(@"OrganizerStandalone")},["ai-design"]=new[]{Roaming(@"DalvoLor\AiDesign-TauriPreview"),Local(@"DalvoLor\AiDesign-TauriPreview")},["ai-design-beta"]=new[]{Roaming(@"DalvoLor\AiDesign-TauriBeta"),Local(@"DalvoLor\AiDesign-TauriBeta")},["cdr-export-plugin"]=new RelativeTarget[0]
  };
  sealed class RelativeTarget { public RelativeTarget(bool roaming,string relativePath){Roaming=roaming;RelativePath=relativePath;} public bool Roaming{get;} public string RelativePath{get;} }
  public static UninstallPlan PrepareUninstall(string productKey,string roamingRoot,string localRoot,bool standalone,bool includeSharedAccount=false,string verifiedCacheRoot=null) {
    // In a standalone context only a standalone uninstall of an allowed key may proceed.
    if(StandaloneProductContext.IsEnabled) { if(!standalone||!StandaloneProductContext.Allows(productKey)) throw new InvalidDataException("清理目标不属于当前独立应用。"); }
    var roots=new[]{RequireRoot(roamingRoot,"Roaming AppData"),RequireRoot(localRoot,"Local AppData")};
    var roaming=new DirectoryInfo(roots[0]);var local=new DirectoryInfo(roots[1]);
    if(!roaming.Name.Equals("Roaming",StringComparison.OrdinalIgnoreCase)||!local.Name.Equals("Local",StringComparison.OrdinalIgnoreCase)||!string.Equals(roaming.Parent?.FullName,local.Parent?.FullName,StringComparison.OrdinalIgnoreCase)||!string.Equals(roaming.Parent?.Name,"AppData",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("用户数据目录不属于同一个 Windows 用户，已停止卸载清理。");
    var targets=new List<RelativeTarget>();
    if(standalone) { IndependentProductUninstall.RequireProduct(productKey);targets.Add(Roaming(@"DalvoLor\Standalone\"+productKey));targets.Add(Local(@"DalvoLor\Standalone\"+productKey)); }
    else {
      RelativeTarget[] product;
      // Targets is checked first, so a key present in both tables uses its Targets entry.
      if(!Targets.TryGetValue(productKey,out product)&&!UninstallTargets.TryGetValue(productKey,out product)) throw new InvalidOperationException("该软件尚未登记卸载数据范围，请先补齐登记；本次未卸载或清理。");
      targets.AddRange(product);targets.Add(Local(@"DalvoLor\Platform\plugin-data\"+productKey));
    }
    if(includeSharedAccount) targets.Add(Local(@"DalvoLor\ProductAccounts\"+productKey));
    var paths=targets.Select(target=>ResolveChild(target.Roaming?roots[0]:roots[1],target.RelativePath)).ToList();
    // The cache becomes a third root so ValidateTree can find a containing root for the cache
    // path.
    if(verifiedCacheRoot!=null) { var cache=RequireRoot(verifiedCacheRoot,"应用下载缓存");paths.Add(ResolveChild(cache,@"products\"+PlatformStateStore.SafeProductKey(productKey)));roots=roots.Concat(new[]{cache}).ToArray(); }
    // Duplicates are removed case-insensitively because whitelist entries may resolve to the same
    // directory.
    return new UninstallPlan(paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),roots);
  }

  public static bool IsSupported(string productKey) {
    return !string.IsNullOrWhiteSpace(productKey)&&Targets.ContainsKey(productKey);
  }

  public static ProductUserDataCleanupResult Clean(string productKey) {
    return Clean(productKey,Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
  }

  public static ProductUserDataCleanupResult Clean(string productKey,string roamingRoot,string localRoot) {
    RelativeTarget[] target;
    // A null key is looked up as "", which matches no entry.
    if(!Targets.TryGetValue(productKey??"",out target)) throw new InvalidOperationException("该软件尚未登记可安全清理的数据范围。");
    if(StandaloneProductContext.IsEnabled) {
      // In a standalone context only photo-layout-tool is allowed, and its whitelist is replaced
      // by the standalone Data directories.
      if(!StandaloneProductContext.Allows(productKey)||productKey!="photo-layout-tool") throw new InvalidOperationException("未登记此独立软件可清理的数据范围。");
      target=new[]{Roaming(@"DalvoLor\Standalone\photo-layout-tool\Data"),Local(@"DalvoLor\Standalone\photo-layout-tool\Data")};
    }
    var roots=new[]{RequireRoot(roamingRoot,"Roaming AppData"),RequireRoot(localRoot,"Local AppData")};
    // Absent directories are dropped, so DeletedDirectoryCount counts only directories that
    // existed.
    var paths=target.Select(item=>ResolveChild(item.Roaming?roots[0]:roots[1],item.RelativePath))
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .Where(Directory.Exists)
      .ToArray();
    // Every tree is validated before anything is deleted, so one reparse point leaves all data in
    // place.
    foreach(var path in paths) ValidateTree(path,roots);
    if(!StandaloneProductContext.IsEnabled) ManagedProductDataPaths.DisableLegacyImportAfterCleanup(productKey,roots[0]);
    foreach(var path in paths) {
      PrepareForDeletion(path);
      Directory.Delete(path,true);
    }
    return new ProductUserDataCleanupResult { DeletedDirectoryCount=paths.Length };
  }

  static RelativeTarget Roaming(string path) { return new RelativeTarget(true,path); }
  static RelativeTarget Local(string path) { return new RelativeTarget(false,path); }
  static string RequireRoot(string path,string label) {
    if(string.IsNullOrWhiteSpace(path)||!Path.IsPathRooted(path)) throw new InvalidOperationException("无法定位 "+label+"，已停止清理。");
    // Trailing separators are trimmed so later root-plus-separator prefix checks work. For
    // example, ...\Roaming\ becomes ...\Roaming.
    return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
  }

  static string ResolveChild(string root,string relative) {
    if(Path.IsPathRooted(relative)) throw new InvalidDataException("软件数据白名单包含无效绝对路径。");
    // GetFullPath collapses "..", so a relative path like ..\x is caught by the prefix check
    // below.
    var resolved=Path.GetFullPath(Path.Combine(root,relative));
    if(!resolved.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("软件数据白名单超出当前用户目录，已停止清理。");
    return resolved;
  }

  static void ValidateTree(string target,IReadOnlyList<string> roots) {
    // The longest matching root wins, so a cache root nested inside Local is treated as the
    // containing root.
    var containing=roots.OrderByDescending(item=>item.Length).First(item=>target.StartsWith(item+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase));
    // Walks from the target up to, but not including, the root, rejecting any existing ancestor
    // that is a reparse point.
    for(var current=new DirectoryInfo(target);current!=null&&!string.Equals(current.FullName.TrimEnd(Path.DirectorySeparatorChar),containing,StringComparison.OrdinalIgnoreCase);current=current.Parent)
      if(current.Exists&&(current.Attributes&FileAttributes.ReparsePoint)!=0) RejectReparsePoint();
    ValidateDirectory(target);
  }

  static void ValidateDirectory(string directory) {
    var info=new DirectoryInfo(directory);
    if((info.Attributes&FileAttributes.ReparsePoint)!=0) RejectReparsePoint();
    // A reparse point throws before any recursion, so links are never descended into.
    foreach(var item in info.EnumerateFileSystemInfos()) {
      if((item.Attributes&FileAttributes.ReparsePoint)!=0) RejectReparsePoint();
      if(item is DirectoryInfo) ValidateDirectory(item.FullName);
    }
  }
  static void RejectReparsePoint() { throw new InvalidDataException("软件数据目录包含链接或重解析点，为避免影响目录外文件，本次未清理任何数据。"); }

  static void PrepareForDeletion(string directory) {
    // Clears ReadOnly on every file, then on every subdirectory deepest-path-first, then on the
    // directory itself, so the recursive delete does not fail on read-only entries.
    foreach(var file in Directory.EnumerateFiles(directory,"*",SearchOption.AllDirectories)) File.SetAttributes(file,File.GetAttributes(file)&~FileAttributes.ReadOnly);
    foreach(var child in Directory.EnumerateDirectories(directory,"*",SearchOption.AllDirectories).OrderByDescending(item=>item.Length)) File.SetAttributes(child,File.GetAttributes(child)&~FileAttributes.ReadOnly);
    File.SetAttributes(directory,File.GetAttributes(directory)&~FileAttributes.ReadOnly);
  }
}
}
