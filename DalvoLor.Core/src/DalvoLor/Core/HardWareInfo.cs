/*
 * Reads details of the current machine: the processor count from the runtime, the logged-on user
 * name and the baseboard serial number through WMI queries, disk drive models from the
 * Win32_DiskDrive WMI class, and a four-part value filled by a CPU identification call. Every
 * method is static and keeps no state, so they can be called in any order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace DalvoLor.Core
{
    public class HardWareInfo
    {
        #region Hardware Information
        public static int GetProcessorCount()
        {
            return Environment.ProcessorCount;
        }

        public static string GetFullUserName()
        {
            string _returnResult = String.Empty;

            SelectQuery query = new SelectQuery("SELECT * FROM Win32_ComputerSystem");
            ManagementObjectSearcher search = new ManagementObjectSearcher(query);

            // Each instance found overwrites the result, so the last one enumerated wins. If there
            // are no instances, the empty string set above is returned.
            foreach (ManagementObject info in search.Get())
            {
                _returnResult = Utils.GetWMOProperty(info, "UserName");
            }

            return _returnResult;
        }
        #endregion

        public static uint4 GetCpuId()
        {
            // Starts as zeros so that the value can still be built if the call below throws.
            uint[] cpuInfo = { 0u, 0u, 0u, 0u };
            // Any exception is swallowed, so the caller gets back whatever the array holds at that
            // point.
            try
            {
                CpuHelper.CpuId(cpuInfo, 1);
            }
            catch
            {

            }
            // Elements 0 to 3 map in order to x, y, z and w.
            return new uint4
            {
                x = cpuInfo[0],
                y = cpuInfo[1],
                z = cpuInfo[2],
                w = cpuInfo[3]
            };
        }

        public static string GetVggr()
        {
            string _returnResult = String.Empty;

            SelectQuery query = new SelectQuery("select * from Win32_baseboard");
            ManagementObjectSearcher search = new ManagementObjectSearcher(query);

            // As in GetFullUserName, the last baseboard instance wins, and with none the result is
            // empty.
            foreach (ManagementObject info in search.Get())
            {
                _returnResult = Utils.GetWMOProperty(info, "SerialNumber");
            }

            return _returnResult;
        }

        #region Hardware Debug Functions
        public static IEnumerable<string> GetDisksDrivers()
        {
            List<string> _returnResult = new List<string>();
            ManagementClass mc = new ManagementClass("Win32_DiskDrive");
            ManagementObjectCollection moc = mc.GetInstances();
            // Adds one entry per disk drive instance, in the order they are enumerated.
            foreach (ManagementObject mo in moc)
            {
                _returnResult.Add(mo.Properties["Model"].Value.ToString());
            }
            return _returnResult;
        }
        #endregion
    }
}
