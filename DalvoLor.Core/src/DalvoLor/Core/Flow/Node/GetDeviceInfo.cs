/*
 * Reads the connected device's UUID and serial number over ADB and stores them as a device model
 * record, with the serial as Name and the UUID as ProductId. It then outputs them joined as
 * "serial&uuid". If either value is null or empty, the node fails without saving.
 */
using NL2.Model;
using DalvoLor.Core.Adb;
using DalvoLor.Core.Common;
using DalvoLor.Core.Helper;
using DalvoLor.Core.Administer;

namespace DalvoLor.Core.Flow.Node
{
    /// <summary>
    /// 获取设备的型号和UUID
    /// </summary>
    public class GetDeviceInfo : BaseNode
    {
        protected override void Run()
        {
            var adb = new ADB();
            var uuid = adb.GetDeviceUUID();
            var serialNumber = adb.GetDeviceSerialNumber();
            if(string.IsNullOrEmpty(serialNumber) || string.IsNullOrEmpty(uuid))
            {
                Output(false);
                return;
            }
            // The local function builds a new record each time it is called, so the three calls
            // produce equal but separate objects.
            Administer.DBHelpers.DeviceModelInfo Result() => new DBHelpers.DeviceModelInfo { Name = serialNumber, ProductId = uuid };
            DBHelpers.SaveDeviceModelInfo(Result());
            UpdateUI(NodeRunStatus.Success, $"信息保存成功");
            UpdateUI(NodeRunStatus.Note, serialNumber + "  " +uuid);
            Output(true,$"{Result().Name}&{Result().ProductId}");
        }
    }
}
