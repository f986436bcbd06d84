/*
 * Builds a service and characteristic repository for one BLE device and captures characteristic
 * values on demand. SetupAsync fills the service repo from the device, then the characteristic
 * repo from those services, and then forwards each characteristic's debug and exception events.
 * CaptureAsync looks handles up in that characteristic repo, picks a notifying or polling watcher,
 * registers a context that maps watched handles to their HandleContext and to the caller's
 * callback, and starts watching. Values then flow through Watcher_OnValuesRead into CaptureData
 * lists. Unsubscribing and CleanupAsync both stop watchers under _watcherLock, and CleanupAsync
 * does so before it cleans up the repositories.
 */
using ConnectCommon.BLE;
using ConnectCommon.BLE.Impl.Cross.Platform;
using ConnectCommon.BLE.Impl.Cross.Platform.Default.Characteristic;
using ConnectCommon.BLE.Impl.Cross.Platform.Default.Service;
using ConnectCommon.BLE.Interface;
using ConnectCommon.BLE.Interface.Characteristic;
using ConnectCommon.BLE.Interface.Service;
using ConnectCommon.Capture;
using ConnectCommon.Capture.Interface;
using log4net;
using ValviTra.Class;
using ValviTra.Control;
using ValviTra.Debug;
using ValviTra.Event;
using RockyCommon.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RockyCommon.Capture.Impl
{
    public class CaptureContextDefault : ICaptureContext
    {
        /// <summary>
        /// Per-watcher state that turns raw values back into caller-facing captures.
        /// </summary>
        private class CaptureDataContext
        {
            /// <summary>
            /// Keyed by handle number and built from handlesToUpdate. Every value a watcher reports
            /// must have its handle here, because the handler indexes this map directly.
            /// </summary>
            public Dictionary<ushort, HandleContext> HandleToHandleContext { get; set; }
            public Action<List<CaptureData>> Callback { get; set; }
        }

        private readonly IServiceRepo _serviceRepo;
        private readonly ICharacteristicRepo _characteristicRepo;

        /// <summary>
        /// Active watchers. Adds and removes happen while holding _watcherLock. The handler reads
        /// the map from watcher threads, so every access also locks the dictionary itself.
        /// </summary>
        private readonly Dictionary<ICharacteristicWatcher, CaptureDataContext> _watcherCaptureContexts = 
            new Dictionary<ICharacteristicWatcher, CaptureDataContext>();

        /// <summary>
        /// Serializes starting a capture, unsubscribing one, and the watcher shutdown inside
        /// CleanupAsync.
        /// </summary>
        private readonly AsyncLocker _watcherLock = new AsyncLocker();
        /// <summary>
        /// Serializes whole CleanupAsync calls. It is taken before _watcherLock, and nothing here
        /// takes the two locks in the other order.
        /// </summary>
        private readonly AsyncLocker _cleanupLock = new AsyncLocker();

        private CaptureMode _captureMode;

        public IServiceRepoInfo ServiceRepo => _serviceRepo;
        public ICharacteristicRepoInfo CharacteristicRepo => _characteristicRepo;

        public event EventHandler<EventArgsWrapper<string>> OnDebugMessage;
        public event EventHandler<EventArgsWrapper<Exception>> OnExceptionMessage;

        public CaptureContextDefault(
            CaptureMode captureMode)
        {
            _serviceRepo = new ServiceRepoDefault();
            _characteristicRepo = new CharacteristicRepoDefault();

            _captureMode = captureMode;
        }

        /// <summary>
        /// Fails with a message when notifyHandle is not in the characteristic repo. The timeout
        /// value is passed only to the polling watcher. Values of the notify handle itself are
        /// reported only if it is also listed in handlesToUpdate.
        /// </summary>
        public async Task<AccessResult<IUnsubscribableAsync>> CaptureAsync(
            Action<List<CaptureData>> captureCallback,
            HandleContext notifyHandle,
            ClientCharacteristicConfiguration ccc = ClientCharacteristicConfiguration.NOTIFY,
            string name = null,
            uint timeout = 100000000,
            params HandleContext[] handlesToUpdate)
        {
            if (!_characteristicRepo.Characteristics.ContainsKey(notifyHandle.Handle))
            {
                return new AccessResult<IUnsubscribableAsync>(null,
                    AccessStatus.Failure,
                    $"Handle {notifyHandle.Handle} not found.",
                    null);
            }

            var characteristic = _characteristicRepo.Characteristics[notifyHandle.Handle];

            ICharacteristicWatcher watcher;
            // A characteristic flagged NOTIFIABLE gets a CCCD watcher configured with ccc; any
            // other characteristic falls back to a polling watcher.
            if (characteristic.AccessInfo.HasFlag(AccessInfo.NOTIFIABLE))
            {
                var watcherCCCD = new CharacteristicWatcherCCCD(ccc);
                // The lambda formats a failed read as "READ ERROR: " followed by the access
                // result's reason.
                await watcherCCCD.Create(characteristic,
                    r =>
                    {
                        return $"READ ERROR: {r.AccessResult.Reason}";
                    }).ConfigureAwait(false);

                watcher = watcherCCCD;
            }
            else
            {
                watcher = new CharacteristicWatcherPolling(timeout);
            }

            // Without a name, each watcher gets a fresh GUID string, so unnamed captures still
            // have distinct names.
            watcher.Name = name ?? Guid.NewGuid().ToString();

            // Subscribed before Watch starts so no early values are lost; the handler looks up the
            // context, which is added before Watch is called.
            watcher.OnValuesRead += Watcher_OnValuesRead;

            // Unlike the notify handle, these handles are not checked first; an unknown handle
            // throws from the repo indexer.
            var charsToWatch = new List<ICharacteristicData>();
            foreach (var ch in handlesToUpdate)
            {
                charsToWatch.Add(new CharacteristicData(_characteristicRepo.Characteristics[ch.Handle]));
            }

            using (await _watcherLock.LockAsync().ConfigureAwait(false))
            {
                // Duplicate handles in handlesToUpdate make ToDictionary throw, so each handle may
                // appear once.
                var handleToHandleContext = handlesToUpdate.ToDictionary(h => h.Handle);

                lock (_watcherCaptureContexts)
                    _watcherCaptureContexts.Add(
                        watcher, new CaptureDataContext() { HandleToHandleContext = handleToHandleContext, Callback = captureCallback });

                // If Watch does not succeed, the context is removed again and the watcher's
                // status, reason and error are passed through unchanged.
                var addResult = await watcher.Watch(charsToWatch);

                if (addResult.Status != AccessStatus.Success)
                {
                    lock (_watcherCaptureContexts)
                        _watcherCaptureContexts.Remove(watcher);
                    return new AccessResult<IUnsubscribableAsync>(null, addResult.Status, addResult.Reason, addResult.Err);
                }
            }

            // The returned unsubscriber stops the watcher and then drops its context, both under
            // _watcherLock, so it cannot interleave with CleanupAsync's loop.
            return AccessResult<IUnsubscribableAsync>.Success(
                new ActionBasedUnsubscribableAsync(async () =>
                {
                    using (await _watcherLock.LockAsync().ConfigureAwait(false))
                    {
                        await UnsubscribeFromWatcher(watcher).ConfigureAwait(false);
                        lock (_watcherCaptureContexts)
                            _watcherCaptureContexts.Remove(watcher);
                    }
                }));
        }

        /// <summary>
        /// Acts only on a watcher that is still watching. For such a watcher it detaches the
        /// handler, stops it, and then releases it; a stopped watcher is left untouched.
        /// </summary>
        private async Task UnsubscribeFromWatcher(ICharacteristicWatcher watcher)
        {
            if (watcher.IsWatching)
            {
                watcher.OnValuesRead -= Watcher_OnValuesRead;
                await watcher.StopWatching();
                await watcher.CleanupAsync();
            }
        }

        private void Watcher_OnValuesRead(object sender, EventArgsWrapper<IEnumerable<ICharacteristicData>> e)
        {
            // Update capture context
            var watcher = sender as ICharacteristicWatcher;
            // The map is read under its own lock, as values arrive on the watcher's thread; values
            // of a watcher no longer in the map are dropped.
            CaptureDataContext cc;
            lock (_watcherCaptureContexts)
                if (!_watcherCaptureContexts.TryGetValue(watcher, out cc))
                    return;

            // Each reported value becomes one CaptureData with its configured HandleContext and
            // the current UTC time. Timestamps are taken as the list is built, not when the device
            // sent the value.
            var captures = e.Args.Select(c => new CaptureData()
            {
                HandleContext = cc.HandleToHandleContext[c.Characteristic.Handle],
                TimeReceived = DateTime.UtcNow,
                Data = c.BufferVal
            }).ToList();

            // The callback runs on the watcher's thread and outside the dictionary lock, so a slow
            // callback does not block other watchers' lookups.
            cc.Callback(captures);
        }

        /// <summary>
        /// Disconnects from the device, cleans up all watchers and services
        /// </summary>
        /// <returns></returns>
        public async Task CleanupAsync()
        {
            using (await _cleanupLock.LockAsync().ConfigureAwait(false))
            {
                // Shut down all capture
                using (await _watcherLock.LockAsync().ConfigureAwait(false))
                {
                    // The loop runs while _watcherLock is held, so no capture can be added or
                    // removed during it. The map is cleared only after every watcher has been
                    // handled.
                    foreach (var kv in _watcherCaptureContexts)
                    {
                        // Cease any captures from this watcher; one still watching is cleaned up
                        // there, any other here.
                        var watching = kv.Key.IsWatching;
                        await UnsubscribeFromWatcher(kv.Key).ConfigureAwait(false);

                        if (!watching)
                            await kv.Key.CleanupAsync();
                    }

                    lock (_watcherCaptureContexts)
                        _watcherCaptureContexts.Clear();
                }

                // now safe to cleanup our characteristics and services
                await _characteristicRepo.CleanupAsync();
                // Services are cleaned after characteristics, the reverse of the order SetupAsync
                // builds them in.
                await _serviceRepo.CleanupAsync();
            }
        }

        /// <summary>
        /// Retrieves the services and characteristics of the device
        /// and subscribes to the events of the characteristics
        /// </summary>
        /// <param name="bleDevice"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<AccessResult> SetupAsync(
            IBLEDevice bleDevice,
            CancellationToken cancellationToken)
        {
            try
            {
                // Steps run in order: services come from the device, characteristics come from
                // those services, and the event hookup needs the filled characteristic repo.
                var chain = new CancellableExecutionChain(cancellationToken);

                chain
                    .Chain(async () => await _serviceRepo.SetupAsync(bleDevice, cancellationToken).ConfigureAwait(false))
                    .Chain(async () => await _characteristicRepo.SetupAsync(_serviceRepo, cancellationToken).ConfigureAwait(false))
                    .Chain(async () => await Task.Run(() =>
                    {
                        // The hookup runs in Task.Run only so that it fits the chain's async step
                        // shape; it always reports Success.
                        foreach (var c in _characteristicRepo.Characteristics.Values)
                        {
                            c.OnDebugMessage += C_OnDebugMessage;
                            c.OnExceptionMessage += C_OnExceptionMessage;
                            c.OnCharacteristicRead += C_OnCharacteristicRead;
                        }

                        return new AccessResult(AccessStatus.Success);
                    }).ConfigureAwait(false));

                return await chain.ExecuteAsync().ConfigureAwait(false);
            }
            catch (TaskCanceledException ex)
            {
                // Cancellation is reported as Timeout rather than Failure.
                return new AccessResult(AccessStatus.Timeout, err: ex);
            }
            catch (Exception ex)
            {
                // Any other exception, from any step, is reported as Failure with the exception
                // attached.
                return new AccessResult(AccessStatus.Failure, err: ex);
            }
        }

        private void C_OnCharacteristicRead(object sender, EventArgsWrapper<ICharacteristicData> e)
        {
           
        }

        private void notifyDbgMsg(string msg)
        {
            OnDebugMessage?.Invoke(this, new EventArgsWrapper<string>(msg));
        }

        /// <summary>
        /// Forwards with the characteristic as sender, not this context.
        /// </summary>
        private void C_OnExceptionMessage(object sender, EventArgsWrapper<Exception> e)
        {
            OnExceptionMessage?.Invoke(sender, e);
        }

        private void C_OnDebugMessage(object sender, EventArgsWrapper<string> e)
        {
            // Forwards with the characteristic as sender, not this context.
            OnDebugMessage?.Invoke(sender, e);
        }

        /// <summary>
        /// Reset is a full cleanup; a later capture needs SetupAsync to fill the repositories
        /// again.
        /// </summary>
        public async Task ResetAsync()
        {
            await CleanupAsync().ConfigureAwait(false);
        }
    }
}
