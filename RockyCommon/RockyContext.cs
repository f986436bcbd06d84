/*
 * Manages one BLE device through discovery, connection, staged setup, reset, switching and
 * cleanup, recording each stage as a state in a shared state context. Components from the
 * configuration factory are set up in a fixed order after the BLE device context connects:
 * capture, control, bridge, sequence and publish. Reset and cleanup take down the five that
 * support it in the opposite order. Measurements captured by the bridge go to the sequence
 * context, and a committed sequence goes to the publisher. An async lock serializes setup, reset,
 * cleanup and readiness changes, and a failed setup is retried through Validate.
 */
using ConnectCommon.BLE;
using ConnectCommon.BLE.Interface;
using ConnectCommon.BLE.Interface.Characteristic;
using ConnectCommon.BLE.Interface.Device.Context;
using ConnectCommon.BLE.Interface.Service;
using ConnectCommon.Capture;
using ConnectCommon.Capture.Interface;
using ConnectCommon.Comm;
using log4net;
using Newtonsoft.Json;
using ValviTra.Control;
using ValviTra.Debug;
using ValviTra.Event;
using ValviTra.Stateful.Impl;
using ValviTra.Stateful.Interface;
using ValviTra.Utility;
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

namespace RockyCommon {
    public class RockyContext : RockyContextInfoStates, IRockyContext {
        private static readonly ILog log = LogManager.GetLogger(typeof(RockyContext));

        /// <summary>
        /// Owns the connection to the physical device. Its BleDevice is what SetUpCapture passes to
        /// the capture context, so it must be set up before capture.
        /// </summary>
        private readonly IBLEDeviceContext _bleDeviceContext;

        private readonly IBLEFactory _bleFactory;

        private readonly ICaptureContext _captureContext;

        private readonly IRockyControlContext _controlContext;

        private readonly IRockyBridge _rockyBridge;

        private readonly IRockySequenceContext _rockySequenceContext;

        private readonly IRockyPublish _rockyPublish;

        /// <summary>
        /// Holds every lifecycle state at once, as a set rather than a single current state.
        /// Methods add and remove states as stages start, succeed or are rolled back. It is exposed
        /// to callers as StateTracker.
        /// </summary>
        private readonly IStateContext _stateContext = new StateContext();

        /// <summary>
        /// Serializes SetupInternalAsync, ResetAsync, ResetDeviceAsync, ResetSetupAsync,
        /// CleanupAsync, SetClientReadinessAsync and the reset step of SwitchDeviceAsync.
        /// SetupAsync and ConnectDeviceAsync do not take it themselves; they reach it through
        /// SetupInternalAsync.
        /// </summary>
        private readonly AsyncLocker _setupLocker = new AsyncLocker();

        /// <summary>
        /// Shared between BeginDiscoverAsync and EndDiscoverAsync. Each BeginDiscoverAsync replaces
        /// it, so EndDiscoverAsync completes only the most recently started discovery.
        /// </summary>
        private TaskCompletionSource<string> _deviceDiscoverCompletion;

        private IndicatorManual<string> _batteryInformationIndicator;

        /// <summary>
        /// Names of the handle types whose values are read once during setup by
        /// EnumerateConstantCharacteristics. A configured handle is read only if its HandleType
        /// string equals one of these names.
        /// </summary>
        private static readonly string[] _constantHandleTypes = new string[] { RockyHandleTypeMethods.GetName(RockyHandleType.DeviceName), RockyHandleTypeMethods.GetName(RockyHandleType.FirmwareRevision), RockyHandleTypeMethods.GetName(RockyHandleType.SoftwareRevision) };

        private readonly SyveRioContextConfiguration _configuration;

        public event EventHandler<EventArgsWrapper<string>> OnDebugMessage;

        public event EventHandler<EventArgsWrapper<Exception>> OnExceptionMessage;

        public event AsyncDelegate<IRockyContext, IDevicePairResult>.AsyncHandler OnPairResult;

        public IRockyBridgeInfo RockyBridgeInfo {
            get {
                return _rockyBridge;
            }
        }

        public IBLEDeviceContextInfo DeviceContextInfo {
            get {
                return _bleDeviceContext;
            }
        }

        public string DeviceName { get; private set; }

        public string FailureMessage { get; private set; }

        public Exception LastError { get; private set; }

        public IStateTracker StateTracker {
            get {
                return _stateContext;
            }
        }

        public ICaptureContext CaptureContext {
            get {
                return _captureContext;
            }
        }

        public IRockyPublish PublishContext {
            get {
                return _rockyPublish;
            }
        }

        public IRockySequenceContextInfo SequenceContextInfo {
            get {
                return _rockySequenceContext;
            }
        }

        public IRockySequenceContextProperties SequenceContextProperties {
            get {
                return _rockySequenceContext;
            }
        }

        public IIndicator<string> BatteryInformationIndicator {
            get {
                return _batteryInformationIndicator;
            }
        }

        IIndicator<IBuffer> IRockyContextInfo.BatteryInformationIndicator {
            get {
                throw new NotImplementedException();
            }
        }

        public IIndicator<IBuffer> ModelNumberIndicator {
            get {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Subscribes to the BLE, capture, bridge and sequence events once, for the lifetime of the
        /// instance. It then enters the four initial "never" states. _neverSetUpCapture is not
        /// among them, so it first appears after a reset or a failed setup.
        /// </summary>
        public RockyContext(IBLEFactory bleFactory, IRockyConfigurationFactory rockyConfigurationFactory, SyveRioContextConfiguration configuration) {
            _bleFactory = bleFactory;
            _bleDeviceContext = bleFactory.CreateDeviceContext();
            _bleDeviceContext.OnDeviceConnectionEvent += BleDeviceContext_OnDeviceConnectionEvent;

            _captureContext = rockyConfigurationFactory.GiveCaptureContext();
            _controlContext = rockyConfigurationFactory.GiveControlContext();
            _rockyBridge = rockyConfigurationFactory.GiveRockyBridge();
            _rockySequenceContext = rockyConfigurationFactory.GiveRockySequenceContext();
            _rockyPublish = rockyConfigurationFactory.GiveRockyPublish();

            _captureContext.OnDebugMessage += CaptureContext_OnDebugMessage;
            _captureContext.OnExceptionMessage += CaptureContext_OnExceptionMessage;
           

            _rockyBridge.OnMeasurementResultCaptured += RockyBridge_OnMeasurementResultCaptured;
            _rockyBridge.OnFinalMeasurementResultCaptured += RockyBridge_OnFinalMeasurementResultCaptured;

            _rockySequenceContext.OnSequenceCommitted += RockySequenceContext_OnSequenceCommitted;

            _stateContext.Enter(_neverSetUp);
            _stateContext.Enter(_neverCleanedUp);
            _stateContext.Enter(_neverFoundDevice);
            _stateContext.Enter(_neverSetUpDevice);
            _configuration = configuration;

            _batteryInformationIndicator = new IndicatorManual<string>();
        }

        /// <summary>
        /// Runs when the sequence context commits a sequence and forwards the result to the
        /// publisher. A publish exception is logged and swallowed here, so it never reaches whoever
        /// triggered the commit.
        /// </summary>
        private async Task RockySequenceContext_OnSequenceCommitted(Sequence sequenceResult) {
            try {
                await _rockyPublish.PublishAsync(sequenceResult).ConfigureAwait(false);
            }
            catch (Exception ex) {
                log.Error(ex);
            }
         
        }

        /// <summary>
        /// Called when final measurement is captured. This is called from RockyContext to record the final measurement
        /// </summary>
        /// <param name="sender">the bridge</param>
        /// <param name="finalMeasurementResult">the final measurement</param>
        /// <returns></returns>
        private async Task RockyBridge_OnFinalMeasurementResultCaptured(IRockyBridgeInfo sender, Result finalMeasurementResult) {
            // Together with the handler below, this links the bridge to the sequence context. It
            // is the first half of the bridge → sequence → publish data path.
            await _rockySequenceContext.RecordFinalMeasurementAsync(finalMeasurementResult).ConfigureAwait(false);
        }

        /// <summary>
        /// Called when a measurement is captured.  This is called from RockyContext to record the measurement.
        /// </summary>
        /// <param name="sender">the bridge</param>
        /// <param name="measurementResult">the measurement</param>
        /// <returns></returns>
        private async Task RockyBridge_OnMeasurementResultCaptured(IRockyBridgeInfo sender, Measurement measurementResult) {
            await _rockySequenceContext.RecordMeasurementAsync(measurementResult).ConfigureAwait(false);
        }

        /// <summary>
        /// Any status other than Success is logged as a disconnect, including failure statuses. The
        /// device name is read from the BLE device context at the time the event arrives.
        /// </summary>
        private void BleDeviceContext_OnDeviceConnectionEvent(object sender, EventArgsWrapper<AccessResult<DeviceConnectionInfo>> e) {
            if (e.Args.Status == AccessStatus.Success) {
                log.Info($"{_bleDeviceContext.BleDevice.DeviceInfo.DeviceName} Connected");
                return;
            }
            log.Info($"{_bleDeviceContext.BleDevice.DeviceInfo.DeviceName} Disconnected");
        }

        /// <summary>
        /// Takes the lock so cleanup cannot interleave with a setup or reset. Components go down
        /// from publisher to BLE device, the reverse of setup. If any step throws, the later steps
        /// and the state change are skipped and the exception is only logged.
        /// </summary>
        public async Task CleanupAsync() {
            try {
                using (await _setupLocker.LockAsync().ConfigureAwait(false)) {
                    await _rockyPublish.CleanupAsync().ConfigureAwait(false);
                    await _rockySequenceContext.CleanupAsync().ConfigureAwait(false);
                    await _rockyBridge.CleanupAsync().ConfigureAwait(false);
                    await _captureContext.CleanupAsync().ConfigureAwait(false);
                    await _bleDeviceContext.CleanupAsync().ConfigureAwait(false);
                    // Clears every state, including the never* markers, so afterwards _cleanedUp
                    // is the only state held. SetClientReadinessAsync checks for it and refuses to
                    // act once it is present.
                    await _stateContext.LeaveAllExceptForAsync(new IState[] { _cleanedUp }).ConfigureAwait(false);
                    await _stateContext.EnterAsync(_cleanedUp).ConfigureAwait(false);
                }
            }
            catch (Exception ex) {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Resets only the bridge, without the setup lock or any state change. Other components and
        /// the lifecycle states are left as they are.
        /// </summary>
        public async Task<AccessResult> ClearMeasurementDataAsync() {
            try {
                await _rockyBridge.ResetAsync().ConfigureAwait(false);
                return new AccessResult(AccessStatus.Success);
            }
            catch (Exception ex) {
                return new AccessResult(AccessStatus.Failure, err: ex);
            }
        }

        /// <summary>
        /// Only commits the sequence context. Any publish failure raised in the OnSequenceCommitted
        /// handler is caught and logged there instead of being returned in this result.
        /// </summary>
        public async Task<AccessResult> PublishAsync(String patientId) {
            try {
                await _rockySequenceContext.CommitAsync();
                return new AccessResult(AccessStatus.Success);
            }
            catch (Exception ex) {
                return new AccessResult(AccessStatus.Failure, err: ex);
            }
        }

        /// <summary>
        /// Returns the context to the states of a freshly built instance, plus _neverSetUpCapture.
        /// _neverCleanedUp is kept if still present but is not entered again, so a reset after
        /// CleanupAsync does not bring it back.
        /// </summary>
        public async Task ResetAsync() {
            using (await _setupLocker.LockAsync().ConfigureAwait(false)) {
                await ResetInternalAsync().ConfigureAwait(false);

                // Leaving everything except the never* states first, then entering them, leaves
                // exactly the never* states held, whatever stage the context had reached.
                await _stateContext.LeaveAllExceptForAsync(new IState[] { _neverCleanedUp, _neverSetUp, _neverFoundDevice, _neverSetUpDevice, _neverSetUpCapture }).ConfigureAwait(false);

                await _stateContext.EnterAsync(_neverFoundDevice).ConfigureAwait(false);
                await _stateContext.EnterAsync(_neverSetUpDevice).ConfigureAwait(false);
                await _stateContext.EnterAsync(_neverSetUpCapture).ConfigureAwait(false);
                await _stateContext.EnterAsync(_neverSetUp).ConfigureAwait(false);
            }
        }

        public async Task<AccessResult> SetClientReadinessAsync(bool readiness) {
            using (await _setupLocker.LockAsync().ConfigureAwait(false)) {
                if (await _stateContext.HasAsync(CleanedUp)) {
                    return new AccessResult(AccessStatus.Failure, "Rocky Context is has already been cleaned up.");
                }
                return await _controlContext.SetClientReadinessAsync(readiness).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Finds the device by name, then connects and sets it up. The BLEDeviceInfo found in the
        /// first step reaches the second step through the chain's Context. _settingUp is held for
        /// the whole call, and the finally leaves it only after Validate has finished any retries.
        /// </summary>
        public async Task<AccessResult> SetupAsync(string deviceName, int requestTimeout, CancellationToken cancellationToken) {
            CancellableExecutionChain<BLEDeviceInfo> executionChain = new CancellableExecutionChain<BLEDeviceInfo>(cancellationToken);
            await _stateContext.EnterAsync(_settingUp).ConfigureAwait(false);
            try {
                executionChain.Chain(async (ChainContext) => {
                    return await FindDevice(deviceName, ChainContext, cancellationToken).ConfigureAwait(false);
                }).Chain(async (ChainContext) => {
                    return await SetupInternalAsync(ChainContext.Context, requestTimeout, cancellationToken).ConfigureAwait(false);
                });
                AccessResult accessResult = await executionChain.ExecuteAsync();
                // Validate may call SetupAsync again with the same arguments, so this return can
                // come from a later attempt rather than from this one.
                return await Validate(accessResult, deviceName, requestTimeout, cancellationToken);
            }
            finally {
                await _stateContext.LeaveAsync(_settingUp).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Like ResetAsync, but it keeps the found-device status. The never* states for device,
        /// capture and overall setup are entered along with _deviceFound, so a later
        /// ConnectDeviceAsync can reconnect without searching. _neverFoundDevice and
        /// _neverCleanedUp are dropped.
        /// </summary>
        public async Task<AccessResult> ResetDeviceAsync() {
            using (await _setupLocker.LockAsync().ConfigureAwait(false)) {
                await ResetInternalAsync().ConfigureAwait(false);
                await _stateContext.LeaveAllExceptForAsync(new IState[] { _neverSetUp, _neverSetUpDevice, _neverSetUpCapture, }).ConfigureAwait(false);
                await _stateContext.EnterAsync(_neverSetUpDevice).ConfigureAwait(false);
                await _stateContext.EnterAsync(_neverSetUpCapture).ConfigureAwait(false);
                await _stateContext.EnterAsync(_neverSetUp).ConfigureAwait(false);
                await _stateContext.EnterAsync(_deviceFound).ConfigureAwait(false);
            }
            return new AccessResult(AccessStatus.Success);
        }

        /// <summary>
        /// Reports each detected device to deviceDetectedHandler until EndDiscoverAsync or
        /// cancellation completes _deviceDiscoverCompletion. A token already cancelled on entry
        /// throws before the try, so that case propagates instead of returning Cancelled.
        /// </summary>
        public async Task<AccessResult> BeginDiscoverAsync(Action<BLEDeviceInfo> deviceDetectedHandler, CancellationToken cancellationToken) {

            cancellationToken.ThrowIfCancellationRequested();

            IBLEDeviceDetector bleDeviceDetector = _bleFactory.CreateDeviceDetector();

            try {
                _deviceDiscoverCompletion = new TaskCompletionSource<string>();
                // On cancellation the await below throws TaskCanceledException, which is reported
                // as Cancelled. The unsubscribe call after it is skipped in that case. The callback
                // holds this discovery's own source, so a later cancel cannot end a newer one.
                var discoverCompletion = _deviceDiscoverCompletion;
                cancellationToken.Register(() => {
                    discoverCompletion.TrySetCanceled();
                });

                // The detection callback runs once per advertisement reported by the detector. The
                // same device may reach deviceDetectedHandler more than once, and filtering is
                // left to the handler.
                IUnsubscribableAsync deviceDetect = await bleDeviceDetector.Detect((s, e) => {
                    BLEDeviceInfo deviceDetected = e.Args;
                    deviceDetectedHandler(deviceDetected);
                });

                await _deviceDiscoverCompletion.Task;

                await deviceDetect.UnsubscribeAsync().ConfigureAwait(false);

                return new AccessResult(AccessStatus.Success);
            }
            catch (TaskCanceledException ex) {
                return new AccessResult(AccessStatus.Cancelled, err: ex);
            }
            catch (OperationCanceledException ex) {
                return new AccessResult(AccessStatus.Cancelled, err: ex);
            }
            catch (Exception ex) {
                return new AccessResult(AccessStatus.Failure, err: ex);
            }
            finally {
                // The detector is cleaned up on every path, including cancellation and failure, so
                // each call creates and disposes its own detector.
                await bleDeviceDetector.CleanupAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Completes the pending discovery so that BeginDiscoverAsync stops waiting and returns
        /// Success. TrySetResult does nothing if that discovery already ended or was cancelled, so
        /// repeated or late calls still return Success. The string result is never read by the
        /// waiting side.
        /// </summary>
        public async Task<AccessResult> EndDiscoverAsync() {
            try {
                await Task.Run(() => {
                    if (_deviceDiscoverCompletion != null) {
                        _deviceDiscoverCompletion.TrySetResult("");
                    }
                }).ConfigureAwait(false);
                return new AccessResult(AccessStatus.Success);
            }
            catch (Exception ex) {
                return new AccessResult(AccessStatus.Failure, err: ex);
            }
        }

        /// <summary>
        /// Sets up an already known device without searching for it and without Validate. One
        /// failed attempt is returned as is, with no retry and no change to FailureMessage or the
        /// fault states.
        /// </summary>
        public async Task<AccessResult> ConnectDeviceAsync(BLEDeviceInfo device, int requestTimeout, CancellationToken cancellationToken) {
            await _stateContext.EnterAsync(_settingUp).ConfigureAwait(false);
            try {
                return await SetupInternalAsync(device, requestTimeout, cancellationToken);
            }
            finally {
                await _stateContext.LeaveAsync(_settingUp).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs three chained steps: let the caller pick a device, reset the current setup, then
        /// set up the chosen device. The picked BLEDeviceInfo is passed from the first step to the
        /// third through ChainContext.Context.
        /// </summary>
        public async Task<AccessResult> SwitchDeviceAsync(Action<ISelectDevice> receiveDeviceSelector, Action<BLEDeviceInfo> deviceDetectedHandler, int requestTimeout, CancellationToken cancellationToken) {
            CancellableExecutionChain<BLEDeviceInfo> executionChain = new CancellableExecutionChain<BLEDeviceInfo>(cancellationToken);
            executionChain.Chain(async (ChainContext) => {
                IBLEDeviceDetector bleDeviceDetector = _bleFactory.CreateDeviceDetector();
                try {
                    // Unlike BeginDiscoverAsync, this detector is set up explicitly. A non-Success
                    // setup is wrapped and returned, and the finally still cleans up the detector.
                    AccessResult discoverSetupResponse = await bleDeviceDetector.SetupAsync(cancellationToken);
                    if (discoverSetupResponse.Status != AccessStatus.Success) {
                        return new AccessResult<BLEDeviceInfo>(discoverSetupResponse);
                    }
                    // The caller gets this source through the SelectDevice handed to
                    // receiveDeviceSelector. The step waits until the caller completes it with a
                    // device or the token cancels it.
                    TaskCompletionSource<BLEDeviceInfo> deviceSelectedCompletion = new TaskCompletionSource<BLEDeviceInfo>();
                    cancellationToken.Register(() => {
                        deviceSelectedCompletion.TrySetCanceled();
                    });
                    ISelectDevice selectDevice = new SelectDevice(deviceSelectedCompletion);
                    // The selector is given to the caller before detection starts, so the caller
                    // can hold it while detected devices arrive through deviceDetectedHandler.
                    receiveDeviceSelector(selectDevice);
                    IUnsubscribableAsync deviceDetect = await bleDeviceDetector.Detect((s, e) => {
                        BLEDeviceInfo deviceDetected = e.Args;
                        deviceDetectedHandler(deviceDetected);
                    });
                    BLEDeviceInfo outBLEDeviceInfo = await deviceSelectedCompletion.Task;
                    await deviceDetect.UnsubscribeAsync().ConfigureAwait(false);
                    ChainContext.Context = outBLEDeviceInfo;
                    return new AccessResult(AccessStatus.Success);

                }
                finally {
                    await bleDeviceDetector.CleanupAsync().ConfigureAwait(false);
                }
            }).Chain(async (ChainContext) => {
                // The reset holds the setup lock only inside this step. The lock is released
                // before the third step, and that step takes it again through SetupInternalAsync.
                using (await _setupLocker.LockAsync().ConfigureAwait(false)) {
                    await ResetInternalAsync().ConfigureAwait(false);

                    // Keeps only the never* markers for the setup stages and then enters
                    // _deviceFound. A device was just selected, so the found-device stage counts
                    // as done.
                    await _stateContext.LeaveAllExceptForAsync(new IState[] { _neverSetUp, _neverSetUpDevice, _neverSetUpCapture }).ConfigureAwait(false);

                    await _stateContext.EnterAsync(_neverSetUpDevice).ConfigureAwait(false);
                    await _stateContext.EnterAsync(_neverSetUpCapture).ConfigureAwait(false);
                    await _stateContext.EnterAsync(_neverSetUp).ConfigureAwait(false);
                    await _stateContext.EnterAsync(_deviceFound).ConfigureAwait(false);
                }
                return new AccessResult(AccessStatus.Success);
            }).Chain(async (ChainContext) => {
                // Mirrors ConnectDeviceAsync, holding _settingUp for the duration of
                // SetupInternalAsync and leaving it even if setup throws.
                await _stateContext.EnterAsync(_settingUp).ConfigureAwait(false);
                try {
                    return await SetupInternalAsync(ChainContext.Context, requestTimeout, cancellationToken).ConfigureAwait(false);
                }
                finally {
                    await _stateContext.LeaveAsync(_settingUp).ConfigureAwait(false);
                }
            });

            AccessResult accessResult = await executionChain.ExecuteAsync();

            // Validated with the selected device's name, so a switch sets DeviceName to it and a
            // failed switch retries by searching for that device; with none selected the current
            // name is kept.
            return await Validate(accessResult, executionChain.Context?.DeviceName ?? DeviceName, requestTimeout, cancellationToken);
        }

        /// <summary>
        /// Re-raises capture-context messages on this object's own events, passing the original
        /// sender through unchanged.
        /// </summary>
        private void CaptureContext_OnDebugMessage(object sender, EventArgsWrapper<String> e) {
            OnDebugMessage?.Invoke(sender, e);
        }

        private void CaptureContext_OnExceptionMessage(object sender, EventArgsWrapper<Exception> e) {
            OnExceptionMessage?.Invoke(sender, e);
        }

        /// <summary>
        /// On success, stores the found device in the chain context and replaces _neverFoundDevice
        /// with _deviceFound. On failure, returns the finder's result unchanged and leaves those
        /// states as they were. _searchingForDevice is held only while the finder runs.
        /// </summary>
        private async Task<AccessResult> FindDevice(string deviceName, IChainContext<BLEDeviceInfo> chainContext, CancellationToken cancellationToken) {
            await _stateContext.EnterAsync(_searchingForDevice).ConfigureAwait(false);
            IBLEDeviceFinder deviceFinder = _bleFactory.CreateDeviceFinder();
            try {
                AccessResult<BLEDeviceInfo> findResult = await deviceFinder.Find(deviceName, cancellationToken).ConfigureAwait(false);
                if (findResult.Status == AccessStatus.Success) {
                    chainContext.Context = findResult.Result;

                    await _stateContext.LeaveAsync(_neverFoundDevice).ConfigureAwait(false);
                    await _stateContext.EnterAsync(_deviceFound).ConfigureAwait(false);
                }
                return findResult;
            }
            finally {
                await _stateContext.LeaveAsync(_searchingForDevice).ConfigureAwait(false);
                await deviceFinder.CleanupAsync();
            }
        }

        /// <summary>
        /// Resets components from the publisher down to the BLE device context, the reverse of the
        /// setup order, so the capture context is reset before the device it reads from. The
        /// control context is not reset here. Callers must hold _setupLocker.
        /// </summary>
        private async Task ResetInternalAsync() {
            await _rockyPublish.ResetAsync().ConfigureAwait(false);
            await _rockySequenceContext.ResetAsync().ConfigureAwait(false);
            await _rockyBridge.ResetAsync().ConfigureAwait(false);
            await _captureContext.ResetAsync().ConfigureAwait(false);
            await _bleDeviceContext.ResetAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Rolls back a failed attempt but keeps the fault, timeout and _settingUp markers for
        /// Validate's retry. For each stage that had not finished, its never* state is entered
        /// again before every other state is cleared.
        /// </summary>
        private async Task ResetSetupAsync() {
            using (await _setupLocker.LockAsync().ConfigureAwait(false)) {
                await ResetInternalAsync().ConfigureAwait(false);

                // Example: a failure during capture setup holds _deviceFound and _deviceReady but
                // not _captureSetUp or _setupCompleted. Only _neverSetUpCapture and _neverSetUp
                // are entered here, and the final leave then also drops _deviceFound and
                // _deviceReady.
                if (!await _stateContext.HasAsync(_deviceFound).ConfigureAwait(false)) {
                    await _stateContext.EnterAsync(_neverFoundDevice).ConfigureAwait(false);
                }
                if (!await _stateContext.HasAsync(_deviceReady).ConfigureAwait(false)) {
                    await _stateContext.EnterAsync(_neverSetUpDevice).ConfigureAwait(false);
                }
                if (!await _stateContext.HasAsync(_captureSetUp).ConfigureAwait(false)) {
                    await _stateContext.EnterAsync(_neverSetUpCapture).ConfigureAwait(false);
                }
                if (!await _stateContext.HasAsync(_setupCompleted).ConfigureAwait(false)) {
                    await _stateContext.EnterAsync(_neverSetUp).ConfigureAwait(false);
                }
                await _stateContext.LeaveAllExceptForAsync(new IState[] { _neverCleanedUp, _neverSetUp, _settingUp, _neverFoundDevice, _neverSetUpDevice, _neverSetUpCapture, _setupTimedOut, _setupIsFaulted }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Copies the result's reason and exception into FailureMessage and LastError. Only
        /// Validate calls it, and only for Failure, so a timeout leaves the previous values in
        /// place.
        /// </summary>
        private void SetError(AccessResult findResult) {
            FailureMessage = findResult.Reason;
            LastError = findResult.Err;
        }

        /// <summary>
        /// Generic wrapper for one setup stage. settingUpState is held only while setupFunc runs
        /// and is left even if it throws. setUpState is entered only when the result is Success. No
        /// never* state is touched, unlike SetUpCapture.
        /// </summary>
        private async Task<AccessResult> SetUp(IState settingUpState, IState setUpState, Func<Task<AccessResult>> setupFunc) {
            try {
                await _stateContext.EnterAsync(settingUpState);
                AccessResult setupResult = await setupFunc();
                if (setupResult.Status == AccessStatus.Success) {
                    await _stateContext.EnterAsync(setUpState);
                }
                return setupResult;
            }
            finally {
                await _stateContext.LeaveAsync(settingUpState);
            }
        }

        private async Task<AccessResult> SetUpCapture(CancellationToken cancellationToken) {
            try {
                await _stateContext.EnterAsync(_settingUpCapture).ConfigureAwait(false);
                AccessResult captureResult = await _captureContext.SetupAsync(_bleDeviceContext.BleDevice, cancellationToken).ConfigureAwait(false);
                if (captureResult.Status == AccessStatus.Success) {
                    // Capture success also clears _neverSetUpCapture. ResetSetupAsync later
                    // decides whether to enter it again by checking _captureSetUp.
                    await _stateContext.LeaveAsync(_neverSetUpCapture);
                    await _stateContext.EnterAsync(_captureSetUp);
                }
                return captureResult;
            }
            finally {
                await _stateContext.LeaveAsync(_settingUpCapture).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Connects the BLE device context to the chosen device within requestTimeout. On success
        /// it enters _deviceReady, which ResetSetupAsync checks when deciding whether
        /// _neverSetUpDevice must be entered again.
        /// </summary>
        private async Task<AccessResult> SetUpDevice(int requestTimeout, BLEDeviceInfo findResult, CancellationToken cancellationToken) {
            await _stateContext.EnterAsync(_settingUpDevice).ConfigureAwait(false);
            try {
                AccessResult deviceSetupResult = await _bleDeviceContext.SetupAsync(findResult, requestTimeout, cancellationToken).ConfigureAwait(false);
                if (deviceSetupResult.Status == AccessStatus.Success) {
                    await _stateContext.EnterAsync(_deviceReady);
                }
                return deviceSetupResult;
            }
            finally {
                await _stateContext.LeaveAsync(_settingUpDevice).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs the setup steps in a fixed order, stopping at the first step that does not succeed.
        /// Capture needs the connected BleDevice from SetUpDevice. Control and
        /// constant-characteristic reads rely on the capture context's characteristic repository.
        /// The bridge, sequence and publish steps come last. Any thrown exception becomes a Failure
        /// result instead of propagating.
        /// </summary>
        private async Task<AccessResult> SetupInternalAsync(BLEDeviceInfo deviceInfo, int requestTimeout, CancellationToken cancellationToken) {
            AccessResult retVal = new AccessResult(AccessStatus.Failure);
            try {
                // The lock is held across all eight steps, so a reset, cleanup or readiness change
                // waits until the whole setup finishes or stops.
                using (await _setupLocker.LockAsync().ConfigureAwait(false)) {
                    CancellableExecutionChain commandChain = new CancellableExecutionChain(cancellationToken);
                    commandChain.Chain(async () => {
                        return await SetUpDevice(requestTimeout, deviceInfo, cancellationToken).ConfigureAwait(false);
                    }).Chain(async () => {
                        return await SetUpCapture(cancellationToken).ConfigureAwait(false);
                    }).Chain(async () => {
                        return await SetUpControl(cancellationToken).ConfigureAwait(false);
                    }).Chain(async () => {
                        return await EnumerateConstantCharacteristics(cancellationToken).ConfigureAwait(false);
                    }).Chain(async () => {
                        return await SetUpAuth(requestTimeout, cancellationToken).ConfigureAwait(false);
                    }).Chain(async () => {
                        return await SetUpRockyBridge(cancellationToken).ConfigureAwait(false);
                    }).Chain(async () => {
                        return await SetUpRockySequenceContext(cancellationToken).ConfigureAwait(false);
                    }).Chain(async () => {
                        return await SetUpRockyPublish(cancellationToken).ConfigureAwait(false);
                    });

                   
                   

                    AccessResult overAllSetupResult = await commandChain.ExecuteAsync().ConfigureAwait(false);
                    if (overAllSetupResult.Status == AccessStatus.Success) {
                        log.Info("Rocky context was successfully set up.");
                    }
                    else {
                        log.Error(
                            $"Rocky context failed to set up correctly.  Reason: {overAllSetupResult.Reason}.  Error: {overAllSetupResult.Err}"
                        );
                    }
                    retVal = overAllSetupResult;
                }
            }
            catch (Exception ex) {
                retVal = new AccessResult(AccessStatus.Failure, err: ex);
                log.Error(ex);
            }

            return retVal;
        }

        /// <summary>
        /// Always returns Success without using its arguments, so this step never stops the chain.
        /// </summary>
        private async Task<AccessResult> SetUpAuth(int requestTimeout, CancellationToken cancellationToken) {
            return await Task.FromResult(new AccessResult(AccessStatus.Success)).ConfigureAwait(false);
           
        }

        /// <summary>
        /// Sets up the control context, then applies the capture mode from the configuration's user
        /// settings. The chain returns the first non-Success result of these two steps.
        /// </summary>
        private async Task<AccessResult> SetUpControl(CancellationToken cancellationToken) {
            CancellableExecutionChain commandChain = new CancellableExecutionChain(cancellationToken);
            commandChain.Chain(async () => await _controlContext.SetupAsync(cancellationToken))
                .Chain(async () =>
                {
                    return await _controlContext.SetCaptureModeAsync(_configuration.UserSettings.CaptureMode);
                });
            return await commandChain.ExecuteAsync();
        }

        private async Task<AccessResult> EnumerateConstantCharacteristics(CancellationToken cancellationToken) {
            try {
                // Walks every configured handle but reads only those whose type is listed in
                // _constantHandleTypes. The characteristic is looked up by handle in the capture
                // context's repository, which must already be set up.
                foreach (HandleContext hc in _configuration.DeviceSettings.HandleConfigurations) {
                    if (_constantHandleTypes.Contains(hc.HandleType)) {
                        AccessResult<IBuffer> readResult = await _captureContext.CharacteristicRepo.Characteristics[hc.Handle].ReadAsync(false);
                        // A read that does not succeed is skipped silently and the method still
                        // returns Success. Only a thrown exception, for example from the handle
                        // lookup, turns into Failure.
                        if (readResult.Status == AccessStatus.Success) {
                            // The buffer is decoded to a string and stored on the sequence context
                            // property that matches the handle type, so these values are in place
                            // before the sequence context's own setup runs.
                            string readValue = BufferUtility.ReadString(readResult.Result);
                            if (hc.HandleType.Equals(RockyHandleType.DeviceName.GetName())) {
                                _rockySequenceContext.DeviceName = readValue;
                            }
                            else if (hc.HandleType.Equals(RockyHandleType.SerialNumber.GetName())) {
                                _rockySequenceContext.SerialNumber = readValue;
                            }
                            else if (hc.HandleType.Equals(RockyHandleType.FirmwareRevision.GetName())) {
                                _rockySequenceContext.FirmwareRevision = readValue;
                            }
                            else if (hc.HandleType.Equals(RockyHandleType.SoftwareRevision.GetName())) {
                                _rockySequenceContext.SoftwareRevision = readValue;
                            }
                        }
                    }
                }
                return new AccessResult(AccessStatus.Success);
            }
            catch (Exception ex) {
                log.Error(ex);
                return new AccessResult(AccessStatus.Failure, err: ex);
            }
        }

        /// <summary>
        /// The last setup step. _settingUpPublish is held while the publisher sets up, and
        /// _publishSetUp is entered only on Success.
        /// </summary>
        private async Task<AccessResult> SetUpRockyPublish(CancellationToken cancellationToken) {
            return await SetUp(_settingUpPublish, _publishSetUp, async () => {
                return await _rockyPublish.SetupAsync(cancellationToken);
            }).ConfigureAwait(false);
        }

        private async Task<AccessResult> SetUpRockySequenceContext(CancellationToken cancellationToken) {
            return await SetUp(_settingUpSequenceContext, _sequenceContextSetUp, async () => {
                return await _rockySequenceContext.SetupAsync(cancellationToken);
            }).ConfigureAwait(false);
        }

        private async Task<AccessResult> SetUpRockyBridge(CancellationToken cancellationToken) {
            return await SetUp(_settingUpRockyBridge, _rockyBridgeSetUp, async () => {
                return await _rockyBridge.SetupAsync(cancellationToken).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Retries until setup succeeds or is cancelled. Success and Cancelled clear the fault and
        /// timeout states and return. Any other status marks the setup faulted (Failure) or timed out
        /// (every other status), resets, then calls SetupAsync again with the same arguments. There
        /// is no retry limit, so a device that keeps failing keeps this loop going until the token
        /// is cancelled.
        /// </summary>
        private async Task<AccessResult> Validate(AccessResult accessResult, string deviceName, int requestTimeout, CancellationToken cancellationToken) {
            // Both outcomes clear any fault or timeout marker left by earlier attempts. Only
            // Success records the device name and enters _setupCompleted; Cancelled enters
            // _setupCancelled and keeps the previous DeviceName.
            if (accessResult.Status == AccessStatus.Success || accessResult.Status == AccessStatus.Cancelled) {
                await _stateContext.LeaveAsync(_setupIsFaulted).ConfigureAwait(false);
                await _stateContext.LeaveAsync(_setupTimedOut).ConfigureAwait(false);
                if (accessResult.Status == AccessStatus.Success) {
                    DeviceName = deviceName;
                    await _stateContext.EnterAsync(_setupCompleted).ConfigureAwait(false);
                }
                else {
                    await _stateContext.EnterAsync(_setupCancelled).ConfigureAwait(false);
                }
                return accessResult;
            }
            LogUtility.LogDebug(log, "Setup not successful.  Trying again...", "Validate");
            // Example: an attempt that ends with Failure enters _setupIsFaulted and copies its
            // Reason into FailureMessage. A timeout status enters _setupTimedOut only. Both then
            // reset and retry.
            if (accessResult.Status == AccessStatus.Failure) {
                await _stateContext.EnterAsync(_setupIsFaulted).ConfigureAwait(false);
                SetError(accessResult);
            }
            else {
                await _stateContext.EnterAsync(_setupTimedOut).ConfigureAwait(false);
            }
            await ResetSetupAsync().ConfigureAwait(false);

            // The retry runs inside the outer SetupAsync call, so each failed attempt adds one
            // nested call. That continues until an attempt returns Success or Cancelled.
            return await SetupAsync(deviceName, requestTimeout, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Changes the capture mode directly through the control context, without the setup lock or
        /// any state check. A thrown exception is logged and returned as Failure.
        /// </summary>
        public async Task<AccessResult> SetCaptureModeAsync(CaptureMode captureMode) {
            try {
                return await _controlContext.SetCaptureModeAsync(captureMode).ConfigureAwait(false);
            }
            catch (Exception ex) {
                log.Error(ex);
                return new AccessResult(AccessStatus.Failure, err: ex);
            }
        }


    }
}
