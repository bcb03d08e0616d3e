/*
 * Takes an ADB-connected device through reboots and a cleanup sequence, retrying steps until they
 * succeed or run out of tries. The local Run helper retries a boolean action up to a given count,
 * pauses between tries and logs the outcome. ExceptionWhenCancel between steps lets a cancelled
 * flow stop. The node fails if the device does not reconnect within 100 checks after the second
 * reboot, or if the clean step never succeeds.
 */
using NL2.Model;
using System;
using System.Threading;
using DalvoLor.Core.Adb;
using DalvoLor.Core.Common;
using DalvoLor.Core.Helper;
using Process = System.Diagnostics.Process;

namespace DalvoLor.Core.Flow.Node
{
    public class SeewoCleanSet : BaseNode
    {
        protected override void Run()
        {
            UpdateUI(NodeRunStatus.Running, RunTip);
            var adb = new ADB();
            try
            {
                GlobalProcessFacility.ProcessDebugFacility(this, adb, BK8510Logic.Back);
                UpdateUI(NodeRunStatus.Note, RunTip);
                adb.BK8510_KEYCODE_POWER();
                adb.ADBReboot();
                Thread.Sleep(1000 * 20);

                adb.BK8510_KEYCODE_POWER();
                adb.AdbRoot();
                // All 30 iterations always run, with a 5-second sleep only after a failed check,
                // so this waits up to about 150 seconds while disconnected and passes quickly once
                // connected.
                for (var i = 0; i < 30; i++)
                {
                    var s1 = adb.JudgeADBConnected(this, Execute.executeCommands);
                    if (!s1) Thread.Sleep(1000 * 5);
                }
                adb.ADBReboot();
                var btw = false;
                // Polls up to 100 times, 2 seconds apart, so it gives up with "重启卡住" after about
                // 200 seconds.
                for (var i = 0; i < 100; i++)
                {
                    var s1 = adb.JudgeADBConnected(this, Execute.executeCommands);
                    if (s1)
                    {
                        btw = true;
                        break;
                    }
                    Thread.Sleep(1000 * 2);
                }

                if (!btw)
                {
                    Output(false, "重启卡住");
                    return;
                }

                // Calls method up to time times, sleeping second seconds after each false result,
                // and returns true on the first success; for example, time 20 and second 2 waits
                // at most about 40 seconds.
                Boolean Run(Func<bool> method, int time, int second)
                {
                    var r = false;
                    for (var i = 0; i < time; i++)
                    {
                        if (method.Invoke())
                        {
                            r = true;
                            break;
                        }

                        Thread.Sleep(1000 * second);
                    }

                    // Concatenating the delegate prints its type name, not the lambda body, so
                    // these notes differ only in the trailing result.
                    UpdateUI(NodeRunStatus.Note, method + "" + r);
                    return r;
                }

                var f = Run(() => adb.AdbRoot(), 20, 2);
                ExceptionWhenCancel();

                // This lambda always returns true, so the three settings are applied exactly once.
                Run(() =>
                {
                    adb.SooeewoNoWifi();
                    adb.SooeewoQR();
                    adb.SooeewoNoUpdata();
                    return true;
                }, 20, 2);

                ExceptionWhenCancel();

                // Retries until SeewoClean returns true. Failing all 20 tries stops the node with
                // a failure.
                if (!Run(() => { return adb.SeewoClean(); }, 20, 2))
                {
                    Output(false, "清理失败");
                    return;
                }


                ExceptionWhenCancel();

                adb.ToVersionNumber();

                ExceptionWhenCancel();

                adb.AdbRoot();
                GlobalProcessFacility.ProcessDebugFacility(this, adb, BK8510Logic.Back);
                UpdateUI(NodeRunStatus.Note, RunTip);
                Output(true, "希沃开启无网络故障遗留页面测试成功");
            }
            catch (Exception ex)
            {
                UpdateUI(NodeRunStatus.Failed);
                Output(false, ex.ToString());
            }
        }
    }
}
