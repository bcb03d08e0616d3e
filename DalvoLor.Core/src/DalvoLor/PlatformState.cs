/*
 * Computes a hash fingerprint of an installation folder, waits for a running platform to report
 * that its UI is ready, and keeps per-product installation records as JSON files. The snapshot
 * hashes a fixed header plus one line per tracked file, so any change to the scope, version,
 * architecture, root or file contents gives a different value. The startup probe polls a named
 * pipe and only accepts a reply from a live process that runs the expected executable under the
 * same user and session. The state store and uninstall guard share the rule that product keys
 * become file names, so each key is checked before it touches the disk.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace DalvoLor
{
    /// <summary>
    /// The result is a lowercase hex SHA-256 string, so two calls are equal only when every header
    /// value and every tracked file's hash or "missing" marker matches.
    /// </summary>
    public static class PlatformRecoverySnapshot
    {
        /// <summary>
        /// Public callers always include the file names listed in the host manifest when that
        /// manifest exists.
        /// </summary>
        public static string Compute(string root, string scope, string observedVersion, string architecture)
        { return Compute(root, scope, observedVersion, architecture, false); }
        /// <summary>
        /// With skipUnverifiedManifest set, the manifest is still hashed as a file but its client
        /// file list is not added.
        /// </summary>
        internal static string Compute(string root, string scope, string observedVersion, string architecture, bool skipUnverifiedManifest)
        {
            root = PlatformRecoveryLocator.Normalize(root);
            Version version;
            // Only "user" or "machine", a parseable version and "x86" or "x64" are accepted, and
            // anything else throws before any file is read.
            if ((scope != "user" && scope != "machine") || !Version.TryParse(observedVersion, out version) || (architecture != "x86" && architecture != "x64")) throw new InvalidDataException("恢复快照的范围、版本或架构无效。");
            // Ordinal sorting makes the line order independent of enumeration order, and the set
            // collapses names listed both here and in the manifest.
            var files = new SortedSet<string>(PlatformRecoveryLocator.ProgramFiles, StringComparer.Ordinal);
            foreach (string fixedFile in new[] { "catalog-source.json", "organizer-host.json", "organizer-host.json.sig", "current-user-install.identity", "online-test.identity", PlatformRuntimeIdentity.LocalVerificationMarkerName }) files.Add(fixedFile);
            string manifest = Path.Combine(root, "organizer-host.json");
            if (File.Exists(manifest) && !skipUnverifiedManifest)
            {
                PlatformRecoveryLocator.NoLinks(manifest);
                // The 1 MiB size check runs before the text is read, so a larger manifest fails
                // without being deserialized.
                if (new FileInfo(manifest).Length > 1048576) throw new InvalidDataException("恢复清单过大。");
                var serializer=new JavaScriptSerializer { MaxJsonLength=1048576 };
                PlatformRecoveryLocator.Host host=serializer.Deserialize<PlatformRecoveryLocator.Host>(File.ReadAllText(manifest));
                // Only clients whose role and product key are both "platform" contribute names,
                // and each name goes through FileName before it is added.
                if (host?.clients!=null) foreach (var client in host.clients.Where(value => value!=null && value.role=="platform" && value.productKey=="platform")) foreach (string name in client.files.Keys) { PlatformRecoveryLocator.FileName(name); files.Add(name); }
            }
            // The 80-file cap counts fixed, program and manifest names together after duplicates
            // are merged.
            if (files.Count>80) throw new InvalidDataException("恢复快照文件数量超限。");
            // The root is upper-cased, so "c:\app" and "C:\APP" give the same header line and the
            // same fingerprint.
            var builder=new StringBuilder("YGY.PlatformRecovery.v1\n").Append(root.ToUpperInvariant()).Append('\n').Append(scope).Append('\n').Append(observedVersion).Append('\n').Append(architecture).Append('\n');
            foreach (string name in files)
            {
                string path=Path.Combine(root,name); PlatformRecoveryLocator.NoLinks(path);
                // An absent file writes "name=missing", so deleting a tracked file changes the
                // fingerprint just as editing it would.
                builder.Append(name).Append('=').Append(File.Exists(path)?PlatformRecoveryLocator.HashFile(path):"missing").Append('\n');
            }
            using (var sha=SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()))).Replace("-", "").ToLowerInvariant();
            }
        }
    }
    /// <summary>
    /// Both flags depend only on marker files beside the running executable, so adding or removing
    /// a marker changes the identity at the next read.
    /// </summary>
    public static class PlatformRuntimeIdentity
    {
        public const string LocalVerificationMarkerName = "local-verification.identity";
        public static bool IsOnlineTest { get { return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "online-test.identity")); } }
        public static bool IsLocalVerification { get { return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LocalVerificationMarkerName)); } }
        /// <summary>
        /// Only two keys exist, and an online-test build without the local marker still reports
        /// "production".
        /// </summary>
        public static string Key { get { if (IsLocalVerification) return "local-verification"; return "production"; } }
        /// <summary>
        /// Precedence is standalone product first, then online test, then local verification, so a
        /// folder holding both markers shows the test name.
        /// </summary>
        public static string DisplayName { get { if (StandaloneProductContext.IsEnabled) return StandaloneProductContext.ProductName+"（独立版）"; if (IsOnlineTest) return "印广云 测试版"; if (IsLocalVerification) return "印广云 本地验证"; return "印广云"; } }
    }
    /// <summary>
    /// Ready is true only for a fully painted ready or login page, and ProcessId stays 0 when no
    /// verified server answered.
    /// </summary>
    public sealed class PlatformStartupProbeResult
    {
        public bool Ready { get; } public string Status { get; } public int ProcessId { get; }
        internal PlatformStartupProbeResult(bool ready,string status,int processId)
        { Ready=ready;Status=status;ProcessId=processId; }
    }
    public static class PlatformStartupProbe
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)] private static extern bool GetNamedPipeServerProcessId(IntPtr pipe,out uint processId);
        [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)] private static extern SafeProcessHandle OpenProcess(uint access,bool inherit,int processId);
        [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)] private static extern bool QueryFullProcessImageName(SafeProcessHandle process,int flags,System.Text.StringBuilder path,ref int size);
        [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)] private static extern bool ProcessIdToSessionId(int processId,out uint sessionId);
        [System.Runtime.InteropServices.DllImport("advapi32.dll",SetLastError=true)] private static extern bool OpenProcessToken(SafeProcessHandle process,uint access,out IntPtr token);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(SafeProcessHandle handle,uint milliseconds);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Uses the session broker's standard pipe name, while the internal overload lets other
        /// pipe names be probed.
        /// </summary>
        public static Task<PlatformStartupProbeResult> WaitAsync(string expectedRoot, int timeoutMilliseconds, CancellationToken cancellationToken)
        { return WaitForPipeAsync(expectedRoot, timeoutMilliseconds, cancellationToken, SessionBrokerProtocol.PipeName); }
        internal static async Task<PlatformStartupProbeResult> WaitForPipeAsync(string expectedRoot, int timeoutMilliseconds, CancellationToken cancellationToken, string pipeName)
        {
            // Valid timeouts run from 1 ms to two minutes.
            if (timeoutMilliseconds<1 || timeoutMilliseconds>120000) throw new ArgumentOutOfRangeException("timeoutMilliseconds");
            cancellationToken.ThrowIfCancellationRequested();
            string executable; Version expectedVersion;
            // The expected executable and its file version are resolved once, and any failure
            // returns "expected_root_unavailable" without opening the pipe.
            try {
                if (!Path.IsPathRooted(expectedRoot)) return Result("expected_root_unavailable");
                executable=Path.Combine(Path.GetFullPath(expectedRoot).TrimEnd('\\','/'),"DalvoLor.exe"); NoLinks(executable);
                if (!File.Exists(executable) || !Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(executable).FileVersion,out expectedVersion)) return Result("expected_root_unavailable");
            } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException) { return Result("expected_root_unavailable"); }
            // "broker_unavailable" is returned when no attempt ever produced a classified reply
            // before time ran out.
            var elapsed=System.Diagnostics.Stopwatch.StartNew(); PlatformStartupProbeResult last=Result("broker_unavailable");
            while (elapsed.ElapsedMilliseconds<timeoutMilliseconds)
            {
                cancellationToken.ThrowIfCancellationRequested(); int remaining=timeoutMilliseconds-(int)elapsed.ElapsedMilliseconds; if (remaining<=0) break;
                using (var attempt=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // Each attempt gets at most 500 ms. With a 1200 ms budget, the first attempt
                    // may use 500 ms, the next the lesser of 500 and what remains, and so on.
                    int attemptMilliseconds=Math.Min(remaining,500); attempt.CancelAfter(attemptMilliseconds);
                    // Only "ready"-type results and "ui_unavailable" end the loop early, while
                    // "ui_starting" and mismatches keep polling until the budget is spent.
                    try { last=await ProbeOnceAsync(executable,expectedVersion,pipeName,attemptMilliseconds,attempt.Token).ConfigureAwait(false); if (last.Ready || last.Status=="ui_unavailable") return last; }
                    catch (InvalidDataException) { last=Result("invalid_startup_reply"); }
                    catch (Exception exception) when (exception is IOException || exception is TimeoutException || exception is OperationCanceledException || exception is UnauthorizedAccessException || exception is ObjectDisposedException || exception is InvalidOperationException || exception is ArgumentException) { cancellationToken.ThrowIfCancellationRequested(); }
                    remaining=timeoutMilliseconds-(int)elapsed.ElapsedMilliseconds;
                    // The short pause between attempts stays cancellable through the caller's
                    // token.
                    if (remaining>0) await Task.Delay(Math.Min(100,remaining),cancellationToken).ConfigureAwait(false);
                }
            }
            return last;
        }
        private static async Task<PlatformStartupProbeResult> ProbeOnceAsync(string executable,Version expectedVersion,string pipeName,int timeoutMilliseconds,CancellationToken cancellationToken)
        {
            // Disposing the pipe on cancellation is what aborts a pending read, because
            // ReadBoundedLineAsync takes no token.
            using (var pipe=new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            using (cancellationToken.Register(pipe.Dispose))
            {
                await pipe.ConnectAsync(timeoutMilliseconds,cancellationToken).ConfigureAwait(false);
                uint processId=0;
                // The server PID is later cast to int, so zero and values above int.MaxValue are
                // rejected here.
                if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(),out processId) || processId==0 || processId>2147483647) return Result("server_identity_mismatch");
                // The requested access must cover both the image-name query and the zero-timeout
                // wait used in MatchesServer.
                using (var process=OpenProcess(0x00101000,false,(int)processId))
                {
                    if (process.IsInvalid || !MatchesServer(process,(int)processId,executable)) return Result("server_identity_mismatch");
                    var serializer=new JavaScriptSerializer { MaxJsonLength=65536 };
                    using (var writer=new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush=true })
                    using (var reader=new StreamReader(pipe, Encoding.UTF8, false, 4096, true))
                    {
                        await writer.WriteLineAsync(serializer.Serialize(new SessionBrokerRequest { Operation="installation-startup-status" })).ConfigureAwait(false);
                        string line=await ReadBoundedLineAsync(reader).ConfigureAwait(false); cancellationToken.ThrowIfCancellationRequested();
                        // The check is repeated after the reply, and the wait must return
                        // WAIT_TIMEOUT (0x102), meaning the process is still running, so a server
                        // that exited and had its PID reused is not trusted.
                        if (WaitForSingleObject(process,0)!=0x00000102 || !MatchesServer(process,(int)processId,executable)) return Result("server_identity_mismatch");
                        var response=serializer.Deserialize<SessionBrokerResponse>(line); object schema,reply,ready,painted,versionValue;
                        // The payload must carry schemaVersion 1, the same PID the pipe reported,
                        // boolean pageReady and pagePainted flags, and a platformVersion, or the
                        // reply is rejected.
                        if (response==null || response.ProtocolVersion!=1 || !response.Ok || response.Payload==null || !response.Payload.TryGetValue("schemaVersion",out schema) || !(schema is int) || (int)schema!=1 || !response.Payload.TryGetValue("processId",out reply) || !(reply is int) || (int)reply!=(int)processId || !response.Payload.TryGetValue("pageReady",out ready) || !(ready is bool) || !response.Payload.TryGetValue("pagePainted",out painted) || !(painted is bool) || !response.Payload.TryGetValue("platformVersion",out versionValue))
                            return Result("invalid_startup_reply");
                        string versionText=versionValue as string; Version replyVersion;
                        // The version reported by the running platform must equal the file version
                        // of DalvoLor.exe under the expected root, tying the reply to that
                        // installation.
                        if (versionText==null || !Version.TryParse(versionText,out replyVersion) || replyVersion!=expectedVersion) return Result("invalid_startup_reply");
                        if (response.Status=="ui_unavailable") return Result("ui_unavailable",(int)processId);
                        // For example, status "ready" with pageReady true but pagePainted false
                        // yields Ready false and status "ui_starting" with the server's PID.
                        bool isReady=response.Status=="ready" || response.Status=="login_required";
                        return new PlatformStartupProbeResult(isReady && (bool)ready && (bool)painted,isReady && (bool)ready && (bool)painted?response.Status:"ui_starting",(int)processId);
                    }
                }
            }
        }
        /// <summary>
        /// Reads 1024-char chunks until the first newline and drops any trailing carriage return.
        /// Text after the newline is discarded, and end of stream before a newline raises
        /// IOException, which the polling loop treats as a retryable failure.
        /// </summary>
        private static async Task<string> ReadBoundedLineAsync(StreamReader reader)
        {
            var result=new StringBuilder(); char[] buffer=new char[1024];
            // A line of 65536 characters without a newline throws InvalidDataException, which the
            // caller reports as "invalid_startup_reply".
            while (result.Length<=65536)
            {
                int read=await reader.ReadAsync(buffer,0,buffer.Length).ConfigureAwait(false); if (read==0) throw new IOException("平台启动状态未返回完整结果。");
                for (int index=0;index<read;index++) { if (buffer[index]=='\n') return result.ToString().TrimEnd('\r'); if (result.Length==65536) throw new InvalidDataException("平台启动状态过大。"); result.Append(buffer[index]); }
            }
            throw new InvalidDataException("平台启动状态过大。");
        }
        /// <summary>
        /// Returns false rather than throwing for IO, access or argument errors, so the caller
        /// reports an identity mismatch.
        /// </summary>
        private static bool MatchesServer(SafeProcessHandle process,int pid,string expectedExecutable)
        {
            IntPtr token=IntPtr.Zero;
            try
            {
                const uint TokenQuery=0x00000008;
                // The buffer holds 32768 characters, enough for long extended-length image paths.
                var executable=new System.Text.StringBuilder(32768); int size=executable.Capacity; uint actualSession;
                // Any failed query or an exited process counts as a mismatch. A token obtained
                // here is always closed in the finally block.
                if (WaitForSingleObject(process,0)!=0x00000102 || !QueryFullProcessImageName(process,0,executable,ref size) || !ProcessIdToSessionId(pid,out actualSession) || !OpenProcessToken(process,TokenQuery,out token)) return false;
                NoLinks(expectedExecutable);
                using (var server=new WindowsIdentity(token))
                using (var current=WindowsIdentity.GetCurrent())
                using (var currentProcess=System.Diagnostics.Process.GetCurrentProcess())
                    return MatchesIdentity(expectedExecutable,executable.ToString(),current.User==null?"":current.User.Value,server.User==null?"":server.User.Value,currentProcess.SessionId,(int)actualSession);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException) { return false; }
            finally { if (token!=IntPtr.Zero) CloseHandle(token); }
        }
        /// <summary>
        /// An empty caller SID never matches. Paths are compared case-insensitively as given,
        /// without further normalization.
        /// </summary>
        internal static bool MatchesIdentity(string expectedExecutable,string actualExecutable,string callerSid,string serverSid,int callerSession,int serverSession)
        { return callerSid.Length>0 && callerSid==serverSid && callerSession==serverSession && string.Equals(expectedExecutable,actualExecutable,StringComparison.OrdinalIgnoreCase); }
        private static PlatformStartupProbeResult Result(string status,int pid=0)
        { return new PlatformStartupProbeResult(false,status,pid); }
        /// <summary>
        /// Walks from the path up through each parent and throws if any existing component is a
        /// reparse point. Components that do not exist are skipped.
        /// </summary>
        private static void NoLinks(string path)
        {
            for (string item=path;!string.IsNullOrEmpty(item);item=Path.GetDirectoryName(item))
                if ((File.Exists(item)||Directory.Exists(item)) && (File.GetAttributes(item)& FileAttributes.ReparsePoint)!=0)
                    throw new InvalidDataException("平台启动路径不能包含目录链接。");
        }
    }
/// <summary>
/// Keeps one JSON record per product key under StateRoot and returns only records that pass the
/// schema, key, status and ownership checks.
/// </summary>
public sealed class PlatformStateStore {
    public string StateRoot { get; }
    readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=4194304};
    /// <summary>
    /// In standalone mode the store must use the default state root, compared case-insensitively
    /// after trailing separators are trimmed.
    /// </summary>
    public PlatformStateStore(string stateRoot=null){ StateRoot=stateRoot??PlatformLocations.StateRoot; if(StandaloneProductContext.IsEnabled && !string.Equals(Path.GetFullPath(StateRoot).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),Path.GetFullPath(PlatformLocations.StateRoot).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("独立软件不能读取或接管其他安装的维护状态。"); }
    public string PathFor(string productKey){ return Path.Combine(StateRoot,SafeProductKey(productKey)+".json"); }
    /// <summary>
    /// Returns null instead of throwing when the key is not allowed, the file is absent or
    /// unparseable, the schema is not 2, the stored key differs, the status is not "installed" or
    /// the paths are not owned.
    /// </summary>
    public PlatformProductState Read(string productKey){ if(!StandaloneProductContext.Allows(productKey)) return null; var path=PathFor(productKey); if(!File.Exists(path))return null; try{ var state=json.Deserialize<PlatformProductState>(File.ReadAllText(path,Encoding.UTF8)); return state!=null&&OwnedByStandalone(state)&&state.SchemaVersion==2&&string.Equals(state.ProductKey,productKey,StringComparison.OrdinalIgnoreCase)&&string.Equals(state.Status,"installed",StringComparison.OrdinalIgnoreCase)?state:null; }catch{return null;} }
    /// <summary>
    /// All checks run before the directory is created, so a rejected state leaves the disk
    /// untouched.
    /// </summary>
    public void Write(PlatformProductState state){ if(!StandaloneProductContext.Allows(state.ProductKey)) throw new InvalidDataException("不能维护其他软件的安装。"); if(!OwnedByStandalone(state)) throw new InvalidDataException("安装路径不属于此独立软件，未修改其他安装。"); if(state.SchemaVersion!=2) throw new InvalidDataException("平台安装状态 schema 无效。"); Directory.CreateDirectory(StateRoot); AtomicWrite(PathFor(state.ProductKey),json.Serialize(state)); }
    public void Delete(string productKey){ if(!StandaloneProductContext.Allows(productKey)) throw new InvalidDataException("不能卸载其他软件的安装。"); var path=PathFor(productKey); if(File.Exists(path)) File.Delete(path); }
    /// <summary>
    /// Only letters, digits and hyphens pass, so a key cannot contain separators or dots that would
    /// lead out of StateRoot.
    /// </summary>
    public static string SafeProductKey(string productKey){ if(string.IsNullOrWhiteSpace(productKey)) throw new InvalidDataException("产品标识不能为空。"); foreach(char c in productKey) if(!char.IsLetterOrDigit(c)&&c!='-') throw new InvalidDataException("产品标识包含非法字符。"); return productKey; }
    /// <summary>
    /// Each non-empty path must lie below ProgramRoot. The appended separator stops "C:\App" from
    /// accepting "C:\AppOld", and the program root itself also fails. Rollback states are checked
    /// the same way.
    /// </summary>
    static bool OwnedByStandalone(PlatformProductState state){ if(!StandaloneProductContext.IsEnabled) return true; string parent=Path.GetFullPath(StandaloneProductContext.ProgramRoot).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar; foreach(string path in new[]{state.InstallationRoot,state.ActiveVersionDirectory,state.PreviousInstallationRoot,state.PreviousVersionDirectory}) if(!string.IsNullOrEmpty(path) && !Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar).StartsWith(parent,StringComparison.OrdinalIgnoreCase)) return false; return state.RollbackState==null || OwnedByStandalone(state.RollbackState); }
    /// <summary>
    /// The content is flushed to disk in a uniquely named temp file first. An existing file is then
    /// swapped in by File.Replace and its backup removed, and a new file is moved into place.
    /// </summary>
    static void AtomicWrite(string path,string content){ string temp=path+".tmp-"+Guid.NewGuid().ToString("N"); using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)) using(var writer=new StreamWriter(stream,new UTF8Encoding(false))){ writer.Write(content); writer.Flush(); stream.Flush(true); } if(File.Exists(path)){ string backup=path+".bak"; try{File.Replace(temp,path,backup,true);}finally{ if(File.Exists(backup)) File.Delete(backup); }} else File.Move(temp,path); }
}
public static class PlatformUninstallGuard {
    /// <summary>
    /// Either the consumer list or its signature file alone is enough to report the single blocking
    /// message.
    /// </summary>
    public static string[] ExternalDependencies(string programRoot){ ManagedProductDataPaths.RequireNoReparse(programRoot); if(!File.Exists(Path.Combine(programRoot,"ai-design-local-consumers.json"))&&!File.Exists(Path.Combine(programRoot,"ai-design-local-consumers.json.sig"))) return new string[0]; return new[]{"AI 制图本机来源仍依赖平台，请先处理该来源；不会删除开发载荷。"}; }
    /// <summary>
    /// One unreadable record stops the whole listing with an exception naming its key, and the
    /// readable records are sorted by product name.
    /// </summary>
    public static PlatformProductState[] InstalledStates(PlatformStateStore store){ if(!Directory.Exists(store.StateRoot))return new PlatformProductState[0]; return Directory.EnumerateFiles(store.StateRoot,"*.json",SearchOption.TopDirectoryOnly).Select(path=>{ string key=PlatformStateStore.SafeProductKey(Path.GetFileNameWithoutExtension(path)); return store.Read(key)??throw new InvalidDataException("软件安装记录无法读取，已停止卸载平台。请打开印广云修复安装状态后重试："+key); }).OrderBy(state=>state.ProductName).ToArray(); }
    /// <summary>
    /// Shows the product key when the name is blank, for example "- demo (demo)".
    /// </summary>
    public static string[] InstalledProducts(PlatformStateStore store){ return InstalledStates(store).Select(state=>"- "+(string.IsNullOrWhiteSpace(state.ProductName)?state.ProductKey:state.ProductName)+" ("+state.ProductKey+")").ToArray(); }
}
}
