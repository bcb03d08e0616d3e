/*
 * Power-cycles a device through a serial-controlled power supply. Port and timings are read from
 * the "ESPD8219Operation" JSON input. Power is switched off for PowerDownSecond seconds, then
 * switched on, and the node waits Time1 seconds before reporting success. With the default input
 * it uses COM6, stays off for 20 seconds and waits 2 seconds after power-on.
 */
using System;
using System.Threading;
using NL2.Model;
using DalvoLor.Core.Flow.Node.Parameter;

namespace DalvoLor.Core.Flow.Node
{
    /// <summary>
    /// ESPD8219Operation
    /// </summary>
    public class ESPD8219Operation : BaseNode
    {
        protected override void Run()
        {
            UpdateUI(NodeRunStatus.Running, RunTip);
            var ESPD8219Operationflag = Input("ESPD8219Operation", "EPSD8219", @"{
	                ""PortName"": ""COM6"",
	                ""Time1"": 2,
	                ""PowerDownSecond"": 20
                }");
            var iESPD8219Operationflag = ESPD8219Operationflag.ToString();
            var d = ConvertToModel<ESPD8219StatusInfo>(iESPD8219Operationflag);

            try
            {
                UpdateUI(NodeRunStatus.Note, $"电源复位");
                var powerOpreations = new ESDPSN8219(d.PortName);
                powerOpreations.PowerOff();
                // Seconds from the input are multiplied into milliseconds; for example,
                // PowerDownSecond 20 gives a 20000 ms sleep with the power off.
                Thread.Sleep(1000 * d.PowerDownSecond);

                powerOpreations.PowerOn();
                Thread.Sleep(1000 * d.Time1);

                Output(true, "ESPD8219电源复位测试成功");
            }
            catch (Exception ex)
            {
                UpdateUI(NodeRunStatus.Failed);
                Output(false, ex.ToString());
            }
        }
    }
}
