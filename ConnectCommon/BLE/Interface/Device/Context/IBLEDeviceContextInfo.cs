/*
 * Read side of a device context. It has events for connection results, pair response requests and
 * async pairing outcomes, and it exposes its state tracker and underlying device.
 * IBLEDeviceContextInfoStates exposes one state object for each stage of connecting and pairing,
 * including the timeout, retry and cancelled states.
 */
using System;
using ValviTra;
using ValviTra.Event;
using ValviTra.Stateful.Interface;

namespace ConnectCommon.BLE.Interface.Device.Context
{
    public interface IBLEDeviceContextInfo : IBLEDeviceContextInfoStates
    {
        event EventHandler<EventArgsWrapper<AccessResult<DeviceConnectionInfo>>> OnDeviceConnectionEvent;
        event EventHandler<EventArgsWrapper<IDevicePairResponseRequest>> OnPairResponseRequest;
        event AsyncDelegate<IBLEDeviceContext, IDevicePairResult>.AsyncHandler OnPairEvent;
        IStateTracker StateTracker { get; }
        IBLEDevice BleDevice { get; }
    }

    public interface IBLEDeviceContextInfoStates
    {
        IStateInfo NeverConnected { get; }
        IStateInfo NeverPaired { get; }
        IStateInfo Connecting { get; }
        IStateInfo Connected { get; }
        IStateInfo ConnectingTimedOut { get; }
        IStateInfo Pairing { get; }
        IStateInfo Paired { get; }
        IStateInfo PairedTimedOut { get; }
        IStateInfo Retrying { get; }
        IStateInfo Cancelled { get; }
    }
}
