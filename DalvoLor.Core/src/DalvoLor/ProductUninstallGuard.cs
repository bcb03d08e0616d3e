/*
 * Blocks a product uninstall while the product is starting or while any process runs from its
 * install roots. HoldLaunch takes a per-product named mutex without waiting and returns a lease
 * that releases it when disposed. RequireStopped finds processes whose executable lies under a
 * root through WMI, and requires each to belong to the expected user SID and session. It asks each
 * to close and polls until none remain, then, if allowed, force-terminates the survivors and polls
 * again. Before each stop the process is re-inspected against its snapshot so a reused pid is not
 * acted on. Every refusal is an IOException tagged "maintenanceFailureKind" = "in-use".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Runtime.InteropServices;

namespace DalvoLor {
static class ProductUninstallGuard {
  /// <summary>
  /// SetLastError lets ForceStop read the failure code through Marshal.GetLastWin32Error.
  /// </summary>
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool TerminateProcess(IntPtr process,uint exitCode);
  internal static IDisposable HoldLaunch(string productKey) { return HoldLaunch(productKey,SessionBrokerProtocol.PipeName); }
  internal static IDisposable HoldLaunch(string productKey,string brokerName) {
    // The Local\ prefix puts the mutex in the per-session namespace, and the product key is
    // sanitized before it becomes part of the name.
    var gate=new Mutex(false,@"Local\"+brokerName+".Launch."+PlatformStateStore.SafeProductKey(productKey));
    // WaitOne(0) never blocks. An AbandonedMutexException still grants ownership, so it is
    // swallowed and the lease is returned.
    try { try { if(!gate.WaitOne(0)) throw InUse("软件正在启动，请稍后重试卸载。"); } catch(AbandonedMutexException) {}
      // Any failure disposes the mutex handle before rethrowing, so a refused launch hold leaks
      // nothing.
      return new LaunchLease(gate); } catch { gate.Dispose(); throw; }
  }
  /// <summary>
  /// Mutex ownership is per thread, so Dispose must run on the thread that called HoldLaunch.
  /// </summary>
  sealed class LaunchLease : IDisposable { readonly Mutex gate; internal LaunchLease(Mutex gate){this.gate=gate;} public void Dispose(){gate.ReleaseMutex();gate.Dispose();} }
  /// <summary>
  /// Empty roots return before any WMI query. The context's SID and session win over the current
  /// identity and process. A missing user SID becomes "", which the poll rejects as soon as any
  /// process matches.
  /// </summary>
  internal static void RequireStopped(string[] roots, FontMaintenanceContext context) {
    if(roots.Length==0) return;
    using (var identity=WindowsIdentity.GetCurrent())
    using (var process=Process.GetCurrentProcess()) RequireStopped(roots,context?.UserSid??(identity.User?.Value??""),context?.SessionId??process.SessionId,Snapshot,Inspect,RequestClose,()=>Thread.Sleep(150),40,ForceStop);
  }
  /// <summary>
  /// All process access is injected here, and the other overload supplies WMI, a 150 ms wait, 40
  /// attempts and ForceStop.
  /// </summary>
  internal static void RequireStopped(string[] roots,string sid,int session,Func<string[],ProcessIdentity[]> snapshot,Func<int,ProcessIdentity> inspect,Action<ProcessIdentity> requestClose,Action wait,int attempts,Action<ProcessIdentity> forceStop=null) {
    Func<ProcessIdentity[]> poll=()=>{ var items=snapshot(roots).Where(item=>roots.Any(root=>IsUnder(item.Path,root))).ToArray();
      // One process of another user or session, or with no pid or creation time, aborts the whole
      // uninstall instead of being closed.
      foreach(var item in items) if(item.Pid<=0||item.Created<=0||sid.Length==0||item.UserSid!=sid||item.SessionId!=session) throw InUse("其他 Windows 用户或会话仍在使用软件，或无法确认进程归属。请正常退出后重试。");
      return items; };
    foreach(var item in poll()) ConfirmAndStop(item,inspect,requestClose);
    // Forced termination is tried only when a forceStop action was supplied.
    if(Drained(poll,wait,attempts)) return; if(forceStop==null) throw InUse("软件尚未正常退出，请关闭软件后重试卸载。");
    // Polling again restricts the forced pass to processes that survived the close request.
    foreach(var item in poll()) ConfirmAndStop(item,inspect,forceStop);
    if(!Drained(poll,wait,attempts)) throw InUse("软件进程未能结束，已停止卸载。请重启电脑后重试。");
  }
  /// <summary>
  /// Rows with an empty path or outside every root are skipped, and processes that exit before
  /// inspection drop out as null.
  /// </summary>
  static ProcessIdentity[] Snapshot(string[] roots) { using (var searcher=new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath FROM Win32_Process")) using(var collection=searcher.Get()){ var result=new List<ProcessIdentity>(); foreach(ManagementObject row in collection) using(row) { string path=Convert.ToString(row["ExecutablePath"])??"";
      if(path.Length==0||!roots.Any(root=>IsUnder(path,root))) continue;
      var identity=RequireSnapshotIdentity(path,Inspect(Convert.ToInt32(row["ProcessId"])));
      if(identity!=null) result.Add(identity);
    } return result.ToArray(); }}
  internal static ProcessIdentity RequireSnapshotIdentity(string knownOwnedPath,ProcessIdentity process) {
    // A path that differs from the one WMI listed means the pid was reused between the query and
    // the inspection.
    if(process!=null&&(string.IsNullOrWhiteSpace(process.Path)||!string.Equals(process.Path,knownOwnedPath,StringComparison.OrdinalIgnoreCase))) throw InUse("无法继续确认软件进程归属，请正常退出后重试。");
    return process;
  }
  /// <summary>
  /// Returns null when the pid no longer exists or has exited. Creation time is stored as UTC
  /// FILETIME ticks so later comparisons are exact.
  /// </summary>
  static ProcessIdentity Inspect(int pid) { try { using(var process=Process.GetProcessById(pid)) { if(process.HasExited) return null;
      var row=new ManagementObject("Win32_Process.Handle='"+pid+"'"); try { row.Get();
        // A nonzero GetOwnerSid return value means the owner is unknown, which is treated as in
        // use rather than skipped.
        using(var owner=row.InvokeMethod("GetOwnerSid",null,null)) { if(owner==null||Convert.ToUInt32(owner["ReturnValue"])!=0) throw InUse("无法确认软件进程所属用户，请正常退出后重试。");
          return new ProcessIdentity{Pid=pid,Created=process.StartTime.ToUniversalTime().ToFileTimeUtc(),SessionId=process.SessionId,Path=Convert.ToString(row["ExecutablePath"])??"",UserSid=Convert.ToString(owner["Sid"])??""};
        }
      } finally {row.Dispose();} } } catch (ArgumentException) { return null; } catch (ManagementException ex) when(ex.ErrorCode==ManagementStatus.NotFound) { return null; } }
  /// <summary>
  /// A process that is already gone counts as stopped. Any changed identity field throws instead of
  /// stopping a different process.
  /// </summary>
  static void ConfirmAndStop(ProcessIdentity expected,Func<int,ProcessIdentity> inspect,Action<ProcessIdentity> stop) { var current=inspect(expected.Pid); if(current==null) return; if(current.Created!=expected.Created||current.UserSid!=expected.UserSid||current.SessionId!=expected.SessionId||!string.Equals(current.Path,expected.Path,StringComparison.OrdinalIgnoreCase)) throw InUse("软件进程身份已变化，请正常退出后重试。"); stop(current); }
  static void RequestClose(ProcessIdentity expected) { try { using(var process=Process.GetProcessById(expected.Pid)) {
      // Only start time and session are rechecked here before the close request.
      if(process.StartTime.ToUniversalTime().ToFileTimeUtc()!=expected.Created||process.SessionId!=expected.SessionId) throw InUse("软件进程身份已变化，请正常退出后重试。");
      ManagedProcessClose.Request(process); } } catch (ArgumentException) {} }
  /// <summary>
  /// Production trace: a 150 ms wait and 40 attempts give at most 41 polls and 40 waits, and the
  /// 6000 ms cap usually ends the loop first.
  /// </summary>
  static bool Drained(Func<ProcessIdentity[]> poll,Action wait,int attempts) { var watch=Stopwatch.StartNew(); for(int index=0;poll().Length>0;index++) { if(index>=attempts||watch.ElapsedMilliseconds>=6000) return false; wait(); } return true; }
  /// <summary>
  /// Reading Handle opens the process before the checks, so the pid cannot be reused while they
  /// run.
  /// </summary>
  internal static void ForceStop(ProcessIdentity expected) { try { using(var process=Process.GetProcessById(expected.Pid)) { var handle=process.Handle; if(process.HasExited) return;
      var current=Inspect(expected.Pid); if(current==null) return;
      // Start time is checked on the opened process and again through WMI, along with session, SID
      // and path.
      if(process.StartTime.ToUniversalTime().ToFileTimeUtc()!=expected.Created||current.Created!=expected.Created||current.SessionId!=expected.SessionId||current.UserSid!=expected.UserSid||!string.Equals(current.Path,expected.Path,StringComparison.OrdinalIgnoreCase)) throw InUse("软件进程身份已变化，已停止卸载。");
      // A failed TerminateProcess is accepted if the process has exited meanwhile.
      if(!TerminateProcess(handle,1497848149u)&&!process.HasExited) throw new Win32Exception(Marshal.GetLastWin32Error(),"无法结束软件进程，已停止卸载。");
      if(!process.WaitForExit(5000)) throw InUse("软件进程未能结束，已停止卸载。"); } } catch (ArgumentException) {} }
  /// <summary>
  /// Appending a separator keeps C:\App from matching C:\App2\x.exe, and the root itself never
  /// counts as under itself.
  /// </summary>
  static bool IsUnder(string path,string root){if(string.IsNullOrWhiteSpace(path))return false;string full=Path.GetFullPath(path),prefix=Path.GetFullPath(root).TrimEnd('\\','/');return full.StartsWith(prefix+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);}
  static IOException InUse(string message){return new IOException(message){Data={["maintenanceFailureKind"]="in-use"}};}
  internal sealed class ProcessIdentity{internal int Pid;internal int SessionId;internal long Created;internal string Path="";internal string UserSid="";}
}
}
