/*
 * Checks that the running process, its folders and a registered scheduled task can be changed only
 * by the LocalSystem account or the built-in Administrators group before maintenance runs. The
 * install folder, task name and pipe name all embed the current user's SID, so each Windows user
 * gets separate ones. EnterProtectedUserContext checks the caller and the launch directory, walks
 * every ancestor up to the accepted root through RequireProtected, and only then sets
 * InProtectedUserContext. OpenRegisteredTask checks the install folder, connects to the Task
 * Scheduler COM service, and rejects a task whose action, principal or security descriptor differ
 * from the expected shape.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DalvoLor
{
 public static class TrustedMaintenanceTask
 {
  [DllImport("advapi32.dll", SetLastError = true)]
  static extern bool GetTokenInformation(IntPtr token, int informationClass, out int information, int length, out int returnedLength);
  public static string Sid { get { return WindowsIdentity.GetCurrent().User.Value; } }
  public static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DalvoLor.Maintenance", Sid); } }
  public static string Name { get { return "DalvoLor-TrustedUpdates-" + Sid; } }
  public static string PipeName { get { return "OBLETIX.TrustedUpdates.v1." + Sid; } }
  public static string MachineSessions { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalvoLor", "ApprovedUpdates"); } }
  public static string LegacyMachineSessions { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalvoLor.ApprovedUpdates"); } }
  /// <summary>
  /// Returns whichever snapshot parent, current or legacy, strictly contains the path. Appending a
  /// separator means a sibling such as ApprovedUpdatesX does not match, and the parent itself
  /// yields null.
  /// </summary>
  public static string MachineSessionRootFor(string path)
  {
   string full = Path.GetFullPath(path);
   foreach (string parent in new[] { MachineSessions, LegacyMachineSessions })
    if (full.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return parent;
   return null;
  }
  /// <summary>
  /// Only the current snapshot folder has its parent, the DalvoLor folder under common application
  /// data, checked; the legacy location and Root pass through unchanged.
  /// </summary>
  public static void RequireMachineSessionParent(string root)
  {
   if (string.Equals(root, MachineSessions, StringComparison.OrdinalIgnoreCase))
    RequireProtected(Path.GetDirectoryName(root));
  }
  public static bool InProtectedUserContext { get; private set; }
  public static bool CanEnrollInteractive
  {
   get
   {
    using (WindowsIdentity id = WindowsIdentity.GetCurrent()) {
     bool admin = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); int type, len;
     // Reads token information class 18 as a 4-byte integer. If the call fails the type becomes 0,
     // which InteractiveTokenAccepted rejects for both administrators and standard users.
     return InteractiveTokenAccepted(GetTokenInformation(id.Token, 18, out type, 4, out len) ? type : 0, admin);
    }
   }
  }
  /// <summary>
  /// Accepts an administrator only with elevation type 2 and a non-administrator only with type 3;
  /// &amp;&amp; binds tighter than ||, so the two cases stay separate.
  /// </summary>
  static bool InteractiveTokenAccepted(int elevationType, bool administrator) { return administrator && elevationType == 2 || !administrator && elevationType == 3; }
  public static void EnterProtectedUserContext(string programRoot)
  {
   // The caller must be an administrator whose program root, with trailing backslashes trimmed,
   // equals the user program root and is confirmed by IsExistingCurrentUserLocation.
   if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator) || !string.Equals(Path.GetFullPath(programRoot).TrimEnd('\\'), PlatformInstallationScope.UserProgramRoot, StringComparison.OrdinalIgnoreCase) || !PlatformInstallationScope.IsExistingCurrentUserLocation(programRoot, PlatformInstallationScope.UserProgramRoot, PlatformInstallationScope.UserMaintenanceRoot))
    throw new UnauthorizedAccessException("可信维护入口不属于此 Windows 用户或安装目录。");
   string current = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
   // The launch directory must be Root itself or lie inside a snapshot folder; otherwise this
   // throws before any state changes.
   string root = current.Equals(Root, StringComparison.OrdinalIgnoreCase) ? Root : (MachineSessionRootFor(current) ?? throw new UnauthorizedAccessException("可信维护必须从受保护快照运行。"));
   RequireMachineSessionParent(root);
   // Walks upward until the path is shorter than root. For example, ApprovedUpdates\abc\bin checks
   // bin, then abc, then ApprovedUpdates itself.
   for (string path = current; path.Length >= root.Length; path = Path.GetDirectoryName(path)) RequireProtected(path);
   // Set last, so it stays false whenever any check above throws.
   InProtectedUserContext = true;
  }
  public static void RequireProtected(string path)
  {
   // Every existing ancestor up to the volume root must not be a reparse point, so a junction or
   // symbolic link anywhere in the chain is refused.
   for (string p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
    if (Directory.Exists(p) || File.Exists(p))
     if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException("可信维护路径包含重定向。");
   var sec = Directory.Exists(path) ? Directory.GetAccessControl(path) : (FileSystemSecurity)File.GetAccessControl(path);
   if (!TrustedPrincipal(sec.GetOwner(typeof(SecurityIdentifier)))) throw new UnauthorizedAccessException("可信维护所有者不可信。");
   // Only allow rules that apply to the object itself count, since inherit-only rules are skipped.
   // Any of these that grants a write, delete, permission or ownership right, or the extra high
   // bits, to another principal throws.
   foreach (FileSystemAccessRule r in sec.GetAccessRules(true, true, typeof(SecurityIdentifier)))
    if (r.AccessControlType == AccessControlType.Allow && (r.PropagationFlags & PropagationFlags.InheritOnly) == 0 && (r.FileSystemRights & (FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership | (FileSystemRights)0x50000000)) != 0 && !TrustedPrincipal(r.IdentityReference)) throw new UnauthorizedAccessException("可信维护入口允许普通用户修改。");
  }
  /// <summary>
  /// Accepts only the well-known SIDs for LocalSystem and the built-in Administrators group.
  /// </summary>
  static bool TrustedPrincipal(IdentityReference identity) { return identity.Translate(typeof(SecurityIdentifier)).Value == "S-1-5-18" || identity.Translate(typeof(SecurityIdentifier)).Value == "S-1-5-32-544"; }
  public static object OpenRegisteredTask()
  {
   // The install folder and executable are checked before the scheduler is contacted.
   RequireProtected(Root); RequireProtected(Path.Combine(Root, "DalvoLorMaintenance.exe"));
   dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")); service.Connect();
   dynamic task = service.GetFolder("\\").GetTask(Name); string owner = task.Definition.Principal.UserId;
   // The task principal may be stored as a SID string or an account name. Both are normalised to a
   // SID string before TaskAccepted.
   string sid = owner.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase) ? new SecurityIdentifier(owner).Value : ((SecurityIdentifier)new NTAccount(owner).Translate(typeof(SecurityIdentifier))).Value;
   // Only the first action is inspected; TaskAccepted backs this by requiring exactly one action.
   if (!(bool)task.Enabled || !string.Equals((string)task.Definition.Actions.Item(1).WorkingDirectory, Root, StringComparison.OrdinalIgnoreCase) || !TaskAccepted((string)task.Definition.Actions.Item(1).Path, (string)task.Definition.Actions.Item(1).Arguments, sid, (int)task.Definition.Triggers.Count, (int)task.Definition.Actions.Count, (int)task.Definition.Principal.LogonType, (int)task.Definition.Principal.RunLevel)) throw new UnauthorizedAccessException("已登记维护任务的范围已变化，请修复维护入口。");
   var raw = new RawSecurityDescriptor((string)task.GetSecurityDescriptor(7));
   if (raw.Owner.Value != "S-1-5-32-544" && raw.Owner.Value != "S-1-5-18") throw new UnauthorizedAccessException("维护任务所有者无效。");
   // Any allow entry granting a bit of mask 0x500D0116 to an account other than Administrators or
   // LocalSystem rejects the task; deny entries are ignored.
   foreach (object entry in raw.DiscretionaryAcl) if (entry is CommonAce a && a.AceQualifier == AceQualifier.AccessAllowed && (a.AccessMask & 0x500D0116) != 0 && a.SecurityIdentifier.Value != "S-1-5-32-544" && a.SecurityIdentifier.Value != "S-1-5-18") throw new UnauthorizedAccessException("维护任务可被非管理员修改。");
   return task;
  }
  static bool TaskAccepted(string executable, string arguments, string sid, int triggers, int actions, int logon, int runLevel)
  {
   // Requires the exact executable under Root, no arguments, no triggers, one action, logon type 3
   // and run level 1.
   return string.Equals(executable, Path.Combine(Root, "DalvoLorMaintenance.exe"), StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(arguments) && sid.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase) && triggers == 0 && actions == 1 && logon == 3 && runLevel == 1;
  }
 }
}
