/*
 * Adapts the Windows Bluetooth API to the BLE factory interface: it creates Windows-backed device
 * and detector objects, and Update refreshes a device's identity by looking it up again by name.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ConnectCommon.BLE.Interface;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth;

namespace ConnectCommon.BLE.Impl.Windows
{
    public class BLEFactoryWindows : IBLEFactoryPlatformSpecific
    {
        public IBLEDevice CreateDevice(BLEDeviceInfo bleDeviceInfo)
        {
            return new BLEDeviceWindows(bleDeviceInfo);
        }

        public IBLEDeviceDetector CreateDeviceDetector()
        {
            return new BLEDeviceDetectorWindowsEnumeratorBased();
        }

        public void Dispose()
        {

        }

        public async Task<BLEDeviceInfo> Update(BLEDeviceInfo oldInfo)
        {
            // Searches for BLE devices whose name equals oldInfo.DeviceName. If several match, the
            // first one returned supplies the new Id and Name. If none match, oldInfo comes back
            // unchanged rather than null.
            var devices = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromDeviceName(oldInfo.DeviceName));
            return devices.Count > 0 ? devices.Select(d => new BLEDeviceInfo() { DeviceId = d.Id, DeviceName = d.Name }).First() : oldInfo;
        }
    }
}
