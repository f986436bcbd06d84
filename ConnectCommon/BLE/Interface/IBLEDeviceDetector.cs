/*
 * Detect passes each found device's info to a handler and returns an IUnsubscribableAsync;
 * SetupAsync takes a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValviTra.Class;
using ValviTra.Event;

namespace ConnectCommon.BLE.Interface
{
    public interface IBLEDeviceDetector : ICleanupAsync
    {
        Task<IUnsubscribableAsync> Detect(
            EventHandler<EventArgsWrapper<BLEDeviceInfo>> deviceDetectedHandler);
        Task<AccessResult> SetupAsync(CancellationToken cancellationToken);
    }
}
