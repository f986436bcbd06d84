/*
 * One BLE device. Connect takes a handler and returns a resubscribable subscription, and PairAsync
 * takes a request handler, a pairing type and optional timeouts. Services can be detected in full
 * or looked up by UUID, and pairing or general state can be cleared. BLEPairingManagerDefault
 * calls PairAsync, and ServiceRepoDefault calls DetectServicesAsync.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using ConnectCommon.BLE.Interface.Service;
using ValviTra.Event;

namespace ConnectCommon.BLE.Interface
{
    public interface IBLEDevice
    {
        event EventHandler<EventArgsWrapper<AccessResult<DeviceConnectionInfo>>> DeviceConnected;
        event EventHandler<EventArgsWrapper<IDevicePairResponseRequest>> DevicePairRequested;
        Task<bool> Create();
        IResubscribableAsync Connect(EventHandler<EventArgsWrapper<AccessResult<DeviceConnectionInfo>>> connectionEventHandler);
        Task<IDevicePairResult> PairAsync(EventHandler<EventArgsWrapper<IDevicePairResponseRequest>> pairResponseRequestHandler, BLEPairingType pairingType, CancellationToken token, int? timeout = null, int? pinResponseTimeout = null);
        Task<AccessResult<Collection<IBLEService>>> DetectServicesAsync();
        Task CleanupPairState();
        Task Cleanup();
        Task<AccessResult<System.Collections.Generic.IReadOnlyList<IBLEService>>> GetServicesFromUuidAsync(Guid guid);
        BLEDeviceInfo DeviceInfo { get; }
    }
}
