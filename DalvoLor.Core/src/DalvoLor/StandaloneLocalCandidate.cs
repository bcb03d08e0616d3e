/*
 * Records and reads back signed local install candidates for a standalone product, and only works
 * when the host is both standalone and the online test identity. Read checks an RSA signature over
 * the JSON with a public key embedded as a manifest resource, then requires test channel, ready
 * status, content-only components and a route that matches the product's own. Install copies the
 * request and its signature into a proof file named by release id, then installs through the
 * transaction engine, which re-reads that proof through a callback. TryReadProduct and ReadProof
 * later reload the proof and require it to agree with the recorded install state.
 */
using System; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Web.Script.Serialization; using DalvoLor;

namespace DalvoLor {
/// <summary>本机验收候选的证明只绑定当前独立软件、当前构建和内容对象。</summary>
public static class StandaloneLocalCandidate {
 public sealed class Request { public int SchemaVersion{get;set;} public string Purpose{get;set;}=""; public string Channel{get;set;}=""; public SoftwareProduct Product{get;set;}=new SoftwareProduct(); public ProductRoute Route{get;set;}=new ProductRoute(); public string ContentCacheRoot{get;set;}="";}
 /// <summary>
 /// Caps JSON at 8&lt;&lt;20 = 8,388,608 bytes, the same limit Read applies to the file size.
 /// </summary>
 static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=8<<20,RecursionLimit=80};}
 static bool Enabled{get{return StandaloneProductContext.IsEnabled&&PlatformRuntimeIdentity.IsOnlineTest;}}
 static string PathFor(string releaseId) {
  // The release id must be 64 hex digits; it is lowercased so ids that differ only in case share
  // one proof file.
  if(releaseId.Length!=64||releaseId.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("本机候选的内容身份无效。");
  return VerifiedComponentReuse.SafePath(PlatformLocations.StateRoot,"local-candidates/"+releaseId.ToLowerInvariant()+".json",false);
 }
 static Request Read(string path) {
  if(!Enabled)throw new InvalidOperationException("本机候选登记仅适用于独立软件的 TEST 宿主。");
  ManagedProductDataPaths.RequireNoReparse(path);ManagedProductDataPaths.RequireNoReparse(path+".sig");
  var bytes=File.ReadAllBytes(path);var signature=File.ReadAllBytes(path+".sig");
  // A 384-byte signature corresponds to a 3072-bit RSA key, since a PKCS#1 signature is as long as
  // the modulus.
  if(bytes.Length==0||bytes.Length>8<<20||signature.Length!=384)throw new InvalidDataException("本机候选签名大小无效。");
  using(var blob=typeof(StandaloneLocalCandidate).Assembly.GetManifestResourceStream("DalvoLor.StandaloneLocalAuthority.blob")
   ??throw new InvalidDataException("缺少本机来源公钥。"))
  using(var copy=new MemoryStream()) {
   blob.CopyTo(copy);
   // The signature is checked with SHA-256 and PKCS#1 v1.5 padding before any JSON is parsed.
   using(var key=System.Security.Cryptography.CngKey.Import(copy.ToArray(),CngKeyBlobFormat.GenericPublicBlob))
   using(var rsa=new RSACng(key))if(!rsa.VerifyData(bytes,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))
    throw new CryptographicException("本机候选来源签名无效。");
  }
  var request=Json().Deserialize<Request>(Encoding.UTF8.GetString(bytes));
  if(request==null||request.SchemaVersion!=1
   ||request.Purpose!="standalone-local-candidate"||request.Channel!="test"||request.Product==null||request.Route==null
   ||request.Product.ProductKey!=StandaloneProductContext.ProductKey
   ||request.Product.Status!="ready"
   ||request.Product.LifecycleAdapter!="none"
   ||request.Route.Channel!="test"
   ||request.Route.Components.Count==0
   ||request.Route.Components.Any(component=>component.ArchiveType!="content-v1"))throw new InvalidDataException("本机候选不属于此独立软件或含不支持的维护范围。");
  // Exactly one product route must match the request's edition and architecture and have the same
  // canonical hash; the message reports the match count over the total route count.
  var routes=request.Product.Routes.Where(route=>route.Edition==request.Route.Edition&&route.Architecture==request.Route.Architecture).ToArray();
  if(routes.Length!=1||ApprovedUpdateBatch.CanonicalHash(routes[0])!=ApprovedUpdateBatch.CanonicalHash(request.Route))
   throw new InvalidDataException("本机候选的安装路线不匹配："
    +routes.Length+"/"+request.Product.Routes.Count+";"+request.Route.Edition+";"+request.Route.Architecture);
  // From here on the product's own route object is used instead of the request's copy.
  request.Route=routes[0];
  ProductLifecycleAdapterFactory.ValidateProduct(request.Product);
  ProductRoutePolicy.ValidateRuntimePackContract(request.Route);ContentDownloadPlan.Validate(request.Route);
  return request;
 }
 public static PlatformProductState Install(string path) {
  var request=Read(path);if(!Path.IsPathRooted(request.ContentCacheRoot))throw new InvalidDataException("候选对象缓存必须是完整路径。");
  ManagedProductDataPaths.RequireNoReparse(StandaloneProductContext.ProgramRoot);ManagedProductDataPaths.RequireNoReparse(StandaloneProductContext.StorageRoot);
  var stateStore=new PlatformStateStore(null);Directory.CreateDirectory(stateStore.StateRoot);
  // The lock file is opened with FileShare.None and held until install completes, so two installs
  // of the same product cannot overlap.
  using(new FileStream(stateStore.PathFor(request.Product.ProductKey)+".transaction-lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
   var proof=PathFor(request.Product.ReleaseId);Directory.CreateDirectory(Path.GetDirectoryName(proof));
   foreach(var suffix in new[]{"", ".sig"}) {
    var bytes=File.ReadAllBytes(path+suffix);
    // Rewriting identical bytes is allowed, but different bytes under an existing release id
    // throw, so one id cannot be bound to two requests.
    if(File.Exists(proof+suffix)&&!bytes.SequenceEqual(File.ReadAllBytes(proof+suffix)))throw new InvalidDataException("候选内容身份已存在且字节不同。");
    File.WriteAllBytes(proof+suffix,bytes);
   }
   var previous=stateStore.Read(request.Product.ProductKey);SoftwareProduct previousProduct=null;if(previous!=null)TryReadProduct(previous,out previousProduct);
   var installer=new ProductTransactionEngine(PlatformLocations.AppsRoot,stateStore,null,null,null);
   var state=installer.Install(request.Product,request.Route,new System.Collections.Generic.Dictionary<string,string>(),
    null,null,null,request.ContentCacheRoot,()=>Read(proof),previousProduct);
   StandaloneShellEntries.Register(request.Product,state);installer.CompleteSuccessfulInstall(state);return state;
  }
 }
 public static bool TryReadProduct(PlatformProductState state,out SoftwareProduct product) {
  // Returns false when disabled, when the product differs or when no proof exists; a proof that
  // exists but disagrees with the state throws.
  product=null;if(!Enabled||state.ProductKey!=StandaloneProductContext.ProductKey)return false;
  var proof=PathFor(state.ReleaseId);if(!File.Exists(proof))return false;
  var request=Read(proof);var value=request.Product;
  if(value.ReleaseId!=state.ReleaseId||value.Version!=state.Version
   ||value.ReleaseSequence!=state.ReleaseSequence||value.DataCompatibilityEpoch!=state.DataCompatibilityEpoch
   ||value.EntryRelativePath!=state.EntryRelativePath||value.InstallationKind!=state.InstallationKind
   ||value.PluginMode!=state.PluginMode||value.PluginContractVersion!=state.PluginContractVersion
   ||value.RequiresLogin!=state.RequiresLogin||!request.Product.Routes.Any(route=>route.Edition==state.Edition))
   throw new InvalidDataException("本机候选与当前安装状态不符。");
  product=value;return true;
 }
 public static string ReadProof(PlatformProductState state) {
  // Returns null without a valid proof; otherwise returns the raw JSON text of the stored request.
  SoftwareProduct product;if(!TryReadProduct(state,out product))return null;
  return File.ReadAllText(PathFor(state.ReleaseId),Encoding.UTF8);
 }
}
}
