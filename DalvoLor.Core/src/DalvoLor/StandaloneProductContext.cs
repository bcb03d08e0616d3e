/*
 * Holds the standalone host's fixed identity, read once from the entry assembly's metadata, and
 * derives the product name, per-product directories, pipe prefix and channel contact text from it.
 * An empty key means the host is not standalone: IsEnabled is false, Allows accepts any key, and
 * the path properties throw. The contact text combines the package's distribution.json with the
 * account session supplied through ConfigureAccount.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Web.Script.Serialization;

namespace DalvoLor {
/// <summary>固定编译进独立软件宿主的产品、目录和产品名根身份。</summary>
public static class StandaloneProductContext {
 /// <summary>
 /// Set by ConfigureAccount; when null, ChannelContact treats the user as signed out.
 /// </summary>
 static Func<AccountSession> readAccount;
 public static bool IsEnabled { get { return ProductKey.Length!=0; } }

 static string ReadProduct() {
  var attributes=Assembly.GetEntryAssembly()?.GetCustomAttributes(typeof(AssemblyMetadataAttribute),false).Cast<AssemblyMetadataAttribute>()
   .Where(item=>item.Key=="ObletixStandaloneProduct").ToArray();
  // No entry assembly or no attribute gives "", which disables standalone mode.
  if(attributes==null||attributes.Length==0)return "";
  // More than one attribute or an unlisted key throws; because ProductKey's initializer calls
  // this, the failure surfaces when the type initializes.
  if(attributes.Length!=1||!new[]{"photo-layout-tool","erp-font-manager","cdr-version-converter","banner-print","file-print-assistant","receive-assistant","valtatix-erp","ai-design","ai-design-beta"}.Contains(attributes[0].Value))
   throw new InvalidDataException("独立软件的编译身份无效。");
  return attributes[0].Value;
 }
 /// <summary>一次性读取已签证编译身份，随后的每个全局目录访问都不可替换。</summary>
 public static string ProductKey { get; } = ReadProduct();

 static string RequireProduct() {
  if(!IsEnabled)throw new InvalidOperationException("当前不是独立软件宿主。");
  return ProductKey;
 }
 /// <summary>默认线无强制绑定；独立软件只从安装随附的公开组码显示联盟群。</summary>
 public static string RegistrationChannel {
  get {
   if(PackageChannelContact.Length!=0)return "spray-alliance";
   return "official";
  }
 }
 public static void ConfigureAccount(Func<AccountSession> read){readAccount=read;}
 /// <summary>账号激活时按其保存的来源，其他情况按当前安装包判定。</summary>
 public static string ChannelContact {
  get {
   if(!IsEnabled)return "";
   AccountSession session=readAccount==null?null:readAccount();
   // Signed in requires a non-blank token and a non-blank account id.
   bool signedIn=session!=null&&!String.IsNullOrWhiteSpace(session.Token)&&session.Account!=null&&!String.IsNullOrWhiteSpace(session.Account.Id);
   return AccountDistributionChannel.Contact(AccountDistributionChannel.Resolve(signedIn,session?.Account?.PhotoLayoutDistributionChannel,RegistrationChannel));
  }
 }
 /// <summary>安装包绑定是登录后的首要身份；这样退出账号也不会丢失联盟群。</summary>
 static string PackageChannelContact {
  get {
   if(!IsEnabled)return "";
   try {
    string path=Path.Combine(ProgramRoot,"distribution.json");
    // Reads distribution.json on every access; a missing file or one over 4096 bytes gives "".
    if(!File.Exists(path)||new FileInfo(path).Length>4096)return "";
    var data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
    // Requires channelId "spray-alliance", showOfficialGroup as a boolean true, and an
    // officialGroup entry.
    object channel,show,group;if(data==null||!data.TryGetValue("channelId",out channel)
     ||Convert.ToString(channel)!="spray-alliance"||!data.TryGetValue("showOfficialGroup",out show)
     ||!(show is bool)||!(bool)show||!data.TryGetValue("officialGroup",out group))return "";
    // The group must be 5 to 12 ASCII digits: "123456" produces contact text, while "1234" or
    // "12ab" give "".
    string value=Convert.ToString(group)??"";return value.Length>=5&&value.Length<=12&&value.All(c=>c>='0'&&c<='9')
     ?"喷印联盟官方群："+value:"";
   } catch { return ""; }
  }
 }
 public static string ProductName { get { return NameFor(ProductKey); } }
 public static string NameFor(string key) {
  switch(key) {
   case "photo-layout-tool":return "青禾证件照";
   case "erp-font-manager":return "青禾字体";
   case "cdr-version-converter":return "青禾CDR版本转换器";
   case "banner-print":return "青禾条幅打印";
   case "file-print-assistant":return "打印助手";
   case "receive-assistant":return "整理助手";
   case "valtatix-erp":return "青禾ERP";
   // Both AI keys share one name, and unknown keys fall back to the generic name.
   case "ai-design":case "ai-design-beta":return "AI制图";
   default:return "青禾";
  }
 }
 /// <summary>直接启动独立 Host 也不能越过编译入口写入其它产品的状态。</summary>
 public static bool Allows(string key) { return !IsEnabled||String.Equals(key,ProductKey,StringComparison.Ordinal); }
 /// <summary>
 /// Every path property calls RequireProduct, so it throws outside standalone mode; for example,
 /// HostRoot resolves to LocalApplicationData\Programs\DalvoLor\Standalone\&lt;key&gt;\Host.
 /// </summary>
 public static string ProgramRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","DalvoLor","Standalone",RequireProduct()); } }
 public static string StorageRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DalvoLor","Standalone",RequireProduct()); } }
 public static string RoamingDataRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"DalvoLor","Standalone",RequireProduct(),"Data"); } }
 public static string LocalDataRoot { get { return Path.Combine(StorageRoot,"Data"); } }
 public static string HostRoot { get { return Path.Combine(ProgramRoot,"Host"); } }
 /// <summary>
 /// SessionRoot sits under StorageRoot, apart from HostRoot under ProgramRoot, even though both end
 /// in Host.
 /// </summary>
 public static string SessionRoot { get { return Path.Combine(StorageRoot,"Host"); } }
 public static string PipePrefix { get { return "DalvoLor.SessionBroker.standalone."+RequireProduct()+".v1."; } }
}
}
