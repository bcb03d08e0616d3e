/*
 * Registers a Wi-Fi profile on the host PC for the SSID and key given in the Devices_SSID and
 * Devices_SSID_Password inputs. It lists the existing WLAN profiles first. If no profile name
 * contains the SSID, it writes an XML profile into the Config folder under the configuration root
 * and imports it. If a match exists, the write and import are skipped and the node still reports
 * success.
 */
using NL2.Model;
using System;
using System.Linq;
using System.Management.Instrumentation;
using DalvoLor.Core.Adb;
using DalvoLor.Core.Administer;
using DalvoLor.Core.Common;
using DalvoLor.Core.Flow;
using DalvoLor.Core.Helper;
using DalvoLor.Core.Model;
using DalvoLor.Core.Wifi;
using Process = System.Diagnostics.Process;

namespace DalvoLor.Core.Flow.Node
{
    /// <summary>
    /// WIFI密码登陆
    /// </summary>
    public class WifiPassword : BaseNode
    {
        protected override void Run()
        {
            UpdateUI(NodeRunStatus.Running, RunTip);
            var devicesSSID = Input("Devices_SSID","test_wifi","RuiJie_lab_5G");
            var devicesSSIDPassword = Input("Devices_SSID_Password", "test_wifi", "<WIFI_PASSWORD>");
            Random rnd = new Random();
            // Random.Next excludes the upper bound, so i lies in 40000000 to 44999999; these seven
            // values are only embedded in the XML.
            int i = rnd.Next(40000000, 45000000);
            int i1 = rnd.Next(36000000, 40000000);
            int i2 = rnd.Next(32000000, 36000000);
            int i3 = rnd.Next(28000000, 32000000);
            int i4 = rnd.Next(24000000, 28000000);
            int i5 = rnd.Next(24000000, 26000000);
            int i6 = rnd.Next(26000000, 28000000);
            // Built by string interpolation, so the SSID and key are inserted exactly as given,
            // with no XML escaping.
            var Resultwifi = $"<?xml version=\"1.0\"?><AccessPoint version=\"1\"><ssid>{devicesSSID}</ssid><SSIDBroadcast>true</SSIDBroadcast><authentication>open</authentication><encryption>none</encryption><useOneX>false</useOneX><keyMaterial>{devicesSSIDPassword}</keyMaterial><StartSecondWpa>true</StartSecondWpa><EndSecondWpa>false</EndSecondWpa><StartThirdWpa>true</StartThirdWpa><EndThirdWpa>false</EndThirdWpa><StartFourthWpa>true</StartFourthWpa><SecondWpa>{i}</SecondWpa><ThirdWpa>{i1}</ThirdWpa><FourthWpa>{i2}</FourthWpa><FifthWpa>{i3}</FifthWpa><SixthWpa>{i4}</SixthWpa><SeventhWpa>{i5}</SeventhWpa><EighthWpa>{i6}</EighthWpa></AccessPoint>";
            var IsHasWifi = false;
            var lstWifiId = WIFITest.GetWlanProfile();
            if (lstWifiId.Length > 0)
            {
                foreach (var d in lstWifiId)
                {
                    // Matching is by substring; for example, SSID "lab" matches an existing
                    // profile "lab_5G", and then no profile is added.
                    if (d.Contains(devicesSSID))
                    {
                        IsHasWifi = true;
                        break;
                    }
                }
            }
            try
            {
                // The file name "WifiPassword{SSID}.xml" must match the path passed to
                // AddWlanProfile below, since both point into Config under the configuration root.
                if (!IsHasWifi)
                GenerateFileByContent($"WifiPassword{devicesSSID}.xml", Resultwifi);
                UpdateUI(NodeRunStatus.Success, $"检查文件{devicesSSID}.xml");
                if (!IsHasWifi)
                WIFITest.AddWlanProfile($"{PathHelper.ConfigurationFacPath}/Config/WifiPassword{devicesSSID}.xml");
                UpdateUI(NodeRunStatus.Success, "删除临时文件");
                Output(true, "导入密码Wifi成功,导入的wifi为：" + devicesSSID);
            }
            catch (Exception ex)
            {
                UpdateUI(NodeRunStatus.Failed);
                Output(false, ex.ToString());
            }
        }
        /// <summary>
        /// Writes content to Config/{name} under the configuration root through NetHelper.SaveFile.
        /// </summary>
        private void GenerateFileByContent(string name, string content)
        {
            var apkFilePath = $"{PathHelper.ConfigurationFacPath}/Config/{name}";
            NetHelper.SaveFile(apkFilePath, content);
        }
    }
}
