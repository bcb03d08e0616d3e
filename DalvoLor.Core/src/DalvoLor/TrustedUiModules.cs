/*
 * Keeps signed UI modules for one product and module under a platform root, and switches which one
 * is active. Activate checks a signed activation record against the current pointer and copies a
 * verified candidate into a slot named by its manifest hash, going through a staging directory. It
 * then updates a protected journal before and after it replaces the pointer file. ReadActive
 * accepts the pointer only if its hash matches the journal's active or pending entry and the slot
 * it names still verifies. Verification returns ModuleLease objects that keep each read file open
 * with read-only sharing until the lease is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DalvoLor {
 public sealed class TrustedUiModuleStore
 {
  /// <summary>
  /// These strings are compared exactly with the purpose field of manifests and activation
  /// payloads, so a signed manifest cannot pass as an activation record, or the reverse.
  /// </summary>
  public const string ManifestPurpose="dalvolor-trusted-ui-module",ActivationPurpose="dalvolor-trusted-ui-activation";
  /// <summary>
  /// Bounds both the directories Enumerate visits and the files it collects; files may number
  /// MaximumFiles+2 to leave room for module.json and its signature.
  /// </summary>
  public const int MaximumFiles=512;
  /// <summary>
  /// 32 MiB (33,554,432 bytes) limits each declared file size and also the running total across a
  /// manifest's files.
  /// </summary>
  public const long MaximumBytes=32L*1024*1024;
  private readonly string platformRoot,productKey,moduleId,hostVersion,channel,platformChannel;
  /// <summary>
  /// Only the internal ReadActive(false) call can use this, letting the current pointer carry
  /// either supported channel instead of exactly this store's channel.
  /// </summary>
  private readonly bool allowSignedChannelMigration;
  private readonly int bridgeAbi;private readonly RSA authority;
  /// <summary>
  /// The serializer accepts JSON text up to 1,048,576 characters, which matches the byte caps used
  /// when pointer and manifest files are read.
  /// </summary>
  private readonly System.Web.Script.Serialization.JavaScriptSerializer json=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=1024*1024};
  public string Root{get;}
  private string Pointer=>Safe(Root,"active.json");
  private string StatePath=>Safe(Root,"state.dat");
  /// <summary>
  /// Binds the protected journal to this root: a state.dat copied under another root fails to
  /// unprotect. Upper-casing keeps the entropy the same when only the path's letter case differs.
  /// </summary>
  private byte[] Entropy=>Encoding.UTF8.GetBytes("OBLETIX.TrustedUiModule.v1|"+Root.ToUpperInvariant());
  /// <summary>
  /// The channel comes from the signed host descriptor and serves as both the module channel and
  /// the platform channel, with migration turned off.
  /// </summary>
  public TrustedUiModuleStore(string platformRoot,string productKey,string moduleId,string hostVersion,int bridgeAbi,RSA authority):this(platformRoot,productKey,moduleId,hostVersion,bridgeAbi,authority,ReadSignedChannel(platformRoot,authority),false){}
  /// <summary>
  /// The platform channel is taken to be the same as the module channel given here.
  /// </summary>
  public TrustedUiModuleStore(string platformRoot,string productKey,string moduleId,string hostVersion,int bridgeAbi,RSA authority,string expectedChannel,bool allowSignedChannelMigration):this(platformRoot,productKey,moduleId,hostVersion,bridgeAbi,authority,expectedChannel,allowSignedChannelMigration,expectedChannel){}
  TrustedUiModuleStore(string platformRoot,string productKey,string moduleId,string hostVersion,int bridgeAbi,RSA authority,string expectedChannel,bool allowSignedChannelMigration,string expectedPlatformChannel)
  {
   // Only "test" and "stable" are accepted; any other value stops construction before fields are
   // set.
   if(expectedChannel!="test"&&expectedChannel!="stable")throw new InvalidDataException("UI 模块安装通道无效。");
   // Identity limits product and module keys to 1–80 lowercase letters, digits or hyphens. Full
   // trims trailing separators, so later prefix and equality checks compare paths in one form.
   channel=expectedChannel;this.allowSignedChannelMigration=allowSignedChannelMigration;platformChannel=expectedPlatformChannel;this.platformRoot=Full(platformRoot);this.productKey=Identity(productKey);this.moduleId=Identity(moduleId);this.hostVersion=hostVersion;this.bridgeAbi=bridgeAbi;this.authority=authority;
   // The key must be at least 3072 bits. hostVersion must parse here because ManifestAccepted
   // builds a Version from it on every check.
   if(authority.KeySize<3072||!Version.TryParse(hostVersion,out _))throw new InvalidDataException("UI 模块宿主身份无效。");
   // Root resolves to ui-modules/<product>/<module> under the platform root, and Safe rejects it
   // if it escapes the root or crosses a reparse point.
   Root=Safe(this.platformRoot,"ui-modules/"+productKey+"/"+moduleId);
  }
  /// <summary>
  /// Test factories: the module channel is fixed to "test", while the platform descriptor must
  /// still carry its own signed channel.
  /// </summary>
  public static TrustedUiModuleStore ForRegisteredErpTest(string platformRoot,string hostVersion,RSA authority)
  {
   return new TrustedUiModuleStore(platformRoot,"valtatix-erp","main-ui",hostVersion,1,authority,"test",false,ReadSignedChannel(platformRoot,authority));
  }
  public static TrustedUiModuleStore ForRegisteredPrintTestOverlay(string platformRoot,string hostVersion,RSA authority)
  {
   return new TrustedUiModuleStore(platformRoot,"file-print-assistant","main-ui",hostVersion,1,authority,"test",false,ReadSignedChannel(platformRoot,authority));
  }
  /// <summary>
  /// The public read requires the active module's host range to include the current host version.
  /// </summary>
  public Activation ReadActive(){return ReadActive(true);}
  Activation ReadActive(bool requireCurrentHost)
  {
   RejectLinks(Root);
   // A missing pointer means "nothing active" only when there is no journal or the journal's
   // activeSequence is 0. After any commit, a missing pointer throws.
   if(!File.Exists(Pointer)){var journal=ReadState();if(journal!=null&&journal.activeSequence!=0)throw new InvalidDataException("UI 模块活动指针缺失。");return null;}
   // Historical channel checking applies only when the current-host check is off and migration was
   // allowed at construction.
   byte[] b=Read(Pointer,1024*1024);var a=VerifyActivation(b,!requireCurrentHost&&allowSignedChannelMigration);
   // The pointer bytes must hash to the journal's active entry, or to its pending entry. Any
   // other signed pointer counts as replayed.
   var state=ReadState();if(state==null)throw new InvalidDataException("UI 模块防重放记录缺失。");if(!PointerAccepted(state,a,Hash(b)))throw new InvalidDataException("UI 模块活动指针已回放或与提交记录不符。");
   // The slot is re-verified against the hash the pointer names, and the lease is disposed right
   // away, so ReadActive holds no files open after it returns.
   using(VerifyModule(Safe(Root,"slots/"+Digest(a.activeManifestSha256)),a.activeManifestSha256,requireCurrentHost))return a;
  }
  /// <summary>
  /// expectedActiveSha256 is the hash of the pointer bytes the caller last saw, or "" when no
  /// pointer existed. checkpoint receives "staged", "pending", "pointer" and "committed" in that
  /// order.
  /// </summary>
  public Activation Activate(string candidateDirectory,string signedActivationPath,string expectedActiveSha256,Action<string> checkpoint=null)
  {
   // Links are checked before and after creating the root, so a reparse point on Root or an
   // ancestor is refused whether or not the directory existed.
   RejectLinks(Root);Directory.CreateDirectory(Root);RejectLinks(Root);
   // The lock file is opened with FileShare.None, so a second activation on this root fails to
   // open it rather than running alongside. The platform lease below stays held for the whole
   // switch.
   using(new FileStream(Safe(Root,"activation.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
   using(VerifyPlatform())
   {
    // ReadActive(false) accepts a current module even if its host range no longer includes this
    // host, so a host upgrade can still move past it.
    var current=ReadActive(false);var currentBytes=File.Exists(Pointer)?Read(Pointer,1024*1024):Array.Empty<byte>();string currentHash=currentBytes.Length==0?"":Hash(currentBytes);
    // Optimistic check: if the pointer bytes differ from what the caller prepared against, nothing
    // is switched.
    if(expectedActiveSha256!=currentHash)throw new InvalidOperationException("UI 模块指针已变化，请重新准备；本次未切换。");
    byte[] activationBytes=Read(signedActivationPath,1024*1024);var activation=VerifyActivation(activationBytes);
    // The chain must advance by exactly one. For example, if the current record has sequence 4 and
    // manifest hash H, the new one needs sequence 5 and previousManifestSha256 H. A first
    // activation needs sequence 1 and "".
    if(activation.sequence!=(current?.sequence??0)+1||activation.previousManifestSha256!=(current?.activeManifestSha256??""))throw new InvalidDataException("UI 模块序列或前一内容身份不符。");
    var candidate=Full(candidateDirectory);using(var lease=VerifyModule(candidate,activation.activeManifestSha256,true)){
     // Version ordering is compared only for "activate"; a lower moduleVersion than the current
     // slot's causes this to throw, and such a change must come as a separately signed rollback.
     if(current!=null&&activation.operation=="activate")using(var old=VerifyModule(Safe(Root,"slots/"+Digest(current.activeManifestSha256)),current.activeManifestSha256,false))
      if(new Version(lease.Manifest.moduleVersion)<new Version(old.Manifest.moduleVersion))throw new InvalidDataException("较旧 UI 模块必须使用另行签名的 rollback 激活记录。");
     // Without a current activation, "update" and "rollback" are refused.
     if(current==null&&activation.operation!="activate")throw new InvalidDataException("首次 UI 模块不能回退。");
     var slots=Safe(Root,"slots");Directory.CreateDirectory(slots);var destination=Safe(slots,activation.activeManifestSha256);
     // An existing slot with this hash is reused as is. Otherwise the bytes from the lease are
     // written with CreateNew and flushed into a randomly named staging directory, verified again
     // from disk, and only then moved to the hash-named slot.
     if(!Directory.Exists(destination)){var staging=Safe(slots,".staging-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);Durable(Safe(staging,"module.json"),lease.ManifestBytes);Durable(Safe(staging,"module.json.sig"),lease.SignatureBytes);
      foreach(var file in lease.Files){string target=Safe(staging,"files/"+file.Key);Directory.CreateDirectory(Path.GetDirectoryName(target));Durable(target,file.Value);}using(VerifyModule(staging,activation.activeManifestSha256))
      {}if(checkpoint!=null)checkpoint("staged");Directory.Move(staging,destination);
     }using(var final=VerifySlot(activation.activeManifestSha256)){
     // The pointer is hashed again after staging, because another writer may have replaced it
     // while the lock was not yet protecting this path.
     if((File.Exists(Pointer)?Hash(Read(Pointer,1024*1024)):"")!=currentHash)throw new InvalidOperationException("UI 模块活动指针在准备期间变化，本次未切换。");
     // The pending entry is written before the pointer changes. After a crash before Atomic, the
     // old pointer still matches the active entry; after a crash just after it, the new pointer
     // matches the pending entry.
     var journal=new Journal{activeSequence=current?.sequence??0,activeActivationSha256=currentHash,pendingSequence=activation.sequence,pendingActivationSha256=Hash(activationBytes)};WriteState(journal);if(checkpoint!=null)checkpoint("pending");
     // Once the pointer is in place, pending moves into active and the pending fields are reset to
     // 0 and "", the only form ReadState accepts for no pending entry.
     Atomic(Pointer,activationBytes);if(checkpoint!=null)checkpoint("pointer");journal.activeSequence=activation.sequence;journal.activeActivationSha256=journal.pendingActivationSha256;journal.pendingSequence=0;journal.pendingActivationSha256="";WriteState(journal);if(checkpoint!=null)checkpoint("committed");
     return activation;}
    }
   }
  }
  /// <summary>
  /// Uses the default requireCurrentHost=true, so the slot's manifest must cover the current host
  /// version.
  /// </summary>
  public ModuleLease VerifySlot(string manifestSha256){return VerifyModule(Safe(Root,"slots/"+Digest(manifestSha256)),manifestSha256);}
  public ModuleLease OpenVerifiedActive()
  {
   using(var platform=VerifyPlatform()){
    // The platform's open streams move into the module lease, and platform.Held is cleared so the
    // outer using does not close them; one Dispose of the returned lease releases both sets.
    var activation=ReadActive();if(activation==null)return null;var lease=VerifySlot(activation.activeManifestSha256);lease.Held.AddRange(platform.Held);platform.Held.Clear();return lease;
   }
  }
  ModuleLease VerifyModule(string directory,string expectedHash,bool requireCurrentHost=true)
  {
   RejectLinks(directory);var result=new ModuleLease();
   try{
    // The manifest is capped at 1 MiB and its signature at 1024 bytes. Each opened stream joins
    // the lease so the files stay locked against writers while in use.
    result.ManifestBytes=ReadHeld(Safe(directory,"module.json"),1024*1024,result);result.SignatureBytes=ReadHeld(Safe(directory,"module.json.sig"),1024,result);
    // Digest also throws if expectedHash is not 64 lowercase hex characters; Hash always produces
    // that form.
    if(Hash(result.ManifestBytes)!=Digest(expectedHash))throw new InvalidDataException("UI 模块内容身份不符。");
    // Fields requires exactly these twelve top-level keys, so extra or missing keys fail before
    // deserialization.
    VerifySignature(result.ManifestBytes,result.SignatureBytes);string text=Utf8(result.ManifestBytes);Fields(text,"schemaVersion","purpose","productKey","moduleId","role","channel","platformRoot","bridgeAbi","minimumHostVersion","maximumHostVersion","moduleVersion","files");
    var manifest=json.Deserialize<Manifest>(text)??throw new InvalidDataException("UI 模块清单无效。");
    // seen starts with the manifest and signature names so that the final set comparison expects
    // them on disk too. Both sets ignore case, matching case-insensitive file systems.
    if(!ManifestAccepted(manifest,requireCurrentHost))throw new InvalidDataException("UI 模块产品、角色、ABI 或版本范围不兼容。");result.Manifest=manifest;var total=0L;var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"module.json","module.json.sig"};var identities=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(var pair in manifest.files){string[] permitted={".html",".css",".js",".json",".svg",".png",".jpg",".jpeg",".webp",".ico",".woff",".woff2",".ttf"};
     // Listed names must be unique regardless of case and have an allowed extension. The running
     // total is checked per file: two 20 MiB entries reach 40 MiB on the second and throw.
     if(!identities.Add(pair.Key)||!permitted.Contains(Path.GetExtension(pair.Key),StringComparer.OrdinalIgnoreCase)||pair.Value==null||pair.Value.sizeBytes<0||pair.Value.sizeBytes>MaximumBytes||(total+=pair.Value.sizeBytes)>MaximumBytes)throw new InvalidDataException("UI 模块文件集合或大小无效。");
     // Each file must match its declared size and hash. Afterward the directory's real file set
     // must equal exactly the listed files plus the two manifest files.
     string relative="files/"+pair.Key;byte[] bytes=ReadHeld(Safe(directory,relative),32*1024*1024,result);if(bytes.Length!=pair.Value.sizeBytes||Hash(bytes)!=Digest(pair.Value.sha256))throw new InvalidDataException("UI 模块文件已变化。");result.Files.Add(pair.Key,bytes);seen.Add(relative);
    }if(!seen.SetEquals(Enumerate(directory)))throw new InvalidDataException("UI 模块含清单之外文件或文件缺失。");return result;
   }catch{result.Dispose();throw;}
  }
  /// <summary>
  /// Activation records are a three-field envelope whose signature covers the UTF-8 bytes of the
  /// payload string, not the envelope.
  /// </summary>
  Activation VerifyActivation(byte[] bytes,bool historical=false)
  {
   string text=Utf8(bytes);Fields(text,"algorithm","payload","signature");var envelope=json.Deserialize<SignedCatalogEnvelope>(text)??throw new InvalidDataException("UI 模块激活签名无效。");
   // A signature that is not valid base64 makes Convert.FromBase64String throw before
   // verification.
   if(envelope.Algorithm!="RSA-SHA256")throw new InvalidDataException("UI 模块签名算法无效。");VerifySignature(Encoding.UTF8.GetBytes(envelope.Payload),Convert.FromBase64String(envelope.Signature));Fields(envelope.Payload,"schemaVersion","purpose","productKey","moduleId","channel","platformRoot","sequence","activeManifestSha256","previousManifestSha256","operation");
   var result=json.Deserialize<Activation>(envelope.Payload)??throw new InvalidDataException("UI 模块激活记录无效。");
   // The Digest calls throw if either manifest hash is malformed; previousManifestSha256 is
   // checked only when non-empty.
   if(!ActivationAccepted(result,historical))throw new InvalidDataException("UI 模块激活身份无效。");Digest(result.activeManifestSha256);if(result.previousManifestSha256.Length!=0)Digest(result.previousManifestSha256);return result;
  }
  /// <summary>
  /// Gives callers the platform lease as an IDisposable; the platform files stay open until they
  /// dispose it.
  /// </summary>
  internal IDisposable HoldVerifiedPlatformIdentity() { return VerifyPlatform(); }
  ModuleLease VerifyPlatform()
  {
   var result=new ModuleLease();try{
   // A local verification identity file is refused unless the locator reports this root as a
   // preserved legacy online test.
   if(File.Exists(Safe(platformRoot,"local-verification.identity"))&&!PlatformRecoveryLocator.IsPreservedLegacyOnlineTest(platformRoot))throw new InvalidDataException("此模块入口不接受 LOCAL 身份。");
   byte[] bytes=ReadHeld(Safe(platformRoot,"organizer-host.json"),128*1024,result);VerifySignature(bytes,ReadHeld(Safe(platformRoot,"organizer-host.json.sig"),1024,result));
   // The signed descriptor must be version 2, protocol 2, generation at least 1, for the platform
   // product on this store's platform channel, with 1 to 64 clients.
   var value=json.Deserialize<PlatformRecoveryLocator.Host>(Utf8(bytes));if(value==null||value.version!=2||value.protocol!=2||value.generation<1||value.productKey!="platform"||value.channel!=platformChannel||value.clients==null||value.clients.Count<1||value.clients.Count>64)throw new InvalidDataException("UI 模块不属于当前签名安装通道。");
   // Exactly one platform client must exist, listing 2 to 64 files that include the two required
   // binaries. Backslashes become slashes because Safe rejects them, and each file must match its
   // listed hash.
   var clients=value.clients.Where(c=>c!=null&&c.role=="platform"&&c.productKey=="platform").ToArray();if(clients.Length!=1||clients[0].executable!="DalvoLor.exe"||clients[0].files==null||clients[0].files.Count<2||clients[0].files.Count>64||!clients[0].files.ContainsKey("DalvoLor.exe")||!clients[0].files.ContainsKey("DalvoLor.Core.dll"))throw new InvalidDataException("UI 模块平台文件身份不完整。");foreach(var file in clients[0].files)if(Hash(ReadHeld(Safe(platformRoot,file.Key.Replace('\\','/')),64*1024*1024,result))!=Digest(file.Value))throw new InvalidDataException("UI 模块平台载荷校验失败。");
   return result;}catch{result.Dispose();throw;}
  }
  /// <summary>
  /// Consistency rules: a zero sequence needs an empty hash, a non-zero one needs a valid digest,
  /// and a pending entry must be active+1 (active 4 allows only pending 5).
  /// </summary>
  Journal ReadState(){if(!File.Exists(StatePath))return null;byte[] protectedBytes=Read(StatePath,16*1024),bytes=ProtectedData.Unprotect(protectedBytes,Entropy,DataProtectionScope.CurrentUser);var result=json.Deserialize<Journal>(Utf8(bytes))??throw new InvalidDataException("UI 模块防重放记录无效。");if(result.schemaVersion!=1||result.activeSequence<0||result.pendingSequence<0||(result.activeSequence==0?result.activeActivationSha256!="":!ValidDigest(result.activeActivationSha256))||(result.pendingSequence==0?result.pendingActivationSha256!="":result.pendingSequence!=result.activeSequence+1||!ValidDigest(result.pendingActivationSha256)))throw new InvalidDataException("UI 模块防重放状态不一致。");return result;}
  /// <summary>
  /// The journal is protected for the current user with the root-bound entropy, then swapped in
  /// through Atomic.
  /// </summary>
  void WriteState(Journal state){byte[] protectedBytes=ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(state)),Entropy,DataProtectionScope.CurrentUser);Atomic(StatePath,protectedBytes);}
  /// <summary>
  /// Checks only the top-level key set: the count must equal the expected list and every expected
  /// key must be present.
  /// </summary>
  void Fields(string text,params string[] expected){var map=json.Deserialize<Dictionary<string,object>>(text);if(map==null||map.Count!=expected.Length||expected.Any(k=>!map.ContainsKey(k)))throw new InvalidDataException("UI 模块记录字段无效。");}
  /// <summary>
  /// RSA with SHA-256 and PKCS#1 v1.5 padding; a bad signature raises CryptographicException.
  /// </summary>
  void VerifySignature(byte[] data, byte[] signature) {
   if(!authority.VerifyData(data,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new CryptographicException("UI 模块签名无效。");
  }
  bool ManifestAccepted(Manifest value,bool requireCurrentHost=true)
  {
   if(value==null||value.schemaVersion!=1||value.purpose!=ManifestPurpose||value.productKey!=productKey||value.moduleId!=moduleId||value.platformRoot!=platformRoot||value.files==null||value.files.Count<1||value.channel!=channel)return false;
   // Allowed role/ABI pairs: "ordinary" with ABI 3, "ordinary" with ABI 1 for two specific product
   // keys only, or "full" with ABI 4.
   if(!(value.role=="ordinary"&&(value.bridgeAbi==3||(value.bridgeAbi==1&&(productKey=="file-print-assistant"||productKey=="ai-design-beta")))||(value.role=="full"&&value.bridgeAbi==4)))return false;
   // Malformed version strings make new Version throw rather than return false, even when the host
   // range is not required.
   Version host=new Version(hostVersion),min=new Version(value.minimumHostVersion),max=new Version(value.maximumHostVersion),module=new Version(value.moduleVersion);return !requireCurrentHost||(min<=host&&host<=max);
  }
  bool ActivationAccepted(Activation value, bool historical=false)
  {
   // A rollback may name the same manifest as the previous one; activate and update must change
   // it. Historical checks accept either supported channel in place of this store's channel.
   return value!=null&&value.schemaVersion==1&&value.purpose==ActivationPurpose&&value.productKey==productKey&&value.moduleId==moduleId&&(historical?SupportedChannel(value.channel):value.channel==channel)&&value.platformRoot==platformRoot&&value.sequence>0&&(value.operation=="activate"||value.operation=="update"||value.operation=="rollback")&&(value.sequence==1?value.previousManifestSha256=="":ValidDigest(value.previousManifestSha256))&&(value.operation=="rollback"||value.previousManifestSha256!=value.activeManifestSha256);
  }
  static bool SupportedChannel(string value)
  {
   return value=="test"||value=="stable";
  }
  static string ReadSignedChannel(string root,RSA authority)
  {
   root=Full(root);string path=Safe(root,"organizer-host.json");
   // With neither the descriptor nor its signature present, the channel defaults to "test"; if
   // only one of them exists, Read throws.
   if(!File.Exists(path)&&!File.Exists(path+".sig"))return "test";
   byte[] bytes=Read(path,128*1024);
   if(!authority.VerifyData(bytes,Read(path+".sig",1024),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new CryptographicException("UI 模块安装通道签名无效。");
   var value=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<PlatformRecoveryLocator.Host>(Utf8(bytes));
   if(value==null||!SupportedChannel(value.channel))throw new InvalidDataException("UI 模块安装通道无效。");
   return value.channel;
  }
  static bool PointerAccepted(Journal state,Activation active,string hash)
  {
   // Matches the committed pointer, or one written during an interrupted commit, as recorded in
   // the journal.
   bool current=state.activeSequence==active.sequence&&state.activeActivationSha256==hash;
   bool committing=state.pendingSequence==active.sequence&&state.pendingActivationSha256==hash;
   return current||committing;
  }
  /// <summary>
  /// Produces 64 lowercase hex characters, the only form ValidDigest accepts.
  /// </summary>
  public static string Hash(byte[] data){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();}
  static bool ValidDigest(string text){return text!=null&&text.Length==64&&text.All(c=>c>='0'&&c<='9'||c>='a'&&c<='f');}
  static string Digest(string text){if(!ValidDigest(text))throw new InvalidDataException("UI 模块摘要无效。");return text;}
  static string Identity(string value){if(value.Length<1||value.Length>80||!value.All(c=>c>='a'&&c<='z'||c>='0'&&c<='9'||c=='-'))throw new InvalidDataException("UI 模块标识无效。");return value;}
  static string Full(string path){return Path.GetFullPath(path).TrimEnd('\\','/');}
  static bool Same(string left,string right){return !string.IsNullOrWhiteSpace(left)&&Path.IsPathRooted(left)&&string.Equals(Full(left),Full(right),StringComparison.OrdinalIgnoreCase);}
  static string Utf8(byte[] bytes){return new UTF8Encoding(false,true).GetString(bytes);}
  public static string Safe(string root,string relative)
  {
   // Rejects empty, backslash, colon and control characters, as well as empty, ".", ".." or
   // segments ending in a dot or space; for example "files/a/../b.js" throws.
   if(string.IsNullOrWhiteSpace(relative)||relative.Contains('\\')||relative.Contains(':')||relative.Split('/').Any(p=>p.Length==0||p=="."||p==".."||p.EndsWith(".")||p.EndsWith(" "))||relative.Any(char.IsControl))throw new InvalidDataException("UI 模块路径越界或格式无效。");
   // The separator in the prefix check stops a sibling like root2 from passing for root, and also
   // rejects a path equal to the root itself.
   string full=Path.GetFullPath(Path.Combine(root,relative)),rootFull=Full(root);if(!full.StartsWith(rootFull+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("UI 模块路径越界。");RejectLinks(full);return full;
  }
  /// <summary>
  /// Walks from the path up through every ancestor to the volume root, refusing any existing entry
  /// with the reparse-point attribute.
  /// </summary>
  static void RejectLinks(string path){for(string current=Path.GetFullPath(path);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))if((File.Exists(current)||Directory.Exists(current))&&((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0))throw new InvalidDataException("UI 模块不得使用重解析链接。");}
  static HashSet<string> Enumerate(string root)
  {
   var result=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var pending=new Stack<string>();pending.Push(root);int count=0;
   while(pending.Count!=0){string directory=pending.Pop();RejectLinks(directory);if(++count>MaximumFiles)throw new InvalidDataException("UI 模块目录数量超限。");
    // Relative names are cut from the full path after the root and its separator, with slashes
    // normalized, then re-checked by Safe so odd on-disk names throw.
    foreach(string file in Directory.EnumerateFiles(directory)){RejectLinks(file);string relative=file.Substring(Full(root).Length+1).Replace('\\','/');Safe(root,relative);if(!result.Add(relative)||result.Count>MaximumFiles+2)throw new InvalidDataException("UI 模块文件过多。");}
    foreach(string child in Directory.EnumerateDirectories(directory)){RejectLinks(child);pending.Push(child);}
   }return result;
  }
  /// <summary>
  /// Read closes its stream at once; ReadHeld leaves it open in the lease so the file cannot be
  /// changed while in use.
  /// </summary>
  static byte[] Read(string path,int maximum){RejectLinks(path);using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))return Bytes(stream,maximum);} 
  static byte[] ReadHeld(string path,int maximum,ModuleLease lease){RejectLinks(path);var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);lease.Held.Add(stream);return Bytes(stream,maximum);}
  /// <summary>
  /// The size is checked before allocation. A file that shrinks during reading ends the loop with
  /// EndOfStreamException instead of returning short data.
  /// </summary>
  static byte[] Bytes(FileStream input,int maximum){if(input.Length>maximum)throw new InvalidDataException("UI 模块文件大小超限。");byte[] result=new byte[(int)input.Length];int index=0;while(index<result.Length){int count=input.Read(result,index,result.Length-index);if(count==0)throw new EndOfStreamException();index+=count;}return result;}
  /// <summary>
  /// CreateNew fails if the file exists, and Flush(true) pushes the bytes to disk before returning.
  /// </summary>
  static void Durable(string path,byte[] bytes){using(var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}}
  /// <summary>
  /// The bytes go to a uniquely named temporary file first, then replace the target (or move into
  /// place) so readers see old or new content, not a partial write.
  /// </summary>
  static void Atomic(string path,byte[] bytes){string pending=path+".pending-"+Guid.NewGuid().ToString("N");Durable(pending,bytes);if(File.Exists(path))File.Replace(pending,path,null);else File.Move(pending,path);}
  /// <summary>
  /// Property names match the JSON keys that Fields checks, which is why they are lowercase.
  /// </summary>
  public sealed class Manifest{public int schemaVersion{get;set;}public string purpose{get;set;}="";public string productKey{get;set;}="";public string moduleId{get;set;}="";public string role{get;set;}="";public string channel{get;set;}="";public string platformRoot{get;set;}="";public int bridgeAbi{get;set;}public string minimumHostVersion{get;set;}="";public string maximumHostVersion{get;set;}="";public string moduleVersion{get;set;}="";public Dictionary<string,FileIdentity> files{get;set;}=new Dictionary<string,FileIdentity>();}public sealed class FileIdentity{public long sizeBytes{get;set;}public string sha256{get;set;}="";}
  public sealed class Activation{public int schemaVersion{get;set;}public string purpose{get;set;}="";public string productKey{get;set;}="";public string moduleId{get;set;}="";public string channel{get;set;}="";public string platformRoot{get;set;}="";public long sequence{get;set;}public string activeManifestSha256{get;set;}="";public string previousManifestSha256{get;set;}="";public string operation{get;set;}="";}
  public sealed class Journal{public int schemaVersion{get;set;}=1;public long activeSequence{get;set;}public string activeActivationSha256{get;set;}="";public long pendingSequence{get;set;}public string pendingActivationSha256{get;set;}="";}
  /// <summary>
  /// Dispose closes every held stream and clears the list, so calling it twice does nothing more.
  /// </summary>
  public sealed class ModuleLease:IDisposable{public Manifest Manifest {get;internal set;}=new Manifest();public byte[] ManifestBytes {get;internal set;}=Array.Empty<byte>();public byte[] SignatureBytes {get;internal set;}=Array.Empty<byte>();public Dictionary<string,byte[]> Files {get;}=new Dictionary<string,byte[]>();internal List<FileStream> Held {get;}=new List<FileStream>();public void Dispose(){foreach(var s in Held)s.Dispose();Held.Clear();}}
 }
 public static class TrustedUiProducts
 {
  public static bool UsesPlatformWorkspace(string productKey,string moduleId)
  {
   // Only the "main-ui" module is accepted; four known product keys return false, two return true,
   // and any other key throws.
   if(moduleId!="main-ui")throw new InvalidDataException("此产品未接入该界面模块。");
   switch(productKey){
    case "file-print-assistant":case "valtatix-erp":case "photo-layout-tool":case "ai-design-beta":return false;
    case "erp-font-manager":case "receive-assistant":return true;
    default:throw new InvalidDataException("该产品尚未接入可信界面消费者。");
   }
  }
 }
}
