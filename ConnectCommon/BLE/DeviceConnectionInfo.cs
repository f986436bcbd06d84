/*
 * Immutable pairing of a connection status with the UTC time at which the object was constructed.
 */
using System;

namespace ConnectCommon.BLE
{
    public class DeviceConnectionInfo
    {
        public DeviceConnectionInfo(ConnectionStatus status)
        {
            Status = status;
            UtcTime = DateTime.UtcNow;
        }

        public ConnectionStatus Status { get; }

        public DateTime UtcTime { get; }
    }
}
