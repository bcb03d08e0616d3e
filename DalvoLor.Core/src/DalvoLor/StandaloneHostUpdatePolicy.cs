/*
 * Verifies signed update policies for standalone host programs and checks that host files on disk
 * carry the compiled product identity. SelectVerified checks the policy envelope and its expiry,
 * then resolves channel, product and architecture to a release id. It requires exactly one release
 * record whose payload hash equals that id, decodes the installer from it, and passes it to
 * PlatformUpdatePolicy.Select to decide whether it applies. ReadCompiledProduct reads a product
 * identity from assembly metadata without running the file, and VerifyHostDirectory applies it to
 * each host file. CheckInstallerTarget and CheckInstalledHost combine these checks, return 0 on
 * success and throw otherwise.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection;
namespace DalvoLor {
/// <summary>
/// Decoded from a release record's payload; SelectVerified throws unless ProtocolVersion is 1 and
/// ProductKey equals the requested product.
/// </summary>
public sealed class StandaloneHostRelease {
 public int ProtocolVersion{get;set;}=1;
 public string ProductKey{get;set;}="";
 public PlatformUpdateRelease Installer{get;set;}=new PlatformUpdateRelease();
}
public sealed class StandaloneHostPolicyFields {
 public List<ImmutableRelease> StandaloneHostReleases{get;set;}=new List<ImmutableRelease>();
 /// <summary>
 /// Nested lookup keyed by channel, then product key, then architecture, ending in a release id
 /// that must equal the hash of exactly one entry in StandaloneHostReleases.
 /// </summary>
 public Dictionary<string,Dictionary<string,Dictionary<string,string>>> StandaloneHostTargets{get;set;}=new Dictionary<string,Dictionary<string,Dictionary<string,string>>>();
}
public static class StandaloneHostUpdatePolicy {
 public static StandaloneHostRelease SelectVerified(string envelope,CatalogSource trust,string productKey,string channel,string currentVersion,string minimumVersion,string architecture,Version windowsVersion) {
  RequireProduct(productKey);CatalogChannels.Require(channel);
  // Only checks that both strings parse; the parsed value is discarded, and the actual comparisons
  // happen later through CompareVersion and Select.
  Version version;if(!Version.TryParse(currentVersion,out version)||!Version.TryParse(minimumVersion,out version))throw new InvalidDataException("独立宿主能力版本无效。");
  var policy=CatalogSecurity.VerifyPolicy(envelope,trust);DateTimeOffset expires;
  // The policy is rejected before its payload is decoded if the schema is not 1, the revision is
  // below 1, or expiry is at or before the current UTC time.
  if(policy.SchemaVersion!=1||policy.PolicyRevision<1||!DateTimeOffset.TryParse(policy.ExpiresUtc,out expires)||expires<=DateTimeOffset.UtcNow)throw new InvalidDataException("独立宿主更新策略无效或已过期。");
  var fields=CatalogSecurity.ReadJson<StandaloneHostPolicyFields>(CatalogSecurity.VerifyPayload(envelope,trust));
  Dictionary<string,Dictionary<string,string>> products;Dictionary<string,string> targets;string id;
  // A missing channel, product or architecture entry returns null, meaning no update, whereas a
  // present entry whose record is bad throws below.
  if(fields==null||fields.StandaloneHostTargets==null||!fields.StandaloneHostTargets.TryGetValue(channel,out products)
   ||!products.TryGetValue(productKey,out targets)||!targets.TryGetValue(architecture,out id))return null;
  var matches=fields.StandaloneHostReleases.Where(item=>item.ReleaseId==id).ToArray();
  // The release id is the payload's hash, so a duplicated id or an altered payload fails here.
  if(matches.Length!=1||matches[0].Payload==null||ReleasePolicySnapshot.Hash(matches[0].Payload)!=id)throw new InvalidDataException("独立宿主发布记录缺失或摘要无效。");
  var release=CatalogSecurity.ReadJson<StandaloneHostRelease>(matches[0].Payload);
  // The installer version must parse and compare at or above minimumVersion; for example, a
  // minimum of 2.1.0 rejects an installer of 2.0.9.
  if(release==null||release.ProtocolVersion!=1||release.ProductKey!=productKey||release.Installer==null
   ||!Version.TryParse(release.Installer.Version,out version)||PlatformUpdatePolicy.CompareVersion(release.Installer.Version,minimumVersion)<0)
   throw new InvalidDataException("独立宿主载荷不属于本产品或未满足真实维护能力下限。");
  // Wraps the single installer in a one-entry catalog so the shared platform selector decides
  // applicability; the same architecture value is passed for both architecture parameters.
  var catalog=new SoftwareCatalog{PlatformUpdate=release.Installer,AllowedDownloadHosts=new List<string>{"cdn.dalvolor.example"}};
  // Here a null selection is an error, unlike the missing-target case above, which returns null.
  if(PlatformUpdatePolicy.Select(catalog,currentVersion,windowsVersion,architecture,architecture)==null)throw new InvalidDataException("独立宿主更新不适用于当前版本、系统或架构。");
  return release;
 }
 /// <summary>
 /// Accepts four keys, fewer than StandaloneProductContext accepts as compiled identities.
 /// </summary>
 public static void RequireProduct(string productKey) {
  if(productKey!="photo-layout-tool"&&productKey!="erp-font-manager"&&productKey!="cdr-version-converter"&&productKey!="banner-print")
   throw new InvalidDataException("独立宿主更新产品无效。");
 }
 /// <summary>目标目录不能由任一调用方指定；必须就是当前产品真实登记的唯一 Host。</summary>
 public static void RequireCanonicalHost(string hostRoot,string productKey,string canonicalHostRoot) {
  RequireProduct(productKey);
  // Both paths are made full and have trailing separators trimmed, then compared
  // case-insensitively, so "C:\A\Host\" matches "c:\a\host"; the reparse check runs only after a
  // match.
  string actual=Path.GetFullPath(hostRoot).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
  string expected=Path.GetFullPath(canonicalHostRoot).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
  if(!String.Equals(actual,expected,StringComparison.OrdinalIgnoreCase))throw new UnauthorizedAccessException("独立宿主只能更新当前产品已登记的 Host 目录。");
  ManagedProductDataPaths.RequireNoReparse(actual);
 }
 /// <summary>
 /// The host files that VerifyHostDirectory checks; the array also serves as the lock object in
 /// ReadCompiledProduct.
 /// </summary>
 static readonly string[] HostFiles=new[]{"DalvoLor.exe","DalvoLor.Core.dll","DalvoLorLauncher.exe","DalvoLorMaintenance.exe"};
 public static string ReadCompiledProduct(string path) {
  ManagedProductDataPaths.RequireNoReparse(path);
  // Lets reflection-only loading resolve mscorlib, the WPF assemblies and System* names; any other
  // dependency gets null and so does not resolve.
  ResolveEventHandler resolve=(_,args)=>{
   string name=new AssemblyName(args.Name).Name??"";
   if(name!="mscorlib"&&name!="WindowsBase"&&name!="PresentationCore"&&name!="PresentationFramework"&&!name.StartsWith("System",StringComparison.Ordinal))return null;
   return Assembly.ReflectionOnlyLoad(args.Name);
  };
  // The resolve event is process-wide, so the lock keeps concurrent calls from overlapping their
  // attach and detach.
  lock(HostFiles) {
   AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve+=resolve;
   try {
    // Loading from bytes in the reflection-only context reads the metadata without running the
    // file; exactly one two-argument AssemblyMetadata entry with the key ObletixStandaloneProduct
    // is required.
    var attributes=CustomAttributeData.GetCustomAttributes(Assembly.ReflectionOnlyLoad(File.ReadAllBytes(path)))
     .Where(item=>item.AttributeType.FullName=="System.Reflection.AssemblyMetadataAttribute"&&item.ConstructorArguments.Count==2
      &&Convert.ToString(item.ConstructorArguments[0].Value)=="ObletixStandaloneProduct").ToArray();
    if(attributes.Length!=1)throw new InvalidDataException("独立宿主缺少唯一编译产品身份。");
    string product=Convert.ToString(attributes[0].ConstructorArguments[1].Value)??"";
    RequireProduct(product);return product;
   } finally{AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve-=resolve;}
  }
 }
 /// <summary>
 /// Each host file must carry this product's compiled identity and a parseable FileVersion; only
 /// DalvoLor.exe must also equal expectedVersion exactly.
 /// </summary>
 public static void VerifyHostDirectory(string root,string productKey,string expectedVersion) {
  RequireProduct(productKey);
  ManagedProductDataPaths.RequireNoReparse(root);
  foreach(var name in HostFiles) {
   var filePath=Path.Combine(root,name);
   if(ReadCompiledProduct(filePath)!=productKey) throw new UnauthorizedAccessException("独立宿主程序的编译身份不属于本产品。");
   var actual=System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath).FileVersion??"";Version version;
   if(!Version.TryParse(actual,out version)) throw new InvalidDataException("独立宿主程序版本无效。");
   if(name=="DalvoLor.exe"&&PlatformUpdatePolicy.CompareVersion(actual,expectedVersion)!=0)throw new InvalidDataException("独立宿主主程序版本与已批准版本不符。");
  }
 }
 /// <summary>
 /// Requires a 64-hex-digit main hash and a parseable version; after directory verification, a main
 /// executable whose hash differs from expectedMainHash aborts the update.
 /// </summary>
 public static int CheckInstallerTarget(string expectedVersion,string expectedMainHash) {
  if(!StandaloneProductContext.IsEnabled)throw new UnauthorizedAccessException("当前不是独立软件安装器。");
  Version current;if(!Version.TryParse(expectedVersion,out current)||expectedMainHash.Length!=64||expectedMainHash.Any(value=>!Uri.IsHexDigit(value)))
   throw new InvalidDataException("独立宿主更新原身份无效。");
  string product=StandaloneProductContext.ProductKey;string root=StandaloneProductContext.HostRoot;
  RequireCanonicalHost(root,product,StandaloneProductContext.HostRoot);VerifyHostDirectory(root,product,expectedVersion);
  if(!String.Equals(ApprovedUpdateBatch.FileHash(Path.Combine(root,"DalvoLor.exe")),expectedMainHash,StringComparison.OrdinalIgnoreCase))
   throw new InvalidDataException("独立宿主在更新准备期间变化，已保留原程序。");
  string maintenanceVersion=typeof(StandaloneHostUpdatePolicy).Assembly.GetName().Version.ToString();
  PlatformUpdateGuard.ValidateVersions(expectedVersion,expectedVersion,maintenanceVersion);
  // Also verifies the directory this process runs from, whose main executable must match this
  // assembly's version.
  VerifyHostDirectory(AppDomain.CurrentDomain.BaseDirectory,product,maintenanceVersion);
  return 0;
 }
 /// <summary>
 /// Requires the running directory to be the registered host root and its files to match this
 /// assembly's version.
 /// </summary>
 public static int CheckInstalledHost() {
  if(!StandaloneProductContext.IsEnabled)throw new UnauthorizedAccessException("当前不是独立软件宿主。");
  RequireCanonicalHost(AppDomain.CurrentDomain.BaseDirectory,StandaloneProductContext.ProductKey,StandaloneProductContext.HostRoot);
  VerifyHostDirectory(StandaloneProductContext.HostRoot,StandaloneProductContext.ProductKey,typeof(StandaloneHostUpdatePolicy).Assembly.GetName().Version.ToString());
  return 0;
 }
}
}
