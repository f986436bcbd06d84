/*
 * Runs one device session: it connects a BLE device, sets up the capture, control, bridge,
 * sequence, battery and publish components in a fixed chain, and records each step as states
 * entered in or left from a shared state context. A session starts with a search by name, a device
 * passed in, or a device the user picks during discovery; Validate then marks the session
 * completed or cancelled, or records the fault, resets and retries. While running, bridge
 * measurements are recorded into the sequence context, and each final measurement commits the
 * sequence, whose committed event publishes it. Setup, reset, device switching, cleanup and
 * readiness changes all take the same async lock.
 */
using ConnectCommon.BLE;
using ConnectCommon.BLE.Impl.Cross.Platform;
using ConnectCommon.BLE.Interface;
using ConnectCommon.BLE.Interface.Characteristic;
using ConnectCommon.BLE.Interface.Device.Context;
using ConnectCommon.Capture.Interface;
using ConnectCommon.Comm;
using log4net;
using ValviTra.Class;
using ValviTra.Control;
using ValviTra.Debug;
using ValviTra.Event;
using ValviTra.Stateful.Impl;
using ValviTra.Stateful.Interface;
using ValviTra.Utility;
using RockyCommon;
using RockyCommon.Configuration;
using RockyCommon.Configuration.Factory;
using RockyCommon.Control;
using RockyCommon.Data.Bridge;
using RockyCommon.Data.Measurement;
using RockyCommon.Data.Publish;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace SyveRio.Model
{
    /// <summary>
    /// The state objects used below, such as _neverSetUp, _deviceFound and CleanedUp, are not
    /// declared in this class and so come from the base RockyContextInfoStates; every transition
    /// goes through _stateContext.
    /// </summary>
    public class RockyContext : RockyContextInfoStates,
        IRockyContext
    {
        #region Private Methods

        /// <summary>
        /// Last link of the data path bridge to sequence to publish. Exceptions from publishing are
        /// logged and kept inside this handler, so they do not propagate out of it.
        /// </summary>
        private async Task RockySequenceContext_OnSequenceCommitted(Sequence sequenceResult)
        {
            try
            {
                await _rockyPublish
                    .PublishAsync(sequenceResult)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        /// <summary>
        /// Recording is awaited before the commit, so the final result is handed to the sequence
        /// context before the sequence is committed.
        /// </summary>
        private async Task RockyBridge_OnFinalMeasurementResultCaptured(IRockyBridgeInfo sender, Result finalMeasurementResult)
        {
            await _rockySequenceContext
                .RecordFinalMeasurementAsync(finalMeasurementResult)
                .ConfigureAwait(false);
            // Each final measurement commits the sequence at once. Commit raises
            // OnSequenceCommitted, which publishes the sequence; a failed commit is logged.
            var commitResult = await PublishAsync("");
            if (commitResult.Status != AccessStatus.Success)
                log.Error(commitResult.GetProblemPhrase());
        }

        /// <summary>
        /// Ordinary measurements are only recorded. Nothing is committed until a final measurement
        /// arrives.
        /// </summary>
        private async Task RockyBridge_OnMeasurementResultCaptured(IRockyBridgeInfo sender, Measurement measurementResult)
        {
            await _rockySequenceContext
                .RecordMeasurementAsync(measurementResult)
                .ConfigureAwait(false);
        }
        /// <summary>
        /// Any non-success status is logged as Disconnected, not only a real disconnect, and the
        /// name is read from the current BleDevice when the event fires.
        /// </summary>
        private void BleDeviceContext_OnDeviceConnectionEvent(object sender, EventArgsWrapper<AccessResult<DeviceConnectionInfo>> e)
        {
            if (e.Args.Status == AccessStatus.Success)
                log.Info($"{_bleDeviceContext.BleDevice.DeviceInfo.DeviceName} Connected");
            else
                log.Info($"{_bleDeviceContext.BleDevice.DeviceInfo.DeviceName} Disconnected");
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The constructor wires the whole component graph. The device context is created once here
        /// and kept for the object's lifetime, so switching devices resets it rather than replacing
        /// it.
        /// </summary>
        public RockyContext(
            IBLEFactory bleFactory,
            IRockyConfigurationFactory rockyConfigurationFactory,
            SyveRioContextConfiguration configuration)
        {
            _bleFactory = bleFactory;
            _bleDeviceContext = bleFactory.CreateDeviceContext();
            _bleDeviceContext.OnDeviceConnectionEvent += BleDeviceContext_OnDeviceConnectionEvent;
            // Each component comes from the configuration factory, and the subscriptions below
            // depend on all of them being in place first.
            _captureContext = rockyConfigurationFactory.GiveCaptureContext();
            _controlContext = rockyConfigurationFactory.GiveControlContext();
            _rockyBridge = rockyConfigurationFactory.GiveRockyBridge();
            _rockySequenceContext = rockyConfigurationFactory.GiveRockySequenceContext();
            _rockyPublish = rockyConfigurationFactory.GiveRockyPublish();

            // Capture debug and exception messages are raised again through this object's events
            // with the original sender, so callers subscribe here and not on the capture context.
            _captureContext.OnDebugMessage += CaptureContext_OnDebugMessage;
            _captureContext.OnExceptionMessage += CaptureContext_OnExceptionMessage;
            // These three subscriptions carry results from the bridge to the sequence context and
            // from there to publishing.
            _rockyBridge.OnMeasurementResultCaptured += RockyBridge_OnMeasurementResultCaptured;
            _rockyBridge.OnFinalMeasurementResultCaptured += RockyBridge_OnFinalMeasurementResultCaptured;
            _rockySequenceContext.OnSequenceCommitted += RockySequenceContext_OnSequenceCommitted;

            // The initial states mark that no setup, cleanup, device search or device setup has
            // happened yet. FindDevice leaves _neverFoundDevice once a device is found.
            _stateContext.Enter(_neverSetUp);
            _stateContext.Enter(_neverCleanedUp);
            _stateContext.Enter(_neverFoundDevice);
            _stateContext.Enter(_neverSetUpDevice);

            _configuration = configuration;
            // PollingInterval has a private setter, so this value is fixed for the instance and is
            // passed unchanged to the battery indicator setup.
            PollingInterval = 100000000;
            // PinResponseTimeout can be changed by callers at any time. Each device setup reads
            // the current value when it calls the BLE device context.
            PinResponseTimeout = 30000;
            // Both indicators are created here, so BatteryInformationIndicator and
            // ModelNumberIndicator are never null, even before setup.
            _batteryInformationContext = new WatchedPolledValueContext();
            _modelNumberIndicator = new IndicatorManual<IBuffer>();
        }

        #endregion

        #region Public Properties

        public IRockyBridgeInfo RockyBridgeInfo => _rockyBridge;
        public IBLEDeviceContextInfo DeviceContextInfo => _bleDeviceContext;
        /// <summary>
        /// Set only by Validate on a successful setup, so it holds the last device that finished
        /// setup, not the one being tried.
        /// </summary>
        public string DeviceName { get; private set; }
        /// <summary>
        /// FailureMessage and LastError are written only by SetError, on a Failure result; timeouts
        /// and successes leave them unchanged.
        /// </summary>
        public string FailureMessage { get; private set; }
        public Exception LastError { get; private set; }
        public IStateTracker StateTracker => _stateContext;
        public ICaptureContext CaptureContext => _captureContext;
        public IRockyPublish PublishContext => _rockyPublish;
        public IRockySequenceContextInfo SequenceContextInfo => _rockySequenceContext;
        public IRockySequenceContextProperties SequenceContextProperties => _rockySequenceContext;
        /// <summary>
        /// Read through the battery context on every access, so it follows whatever indicator that
        /// context holds at the time.
        /// </summary>
        public IIndicator<IBuffer> BatteryInformationIndicator => _batteryInformationContext.Indicator;
        public uint PollingInterval { get; private set; }
        public IIndicator<IBuffer> ModelNumberIndicator => _modelNumberIndicator;
        public int? PinResponseTimeout { get; set; }
        /// <summary>
        /// Raised only while SetUpDevice runs, because the pair-event subscription that forwards to
        /// it exists only during that call.
        /// </summary>
        public event AsyncDelegate<IRockyContext, IDevicePairResult>.AsyncHandler OnPairResult;

        #endregion

        #region Private Methods

        private void CaptureContext_OnDebugMessage(object sender, EventArgsWrapper<string> e)
        {
            // The null-conditional call skips forwarding when nobody is subscribed.
            OnDebugMessage?.Invoke(sender, e);
        }

        private void CaptureContext_OnExceptionMessage(object sender, EventArgsWrapper<Exception> e)
        {
            OnExceptionMessage?.Invoke(sender, e);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Cleanup waits on the setup lock, so a running setup or reset finishes first. Components
        /// are cleaned in the same order ResetInternalAsync uses, publish first and the BLE device
        /// last.
        /// </summary>
        public async Task CleanupAsync()
        {
            try
            {
                using (await _setupLocker.LockAsync().ConfigureAwait(false))
                {
                    await _rockyPublish.CleanupAsync().ConfigureAwait(false);
                    await _batteryInformationContext.CleanupAsync().ConfigureAwait(false);
                    await _rockySequenceContext.CleanupAsync().ConfigureAwait(false);
                    await _rockyBridge.CleanupAsync().ConfigureAwait(false);
                    await _captureContext.CleanupAsync().ConfigureAwait(false);
                    await _bleDeviceContext.CleanupAsync().ConfigureAwait(false);
                    // Leaving every other state and then entering _cleanedUp leaves it as the only
                    // remaining state. SetClientReadinessAsync checks it afterwards.
                    await _stateContext
                        .LeaveAllExceptForAsync(new[] { _cleanedUp })
                        .ConfigureAwait(false);
                    await _stateContext.EnterAsync(_cleanedUp).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // An exception from any step stops the remaining steps, including the state
                // change, and is only logged; the caller is not told.
                log.Error(e);
            }
        }

        /// <summary>
        /// Only the bridge is reset; the sequence context keeps anything already recorded. This
        /// call does not take the setup lock.
        /// </summary>
        public async Task<AccessResult> ClearMeasurementDataAsync()
        {
            try
            {
                await _rockyBridge
                    .ResetAsync()
                    .ConfigureAwait(false);
                return new AccessResult(AccessStatus.Success);
            }
            catch (Exception ex)
            {
                return new AccessResult(AccessStatus.Failure, err: ex);
            }
        }

        /// <summary>
        /// patientId is not passed on, so the committed sequence does not depend on it. Commit
        /// failures come back as Failure rather than being thrown.
        /// </summary>
        public async Task<AccessResult> PublishAsync(string patientId)
        {
            try
            {
                // Whatever status the commit reports is returned as is; only a thrown exception is
                // turned into Failure here.
                return await _rockySequenceContext
                    .CommitAsync();
            }
            catch (Exception ex)
            {
                return new AccessResult(AccessStatus.Failure, err: ex);
            }
        }

        /// <summary>
        /// Returns the context to its initial condition under the lock: components are reset, every
        /// state but the never-* ones is left, and those are entered again.
        /// </summary>
        public async Task ResetAsync()
        {
            using (await _setupLocker.LockAsync().ConfigureAwait(false))
            {
                await ResetInternalAsync().ConfigureAwait(false);
                // _neverCleanedUp is kept in this list, and _neverSetUpCapture is kept as well as
                // entered again below, even though the constructor never enters it.
                await _stateContext
                    .LeaveAllExceptForAsync(new[] {
                        _neverCleanedUp,
                        _neverSetUp,
                        _neverFoundDevice,
                        _neverSetUpDevice,
                        _neverSetUpCapture
                    })
                    .ConfigureAwait(false);
                await _stateContext.EnterAsync(_neverFoundDevice).ConfigureAwait(false);
                await _stateContext.EnterAsync(_neverSetUpDevice).ConfigureAwait(false);
                await _stateContext.EnterAsync(_neverSetUpCapture).ConfigureAwait(false);
                await _stateContext.EnterAsync(_neverSetUp).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Taking the setup lock makes a readiness change wait for any setup, reset or cleanup
        /// already in progress.
        /// </summary>
        public async Task<AccessResult> SetClientReadinessAsync(bool readiness)
        {
            using (await _setupLocker.LockAsync().ConfigureAwait(false))
            {
                // After cleanup, readiness changes are refused with a Failure result and not
                // passed to the control context.
                if (await _stateContext
                    .HasAsync(CleanedUp))
                    return new AccessResult(AccessStatus.Failure, "Rocky Context is has already been cleaned up.");
                // The control context's result is returned unchanged.
                return await _controlContext
                    .SetClientReadinessAsync(readiness)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The search and setup steps share a chain context, so the BLEDeviceInfo found by
        /// FindDevice reaches SetupInternalAsync through chainContext.Context. This method does not
        /// take the setup lock itself; SetupInternalAsync takes it.
        /// </summary>
        public async Task<AccessResult> SetupAsync(
            string deviceName,
            int requestTimeout,
            CancellationToken cancellationToken)
        {
            var executionChain = new CancellableExecutionChain<BLEDeviceInfo>(cancellationToken);
            await _stateContext.EnterAsync(_settingUp).ConfigureAwait(false);
            try
            {
                executionChain
                    .Chain(async chainContext =>
                        await FindDevice(deviceName, chainContext, cancellationToken).ConfigureAwait(false))
                    .Chain(async chainContext =>
                        await SetupInternalAsync(chainContext.Context, requestTimeout, cancellationToken).ConfigureAwait(false));
                var accessResult = await executionChain.ExecuteAsync();
                // Validate runs inside the try. During a retry the nested SetupAsync enters and
                // leaves _settingUp on its own, and this finally leaves it again once the retry
                // returns.
                return await Validate(accessResult, deviceName, requestTimeout, cancellationToken);
            }
            finally
            {
                await _stateContext.LeaveAsync(_settingUp).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Like ResetAsync, but the device is kept as found: _deviceFound is entered and
        /// _neverFoundDevice is not. _neverCleanedUp is not in the kept list, so it is left here.
        /// The result is always Success; exceptions from the resets propagate.
        /// </summary>
        public async Task<AccessResult> ResetDeviceAsync()
        {
            using (await _setupLocker.LockAsync().ConfigureAwait(false))
            {
                await ResetInternalAsync().ConfigureAwait(false);
                await _stateContext.LeaveAllExceptForAsync(new[]
                    {
                        _neverSetUp,
                        _neverSetUpDevice,
                        _neverSetUpCapture
                    })
                    .ConfigureAwait(false);
                await _stateContext.EnterAsync(_neverSetUpDevice).ConfigureAwait(false);
                await _stateContext.EnterAsync(_neverSetUpCapture).ConfigureAwait(false);
                await _stateContext.EnterAsync(_neverSetUp).ConfigureAwait(false);
                await _stateContext.EnterAsync(_deviceFound).ConfigureAwait(false);
            }
            return new AccessResult(AccessStatus.Success);
        }

        /// <summary>
        /// Discovery runs until EndDiscoverAsync completes _deviceDiscoverCompletion or the token
        /// is cancelled. Every detected device is passed to deviceDetectedHandler as it arrives.
        /// </summary>
        public async Task<AccessResult> BeginDiscoverAsync(
            Action<BLEDeviceInfo> deviceDetectedHandler,
            CancellationToken cancellationToken)
        {
            // This check is outside the try, so a token that is already cancelled throws
            // OperationCanceledException to the caller instead of returning Cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            // A fresh source is stored before the detector starts, so an EndDiscoverAsync made
            // during detector setup still completes this discovery.
            _deviceDiscoverCompletion =
                new TaskCompletionSource<string>();
            var bleDeviceDetector = _bleFactory.CreateDeviceDetector();
            try
            {
                var chain = new CancellableExecutionChain(cancellationToken);
                chain
                    .Chain(async () =>
                        await bleDeviceDetector.SetupAsync(cancellationToken))
                    .Chain(async () =>
                    {
                        // The registration removes nothing from the token when discovery ends, and
                        // later calls replace _deviceDiscoverCompletion, so the callback holds this
                        // discovery's own source; a late cancellation cannot end a newer one.
                        var discoverCompletion = _deviceDiscoverCompletion;
                        cancellationToken.Register(() => discoverCompletion.TrySetCanceled());
                        var unsubscribableAsync =
                            await bleDeviceDetector.Detect((s, e) => deviceDetectedHandler(e.Args));
                        // When the token cancels the source, this await throws
                        // TaskCanceledException. The unsubscribe on the next line is then skipped,
                        // but the finally block still cleans up the detector.
                        await _deviceDiscoverCompletion.Task;
                        await unsubscribableAsync.UnsubscribeAsync().ConfigureAwait(false);
                        return new AccessResult(AccessStatus.Success);
                    });
                return await chain.ExecuteAsync();
            }
            catch (TaskCanceledException e)
            {
                return new AccessResult(AccessStatus.Cancelled, err: e);
            }
            catch (OperationCanceledException e)
            {
                return new AccessResult(AccessStatus.Cancelled, err: e);
            }
            catch (Exception e)
            {
                return new AccessResult(AccessStatus.Failure, err: e);
            }
            finally
            {
                // The detector is created per call and cleaned up on every path: success,
                // cancellation and failure.
                await bleDeviceDetector.CleanupAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Completes the current discovery with an empty result. TrySetResult does nothing if the
        /// source is already completed or cancelled, so repeated calls and calls with no discovery
        /// running still return Success.
        /// </summary>
        public async Task<AccessResult> EndDiscoverAsync()
        {
            try
            {
                await Task.Run(() =>
                {
                    if(_deviceDiscoverCompletion != null)
                        _deviceDiscoverCompletion.TrySetResult("");
                }).ConfigureAwait(false);
                return new AccessResult(AccessStatus.Success);
            }
            catch (Exception e)
            {
                return new AccessResult(AccessStatus.Failure, err: e);
            }
        }

        /// <summary>
        /// Three chained steps: pick a device during discovery, reset under the lock while keeping
        /// the device as found, then run setup on the picked device. The chain context carries the
        /// selection from the first step to the third.
        /// </summary>
        public async Task<AccessResult> SwitchDeviceAsync(Action<ISelectDevice> receiveDeviceSelector, Action<BLEDeviceInfo> deviceDetectedHandler, int requestTimeout, CancellationToken cancellationToken)
        {
            var executionChain = new CancellableExecutionChain<BLEDeviceInfo>(cancellationToken);
            executionChain.Chain(async chainContext =>
            {
                var bleDeviceDetector = _bleFactory.CreateDeviceDetector();
                try
                {
                    // A failed detector setup is returned as the step's result, and the finally
                    // block still cleans up the detector.
                    var discoverSetupResponse = await bleDeviceDetector.SetupAsync(cancellationToken);
                    if (discoverSetupResponse.Status != AccessStatus.Success)
                    {
                        return discoverSetupResponse;
                    }
                    // The selector receives an object built over this source. The step waits until
                    // that object completes it with a device, or until the token cancels it
                    // through the registration below.
                    var deviceSelectedCompletion = new TaskCompletionSource<BLEDeviceInfo>();
                    cancellationToken.Register(() => deviceSelectedCompletion.TrySetCanceled());
                    receiveDeviceSelector(new SelectDevice(deviceSelectedCompletion));
                    var deviceDetect = await bleDeviceDetector.Detect((s, e) => deviceDetectedHandler(e.Args));
                    var selected = await deviceSelectedCompletion.Task;
                    await deviceDetect.UnsubscribeAsync().ConfigureAwait(false);
                    // Storing the selection here also makes it available to the Validate call at
                    // the end of the method.
                    chainContext.Context = selected;
                    return new AccessResult(AccessStatus.Success);
                }
                finally
                {
                    await bleDeviceDetector.CleanupAsync().ConfigureAwait(false);
                }
            }).Chain(async chainContext =>
            {
                using (await _setupLocker.LockAsync().ConfigureAwait(false))
                {
                    await ResetInternalAsync().ConfigureAwait(false);
                    // Ends in the same state set as ResetDeviceAsync: never set up, device and
                    // capture not yet set up, device found.
                    await _stateContext.LeaveAllExceptForAsync(_neverSetUp, _neverSetUpDevice, _neverSetUpCapture).ConfigureAwait(false);
                    await _stateContext.EnterAsync(_neverSetUpDevice).ConfigureAwait(false);
                    await _stateContext.EnterAsync(_neverSetUpCapture).ConfigureAwait(false);
                    await _stateContext.EnterAsync(_neverSetUp).ConfigureAwait(false);
                    await _stateContext.EnterAsync(_deviceFound).ConfigureAwait(false);
                }
                return new AccessResult(AccessStatus.Success);
            }).Chain(async chainContext =>
            {
                // Here _settingUp covers only the setup step, not device selection or the reset.
                await _stateContext.EnterAsync(_settingUp).ConfigureAwait(false);
                try
                {
                    return await SetupInternalAsync(chainContext.Context, requestTimeout, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    await _stateContext.LeaveAsync(_settingUp).ConfigureAwait(false);
                }
            });

            // Validated with the selected device's name, so a switch sets DeviceName to it; with
            // none selected the current name is kept.
            return await Validate(await executionChain.ExecuteAsync(), executionChain.Context?.DeviceName ?? DeviceName, requestTimeout, cancellationToken);
        }

        /// <summary>
        /// On success the found device goes into the chain context and _neverFoundDevice is swapped
        /// for _deviceFound. A failure result comes back unchanged, and the caller's Validate acts
        /// on it.
        /// </summary>
        private async Task<AccessResult> FindDevice(
            string deviceName,
            IChainContext<BLEDeviceInfo> chainContext,
            CancellationToken cancellationToken)
        {
            await _stateContext.EnterAsync(_searchingForDevice).ConfigureAwait(false);
            var deviceFinder =
                _bleFactory.CreateDeviceFinder();
            try
            {
                var accessResult =
                    await deviceFinder.Find(deviceName, cancellationToken).ConfigureAwait(false);
                if (accessResult.Status == AccessStatus.Success)
                {
                    chainContext.Context = accessResult.Result;
                    await _stateContext.LeaveAsync(_neverFoundDevice).ConfigureAwait(false);
                    await _stateContext.EnterAsync(_deviceFound).ConfigureAwait(false);
                }
                return accessResult;
            }
            finally
            {
                // The searching state is left and the finder cleaned up even when Find throws or
                // is cancelled.
                await _stateContext.LeaveAsync(_searchingForDevice).ConfigureAwait(false);
                await deviceFinder.CleanupAsync();
            }
        }

        /// <summary>
        /// Sets up a known device directly with no search, so the found and never-found states are
        /// not changed here. _settingUp is left before Validate runs.
        /// </summary>
        public async Task<AccessResult> ConnectDeviceAsync(
            BLEDeviceInfo device,
            int requestTimeout,
            CancellationToken cancellationToken)
        {
            await _stateContext.EnterAsync(_settingUp).ConfigureAwait(false);
            AccessResult accessResult;
            try
            {
                accessResult = await SetupInternalAsync(device, requestTimeout, cancellationToken);
            }
            finally
            {
                await _stateContext.LeaveAsync(_settingUp).ConfigureAwait(false);
            }
            // A retry started here goes through SetupAsync, with the caller's requestTimeout,
            // which searches for the device by name again instead of reusing the device passed in.
            return await Validate(accessResult, device.DeviceName, requestTimeout, cancellationToken);
        }

        /// <summary>
        /// Holds no lock itself; every caller here takes _setupLocker first. The publish component
        /// is reset first and the BLE device last.
        /// </summary>
        private async Task ResetInternalAsync()
        {
            await _rockyPublish.ResetAsync().ConfigureAwait(false);
            await _batteryInformationContext.ResetAsync().ConfigureAwait(false);
            await _rockySequenceContext.ResetAsync().ConfigureAwait(false);
            await _rockyBridge.ResetAsync().ConfigureAwait(false);
            await _captureContext.ResetAsync().ConfigureAwait(false);
            await _bleDeviceContext.ResetAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Used by Validate between attempts. A never-* state is entered only for a milestone that
        /// was not reached, and then the reached milestones are left too. For example, if device
        /// setup succeeded but capture failed, _deviceFound and _deviceReady are present, so only
        /// _neverSetUpCapture and _neverSetUp are entered; the final leave then removes
        /// _deviceFound and _deviceReady but keeps _setupIsFaulted.
        /// </summary>
        private async Task ResetSetupAsync()
        {
            using (await _setupLocker.LockAsync().ConfigureAwait(false))
            {
                await ResetInternalAsync().ConfigureAwait(false);
                if (!await _stateContext.HasAsync(_deviceFound).ConfigureAwait(false))
                    await _stateContext
                        .EnterAsync(_neverFoundDevice)
                        .ConfigureAwait(false);
                if (!await _stateContext.HasAsync(_deviceReady).ConfigureAwait(false))
                    await _stateContext
                        .EnterAsync(_neverSetUpDevice)
                        .ConfigureAwait(false);
                if (!await _stateContext.HasAsync(_captureSetUp).ConfigureAwait(false))
                    await _stateContext
                        .EnterAsync(_neverSetUpCapture)
                        .ConfigureAwait(false);
                if (!await _stateContext.HasAsync(_setupCompleted).ConfigureAwait(false))
                    await _stateContext
                        .EnterAsync(_neverSetUp)
                        .ConfigureAwait(false);
                // _settingUp is kept because Validate can run while SetupAsync still holds that
                // state; SetupAsync leaves it in its own finally.
                await _stateContext
                    .LeaveAllExceptForAsync(new[]
                    {
                        _neverCleanedUp,
                        _neverSetUp,
                        _settingUp,
                        _neverFoundDevice,
                        _neverSetUpDevice,
                        _neverSetUpCapture,
                        _setupTimedOut,
                        _setupIsFaulted
                    })
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Copies Reason and Err from any failed result, not only a search result.
        /// </summary>
        private void SetError(AccessResult findResult)
        {
            FailureMessage = findResult.Reason;
            LastError = findResult.Err;
        }

        /// <summary>
        /// Shared wrapper for single-component setup. The in-progress state is always left, the
        /// done state is entered only on Success, and exceptions propagate after the finally block
        /// runs.
        /// </summary>
        private async Task<AccessResult> SetUp(
            IState settingUpState,
            IState setUpState,
            Func<Task<AccessResult>> setupFunc)
        {
            try
            {
                await _stateContext.EnterAsync(settingUpState);

                var result = await setupFunc();
                if (result.Status == AccessStatus.Success)
                    await _stateContext.EnterAsync(setUpState);
                return result;
            }
            finally
            {
                await _stateContext.LeaveAsync(settingUpState);
            }
        }

        /// <summary>
        /// Capture is set up on _bleDeviceContext.BleDevice, so it must follow SetUpDevice in the
        /// chain. Success swaps _neverSetUpCapture for _captureSetUp.
        /// </summary>
        private async Task<AccessResult> SetUpCapture(CancellationToken cancellationToken)
        {
            try
            {
                await _stateContext.EnterAsync(_settingUpCapture).ConfigureAwait(false);
                var captureResult =
                    await _captureContext.SetupAsync(
                            _bleDeviceContext.BleDevice,
                            cancellationToken)
                        .ConfigureAwait(false);
                if (captureResult.Status == AccessStatus.Success)
                {
                    await _stateContext.LeaveAsync(_neverSetUpCapture);
                    await _stateContext.EnterAsync(_captureSetUp);
                }
                return captureResult;
            }
            finally
            {
                await _stateContext.LeaveAsync(_settingUpCapture).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The pair-event subscription lives only for this call and is removed in the finally
        /// block, so a failed or throwing setup does not leave a second subscription for the next
        /// attempt.
        /// </summary>
        private async Task<AccessResult> SetUpDevice(int requestTimeout, BLEDeviceInfo findResult, CancellationToken cancellationToken)
        {
            await _stateContext.EnterAsync(_settingUpDevice).ConfigureAwait(false);
            _bleDeviceContext.OnPairEvent += _bleDeviceContext_OnPairEvent;
            try
            {
                var deviceSetupResult =
                    await _bleDeviceContext.SetupAsync(
                            findResult,
                            requestTimeout,
                            cancellationToken,
                            PinResponseTimeout)
                        .ConfigureAwait(false);
                if (deviceSetupResult.Status == AccessStatus.Success)
                    await _stateContext.EnterAsync(_deviceReady);
                return deviceSetupResult;
            }
            finally
            {
                _bleDeviceContext.OnPairEvent -= _bleDeviceContext_OnPairEvent;
                await _stateContext.LeaveAsync(_settingUpDevice).ConfigureAwait(false);
            }
        }

        private async Task _bleDeviceContext_OnPairEvent(IBLEDeviceContext sender, EventArgsWrapper<IDevicePairResult> args)
        {
            // Copying the event to a local before the null check means a handler removed in
            // between cannot cause a null call.
            var handler = OnPairResult;
            if (handler != null) await handler(this, args).ConfigureAwait(false);
        }

        /// <summary>
        /// The lock is held for the whole chain, so reset, cleanup and readiness changes wait until
        /// setup ends. The order matters: initial reads and the battery indicator use the
        /// characteristic repository, which is filled during capture setup.
        /// </summary>
        private async Task<AccessResult> SetupInternalAsync(
            BLEDeviceInfo deviceInfo,
            int requestTimeout,
            CancellationToken cancellationToken)
        {
            // Starts as Failure, so a path that never assigns a result still reports failure.
            var overallResult = new AccessResult(AccessStatus.Failure);
            try
            {
                using (await _setupLocker.LockAsync().ConfigureAwait(false))
                {
                    var chain = new CancellableExecutionChain(cancellationToken);
                    chain
                        .Chain(
                            async () =>
                                await SetUpDevice(requestTimeout, deviceInfo, cancellationToken).ConfigureAwait(false))
                        .Chain(async () => await SetUpCapture(cancellationToken).ConfigureAwait(false))
                        .Chain(async () => await SetUpControl(cancellationToken).ConfigureAwait(false))
                        .Chain(async () =>
                            await ReadInitialCharacteristicValues(cancellationToken).ConfigureAwait(false))
                        .Chain(async () => await SetUpRockyBridge(cancellationToken).ConfigureAwait(false))
                        .Chain(async () => await SetUpRockySequenceContext(cancellationToken).ConfigureAwait(false))
                        .Chain(async () => await SetUpBatteryInformationIndicator(cancellationToken).ConfigureAwait(false))
                        .Chain(async () => await SetUpRockyPublish(cancellationToken).ConfigureAwait(false));
                    var result = await chain.ExecuteAsync().ConfigureAwait(false);
                    if (result.Status == AccessStatus.Success)
                        log.Info("Rocky context was successfully set up.");
                    else
                        log.Error(
                            $"Rocky context failed to set up correctly.  Reason: {result.Reason}.  Error: {result.Err}");
                    overallResult = result;
                }
            }
            catch (Exception e)
            {
                overallResult = new AccessResult(AccessStatus.Failure, err: e);
                log.Error(e);
            }
            // An exception anywhere in the chain, including one from taking the lock, is turned
            // into a Failure result. That means Validate will retry it, not let it rise to the
            // caller.
            return overallResult;
        }

        private async Task<AccessResult> SetUpBatteryInformationIndicator(CancellationToken cancellationToken)
        {
            // The handle is looked up in the capture context's characteristic repository and
            // polled at PollingInterval.
            var batteryInfoKey = RockyHandleType.BatteryInformation.GetName();
            // Only the first configuration entry of the battery type is used. If no entry exists,
            // setup fails with Failure, which makes Validate retry.
            var handleConfigurations = _configuration.DeviceSettings.HandleConfigurations.Where(hc => hc.HandleType == batteryInfoKey);
            if (handleConfigurations.Any())
            {
                var batteryInformationCharacteristic =
                    CaptureContext.CharacteristicRepo.Characteristics[handleConfigurations.First().Handle];
                return await _batteryInformationContext.SetupAsync(
                    PollingInterval,
                    new CharacteristicData(
                        batteryInformationCharacteristic),
                    cancellationToken).ConfigureAwait(false);
            }
            else
            {
                return new AccessResult(status:AccessStatus.Failure, reason:$"There is no {RockyHandleType.BatteryInformation.GetName()} found in device characteristics");
            }
        }

        /// <summary>
        /// Control setup runs first, then the capture mode from the user settings is applied, as
        /// two steps of one chain.
        /// </summary>
        private async Task<AccessResult> SetUpControl(CancellationToken cancellationToken)
        {
            var controlSetupChain = new CancellableExecutionChain(cancellationToken);
            controlSetupChain.Chain(async () => await _controlContext.SetupAsync(cancellationToken))
                .Chain(async () => await _controlContext.SetCaptureModeAsync(_configuration.UserSettings.CaptureMode));
            return await controlSetupChain.ExecuteAsync();
        }

        /// <summary>
        /// Reads each configured handle whose type is in _constantHandleTypes, decodes the value as
        /// a string, and sends it to the sequence context or the model-number indicator.
        /// </summary>
        private async Task<AccessResult> ReadInitialCharacteristicValues(CancellationToken cancellationToken)
        {
            try
            {
                foreach (var hc in _configuration.DeviceSettings.HandleConfigurations)
                    if (_constantHandleTypes.Contains(hc.HandleType))
                    {
                        var characteristicReadResult =
                            await _captureContext.CharacteristicRepo.Characteristics[hc.Handle].ReadAsync(false);
                        // A failed read is logged and skipped; the step still returns Success, so
                        // one unreadable value does not stop setup.
                        if (characteristicReadResult.Status == AccessStatus.Success)
                        {
                            var characteristicValue =
                                BufferUtility.ReadString(characteristicReadResult.Result);
                            // string.Equals is ordinal and case-sensitive, so the configured
                            // handle type has to match the GetName value exactly.
                            // BatteryInformation is read because it is in the list, but it matches
                            // no branch here, so its value is dropped.
                            if (hc.HandleType.Equals(RockyHandleType.DeviceName.GetName()))
                                _rockySequenceContext.DeviceName = characteristicValue;
                            else if (hc.HandleType.Equals(RockyHandleType.SerialNumber.GetName()))
                                _rockySequenceContext.SerialNumber = characteristicValue;
                            else if (hc.HandleType.Equals(RockyHandleType.FirmwareRevision.GetName()))
                                _rockySequenceContext.FirmwareRevision = characteristicValue;
                            else if (hc.HandleType.Equals(RockyHandleType.SoftwareRevision.GetName()))
                                _rockySequenceContext.SoftwareRevision = characteristicValue;
                            else if (hc.HandleType.Equals(RockyHandleType.ModelNumber.GetName()))
                                await _modelNumberIndicator.UpdateValue(
                                    BufferUtility.GetBuffer(characteristicValue)).ConfigureAwait(false);
                        }
                        else
                        {
                            log.Error(characteristicReadResult.GetProblemPhrase());
                        }
                    }
                return new AccessResult(AccessStatus.Success);
            }
            catch (Exception e)
            {
                // Any exception, such as from the handle lookup or the read, turns this step into
                // Failure, and Validate then retries the whole setup.
                log.Error(e);
                return new AccessResult(AccessStatus.Failure, err: e);
            }
        }

        /// <summary>
        /// Publishing is set up last, after the sequence context whose commits it publishes.
        /// </summary>
        private async Task<AccessResult> SetUpRockyPublish(CancellationToken cancellationToken)
        {
            return
                await SetUp(_settingUpPublish, _publishSetUp, async () => await _rockyPublish.SetupAsync(cancellationToken))
                    .ConfigureAwait(false);
        }

        /// <summary>
        /// Set up after the bridge, whose measurements it records.
        /// </summary>
        private async Task<AccessResult> SetUpRockySequenceContext(
            CancellationToken cancellationToken)
        {
            return
                await SetUp(_settingUpSequenceContext, _sequenceContextSetUp,
                        async () => await _rockySequenceContext.SetupAsync(cancellationToken))
                    .ConfigureAwait(false);
        }

        /// <summary>
        /// Wrapped by SetUp, so _rockyBridgeSetUp is entered only when the bridge reports Success.
        /// </summary>
        private async Task<AccessResult> SetUpRockyBridge(
            CancellationToken cancellationToken)
        {
            return
                await SetUp(_settingUpRockyBridge, _rockyBridgeSetUp,
                        async () => await _rockyBridge.SetupAsync(cancellationToken).ConfigureAwait(false))
                    .ConfigureAwait(false);
        }

        /// <summary>
        /// Success and Cancelled end the attempt. Both clear the fault and timeout states left by
        /// earlier attempts, and only Success records the device name and enters _setupCompleted.
        /// </summary>
        private async Task<AccessResult> Validate(AccessResult accessResult, string deviceName, int requestTimeout, CancellationToken cancellationToken)
        {
            if (accessResult.Status == AccessStatus.Success || accessResult.Status == AccessStatus.Cancelled)
            {
                await _stateContext.LeaveAsync(_setupIsFaulted).ConfigureAwait(false);
                await _stateContext.LeaveAsync(_setupTimedOut).ConfigureAwait(false);
                if (accessResult.Status == AccessStatus.Success)
                {
                    DeviceName = deviceName;
                    await _stateContext.EnterAsync(_setupCompleted).ConfigureAwait(false);
                }
                else
                    await _stateContext.EnterAsync(_setupCancelled).ConfigureAwait(false);
                return accessResult;
            }
            LogUtility.LogDebug(log, "Setup not successful.  Trying again...");
            // Only a Failure result records FailureMessage and LastError. Any other non-success,
            // non-canceled status is taken as a timeout, which sets _setupTimedOut and keeps the
            // previous error values.
            if (accessResult.Status == AccessStatus.Failure)
            {
                await _stateContext.EnterAsync(_setupIsFaulted).ConfigureAwait(false);
                SetError(accessResult);
            }
            else
            {
                await _stateContext.EnterAsync(_setupTimedOut).ConfigureAwait(false);
            }
            await ResetSetupAsync().ConfigureAwait(false);
            // Setup retries by recursion with no attempt limit. Every faulted or timed-out attempt
            // resets the state and, after a pause that cancellation cuts short, starts over with
            // the same name and timeout, so the chain ends only on success or cancellation. Each
            // retry also adds a frame to the await chain.
            await Task.Delay(RetryDelay, cancellationToken).ContinueWith(t => { }).ConfigureAwait(false);
            return await SetupAsync(deviceName, requestTimeout, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Not under the setup lock. Exceptions are logged and returned as Failure, while the
        /// control context's own results pass through unchanged.
        /// </summary>
        public async Task<AccessResult> SetCaptureModeAsync(CaptureMode captureMode)
        {
            try
            {
                return await _controlContext.SetCaptureModeAsync(captureMode).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return new AccessResult(AccessStatus.Failure, err: ex);
            }
        }

        #endregion

        #region Fields

        private static readonly ILog log =
            LogManager.GetLogger(typeof(RockyContext));

        /// <summary>The pause in milliseconds before a failed setup is tried again.</summary>
        private const int RetryDelay = 1000;

        /// <summary>
        /// Handle types read once during setup. BatteryInformation is also polled later through its
        /// own indicator.
        /// </summary>
        private static readonly string[] _constantHandleTypes =
        {
            RockyHandleType.DeviceName.GetName(),
            RockyHandleType.SerialNumber.GetName(),
            RockyHandleType.FirmwareRevision.GetName(),
            RockyHandleType.SoftwareRevision.GetName(),
            RockyHandleType.BatteryInformation.GetName(),
            RockyHandleType.ModelNumber.GetName(),
        };

        private readonly IBLEDeviceContext _bleDeviceContext;
        private readonly IBLEFactory _bleFactory;
        private readonly ICaptureContext _captureContext;
        private readonly IRockyControlContext _controlContext;
        private readonly IRockyBridge _rockyBridge;
        private readonly IRockySequenceContext _rockySequenceContext;
        private readonly IRockyPublish _rockyPublish;
        private readonly SyveRioContextConfiguration _configuration;
        /// <summary>
        /// One state context per instance, exposed read-only as StateTracker.
        /// </summary>
        private readonly IStateContext _stateContext = new StateContext();
        /// <summary>
        /// Serialises setup, reset, device switching, cleanup and readiness changes. Discovery does
        /// not take it.
        /// </summary>
        private readonly AsyncLocker _setupLocker = new AsyncLocker();
        /// <summary>
        /// Null until the first BeginDiscoverAsync and replaced by each later call.
        /// EndDiscoverAsync completes whichever one is current.
        /// </summary>
        private TaskCompletionSource<string> _deviceDiscoverCompletion;
        private WatchedPolledValueContext _batteryInformationContext;
        private IndicatorManual<IBuffer> _modelNumberIndicator;

        #endregion

        /// <summary>
        /// Raised from the capture context's debug and exception events through the forwarding
        /// handlers.
        /// </summary>
        public event System.EventHandler<EventArgsWrapper<string>> OnDebugMessage;
        public event System.EventHandler<EventArgsWrapper<Exception>> OnExceptionMessage;
    }
}
