/*
 * Defines an exception for a prerequisite install that needs a restart, a cached boot-time
 * identity used to tell whether the machine has restarted since, and the checks a process plugin
 * must pass. ProcessPluginContract checks a product manifest at install time with Validate. It
 * checks an installed state before launch with ValidateLaunch and ValidateOwnedExecutableLocation.
 * ValidateUnchangedLaunch then confirms that the state authorized for launch still matches the
 * current one just before a process is created. Every check throws on failure rather than
 * returning false.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DalvoLor {
    // Some vendor prerequisites require the caller to restart after a successful
    // elevated install even though the user has not declined Windows UAC. They
    // are not acceptable as success until the same native invocation is retried.
    public sealed class PrerequisiteRestartRequiredException : InvalidOperationException {
        public int ExitCode { get; }
        public string ComponentName { get; }
        public PrerequisiteRestartRequiredException(string componentName, int exitCode)
            : base(componentName + " 已安装，需要重启电脑后继续本次安装。") {
            // The constructor accepts only exit codes 3010 and 1641, so the exception can only
            // carry one of those two. The Data entries let a handler that sees only a plain
            // Exception still detect the restart case and read the native code.
            if(exitCode != 3010 && exitCode != 1641) throw new ArgumentOutOfRangeException("exitCode");
            ComponentName=componentName; ExitCode=exitCode;
            Data["prerequisiteRestartRequired"]=true; Data["nativeExitCode"]=exitCode;
        }
    }
    public static class PrerequisiteRestartState {
        // The WMI identity is useful but cannot be allowed to wedge installation.
        private static readonly Lazy<Task<string>> Boot=new Lazy<Task<string>>(()=>Task.Run(ReadBootIdentity));
        public static async Task<string> BootIdentityAsync() {
            Task<string> read=Boot.Value;
            // Waits at most 3.5 seconds and returns "" on timeout. The read is not cancelled, so a
            // later call gets the real value once the shared task has completed.
            return await Task.WhenAny(read,Task.Delay(3500)).ConfigureAwait(false)==read?
                await read.ConfigureAwait(false):"";
        }
        // ManagementObject isolates the WMI implementation; the timeout prevents
        // a slow management service from wedging installation validation.
        private static string ReadBootIdentity(){
            try{
                using(var searcher=new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem")){
                    // This 3-second query timeout is shorter than the 3.5-second wait in
                    // BootIdentityAsync.
                    searcher.Options.Timeout=TimeSpan.FromSeconds(3);
                    using(var rows=searcher.Get()) foreach(ManagementObject row in rows) using(row){
                        string value=Convert.ToString(row["LastBootUpTime"])??"";
                        // Returns the first row whose value is 14 to 64 characters long. Rows
                        // outside that range are skipped, and if none qualifies the method falls
                        // through to "".
                        if(value.Length>=14 && value.Length<=64)return value;
                    }
                }
            }catch{}
            // Any exception, or no qualifying row, yields "", which HasRestarted never treats as a
            // restart.
            return "";
        }
        /// <summary>
        /// True only when both identities are non-empty and differ under ordinal comparison. For
        /// example, saved "X" with current "" gives false, so an unknown boot state never counts as
        /// a restart.
        /// </summary>
        public static bool HasRestarted(string savedBootIdentity,string currentBootIdentity){
            return !string.IsNullOrEmpty(savedBootIdentity)&&!string.IsNullOrEmpty(currentBootIdentity)&&
                !string.Equals(savedBootIdentity,currentBootIdentity,StringComparison.Ordinal);
        }
    }
    // A process plugin is a normal executable, but it is not an Inno installer,
    // updater-managed service, or Electron application. Keep the contract deliberately
    // small: one host-owned executable launch plus one host-owned health check.
    public static class ProcessPluginContract {
        public const string MinimumUpdaterVersion = "0.2.57";
        public static void Validate(SoftwareProduct product){
            CdrConverterContract.Validate(product);
            // A product with no plugin fields at all is treated as a non-plugin. It passes after
            // only the CdrConverterContract check.
            if(product.PluginContractVersion==0 && string.IsNullOrEmpty(product.PluginMode) &&
               (product.Capabilities?.Count??0)==0 && (product.DataPolicy?.Count??0)==0)
                return;
            // Once any plugin field is set, the product must be a process plugin with contract
            // version 1 and lifecycle adapter "none", compared case-insensitively.
            if(!product.IsProcessPlugin||product.PluginContractVersion!=1||!string.Equals(product.LifecycleAdapter,"none",StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("不支持的平台插件模式或合同版本。");
            ValidateEntry(product.EntryRelativePath);
            // The health-check timeout must lie between 5 and 120 seconds inclusive.
            if(string.IsNullOrWhiteSpace(product.HealthCheckArguments)||product.HealthCheckTimeoutSeconds<5||product.HealthCheckTimeoutSeconds>120)
                throw new InvalidDataException("进程插件必须提供健康检查及 5–120 秒超时。");
            var allowed=new[] { "files.user-select","plugin-data.write" };
            // Capabilities must be non-empty and contain no duplicates, ignoring case. Each entry
            // must also match an allowlist item exactly, with case included.
            if(product.Capabilities==null||product.Capabilities.Count==0||
               product.Capabilities.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=product.Capabilities.Count||
               product.Capabilities.Any(item=>!allowed.Contains(item,StringComparer.Ordinal)))
                throw new InvalidDataException("进程插件能力声明无效。");
            var policy=product.DataPolicy;
            string retention,userContent;
            // The policy must have exactly these two keys with exactly these values. Any extra key
            // fails the count check.
            if(policy==null||policy.Count!=2||!policy.TryGetValue("pluginData",out retention)||retention!="retain-on-uninstall"||
               !policy.TryGetValue("userContent",out userContent)||userContent!="external-no-touch")
                throw new InvalidDataException("进程插件数据保留合同无效。");
        }
        public static bool IsProcessPlugin(PlatformProductState state){
            return string.Equals(state.InstallationKind,"platform-plugin",StringComparison.OrdinalIgnoreCase)&&
                   string.Equals(state.PluginMode,"process",StringComparison.OrdinalIgnoreCase);
        }
        public static void ValidateLaunch(PlatformProductState state){
            // Ordinary applications with no plugin fields launch without further checks.
            if(string.Equals(state.InstallationKind,"application",StringComparison.OrdinalIgnoreCase)&&
               state.PluginContractVersion==0&&string.IsNullOrEmpty(state.PluginMode))return;
            if(!IsProcessPlugin(state)||state.PluginContractVersion!=1||
               !string.Equals(state.LifecycleAdapter,"none",StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("当前插件没有受支持的进程启动合同，请从印广云修复。");
            ValidateEntry(state.EntryRelativePath);
            // The active version directory must sit at
            // ...\Plugins\<ProductKey>\versions\<version>, with names compared case-insensitively,
            // and the status must be "installed".
            var version=new DirectoryInfo(Path.GetFullPath(state.ActiveVersionDirectory));
            if(!string.Equals(version.Parent?.Name,"versions",StringComparison.OrdinalIgnoreCase)||
               !string.Equals(version.Parent?.Parent?.Name,state.ProductKey,StringComparison.OrdinalIgnoreCase)||
               !string.Equals(version.Parent?.Parent?.Parent?.Name,"Plugins",StringComparison.OrdinalIgnoreCase)||
               !string.Equals(state.Status,"installed",StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("进程插件安装状态或安装位置无效。");
        }
        public static void ValidateOwnedExecutableLocation(PlatformProductState state,string executable){
            ValidateLaunch(state);
            var version=new DirectoryInfo(Path.GetFullPath(state.ActiveVersionDirectory));
            // When InstallationRoot is blank, the root defaults to the "Plugins" directory three
            // levels above the version directory.
            string root=string.IsNullOrWhiteSpace(state.InstallationRoot)?
                version.Parent?.Parent?.Parent?.FullName:Path.GetFullPath(state.InstallationRoot);
            if(root==null)throw new InvalidDataException("进程插件安装根无效。");
            ProductTransactionEngine.ValidateOwnedVersion(state.ProductKey,version.FullName,root);
            string expected=VerifiedComponentReuse.SafePath(version.FullName,state.EntryRelativePath,false);
            // The requested executable's full path must equal the entry path resolved under the
            // version directory, compared case-insensitively.
            if(!string.Equals(Path.GetFullPath(executable),expected,StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("进程插件入口与安装状态不符。");
        }
        // Login may take several minutes. Revalidate the immutable identity of the
        // authorized installation before creating a process so an update or local
        // state change cannot substitute a different executable after authorization.
        public static void ValidateUnchangedLaunch(PlatformProductState authorized,PlatformProductState current){
            // ActiveVersionDirectory is compared case-insensitively, while the other strings use
            // == and are therefore case-sensitive. Any difference means the installation changed
            // while waiting for login.
            if(!string.Equals(authorized.ActiveVersionDirectory,current.ActiveVersionDirectory,StringComparison.OrdinalIgnoreCase)||
               authorized.InstallationKind!=current.InstallationKind||authorized.PluginMode!=current.PluginMode||
               authorized.PluginContractVersion!=current.PluginContractVersion||
               authorized.RequiresLogin!=current.RequiresLogin||authorized.ReleaseId!=current.ReleaseId||
               authorized.EntryRelativePath!=current.EntryRelativePath)
                throw new InvalidOperationException("等待登录期间软件安装状态已改变，请重新从印广云打开。");
        }
        private static void ValidateEntry(string entry){
            // Rejects rooted paths, any colon, "." or ".." segments, and empty segments from
            // leading, trailing or doubled separators. For example, "bin//app.exe" fails and
            // "bin/app.exe" passes.
            if(string.IsNullOrWhiteSpace(entry)||Path.IsPathRooted(entry)||entry.Contains(':')||
               entry.Split('/','\\').Any(part=>part==".."||part=="."||part.Length==0)||
               !entry.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("进程插件入口必须是版本目录内的相对 EXE 路径。");
        }
    }
}
