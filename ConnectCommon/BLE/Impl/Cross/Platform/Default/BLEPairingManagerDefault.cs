/*
 * Pairs a device by calling IBLEDevice.PairAsync in a loop until one attempt succeeds or the token
 * is cancelled. Each pairing request the device raises bumps PairingAttemptsCount under an async
 * lock, then goes to the caller's handler. Every attempt's result is sent to OnPairEvent
 * subscribers before its status is checked. On success the device result is wrapped in a
 * successful AccessResult; after cancellation a failure result with no payload is returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ConnectCommon.BLE.Interface;
using ValviTra;
using ValviTra.Control;
using ValviTra.Debug;
using ValviTra.Event;

namespace ConnectCommon.BLE.Impl.Cross.Platform.Default
{
    public class BLEPairingManagerDefault : IBLEPairingManager
    {
        private readonly IBLEDevice _bleDevice;

        public BLEPairingManagerDefault(IBLEDevice bleDevice)
        {
            _bleDevice = bleDevice;
        }

        /// <summary>
        /// Counts pairing requests raised during the current PairAsync call, across all of its
        /// retries.
        /// </summary>
        public int PairingAttemptsCount { get; private set; }

        /// <summary>
        /// Awaited once per attempt, so a slow subscriber delays the next retry.
        /// </summary>
        public event AsyncDelegate<IBLEPairingManager,IDevicePairResult>.AsyncHandler OnPairEvent;
        public async Task<AccessResult<IDevicePairResult>> PairAsync(EventHandler<EventArgsWrapper<IDevicePairResponseRequest>> handlePairingRequest,
            BLEPairingType pairingType,
            CancellationToken token,
            int? pairingTimeout,
            int? pinResponseTimeout = null)
        {
            LogUtility.LogDebug(log, $"Attempting to pair with pairing type {pairingType} and pairingTimeout {pairingTimeout}");

            // Reset under the same lock the request callback increments under, so the two writes
            // never overlap.
            using (await _pairingLock.LockAsync())
            {
                PairingAttemptsCount = 0;
            }

            var retryPairing = true;

            var firstTime = true;
            do
            {
                if (!firstTime)
                {
                    LogUtility.LogDebug(log,"Retrying pairing operation...");
                }
                else
                {
                    firstTime = false;
                }
                

                // The wrapper counts each request before handing it to the caller, so the handler
                // sees every request.
                var devicePairResult = await _bleDevice.PairAsync(async (s, a) =>
                {
                    using (await _pairingLock.LockAsync())
                        PairingAttemptsCount = PairingAttemptsCount + 1;
                    handlePairingRequest(s, a);

                }, pairingType, token, pairingTimeout, pinResponseTimeout).ConfigureAwait(false);

                LogUtility.LogDebug(log,$"Pairing status: {devicePairResult?.Status}");

                var handler = OnPairEvent;
                if (handler != null)
                {
                    await handler(this, new EventArgsWrapper<IDevicePairResult>(devicePairResult)).ConfigureAwait(false);
                }
                LogUtility.LogDebug(log,"OnPairEvent Subscribers Notified.");


                if (devicePairResult.Status == PairStatus.Success)
                {
                    return AccessResult<IDevicePairResult>.Success(devicePairResult);
                }

                // Any non-success status retries; only cancellation ends the loop, so repeated
                // failures keep retrying until the token is cancelled.
                retryPairing = !token.IsCancellationRequested;
            
            }
            while (retryPairing);


            return new AccessResult<IDevicePairResult>(null, AccessStatus.Failure, null, null);
        }

        public async Task CleanupAsync()
        {
            await Task.Run(() =>
            {

            });
        }

        //private primitives/classes
        private readonly AsyncLocker _pairingLock = new AsyncLocker();
    

        //lib types
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger
            (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
