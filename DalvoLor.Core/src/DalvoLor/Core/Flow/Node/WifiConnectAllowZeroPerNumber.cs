/*
 * Cold-starts a device by power-cycling a serial-controlled supply on the port named in the
 * FirstDevice input's OptionSerialPort. An empty port name fails the node before any serial
 * access. The supply is switched off for 5 seconds, switched back on, and given 10 seconds for the
 * device to boot. ExceptionWhenCancel then lets a cancelled flow stop before success is reported.
 */
using NL2.Model;
using System;
using System.Management.Instrumentation;
using System.Threading;
using DalvoLor.Core.Adb;
using DalvoLor.Core.Administer;
using DalvoLor.Core.Common;
using DalvoLor.Core.Flow;
using DalvoLor.Core.Helper;
using DalvoLor.Core.Model;
using DalvoLor.Core.Wifi;
using Process = System.Diagnostics.Process;
using DalvoLor.Core.Flow.Node.Parameter;

namespace DalvoLor.Core.Flow.Node
{
    /// <summary>
    /// 允许失败（电控）
    /// </summary>
    public class WifiConnectAllowZeroPerNumber : BaseNode
    {
        protected override void Run()
        {
            UpdateUI(NodeRunStatus.Running, RunTip);
            var flag = Input(Constants.FirstDevice, false, @"{}");
            var firstDevice = ConvertToModel<FirstDevice>(flag);
            // This check sits outside the try, so a missing port fails early with its own message.
            if(string.IsNullOrEmpty(firstDevice.OptionSerialPort))
            {
                UpdateUI(NodeRunStatus.Failed);
                Output(false, $"串口名称不能为空：{firstDevice.OptionSerialPort}");
                return;
            }
            try
            {
                var powerOpreations = new ESDPSN8219(firstDevice.OptionSerialPort);
                powerOpreations.PowerOff();
                Thread.Sleep(1000 * 5);
                powerOpreations.PowerOn();
                Thread.Sleep(10 * 1000);
                ExceptionWhenCancel();
                UpdateUI(NodeRunStatus.Note,$"冷启动成功，端口：{firstDevice.OptionSerialPort}");
                Output(true, $"冷启动成功，端口：{firstDevice.OptionSerialPort}");
            }
            catch (Exception ex)
            {
                UpdateUI(NodeRunStatus.Failed);
                Output(false, ex.ToString());
            }
        }
    }
}
