/*
 * Holds an immutable pairing outcome: a PairStatus plus an optional reason text, which is null
 * when not supplied.
 */
using ConnectCommon.BLE.Interface;
using ValviTra.Control;
using ValviTra.Event;
using System;
using Windows.Foundation;

namespace ConnectCommon.BLE.Impl.Cross.Platform
{
    public class DevicePairResultGeneric : IDevicePairResult
    {
        public DevicePairResultGeneric(PairStatus status, String reason=null)
        {
            Status = status;
            Reason = reason;
        }

        public PairStatus Status { get; }
        public string Reason { get; }
    }
}
