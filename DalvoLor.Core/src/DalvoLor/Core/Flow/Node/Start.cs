/*
 * Entry node of a flow. Its constructor refreshes the version, then scans the serial ports for one
 * whose description contains "USB-SERIAL". When one is found, it opens a power supply controller
 * on that port and logs the port name and baud rate. Run reads the "timeResult" input and reports
 * that the flow has started.
 */
using Newtonsoft.Json;
using NL2.Model;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using DalvoLor.Core.Flow.Node.Parameter;
using DalvoLor.Core.Helper;
using DalvoLor.Core.Model;

namespace DalvoLor.Core.Flow.Node
{
    /// <summary>
    /// 运行开始流程节点
    /// </summary>
    public class Start : BaseNode
    {
        ESDPSN8219 PowerOpreations = null;
        /// <summary>
        /// Because this per-instance field starts as true, every new Start instance runs the port
        /// scan in its constructor.
        /// </summary>
        public bool firstCreate = true;
        public Start()
        {
            UpdateAutomic.UpdateVersion();
            if (firstCreate)
            {
                var arr = NativeMethods.getCOM();
                if (arr.Length > 0)
                {
                    var result = arr.FirstOrDefault(w => w.Contains("USB-SERIAL"));
                    if (!string.IsNullOrEmpty(result))
                    {
                        // The lookbehind keeps only the digits after "COM"; for example,
                        // "USB-SERIAL CH340 (COM7)" yields "7" and the port "COM7".
                        result = Regex.Match(result, @"(?<=COM)\d+").Value;
                        var port = "COM" + result;
                        // PowerOpreations is always null at this point in a new instance, so the
                        // controller is created whenever a matching port is found.
                        if (PowerOpreations == null || string.IsNullOrWhiteSpace(PowerOpreations.oportinfo.PortName))
                        {
                            PowerOpreations = new ESDPSN8219(port);
                            Log4netHelper.Info(PowerOpreations.oportinfo.PortName);
                            Log4netHelper.Info(PowerOpreations.oportinfo.BaudRate.ToString());
                        }
                    }
                }
                firstCreate = false;
            }
        }
        protected override void Run()
        {
           
            try
            {
                var timeResult = Input("timeResult", "SN", "SN-WIFI-SJ-XSX-TEST");
                UpdateUI(NodeRunStatus.Running, "正在启动...");
                UpdateUI(NodeRunStatus.Success, "启动成功");
                Output(true);
            }
            catch(Exception ex) 
            {
                UpdateUI(NodeRunStatus.Failed, "启动错误");
                Output(false, ex.ToString());
            }
        }
    }
}
