/*
 * Deletes a range of registry keys under one USB device enumeration path by launching the Windows
 * reg tool once per key, then reports success to the flow. Key names come from two indices running
 * 0 to 19, which gives 400 delete commands. If any one process fails to start, that failure is
 * swallowed so the remaining keys are still tried. Only an exception thrown outside the loops
 * marks the node failed.
 */
using System;
using System.Diagnostics;
using NL2.Model;

namespace DalvoLor.Core.Flow.Node
{
    /// <summary>
    /// ral清空
    /// </summary>
    public class ClearRal : BaseNode
    {
        protected override void Run()
        {
            UpdateUI(NodeRunStatus.Running, RunTip);
            try
            {
                // The nested loops build keys ending in ".../0/0" through ".../19/19"; for
                // example, i=3 and j=7 gives "...RAL/3/7".
                for (var i = 0; i < 20; i++)
                {
                    for (var j = 0; j < 20; j++)
                    {
                        try
                        {
                            Process p1 = new Process();
                            p1.StartInfo.FileName = "reg";
                            p1.StartInfo.UseShellExecute = false;
                            p1.StartInfo.RedirectStandardInput = true;
                            p1.StartInfo.RedirectStandardOutput = true;
                            p1.StartInfo.RedirectStandardError = true;
                            p1.StartInfo.CreateNoWindow = true;
                            var strKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\USB\VID_1782&PID_4D00&RAL/" + i + "/" + j;
                            // The /f switch makes reg delete without asking for confirmation,
                            // which matters because the process runs with no window and no console
                            // input.
                            var cmd = "delete " + strKey + " /f";
                            p1.StartInfo.Arguments = cmd;
                            // The process is started and not waited on, so the next key's command
                            // is launched immediately.
                            p1.Start();
                        }
                        catch
                        {
                            continue;
                        }
                    }
                }
                UpdateUI(NodeRunStatus.Note, "清空注册表Ral");
                Output(true, $"清空注册表Ral");
            }
            catch (Exception ex)
            {
                UpdateUI(NodeRunStatus.Failed);
                Output(false, ex.ToString());
            }
        }
    }
}
