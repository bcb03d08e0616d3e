/*
 * Synchronizes one account's font settings between the local application and a cloud HTTP
 * endpoint, choosing a direction by comparing both sides against a stored per-account baseline.
 * ExecuteAsync validates the request and takes a single-slot semaphore so runs never overlap. It
 * reads cloud state through SendAsync and local state through the caller's exportNative delegate,
 * then uploads with an expected revision, imports through importNative, or reports a conflict or
 * retry. On success it stores the agreed settings as the baseline and clears the pending flag in
 * the owner file; both files sit under baselineRoot and are written through SaveFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace DalvoLor{internal sealed partial class FontSettingsSync:IDisposable{const string Endpoint="https://api.fontcloud.example/api/public/v1/font-settings";const int MaximumResponseBytes=790528;readonly HttpClient http;readonly string baselineRoot;readonly TimeSpan requestTimeout;internal FontSettingsSync():this(new HttpClientHandler{AllowAutoRedirect=false},Path.Combine(PlatformLocations.LocalPlatformRoot,"font-settings-sync")){}readonly SemaphoreSlim gate=new SemaphoreSlim(1,1);internal FontSettingsSync(HttpMessageHandler handler,string baselineRoot,TimeSpan? requestTimeout=null){this.requestTimeout=requestTimeout??TimeSpan.FromSeconds(15);if(this.requestTimeout<=TimeSpan.Zero||this.requestTimeout>TimeSpan.FromSeconds(15))throw new ArgumentOutOfRangeException("requestTimeout");http=new HttpClient(handler){Timeout=Timeout.InfiniteTimeSpan};this.baselineRoot=Path.GetFullPath(baselineRoot);}internal async Task<Dictionary<string,object>> ExecuteAsync(string ownerToken,string accountId,Dictionary<string,object>request,Func<CancellationToken,Task<Dictionary<string,object>>>exportNative,Func<Dictionary<string,object>,string,CancellationToken,Task>importNative,Action assertSession,CancellationToken cancellation){Check(assertSession,cancellation);if(string.IsNullOrWhiteSpace(ownerToken)||string.IsNullOrWhiteSpace(accountId))throw new InvalidOperationException("请先登录星桥云账号。");
// The request may contain only the five listed keys, mode must be "auto", "local" or "cloud", and
// preview must be present; anything else throws InvalidDataException. accountId is first passed to
// FontSettingsSnapshot.Text with a limit of 256, and that return value is discarded.
FontSettingsSnapshot.Text(accountId,256,false);var allowed=new[]{"mode","preview","expectedAccountId","expectedCloudRevision","expectedLocalRevision"};object modeValue,preview;string mode;if(!request.Keys.Any(key=>!allowed.Contains(key))&&request.TryGetValue("mode",out modeValue)&&(mode=modeValue as string)!=null&&(mode=="auto"||mode=="local"||mode=="cloud")&&request.TryGetValue("preview",out preview)){}else throw new InvalidDataException("字体同步请求无效。");
// The preview is parsed before waiting on the gate, so a malformed preview fails without queuing
// behind another sync.
var settingsPreview=FontSettingsSnapshot.Preview(preview);
Check(assertSession,cancellation);
// Only one sync runs at a time; the finally block releases the slot even when a step throws.
await gate.WaitAsync(cancellation).ConfigureAwait(false);
try{
 Check(assertSession,cancellation);var cloud=await ReadCloudAsync(ownerToken,assertSession,cancellation).ConfigureAwait(false);Check(assertSession,cancellation);var local=await ReadLocalAsync(exportNative,settingsPreview,assertSession,cancellation).ConfigureAwait(false);Check(assertSession,cancellation);
// In auto mode, a pending owner record or one hashed from another account means an earlier switch
// did not finish or the local data belongs to someone else. The method returns a conflict instead
// of merging silently.
var baseline=ReadBaseline(accountId);Check(assertSession,cancellation);var owner=ReadOwner();if(mode=="auto"&&owner!=null&&(owner.Pending||owner.Hash!=AccountHash(accountId)))return Result("conflict","none",accountId,cloud.Revision,local,owner.Pending?"上次账号设置切换尚未完成，请选择要保留的内容。":"本机字体设置属于先前账号，请选择保留本机内容或恢复当前账号云端内容。");string direction;
// Explicit modes require the caller's expected account, cloud revision and local revision to equal
// what was just read, so a choice made on stale data becomes a conflict. In auto mode: no cloud
// settings means upload, and identical settings mean none. Without a baseline, a side whose
// categories are empty takes the other's data. With a baseline, the single side that differs from
// it wins, and if both differ the result is a conflict.
if(mode!="auto"){object id,revision,localRevision;if(!request.TryGetValue("expectedAccountId",out id)||(id as string)!=accountId||!request.TryGetValue("expectedCloudRevision",out revision)||FontSettingsSnapshot.Integer(revision)!=cloud.Revision||!request.TryGetValue("expectedLocalRevision",out localRevision)||(localRevision as string)!=local.Revision)return Result("conflict","none",accountId,cloud.Revision,local,"设置已有新变化，请重新选择要保留的内容。");direction=mode=="local"?"upload":"download";if(direction=="download"&&cloud.Settings==null)return Result("conflict","none",accountId,cloud.Revision,local,"云端暂无可恢复的字体设置。");}else if(cloud.Settings==null)direction="upload";else if(FontSettingsSnapshot.Same(local.Settings,cloud.Settings))direction="none";else if(baseline==null){if(FontSettingsSnapshot.EmptyCategories(local.Settings))direction="download";else if(FontSettingsSnapshot.EmptyCategories(cloud.Settings))direction="upload";else return Result("conflict","none",accountId,cloud.Revision,local,"本机和云端都有不同的分类，请选择要保留的内容。");}else{var localChanged=!FontSettingsSnapshot.Same(local.Settings,baseline);var cloudChanged=!FontSettingsSnapshot.Same(cloud.Settings,baseline);if(localChanged&&cloudChanged)return Result("conflict","none",accountId,cloud.Revision,local,"本机和云端都已修改，请选择要保留的内容。");direction=localChanged?"upload":"download";}
// Local state is exported again after the decision; a changed revision means the user edited
// meanwhile, so the result is retry. Before any transfer, the owner record is rewritten when
// missing, pending or foreign, and always for a download, which sets pending true. An import
// interrupted later then shows up as a conflict on the next auto run. After an upload or download,
// a post-check mismatch still saves the baseline and returns retry.
var fresh=await ReadLocalAsync(exportNative,settingsPreview,assertSession,cancellation).ConfigureAwait(false);Check(assertSession,cancellation);if(fresh.Revision!=local.Revision)return Result("retry","none",accountId,cloud.Revision,fresh,"本机设置已变化，稍后将在后台继续同步。");if(direction!="none")
 {if(owner==null||owner.Pending||owner.Hash!=AccountHash(accountId)||direction=="download")SaveOwner(accountId,direction=="download",assertSession,cancellation);}if(direction=="upload"){var written=await WriteCloudAsync(ownerToken,cloud.Revision,local.Settings,assertSession,cancellation).ConfigureAwait(false);Check(assertSession,cancellation);if(written==null){cloud=await ReadCloudAsync(ownerToken,assertSession,cancellation).ConfigureAwait(false);Check(assertSession,cancellation);fresh=await ReadLocalAsync(exportNative,settingsPreview,assertSession,cancellation).ConfigureAwait(false);Check(assertSession,cancellation);return Result("conflict","none",accountId,cloud.Revision,fresh,"云端已有新修改，本机设置已保留。");}cloud=written;fresh=await ReadLocalAsync(exportNative,settingsPreview,assertSession,cancellation).ConfigureAwait(false);Check(assertSession,cancellation);if(fresh.Revision!=local.Revision){SaveBaseline(accountId,cloud.Revision,local.Settings,assertSession,cancellation);SaveOwner(accountId,false,assertSession,cancellation);return Result("retry","none",accountId,cloud.Revision,fresh,"本机设置有新修改，稍后将在后台继续同步。");}}else if(direction=="download"){Check(assertSession,cancellation);await importNative(FontSettingsSnapshot.WithoutPreview(cloud.Settings),local.Revision,cancellation).ConfigureAwait(false);Check(assertSession,cancellation);local=await ReadLocalAsync(exportNative,FontSettingsSnapshot.Object(cloud.Settings["preview"]),assertSession,cancellation).ConfigureAwait(false);Check(assertSession,cancellation);if(!FontSettingsSnapshot.Same(local.Settings,cloud.Settings)){SaveBaseline(accountId,cloud.Revision,cloud.Settings,assertSession,cancellation);SaveOwner(accountId,false,assertSession,cancellation);return Result("retry","none",accountId,cloud.Revision,local,"本机设置有新修改，稍后将在后台继续同步。");}}Check(assertSession,cancellation);SaveBaseline(accountId,cloud.Revision,local.Settings,assertSession,cancellation);SaveOwner(accountId,false,assertSession,cancellation);return Result("synced",direction,accountId,cloud.Revision,local,direction=="download"?"已恢复云端字体设置。":"字体设置已同步。");
}finally{gate.Release();}
}
/// <summary>
/// Cancellation is tested on both sides of assertSession, so a cancel raised while the session
/// callback runs is still observed.
/// </summary>
static void Check(Action assertSession,CancellationToken cancellation){cancellation.ThrowIfCancellationRequested();assertSession();cancellation.ThrowIfCancellationRequested();}
/// <summary>
/// revision is the cloud revision and localRevision the local one. preview comes from the supplied
/// local state, so the caller sees the preview actually in effect.
/// </summary>
static Dictionary<string,object> Result(string status,string direction,string accountId,long revision,LocalState local,string message){return new Dictionary<string,object>{{"status",status},{"direction",direction},{"accountId",accountId},{"revision",revision},{"localRevision",local.Revision},{"preview",local.Settings["preview"]},{"message",message}};}
/// <summary>
/// localRevision must be exactly 64 characters of lowercase hex, for example a SHA-256 digest
/// string; uppercase or any other length throws. The exported settings are combined with the given
/// preview through WithPreview before comparison.
/// </summary>
static async Task<LocalState> ReadLocalAsync(Func<CancellationToken,Task<Dictionary<string,object>>>exportNative,Dictionary<string,object>preview,Action assertSession,CancellationToken cancellation){Check(assertSession,cancellation);var native=await exportNative(cancellation).ConfigureAwait(false);Check(assertSession,cancellation);FontSettingsSnapshot.Fields(native,"settings","localRevision");var revision=native["localRevision"] as string;if(revision==null||revision.Length!=64||revision.Any(c=>(c<'0'||c>'9')&&(c<'a'||c>'f')))throw new InvalidDataException("本地字体设置版本无效。");return new LocalState{Revision=revision,Settings=FontSettingsSnapshot.WithPreview(native["settings"],preview)};}
/// <summary>
/// SendAsync returns null only for a 409 on a PUT, so for this GET a null is treated as an I/O
/// error instead of a conflict.
/// </summary>
async Task<CloudState> ReadCloudAsync(string token,Action assertSession,CancellationToken cancellation){Check(assertSession,cancellation);var value=await SendAsync(token,null,assertSession,cancellation).ConfigureAwait(false);Check(assertSession,cancellation);if(value==null)throw new IOException("云端字体设置读取冲突。");return ParseCloud(value);}
/// <summary>
/// The PUT carries the revision the upload is based on; a 409 returns null, and ExecuteAsync
/// reports that as a conflict and keeps the local data. The server must answer with revision + 1,
/// e.g. based on 7 it must confirm 8. The cloud is then read back, and the new state is returned
/// only if its revision equals the confirmed one and its settings match what was sent; otherwise
/// null.
/// </summary>
async Task<CloudState> WriteCloudAsync(string token,long revision,Dictionary<string,object>settings,Action assertSession,CancellationToken cancellation){Check(assertSession,cancellation);var value=await SendAsync(token,new Dictionary<string,object>{{"revision",revision},{"settings",settings}},assertSession,cancellation).ConfigureAwait(false);Check(assertSession,cancellation);if(value==null)return null;if(value.ContainsKey("updatedAt")){FontSettingsSnapshot.Fields(value,"revision","updatedAt");FontSettingsSnapshot.Text(value["updatedAt"],64,false);}else FontSettingsSnapshot.Fields(value,"revision");var saved=FontSettingsSnapshot.Integer(value["revision"]);if(saved!=revision+1)throw new InvalidDataException("云端未确认保存的字体设置，本机内容已保留。");var cloud=await ReadCloudAsync(token,assertSession,cancellation).ConfigureAwait(false);Check(assertSession,cancellation);return cloud.Revision==saved&&cloud.Settings!=null&&FontSettingsSnapshot.Same(cloud.Settings,settings)?cloud:null;}
/// <summary>
/// All three fields must be present. A null settings value yields Settings == null, meaning nothing
/// is stored yet, which auto mode treats as upload.
/// </summary>
static CloudState ParseCloud(Dictionary<string,object>value){FontSettingsSnapshot.Fields(value,"revision","settings","updatedAt");if(value["updatedAt"]!=null)FontSettingsSnapshot.Text(value["updatedAt"],64,true);return new CloudState{Revision=FontSettingsSnapshot.Integer(value["revision"]),Settings=value["settings"]==null?null:FontSettingsSnapshot.Validate(value["settings"])};}
async Task<Dictionary<string,object>>SendAsync(string token,Dictionary<string,object>body,Action assertSession,CancellationToken cancellation){
// The linked source lets either the caller's token or the per-request timeout cancel; the catch
// below turns only the timeout case into an IOException.
using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){
 timeout.CancelAfter(requestTimeout);var bounded=timeout.Token;
 // A 409 on a PUT returns null as a revision conflict. Other non-success codes throw, with a
 // separate message for 401 and 403; with the default handler, redirects are not followed, so a
 // 3xx also throws. A declared Content-Length above the cap is rejected before reading.
 try{using(var request=new HttpRequestMessage(body==null?HttpMethod.Get:HttpMethod.Put,Endpoint)){request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);if(body!=null)request.Content=new StringContent(FontSettingsSnapshot.Serialize(body),Encoding.UTF8,"application/json");Check(assertSession,bounded);using(var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,bounded).ConfigureAwait(false)){Check(assertSession,bounded);if(response.StatusCode==HttpStatusCode.Conflict&&body!=null)return null;if(!response.IsSuccessStatusCode)throw new IOException(response.StatusCode==HttpStatusCode.Unauthorized||response.StatusCode==HttpStatusCode.Forbidden?"账号登录已失效，请重新登录后同步。":"云同步暂不可用，本机设置已保留。");if(response.Content==null||response.Content.Headers.ContentLength>MaximumResponseBytes)throw new InvalidDataException("云端字体设置超过大小限制。");{
 Check(assertSession,bounded);using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false)){Check(assertSession,bounded);
 // The cap is enforced again on bytes actually read, which covers responses without a
 // Content-Length or with a wrong one.
 using(var output=new MemoryStream()){var buffer=new byte[8192];while(true){Check(assertSession,bounded);var count=await input.ReadAsync(buffer,0,buffer.Length,bounded).ConfigureAwait(false);Check(assertSession,bounded);if(count==0)break;if(output.Length+count>MaximumResponseBytes)throw new InvalidDataException("云端字体设置超过大小限制。");output.Write(buffer,0,count);}
// The decoder is created with throwOnInvalidBytes set, so malformed UTF-8 throws instead of being
// replaced with substitute characters.
return FontSettingsSnapshot.Parse(new UTF8Encoding(false,true).GetString(output.ToArray()));}}}}}}
catch(OperationCanceledException) when(timeout.IsCancellationRequested&&!cancellation.IsCancellationRequested){throw new IOException("云同步连接超时，本机设置已保留。");}}}
/// <summary>
/// Produces 64 lowercase hex characters from the SHA-256 of the UTF-8 account id; used both as the
/// baseline file name and as the owner record's account identity.
/// </summary>
static string AccountHash(string accountId){using(var hash=SHA256.Create())return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(accountId))).Replace("-","").ToLowerInvariant();}
string BaselinePath(string accountId){return Path.Combine(baselineRoot,AccountHash(accountId)+".json");}
/// <summary>
/// Walks from the full path up through every parent, throwing if any component that exists is a
/// reparse point, such as a symbolic link or junction.
/// </summary>
static void PlainPath(string path){for(var current=Path.GetFullPath(path);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("字体同步目录不能使用重定向链接。");}
/// <summary>
/// A missing file returns null, which sends auto mode into the no-baseline rules. The file must
/// have schemaVersion 1 and the same accountId; revision is validated as an integer but not
/// returned.
/// </summary>
Dictionary<string,object> ReadBaseline(string accountId){var path=BaselinePath(accountId);PlainPath(path);if(!File.Exists(path))return null;if(new FileInfo(path).Length>MaximumResponseBytes)throw new InvalidDataException("字体同步基线超过大小限制。");var value=FontSettingsSnapshot.Parse(File.ReadAllText(path,new UTF8Encoding(false,true)));FontSettingsSnapshot.Fields(value,"schemaVersion","accountId","revision","settings");if(FontSettingsSnapshot.Integer(value["schemaVersion"])!=1||!Equals(value["accountId"],accountId))throw new InvalidDataException("字体同步基线账号不匹配。");FontSettingsSnapshot.Integer(value["revision"]);return FontSettingsSnapshot.Validate(value["settings"]);}
void SaveBaseline(string accountId,long revision,Dictionary<string,object>settings,Action assertSession,CancellationToken cancellation){SaveFile(BaselinePath(accountId),new Dictionary<string,object>{{"schemaVersion",1},{"accountId",accountId},{"revision",revision},{"settings",settings}},assertSession,cancellation);}
/// <summary>
/// The owner record is capped at 1024 bytes. accountHash must have the same 64-character lowercase
/// hex form AccountHash produces, and pending must be a real boolean.
/// </summary>
LocalOwner ReadOwner(){var path=Path.Combine(baselineRoot,"local-owner.json");PlainPath(path);if(!File.Exists(path))return null;if(new FileInfo(path).Length>1024)throw new InvalidDataException("本机字体设置账号记录无效。");var value=FontSettingsSnapshot.Parse(File.ReadAllText(path,new UTF8Encoding(false,true)));FontSettingsSnapshot.Fields(value,"schemaVersion","accountHash","pending");var accountHash=value["accountHash"] as string;if(FontSettingsSnapshot.Integer(value["schemaVersion"])!=1||string.IsNullOrEmpty(accountHash)||accountHash.Length!=64||accountHash.Any(c=>(c<'0'||c>'9')&&(c<'a'||c>'f'))||!(value["pending"] is bool))throw new InvalidDataException("本机字体设置账号记录无效。");return new LocalOwner{Hash=accountHash,Pending=(bool)value["pending"]};}
void SaveOwner(string accountId,bool pending,Action assertSession,CancellationToken cancellation){SaveFile(Path.Combine(baselineRoot,"local-owner.json"),new Dictionary<string,object>{{"schemaVersion",1},{"accountHash",AccountHash(accountId)},{"pending",pending}},assertSession,cancellation);}
/// <summary>
/// Writes to a uniquely named temp file beside the target, flushes it to disk, then swaps it in
/// with File.Replace or File.Move. The path is checked for reparse points again right before the
/// swap, and the finally block deletes the temp file if it remains.
/// </summary>
void SaveFile(string path,Dictionary<string,object>value,Action assertSession,CancellationToken cancellation){Check(assertSession,cancellation);PlainPath(path);Directory.CreateDirectory(baselineRoot);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{var bytes=Encoding.UTF8.GetBytes(FontSettingsSnapshot.Serialize(value));using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}Check(assertSession,cancellation);PlainPath(path);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
 /// <summary>
 /// Disposing releases only the HttpClient, which also disposes the handler passed in. A null
 /// Settings in CloudState means the cloud holds no settings.
 /// </summary>
 public void Dispose(){http.Dispose();}sealed class CloudState{internal long Revision;internal Dictionary<string,object>Settings;}
 /// <summary>
 /// LocalOwner.Hash holds AccountHash output, and Pending is true while a download from the cloud
 /// has not yet been confirmed locally.
 /// </summary>
 sealed class LocalState{internal string Revision="";internal Dictionary<string,object>Settings=new Dictionary<string,object>();}sealed class LocalOwner{internal bool Pending;internal string Hash="";}}}
