/*
 * Looks for a BLE device whose name matches the requested one. It sets up a detector, starts
 * detection and waits on a completion source that HandleDeviceDetected completes on the first
 * matching device. Cancelling the token or calling CleanupAsync cancels that wait under _lock. The
 * detector is cleaned up on every exit, and the found device is returned together with the chain's
 * status.
 */
using ConnectCommon.BLE.Interface;
using ConnectCommon.BLE.Interface.Device.Context;
using log4net;
using ValviTra.Control;
using ValviTra.Debug;
using ValviTra.Event;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ConnectCommon.BLE.Impl.Cross.Platform.Default
{
    public class BLEDeviceFinderDefault : IBLEDeviceFinder
    {
        private readonly IBLEFactory _bleFactory;

        /// <summary>
        /// Null when no search is waiting. It is set at the start of Find and cleared once
        /// detection has stopped.
        /// </summary>
        private TaskCompletionSource<AccessResult<BLEDeviceInfo>> _deviceFoundCompletion = null;
        private AsyncLocker _lock = new AsyncLocker();

        private ILog log = LogManager.GetLogger(typeof(BLEDeviceFinderDefault));

        public BLEDeviceFinderDefault(IBLEFactory bleFactory)
        {
            _bleFactory = bleFactory;
        }

        public async Task CleanupAsync()
        {
            try
            {
                TaskCompletionSource<AccessResult<BLEDeviceInfo>> tempCompletion = null;
                using (await _lock.LockAsync().ConfigureAwait(false))
                {
                    tempCompletion = _deviceFoundCompletion;
                    tempCompletion?.TrySetCanceled();
                }
                // Waits outside the lock for the pending search to end. If it was cancelled here,
                // the await throws, and the catch logs it rather than passing it to the caller.
                if (tempCompletion != null) await tempCompletion.Task;
            }
            catch (Exception e)
            {
                LogUtility.LogError(log, e, "CleanupAsync");
            }
        }

        public async Task<AccessResult<BLEDeviceInfo>> Find(string deviceName, CancellationToken cancellationToken)
        {
            _deviceFoundCompletion = new TaskCompletionSource<AccessResult<BLEDeviceInfo>>();

            var detector = _bleFactory.CreateDeviceDetector();

            try
            {
                async Task<AccessResult> setup() { return await detector.SetupAsync(cancellationToken); }
                // Declared async void because the token registration takes a plain callback; it
                // takes the lock so it cannot race HandleDeviceDetected.
                async void cancelOperation() 
                {
                    using (await _lock.LockAsync().ConfigureAwait(false))
                    {
                        _deviceFoundCompletion?.TrySetCanceled();
                    }
                }
                // Binds the requested name into the detector's discovery event.
                void deviceDiscovered(object s, EventArgsWrapper<BLEDeviceInfo> e) => HandleDeviceDetected(deviceName, e.Args);

                BLEDeviceInfo foundDevice = null;

                var chain = new CancellableExecutionChain(cancellationToken);
                chain.Chain(setup)
                     .Chain(async () =>
                     {
                         // Registered only for the wait below and disposed once a result arrives.
                         var registration = cancellationToken.Register(cancelOperation);
                         var detect = await detector.Detect(deviceDiscovered).ConfigureAwait(false);
                         // Has no timeout of its own; it ends only when a matching device is found
                         // or the search is cancelled.
                         var detectResult = await _deviceFoundCompletion.Task.ConfigureAwait(false) ;
                         registration.Dispose();
                         await detect.UnsubscribeAsync().ConfigureAwait(false);
                         // Cleared so that later discovery events and CleanupAsync find no search
                         // to complete.
                         _deviceFoundCompletion = null;
                         if (detectResult.Status == AccessStatus.Success)
                             foundDevice = detectResult.Result;
                         return detectResult;
                     });
                var chainResult = await chain.ExecuteAsync();

                // foundDevice stays null unless detection succeeded, so every failure or
                // cancellation returns a null device with the chain's status.
                return new AccessResult<BLEDeviceInfo>(foundDevice, chainResult.Status, chainResult.Reason, chainResult.Err);
            }
            catch (TaskCanceledException e)
            {
                return new AccessResult<BLEDeviceInfo>(null, AccessStatus.Cancelled, null, e);
            }
            catch (Exception e)
            {
                return AccessResult<BLEDeviceInfo>.Failure(null, e);
            }
            finally
            {
                await detector.CleanupAsync().ConfigureAwait(false);
            }
        }

        private async void HandleDeviceDetected(string deviceName, BLEDeviceInfo deviceInfo)
        {
            // string.Equals compares ordinally and case-sensitively, so "Sensor" does not match
            // "sensor".
            if (deviceInfo.DeviceName.Equals(deviceName))
            {
                using (await _lock.LockAsync().ConfigureAwait(false))
                {
                    // Only the first matching device completes the search; later matches are
                    // ignored.
                    if (_deviceFoundCompletion != null && !_deviceFoundCompletion.Task.IsCompleted && !_deviceFoundCompletion.Task.IsFaulted && !_deviceFoundCompletion.Task.IsCanceled)
                    {
                        _deviceFoundCompletion.TrySetResult(AccessResult<BLEDeviceInfo>.Success(deviceInfo));
                    }
                }
            }
        }

    }
}
