/*
 * Pairs a device, possibly over several attempts. It counts the pairing requests seen and raises
 * OnPairEvent with each result. Callers pass the handler that answers pairing requests, plus the
 * pairing type, a token and optional timeouts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValviTra;
using ValviTra.Class;
using ValviTra.Event;

namespace ConnectCommon.BLE.Interface
{
    public interface IBLEPairingManager : ICleanupAsync
    {
        int PairingAttemptsCount { get; }
        event AsyncDelegate<IBLEPairingManager, IDevicePairResult>.AsyncHandler OnPairEvent;

        Task<AccessResult<IDevicePairResult>> PairAsync(EventHandler<EventArgsWrapper<IDevicePairResponseRequest>> handlePairingRequest,
            BLEPairingType pairingType,
            CancellationToken token,
            int? pairingTimeout,
            int? pinResponseTimeout = null);
    }
}
