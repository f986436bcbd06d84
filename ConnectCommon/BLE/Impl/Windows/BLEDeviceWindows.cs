/*
 * Wraps a Windows BluetoothLEDevice, found by the DeviceId in the given BLEDeviceInfo, to connect,
 * report connection changes, list GATT services and pair. The device object the other methods use
 * is opened only by ConnectAsync, whose outcome and later status changes go out through
 * DeviceConnected. PairAsync attaches a handler to custom pairing, starts a Windows pairing and
 * races a caller-set server timeout against a completion source that the handler sets once the PIN
 * or confirmation from DevicePairRequested has been applied. Two async locks guard shared state:
 * one for the connection event subscriptions that Cleanup undoes, one for the paired flag that
 * CleanupPairState reads before unpairing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using ConnectCommon.BLE.Impl.Cross.Platform;
using ConnectCommon.BLE.Impl.Cross.Platform.Default;
using ConnectCommon.BLE.Impl.Windows.Service;
using ConnectCommon.BLE.Interface;
using ConnectCommon.BLE.Interface.Service;
using log4net;
using ValviTra.Control;
using static ValviTra.Control.TaskExtensionMethods;
using ValviTra.Debug;
using ValviTra.Event;

using AccessResult = ValviTra.Event.AccessResult;

namespace ConnectCommon.BLE.Impl.Windows
{
    public class BLEDeviceWindows : IBLEDevice
    {
        #region Properties

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Carries a failure only when ConnectAsync throws; a dropped connection arrives as a
        /// successful result whose status is Disconnected.
        /// </summary>
        public event EventHandler<EventArgsWrapper<AccessResult<DeviceConnectionInfo>>> DeviceConnected;
        /// <summary>
        /// Raised from WaitForPasskey once per Windows pairing request; PairAsync attaches the
        /// caller's handler only for one attempt, and the string that completes the request's
        /// ResponseRequestCompletion becomes the PIN.
        /// </summary>
        public event EventHandler<EventArgsWrapper<IDevicePairResponseRequest>> DevicePairRequested;

        /// <summary>
        /// A new source is set at the start of each pairing attempt on an open device and set back
        /// to null in that attempt's finally block.
        /// </summary>
        public CancellationTokenSource CancelPairSource { get; set; }

        /// <summary>
        /// Assigned only by ConnectAsync and null until then, which GetServicesFromUuidAsync and
        /// PairAsync check for.
        /// </summary>
        BluetoothLEDevice bluetoothLEDevice;
        private BLEDeviceInfo _deviceInfo;
        public BLEDeviceInfo DeviceInfo => _deviceInfo;

        public static int PairCount { get; private set; }

        /// <summary>
        /// Lock plus flag: the flag turns true when a pairing attempt gets a Windows pairing result
        /// back, whatever its status, and CleanupPairState unpairs only then. Holding the lock
        /// keeps an unpair from running during an attempt.
        /// </summary>
        private readonly CriticalResource<bool> _pairedLock = new CriticalResource<bool>();

        /// <summary>
        /// True while the connection status and access handlers are attached; read and written only
        /// under _connectedLock, so ConnectAsync and Cleanup attach and detach them once each.
        /// </summary>
        private bool _connected;

        private readonly AsyncLocker _connectedLock = new AsyncLocker();

        /// <summary>
        /// Kept in a field so UnsubscribeToPairing removes the same delegate SubscribeToPairing
        /// added, the one that captures the current attempt's completion source, token and PIN
        /// timeout.
        /// </summary>
        private TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> _handlePairingRequested;
        /// <summary>
        /// Lets PairAsync call UnsubscribeToPairing twice per attempt, after the result and again
        /// in the finally block, with the second call removing nothing.
        /// </summary>
        private bool _subscribedToPairing;
        /// <summary>
        /// Last result of WaitForPasskey, written by the pairing handler and read by PairAsync when
        /// no Windows pairing result came back.
        /// </summary>
        private AccessResult _pairingRequestResult;
        #endregion

        public BLEDeviceWindows(BLEDeviceInfo bleDeviceInfo)
        { 
            _deviceInfo = bleDeviceInfo;
        }

        /// <summary>
        /// Does no work and always yields true.
        /// </summary>
        public async Task<bool> Create()
        {
            return await Task.FromResult(true);
        }

        /// <summary>
        /// Attaches the handler and starts ConnectAsync without awaiting it, so the outcome reaches
        /// the caller later through the handler. In the returned object the first action detaches
        /// the handler and the second attaches it again and reports success.
        /// </summary>
        public IResubscribableAsync Connect(EventHandler<EventArgsWrapper<AccessResult<DeviceConnectionInfo>>> connectionEventHandler)
        {
            DeviceConnected += connectionEventHandler;
            ConnectAsync();

            return new ActionBasedResubscribableAsync(
                () =>
                {
                    DeviceConnected -= connectionEventHandler;
                },
                () =>
                {
                    DeviceConnected += connectionEventHandler;
                    return new AccessResult(AccessStatus.Success);
                });
        }

        /// <summary>
        /// Opens the device by id, attaches the status and access handlers under the lock, then
        /// raises a Connected success on every call that gets this far, even when the handlers were
        /// already attached.
        /// </summary>
        public async Task ConnectAsync()
        {
            try
            {
                // A null result means Windows found no device for the id; throwing sends it to the
                // catch, which reports it as a failure event.
                bluetoothLEDevice = await BluetoothLEDevice.FromIdAsync(DeviceInfo.DeviceId);
                if (bluetoothLEDevice == null)
                    throw new InvalidOperationException($"No Bluetooth LE device {DeviceInfo.DeviceId}.");

                using (await _connectedLock.LockAsync())
                {
                    // Stops a repeated call from attaching the handlers twice; Cleanup clears the
                    // flag so a later call attaches them again.
                    if (!_connected)
                    {
                        LogUtility.LogDebug(log, "Subscribing to ConnectionStatusChanged");
                        bluetoothLEDevice.ConnectionStatusChanged += HandleConnectionStatusChanged;
                        var access = bluetoothLEDevice.DeviceAccessInformation;
                        access.AccessChanged += DeviceAccessInformation_AccessChanged;
                    
                        _connected = true;
                    }
                }
            }
            catch (Exception e)
            {
                // Connect does not await this task, so a device that cannot be opened is reported
                // through the same event as a failure.
                log.Error(e);
                DeviceConnected?.Invoke(this, new EventArgsWrapper<AccessResult<DeviceConnectionInfo>>(AccessResult<DeviceConnectionInfo>.Failure(null, e)));
                return;
            }

            DeviceConnected?.Invoke(this, new EventArgsWrapper<AccessResult<DeviceConnectionInfo>>(AccessResult<DeviceConnectionInfo>.Success(new DeviceConnectionInfo(ConnectionStatus.Connected))));
        }

        private void DeviceAccessInformation_AccessChanged(DeviceAccessInformation sender, DeviceAccessChangedEventArgs args)
        {
            log.Info($"DeviceAccessInformation: {args.Id}, {args.Status}");
        }

        /// <summary>
        /// Both branches report Success, so a listener tells a drop apart only by the status inside
        /// DeviceConnectionInfo; any status other than Connected is reported as Disconnected.
        /// </summary>
        private void HandleConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {           
            log.Info($"Device connection event: {sender.ConnectionStatus}");

            if (sender.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                DeviceConnected?.Invoke(this, new EventArgsWrapper<AccessResult<DeviceConnectionInfo>>(AccessResult<DeviceConnectionInfo>.Success(new DeviceConnectionInfo(ConnectionStatus.Connected))));
            }
            else
            {
                DeviceConnected?.Invoke(this, new EventArgsWrapper<AccessResult<DeviceConnectionInfo>>(AccessResult<DeviceConnectionInfo>.Success(new DeviceConnectionInfo(ConnectionStatus.Disconnected))));
            }
        }

        /// <summary>
        /// Asks Windows for every GATT service and wraps each in a BLEServiceWindows bound to this
        /// device. It relies on ConnectAsync having set the device object, and having no catch, a
        /// thrown exception reaches the caller.
        /// </summary>
        public async Task<AccessResult<Collection<IBLEService>>> DetectServicesAsync()
        {
            Collection<IBLEService> services = new Collection<IBLEService>();

            var result = await bluetoothLEDevice.GetGattServicesAsync();
            if (result.Status == GattCommunicationStatus.Success)
            {
                foreach (var service in result.Services)
                {
                    services.Add(new BLEServiceWindows(bluetoothLEDevice, service));
                }

                return AccessResult<Collection<IBLEService>>.Success(services);
            }
            else
            {
                return AccessResult<Collection<IBLEService>>.Failure($"Could not obtain services.  Protocol Error: {result.ProtocolError}");
            }
        }

        /// <summary>
        /// Detaches the handlers ConnectAsync attached and clears the flag; before any connect, or
        /// on a second call, it does nothing. The device object itself stays assigned.
        /// </summary>
        public async Task Cleanup()
        {
            using (await _connectedLock.LockAsync())
            {
                if (_connected)
                {
                    LogUtility.LogDebug(log, "Unsubscribing from ConnectionStatusChanged");
                    bluetoothLEDevice.ConnectionStatusChanged -= HandleConnectionStatusChanged;

                    var access = bluetoothLEDevice.DeviceAccessInformation;
                    access.AccessChanged -= DeviceAccessInformation_AccessChanged;

                    _connected = false;
                }
            }
        }

        /// <summary>
        /// Unpairs only when the last pairing attempt produced a Windows pairing result; taking the
        /// pairing lock makes it wait for any attempt in progress.
        /// </summary>
        public async Task CleanupPairState()
        {
            using (await _pairedLock.LockAsync())
            {
                if (_pairedLock.Resource)
                {                
                    await bluetoothLEDevice.DeviceInformation.Pairing.UnpairAsync();
                }
            }
        }

        /// <summary>
        /// Same wrapping as DetectServicesAsync but filtered to one service UUID; a null device, a
        /// non-success status and an exception each come back as a Failure instead of a throw.
        /// </summary>
        public async Task<AccessResult<IReadOnlyList<IBLEService>>> GetServicesFromUuidAsync(Guid guid)
        {
            try
            {
                if (bluetoothLEDevice != null)
                {
                    var result = await bluetoothLEDevice.GetGattServicesForUuidAsync(guid).AsTask().ConfigureAwait(false);
                    if (result.Status == GattCommunicationStatus.Success)
                    {
                        var services = new List<IBLEService>();

                        foreach (var service in result.Services)
                        {
                            services.Add(new BLEServiceWindows(bluetoothLEDevice, service));
                        }

                        return AccessResult<IReadOnlyList<IBLEService>>.Success(services);
                    }
                    else
                    {
                        return AccessResult<IReadOnlyList<IBLEService>>.Failure(
                            $"Status: {result.Status} Protocol Error: {result.ProtocolError} ");
                    }
                }
                else
                {
                    return AccessResult<IReadOnlyList<IBLEService>>.Failure("Bluetooth device is null");
                }

            }
            catch (Exception e)
            {
                return AccessResult<IReadOnlyList<IBLEService>>.Failure(null, e);
            }
        }

        /// <summary>
        /// Runs one pairing attempt at a time under the pairing lock. Returns
        /// DevicePairResultWindows holding the Windows result when one arrives before the server
        /// wait ends, a generic InactionTimeout or Disconnected result when the stored request
        /// result says so, and DevicePairResultWindows(null) in every other case.
        /// </summary>
        public async Task<IDevicePairResult> PairAsync(EventHandler<EventArgsWrapper<IDevicePairResponseRequest>> pairResponseRequestHandler, BLEPairingType pairingType, CancellationToken token, int? serverTimeout = null, int? pinResponseTimeout = null)
        {
            LogUtility.LogDebug(log, "Entering critical pairing section.");
            using (await _pairedLock.LockAsync())
            {
                try
                {
                    // Cleared first so an attempt that ends without a Windows result leaves
                    // CleanupPairState nothing to unpair.
                    _pairedLock.Resource = false;
                    // A result left by an earlier attempt must not be read as this one's.
                    _pairingRequestResult = null;

                    if (bluetoothLEDevice != null)
                    {
                        DevicePairRequested += pairResponseRequestHandler;
                        CancelPairSource = new CancellationTokenSource();
                        var pairRequestCompletionSource = new TaskCompletionSource<bool>();
                        var custom = bluetoothLEDevice.DeviceInformation.Pairing.Custom;

                        try
                        {

                            //if the device is already paired, don't require session authentication
                            if (bluetoothLEDevice.DeviceInformation.Pairing.IsPaired)
                            {
                                // With the source already true, the server wait passes straight to
                                // the pairing task and needs no PairingRequested event; the
                                // handler's later TrySetResult then has no effect.
                                pairRequestCompletionSource.SetResult(true);
                            }

                            void HandlePairingRequestedWithCompletion(DeviceInformationCustomPairing s, DevicePairingRequestedEventArgs a)
                            {
                                this.HandlePairingRequestedWithCompletion(s, a, pairRequestCompletionSource, token, pinResponseTimeout);
                            }

                            // Stored before SubscribeToPairing, which adds whatever delegate this
                            // field holds.
                            _handlePairingRequested = HandlePairingRequestedWithCompletion;

                            // Awaited so the handler is attached before the pairing call below
                            // starts, which happens when that call's argument is evaluated.
                            await SubscribeToPairing(custom);

                            if (serverTimeout == null)
                            {
                                // Task.Delay treats -1 as no limit, so only the completion source
                                // or the token can end the server wait.
                                serverTimeout = -1;
                            }

                            // Example: with serverTimeout 30000 and no PIN answer within 30 s, the
                            // handler has not yet set the source, the delay wins, null comes back
                            // and the branches below fall back on _pairingRequestResult.
                            var pairResult = await NullIfCompletionSourceTimeout(PairAsync(pairingType, custom), pairRequestCompletionSource, serverTimeout.Value, token);

                            
                            await UnsubscribeToPairing(custom);
                            DevicePairRequested -= pairResponseRequestHandler;

                            // Any non-null result, successful or not, leads to the paired flag
                            // being set below, so CleanupPairState will unpair afterwards.
                            if (pairResult != null)
                            {                            
                                //request session access
                                var accessStatus = await bluetoothLEDevice.RequestAccessAsync();

                                // The access status is only logged; it does not change the
                                // returned result.
                                LogUtility.LogDebug(log, $"Device access status: {accessStatus}");
                                _pairedLock.Resource = true;
                                LogUtility.LogDebug(log, $"Pair result: {pairResult.Status}, {pairResult.ProtectionLevelUsed}");

                                return new DevicePairResultWindows(pairResult);
                            }
                            else if (_pairingRequestResult?.Status == AccessStatus.Timeout)
                            {
                                LogUtility.LogDebug(log, "Pin response timed out.");
                                return new DevicePairResultGeneric(PairStatus.InactionTimeout);
                            }
                            else if (_pairingRequestResult?.Status == AccessStatus.Disconnected)
                            {
                                LogUtility.LogDebug(log, $"Device disconnected during pairing.");
                                return new DevicePairResultGeneric(PairStatus.Disconnected);
                            }

                        }
                        finally
                        {
                            CancelPairSource = null;
                            // Also when pairing threw, so no handler stays attached for a later
                            // attempt; after the unsubscribe above these do nothing.
                            await UnsubscribeToPairing(custom);
                            DevicePairRequested -= pairResponseRequestHandler;
                        }
                    }

                    // Reached when no device is open, or when the server wait ended and the stored
                    // request result is neither Timeout nor Disconnected, for example still null
                    // because the handler is waiting for a PIN.
                    return new DevicePairResultWindows(null);
                }
                finally
                {
                    LogUtility.LogDebug(log, "Leaving critical pairing section.");
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; removes the handler only while the flag says it is
        /// attached, then clears the flag.
        /// </summary>
        private async Task UnsubscribeToPairing(DeviceInformationCustomPairing custom)
        {
            await Task.Run(() =>
            {
                LogUtility.LogDebug(log, "Unsubscribing from pairing.");
                if (_subscribedToPairing)
                {
                    custom.PairingRequested -= _handlePairingRequested;
                }

                _subscribedToPairing = false;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs on a thread-pool thread and sets the flag that UnsubscribeToPairing checks.
        /// </summary>
        private async Task SubscribeToPairing(DeviceInformationCustomPairing custom)
        {
            await Task.Run(() =>
            {
                LogUtility.LogDebug(log, "Subscribing to pairing.");
                custom.PairingRequested += _handlePairingRequested;
                _subscribedToPairing = true;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits for whichever comes first, the completion source or a delay of timeout
        /// milliseconds. If the source wins with true it returns the pairing task's result;
        /// otherwise it returns null without waiting for that task.
        /// </summary>
        private async Task<DevicePairingResult> NullIfCompletionSourceTimeout(Task<DevicePairingResult> mainTask, TaskCompletionSource<bool> completionSource, int timeout,
            CancellationToken token)
        {
            // Mapping the delay to false gives both tasks the type Task<bool>. A false result then
            // means the timeout or the token won, because until this wait ends the completion
            // source is only ever set to true.
            var waitTask = Task.Delay(timeout, token).ContinueWith(t => false);

            LogUtility.LogDebug(log, $"Waiting for completion source or timeout.");

            // WhenAny hands back a task that has already finished, so IsCompleted below is always
            // true and Result alone chooses the branch.
            var waitResult = await Task.WhenAny(completionSource.Task, waitTask);

            LogUtility.LogDebug(log, $"Completion source, or timeout reached. {waitResult.IsCompleted}, {waitResult.Result}");

            var localSource = new TaskCompletionSource<DevicePairingResult>();

            if (waitResult.IsCompleted && waitResult.Result)
            {
                LogUtility.LogDebug(log, $"Awaiting main task");
                // localSource is created here and nothing completes it, so this WhenAny finishes
                // with mainTask, and Unwrap gives its result or rethrows its exception.
                return await Task.WhenAny(mainTask, localSource.Task).Unwrap().ConfigureAwait(false);
            }

            // Set to false, the source tells a pairing request handled from now on that the server
            // wait has already ended.
            completionSource.TrySetResult(false);
            LogUtility.LogDebug(log, $"Exiting NullIfCompletionSourceTimeout");
            return null;
        }

        /// <summary>
        /// AUTHENTICATE asks Windows for PIN pairing with encryption and authentication; any other
        /// type asks for confirm-only pairing without protection. The kinds passed are the ones the
        /// PairingRequested handler declares it can serve.
        /// </summary>
        private static async Task<DevicePairingResult> PairAsync(BLEPairingType pairingType, DeviceInformationCustomPairing custom)
        {
            if (pairingType == BLEPairingType.AUTHENTICATE)
            {
                return await custom.PairAsync(DevicePairingKinds.ProvidePin, DevicePairingProtectionLevel.EncryptionAndAuthentication);
            }
            else
            {
                return await custom.PairAsync(DevicePairingKinds.ConfirmOnly, DevicePairingProtectionLevel.None);
            }
        }

        /// <summary>
        /// Raised by Windows during custom pairing. Being async void, it returns to Windows at its
        /// first await, while the deferral keeps the pairing step waiting until Complete is called
        /// at the end.
        /// </summary>
        private async void HandlePairingRequestedWithCompletion(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args, TaskCompletionSource<bool> pairCompletionSource, CancellationToken token,
            int? pinResponseTimeout = null)
        {
            LogUtility.LogDebug(log, $"Pairing requested for {bluetoothLEDevice.DeviceId}, {args.PairingKind}.");

            var deferral = args.GetDeferral();
            _pairingRequestResult = await WaitForPasskey(args, token, pinResponseTimeout).ConfigureAwait(false);

            //device connected, server request timed out, a pin response occurred for a console pair build in the app (windows launch)
            if (bluetoothLEDevice.ConnectionStatus == BluetoothConnectionStatus.Connected && pairCompletionSource.Task.IsCompleted && !pairCompletionSource.Task.Result &&
                _pairingRequestResult.Status == AccessStatus.Success)
            {
                LogUtility.LogDebug(log, $"Device still paired, and connected, but server transaction timed out.  Setting _disconnectCompletionSource.");
                // Created before subscribing, so a disconnect event arriving at once finds this
                // source.
                _disconnectCompletionSource = new TaskCompletionSource<AccessResult>();
                bluetoothLEDevice.ConnectionStatusChanged += SetDisconnectCompletionSourceIfDisconnected;

                LogUtility.LogDebug(log, $"Pairing request handled by PIN end user. Waiting for disconnect.");
                // Only SetDisconnectCompletionSourceIfDisconnected completes this source, so the
                // wait lasts until a Disconnected status event arrives, with no time limit.
                await _disconnectCompletionSource.Task.ConfigureAwait(false);
                bluetoothLEDevice.ConnectionStatusChanged -= SetDisconnectCompletionSourceIfDisconnected;
            }

            // The completion source is set before the deferral completes, so the server wait in
            // NullIfCompletionSourceTimeout is released first. It may already be set, for a paired
            // device or a server wait that has ended.
            pairCompletionSource.TrySetResult(true);

            deferral.Complete();
        }

        /// <summary>
        /// Statuses other than Disconnected leave the source pending, and TrySetResult ignores any
        /// repeated Disconnected event.
        /// </summary>
        private void SetDisconnectCompletionSourceIfDisconnected(BluetoothLEDevice sender, object args)
        {
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                _disconnectCompletionSource.TrySetResult(new AccessResult(AccessStatus.Disconnected));
            }
        }

        /// <summary>
        /// Replaced on each entry into the wait-for-disconnect branch of the pairing handler.
        /// </summary>
        TaskCompletionSource<AccessResult> _disconnectCompletionSource;

        /// <summary>
        /// Raises DevicePairRequested and waits for the first of the listener's answer, the PIN
        /// timeout and token cancellation, then accepts the Windows request with that answer.
        /// Returns Timeout, Cancelled, Success, or Failure carrying the exception; it does not
        /// throw.
        /// </summary>
        private async Task<AccessResult> WaitForPasskey(DevicePairingRequestedEventArgs args, CancellationToken token, int? pinResponseTimeout = null)
        {
            try
            {
                var devicePairResponseRequest = new DevicePairResponseRequestDefault();

                var cancellableTask = new TaskCompletionSource<TimeoutResult<string>>();

                // Cancelling ends the wait below through this source, and the token check after it
                // then returns Cancelled.
                token.Register(() => cancellableTask.SetResult(new TimeoutResult<string>("", false)));

                DevicePairRequested?.Invoke(this, new EventArgsWrapper<IDevicePairResponseRequest>(devicePairResponseRequest));

                // Unwrap yields the TimeoutResult of whichever source finished first, the timed
                // answer or the cancellation.
                var wait = await Task.WhenAny(devicePairResponseRequest.ResponseRequestCompletion.Task.WithTimeout(pinResponseTimeout ?? -1), cancellableTask.Task).Unwrap();
                if (wait.TimedOut)
                {
                    return new AccessResult(AccessStatus.Timeout);
                }
                else if (token.IsCancellationRequested)
                {
                    return new AccessResult(AccessStatus.Cancelled);
                }

                // A null answer makes GetBytes throw, which the catch turns into Failure. An empty
                // answer gives zero bytes and accepts with no PIN, as confirm-only pairing needs;
                // any other answer is decoded back from its UTF-8 bytes and passed as the PIN.
                var response = Encoding.UTF8.GetBytes(wait.Result);

                if (response == null || response.Length == 0)
                {
                    args.Accept();
                }
                else
                {
                    args.Accept(Encoding.UTF8.GetString(response));
                }

                return new AccessResult(AccessStatus.Success);
            }
            catch (Exception e)
            {
                log.Error(e);

                return new AccessResult(AccessStatus.Failure, null, e);
            }
        }
    }
}
