/*
 * Capture from a device. SetupAsync takes the BLE device, and CaptureAsync subscribes to a notify
 * handle with a chosen CCC mode and passes lists of CaptureData to a callback. It returns an
 * unsubscribable handle and may also be given more handles to update. The context exposes its
 * service and characteristic repos and supports cleanup and reset.
 */
using ConnectCommon.BLE;
using ConnectCommon.BLE.Interface;
using ConnectCommon.BLE.Interface.Characteristic;
using ConnectCommon.BLE.Interface.Service;
using ValviTra.Class;
using ValviTra.Debug;
using ValviTra.Event;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ConnectCommon.Capture.Interface
{
    public interface ICaptureContext : ICleanupAsync, IResetAsync, IDebugMessage
    {
        Task<AccessResult> SetupAsync(IBLEDevice bleDevice, CancellationToken cancellationToken);
        Task<AccessResult<IUnsubscribableAsync>> CaptureAsync(Action<List<CaptureData>> captureCallback,
                 HandleContext notifyHandle,
                 ClientCharacteristicConfiguration ccc = ClientCharacteristicConfiguration.NOTIFY, 
                 string name = null, 
                 uint timeout = 100000000,
                 params HandleContext[] handlesToUpdate);
        IServiceRepoInfo ServiceRepo { get; }
        ICharacteristicRepoInfo CharacteristicRepo { get; }
    }
}
