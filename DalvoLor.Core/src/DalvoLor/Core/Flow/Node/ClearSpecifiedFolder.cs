/*
 * Empties named subfolders of the configuration root by deleting each one recursively and creating
 * it again, empty. The list comes from the "lstFileName" input as a semicolon-separated string;
 * for example, "Config;Downloads" names two folders. Empty entries from doubled or trailing
 * semicolons are skipped, and folders that do not exist are passed over with no message. Each
 * folder's result is appended to one output text.
 */
using NL2.Model;
using System;
using System.IO;
using System.Threading;
using DalvoLor.Core.Common;

namespace DalvoLor.Core.Flow.Node
{
    /// <summary>
    /// 清空指定目录下的文件 
    /// </summary>
    public class ClearSpecifiedFolder : BaseNode
    {
        protected override void Run()
        {
            UpdateUI(NodeRunStatus.Running, RunTip);
            var lstFileName = Input("lstFileName", "Downloads", "Config;Downloads");
            var res = "";
            try
            {
                foreach (var p in lstFileName.Split(';'))
                {
                    if (p.Length > 0)
                    {
                        var filepath = $"{PathHelper.ConfigurationFacPath}/{p}";
                        if (Directory.Exists(filepath))
                        {
                            // The recursive delete removes all contents, and recreating the folder
                            // afterwards keeps the folder itself available for later steps.
                            Directory.Delete(filepath, true);
                            if(!Directory.Exists(filepath))
                            {
                                Directory.CreateDirectory(filepath);
                                res += $"清空文件夹{filepath}成功";
                            }    
                            else
                            res += $"清空文件夹{filepath}失败";
                            // Waits two seconds after handling each folder that existed.
                            Thread.Sleep(1000 * 2);
                        }
                    }
                }
                // This Note status is sent regardless of per-folder outcomes; whether each folder
                // was recreated is recorded only in res.
                UpdateUI(NodeRunStatus.Note, $"清空文件夹成功");
                Output(true, res);
            }
            catch (Exception ex)
            {
                UpdateUI(NodeRunStatus.Failed);
                Output(false, ex.ToString());
            }
        }
    }
}
