/*
 * Mutable description of a discovered BLE device: name, BLE address, device id and serial number.
 * The with-methods set one property and return the same instance, so an object can be filled in
 * through chained calls. SerialNumber has no with-method and must be set directly. Each setter
 * only assigns when the new value differs, and nothing else happens on a change.
 */
using ConnectCommon.BLE.Interface;
using System.Runtime.CompilerServices;

namespace ConnectCommon.BLE
{
    public class BLEDeviceInfo : IBLEDeviceInfo
    {
        string _deviceName;

        public string DeviceName
        {
            get { return _deviceName; }
            set
            {
                if (value != _deviceName)
                {
                    _deviceName = value;
                }
            }
        }

        /// <summary>
        /// Returns this rather than a copy, so every call in a chain changes the one object.
        /// </summary>
        public BLEDeviceInfo withDeviceName(string deviceName)
        {
            DeviceName = deviceName;
            return this;
        }

        string _bleAddress;

        public string BLEAddress
        {
            get { return _bleAddress; }
            set
            {
                if (_bleAddress != value)
                {
                    _bleAddress = value;
                }
            }
        }

        public BLEDeviceInfo withBLEAddress(string bleAddress)
        {
            BLEAddress = bleAddress;
            return this;
        }

        string _deviceId;

        public string DeviceId
        {
            get { return _deviceId; }
            set 
            {
                if (_deviceId != value)
                {
                    _deviceId = value;
                }
            }
        }

        public BLEDeviceInfo withDeviceId(string deviceId)
        {
            DeviceId = deviceId;
            return this;
        }

        string _serialNumber;

        public string SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                if (_serialNumber != value)
                {
                    _serialNumber = value;
                }
            }
        }

    }
}
