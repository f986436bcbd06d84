/*
 * Identity strings for a device: name, address, device id and serial number.
 */
using ValviTra.Event;
using ConnectCommon.BLE.Interface.Service;

namespace ConnectCommon.BLE.Interface
{
    public interface IBLEDeviceInfo
    {
        string DeviceName { get; }
        string BLEAddress { get; }
        string DeviceId { get; }
        string SerialNumber { get;  }
    }
}
