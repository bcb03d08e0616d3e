/*
 * Force-closes every running process whose name matches one entry in a fixed list, then reports
 * success. Each name is looked up with Process.GetProcessesByName, which matches names without the
 * .exe extension, and every instance found is killed. A failure on one name, such as access
 * denied, is swallowed and the loop moves on to the next name, so the node reports success even if
 * some processes survive.
 */
using Newtonsoft.Json;
using NL2.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DalvoLor.Core.Flow.Node.Parameter;
using DalvoLor.Core.Helper;

namespace DalvoLor.Core.Flow.Node
{
    /// <summary>
    /// 任务管理器
    /// </summary>
    public class WindowProcess : BaseNode
    {
        protected override void Run()
        {
            UpdateUI(NodeRunStatus.Running, RunTip);
            var ProcessList = new List<dynamic>() {
                new{ProcessName = "SeewoServiceAssistant"},
                new{ProcessName = "QQ"},
                new{ProcessName = "QQIntl"},
                new{ProcessName = "wechat"},
                new{ProcessName = "DingTalk"},
                new{ProcessName = "CmdFileMonitorU"},
                new{ProcessName = "sotfware_update"},

            };
            try
            {
                foreach (var item in ProcessList)
                {
                    try
                    {
                        Process[] myproc = Process.GetProcessesByName(item.ProcessName);
                        // 判断恢复时，能否找到该进程，找不到说明没有启动（如果确定该进程会运行，那么可以不用这个判断）
                        if (myproc.Length == 0)
                            continue;
                        // Kill ends the process without letting it close normally; an exception
                        // here skips only the remaining instances of the current name.
                        foreach (var p in myproc)
                        {
                            p.Kill();//迫使进程关闭，该方法没有返回值
                        }
                    }
                    catch
                    {
                        continue;
                    }
                }
                Output(true);
            }
            catch(Exception ex)
            {
                UpdateUI(NodeRunStatus.Failed);
                Output(false, ex.ToString());
            }
        }
    }
}
