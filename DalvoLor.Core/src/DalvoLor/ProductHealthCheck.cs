using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace DalvoLor
{
    /// <summary>
    /// Starts a product entry with its health-check arguments and runtime environment and requires
    /// it to exit with code 0 within the timeout.
    /// </summary>
    public static class ProductHealthCheck
    {
        public static void Run(string executable, string arguments, int timeoutSeconds, Dictionary<string, string> environment, Action restoreMissingEntry = null)
        {
            for (var attempt = 0; ; attempt++)
            {
                if (!File.Exists(executable) && restoreMissingEntry != null) restoreMissingEntry();
                if (!File.Exists(executable)) throw new FileNotFoundException("产品入口不存在，无法进行健康检查。", executable);
                // Without health-check arguments only the entry's presence is checked: started
                // without them, the entry would open the product itself.
                if (string.IsNullOrWhiteSpace(arguments)) return;
                var start = new ProcessStartInfo(executable, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(executable)
                };
                foreach (var item in environment ?? new Dictionary<string, string>()) start.EnvironmentVariables[item.Key] = item.Value;
                Process process;
                try
                {
                    process = Process.Start(start);
                }
                // Security software may remove the entry as it starts; it is restored once and the
                // check runs again.
                catch (Win32Exception) when (attempt == 0 && restoreMissingEntry != null && !File.Exists(executable))
                {
                    continue;
                }
                using (process)
                {
                    if (!process.WaitForExit(checked(Math.Max(0, timeoutSeconds) * 1000)))
                    {
                        try { process.Kill(); }
                        catch (InvalidOperationException) { }
                        catch (Win32Exception) { }
                        throw new TimeoutException("健康检查在 " + timeoutSeconds + " 秒内没有完成：" + Path.GetFileName(executable));
                    }
                    if (process.ExitCode != 0)
                    {
                        var failed = new InvalidDataException("健康检查未通过（退出代码 " + process.ExitCode + "）：" + Path.GetFileName(executable));
                        failed.Data["nativeExitCode"] = process.ExitCode;
                        throw failed;
                    }
                    return;
                }
            }
        }
    }
}
