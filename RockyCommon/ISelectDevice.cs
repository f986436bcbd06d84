using ConnectCommon.BLE;
using ConnectCommon.BLE.Interface.Characteristic;
using ConnectCommon.BLE.Interface.Device;
using ConnectCommon.BLE.Interface.Service;
using ConnectCommon.Capture;
using ConnectCommon.Capture.Interface;
using ConnectCommon.Comm;
using log4net;
using ValviTra;
using ValviTra.Event;
using ValviTra.Stateful.Interface;
using RockyCommon.Configuration;
using RockyCommon.Configuration.Factory;
using RockyCommon.Data.Bridge;
using System.Timers;
using Windows.Devices.Bluetooth;

namespace RockyCommon
{
    /// <summary>
    /// Provides a device selection request interface.
    /// </summary>
    public interface ISelectDevice
    {

        /// <summary>
        /// Selects a device by device information.
        /// </summary>
        /// <param name="deviceInfo">The device information.</param>
        void Select(BLEDeviceInfo deviceInfo);

    }

}
