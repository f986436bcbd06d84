/*
 * Sets up a BLE device in three steps run in order as a cancellable chain: create it, connect to
 * it, then pair with it. Progress is recorded as states in a state context that starts in both
 * never-connected and never-paired. The connect step waits on a completion source that the
 * connection callback HandleDeviceConnect completes; the two share _connectLock so the callback
 * and the end of the wait never interleave. CleanupAsync and ResetAsync unsubscribe the callback
 * and clean up the device, then clear or restore the states.
 */
using ConnectCommon.BLE.Interface;
using ConnectCommon.BLE.Interface.Device.Context;
using ValviTra.Control;
using ValviTra.Event;
using ValviTra.Stateful.Impl;
using ValviTra.Stateful.Interface;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ConnectCommon.BLE.Impl.Cross.Platform.Default
{
    /// <summary>
    /// Holds one device and its connection subscription at a time; SetupAsync replaces them, while
    /// reset and CleanupAsync release them.
    /// </summary>
    public class BLEDeviceContextDefault : BLEDeviceContextStates, IBLEDeviceContext
    {
        private readonly IBLEFactory _bleFactory;
        private readonly IStateContext _stateContext;

        public event EventHandler<EventArgsWrapper<AccessResult<DeviceConnectionInfo>>> OnDeviceConnectionEvent;
        public event EventHandler<EventArgsWrapper<IDevicePairResponseRequest>> OnPairResponseRequest;
        public event AsyncDelegate<IBLEDeviceContext, IDevicePairResult>.AsyncHandler OnPairEvent;

        /// <summary>
        /// Replaced on each connect attempt and completed by HandleDeviceConnect, by cancellation,
        /// or not at all if the wait times out.
        /// </summary>
        private TaskCompletionSource<AccessResult<DeviceConnectionInfo>> _connectCompletion;
        private IUnsubscribableAsync _connectResubscribable;
        private bool _wasCancelledAlready;
        private bool _cleanedUp;
        private IBLEDevice _bleDevice;
        /// <summary>
        /// Serialises connection callbacks with the end of the connect wait and with unsubscribing,
        /// so state changes from both sides never overlap.
        /// </summary>
        private AsyncLocker _connectLock = new AsyncLocker();

        public IBLEDevice BleDevice => _bleDevice;
        public IStateTracker StateTracker => _stateContext;

        public BLEDeviceContextDefault(IBLEFactory bleFactory)
        {
            _bleFactory = bleFactory;
            _stateContext = new StateContext();
            // Both "never" states are held from the start; SetupAsync reads them to tell which
            // step timed out.
            _stateContext.Enter(_neverConnected);
            _stateContext.Enter(_neverPaired);
        }
        public async Task<AccessResult> SetupAsync(BLEDeviceInfo deviceInfo, int timeout, CancellationToken cancellationToken, int? pinResponseTimeout = null)
        {
            try
            {
                // Fails before any state is entered or any device is created.
                cancellationToken.ThrowIfCancellationRequested();
                var chain = new CancellableExecutionChain<SetupContext>(cancellationToken) { Context = new SetupContext() };
                chain.Chain(async (setupContext) =>
                {
                    return await createDevice(deviceInfo, timeout, cancellationToken).ConfigureAwait(false);
                })
                .Chain(async (setupContext) =>
                {
                    return await connectWithDevice( timeout, cancellationToken).ConfigureAwait(false);
                })
                .Chain(async (setupContext) =>
                {
                    return await pairWithDevice(timeout, cancellationToken, setupContext.Context, pinResponseTimeout).ConfigureAwait(false);
                });
                var chainResult = await chain.ExecuteAsync().ConfigureAwait(false);

                // The remaining "never" states tell how far setup got. If connecting timed out,
                // HandleDeviceConnect never left never-connected, so connecting-timed-out is
                // entered. If the connection was made but pairing timed out, only never-paired is
                // still held, so paired-timed-out is entered.
                if (chainResult.Status == AccessStatus.Timeout)
                {
                    if (await _stateContext.HasAsync(NeverConnected))
                        await _stateContext.EnterAsync(_connectingTimedOut).ConfigureAwait(false);
                    else if (await _stateContext.HasAsync(NeverPaired))
                        await _stateContext.EnterAsync(_pairedTimedOut).ConfigureAwait(false);
                    return chainResult;
                }
                else if (chainResult.Status == AccessStatus.Cancelled)
                {
                    await _stateContext.EnterAsync(_cancelled).ConfigureAwait(false);
                    return chainResult;
                }
                // Any other status, success or a failure from the chain, is passed on as it is.
                return chainResult;
            }
            catch (TaskCanceledException e)
            {
                return new AccessResult(AccessStatus.Cancelled, null, e);
            }
            catch (Exception e)
            {
                return new AccessResult(AccessStatus.Failure, null, e);
            }
        }

        /// <summary>
        /// Subscribes HandleDeviceConnect on the device and waits up to timeout for it to report
        /// the outcome of connecting.
        /// </summary>
        private async Task<AccessResult> connectWithDevice(  int timeout, CancellationToken cancellationToken)
        {
            _connectCompletion = new TaskCompletionSource<AccessResult<DeviceConnectionInfo>>();
            // Cancelling the token cancels the wait, so the await below ends at once instead of
            // running until the timeout.
            cancellationToken.Register(() => _connectCompletion.TrySetCanceled());
            _connectResubscribable = _bleDevice.Connect(HandleDeviceConnect);
            var connectResult = await _connectCompletion.Task.WithTimeout(timeout).ConfigureAwait(false);
            // With the lock held, no callback can complete the source while the connecting state
            // is being left. Once it is gone, later callbacks still update the connected state but
            // no longer complete the source.
            using (await _connectLock.LockAsync().ConfigureAwait(false))
            {
                // Left whatever the outcome, so the connecting state lasts only from createDevice
                // to the end of this wait.
                await _stateContext.LeaveAsync(_connecting);
                // On timeout the result was never set, so Result is null and there is no reason
                // or error to pass on.
                if (connectResult.TimedOut)
                    return new AccessResult(AccessStatus.Timeout, connectResult.Result?.Reason, connectResult.Result?.Err);
                else if (connectResult.Result.Status != AccessStatus.Success)
                    return connectResult.Result;
            }
            return new AccessResult(AccessStatus.Success, null, null);
        }

        /// <summary>
        /// Uses a new pairing manager for each call and forwards its pair events while it runs. On
        /// success it moves from never-paired to paired, and the pair result is stored in the setup
        /// context.
        /// </summary>
        private async Task<AccessResult> pairWithDevice(int timeout, CancellationToken cancellationToken, SetupContext setupContext, int? pinResponseTimeout = null)
        {
            var pairingManager = _bleFactory.CreatePairingManager(_bleDevice);
            pairingManager.OnPairEvent += PairingManager_OnPairEvent;
            try
            {
                await _stateContext.EnterAsync(_pairing).ConfigureAwait(false);
                // Pin or response requests during pairing reach _handlePairingRequest, which
                // raises them as OnPairResponseRequest.
                var pairResult = await pairingManager.PairAsync(_handlePairingRequest, BLEPairingType.AUTHENTICATE, cancellationToken, timeout, pinResponseTimeout).ConfigureAwait(false);
                await _stateContext.LeaveAsync(_pairing).ConfigureAwait(false);
                if(pairResult.Status == AccessStatus.Success)
                {
                    await _stateContext.EnterAsync(_paired).ConfigureAwait(false);
                    await _stateContext.LeaveAsync(_neverPaired).ConfigureAwait(false);
                }

                setupContext.PairResult = pairResult.Result;
                return pairResult;
            }
            catch (Exception e)
            {
                // The pairing state is left on the exception path as well, so a failed pairing
                // never leaves it held.
                await _stateContext.LeaveAsync(_pairing).ConfigureAwait(false);
                return new AccessResult(AccessStatus.Failure, null, e);
            }
            finally
            {
                // Runs on every path, so the handler is detached and the manager cleaned up even
                // when pairing throws.
                pairingManager.OnPairEvent -= PairingManager_OnPairEvent;
                await pairingManager.CleanupAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Raises the manager's pair event again with this context as the sender.
        /// </summary>
        private async Task PairingManager_OnPairEvent(IBLEPairingManager sender, EventArgsWrapper<IDevicePairResult> args)
        {
            var handler = OnPairEvent;
            if (handler != null)
                await handler.Invoke(this, args).ConfigureAwait(false);
        }

        private async Task<AccessResult<bool>> createDevice(BLEDeviceInfo deviceInfo, int timeout, CancellationToken cancellationToken)
        {
            // Entered before the device exists, so the connecting state covers both creation and
            // connection.
            await _stateContext.EnterAsync(_connecting).ConfigureAwait(false);
            _bleDevice = _bleFactory.CreateDevice(deviceInfo);
            return await _bleDevice.Create().WithTimeout(timeout, cancellationToken);
        }

        /// <summary>
        /// Runs for every connection report, not only during setup. Connected moves the state from
        /// never-connected to connected; any other successful status leaves connected. Whatever the
        /// report, subscribers get OnDeviceConnectionEvent.
        /// </summary>
        private async void HandleDeviceConnect(object sender, EventArgsWrapper<AccessResult<DeviceConnectionInfo>> e)
        {
            using (await _connectLock.LockAsync().ConfigureAwait(false))
            {
                if (e.Args.Status == AccessStatus.Success)
                {
                    if (e.Args.Result.Status == ConnectionStatus.Connected) 
                    {
                        await _stateContext.EnterAsync(_connected).ConfigureAwait(false);
                        await _stateContext.LeaveAsync(_neverConnected).ConfigureAwait(false);
                        if (await _stateContext.HasAsync(Connecting).ConfigureAwait(false))
                            _connectCompletion.TrySetResult(e.Args);
                    }
                    else
                    {
                        await _stateContext.LeaveAsync(_connected);
                    }
                }
                // A failed connection attempt ends the connect wait with that failure.
                else if (await _stateContext.HasAsync(Connecting).ConfigureAwait(false))
                    _connectCompletion.TrySetResult(e.Args);
                OnDeviceConnectionEvent?.Invoke(this, e);
            }
        }

        private void _handlePairingRequest(object sender, EventArgsWrapper<IDevicePairResponseRequest> e)
        {
            OnPairResponseRequest?.Invoke(this, e);
        }

        private async Task _unsubscribe()
        {
            using (await _connectLock.LockAsync().ConfigureAwait(false))
            {
                // Null until a connect attempt has subscribed.
                if (_connectResubscribable != null)
                     await _connectResubscribable.UnsubscribeAsync().ConfigureAwait(false);
            }
        }

        public async Task CleanupAsync()
        {
            await reset().ConfigureAwait(false);
            // No states are named as exceptions, so all states are left.
            await _stateContext.LeaveAllExceptForAsync().ConfigureAwait(false);
            _cleanedUp = true;
        }

        private async Task reset()
        {
            // Unsubscribes first so that no connection callback arrives for a device that is being
            // cleaned up.
            await _unsubscribe().ConfigureAwait(false);

            if (_bleDevice != null)
                await _bleDevice.Cleanup().ConfigureAwait(false);
            _bleDevice = null;
        }

        /// <summary>
        /// Releases the device, re-enters never-connected and never-paired unless connected or
        /// paired is held, then leaves every state except the two "never" states.
        /// </summary>
        public async Task ResetAsync()
        {
            await reset().ConfigureAwait(false);
            if (!await _stateContext.HasAsync(_connected).ConfigureAwait(false))
                await _stateContext.EnterAsync(_neverConnected).ConfigureAwait(false);
            if (!await _stateContext.HasAsync(_paired).ConfigureAwait(false))
                await _stateContext.EnterAsync(_neverPaired).ConfigureAwait(false);
            await _stateContext.LeaveAllExceptForAsync(_neverConnected, _neverPaired);
        }

        /// <summary>
        /// Chain context that carries the pair result out of the pairing step.
        /// </summary>
        private class SetupContext
        {
            public IDevicePairResult PairResult { get; set; }
        }
    }
}
