/*
 * Watches one notifying characteristic and, on each notification from it, refreshes a fixed list
 * of characteristic data objects before raising OnValuesRead with them. Create must run first to
 * set the notifying characteristic. Watch then writes the client configuration and subscribes, and
 * StopWatching removes that subscription. The notifying characteristic takes its value from the
 * notification payload, and every other characteristic is read in turn. A static lock makes
 * notification handling run one at a time across all instances. When WaitForReadNotification is
 * set, the lock stays held until NotifyRead has been called as many times as OnValuesRead had
 * handlers.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using ConnectCommon.BLE.Interface;
using ValviTra.Event;
using ConnectCommon.BLE.Interface.Device;
using ConnectCommon.BLE.Interface.Service;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using ValviTra.Debug;
using ValviTra.Control;
using ValviTra.Class;
using ConnectCommon.BLE.Interface.Characteristic;

namespace ConnectCommon.BLE.Impl.Cross.Platform
{
    public class CharacteristicWatcherCCCD : ICharacteristicWatcher, 
                                             ValviTra.Debug.IDebugMessage, ICleanupAsync
    {
        private string _name;
        public string Name { get { return _name; } set { _name = value;} }
        public IBLECharacteristic NotificationChar { get; private set; }
        /// <summary>
        /// Only the constructor sets this value, and every call to Watch writes it to the notifying
        /// characteristic.
        /// </summary>
        public ClientCharacteristicConfiguration CCC { get; }
        /// <summary>
        /// Stays null until Watch stores its copied list; each notification writes into these same
        /// objects.
        /// </summary>
        private IEnumerable<ICharacteristicData> _watchedChars;
        private Func<ReadResult,string> badReadMsg;
        /// <summary>
        /// Because the lock is static, notifications arriving at the same moment on different
        /// watchers are handled one after another.
        /// </summary>
        private static readonly AsyncLocker _readCharsLock =
                                            new AsyncLocker();

        public CharacteristicWatcherCCCD(ClientCharacteristicConfiguration ccc)
        {
            CCC = ccc;
        }
        /// <summary>
        /// Stores the characteristic and callback and returns an already completed success without
        /// touching the device. Watch and the notification handler both dereference
        /// NotificationChar, so Create must be called before them.
        /// </summary>
        public Task<AccessResult> Create(IBLECharacteristic characteristic, Func<ReadResult,string> badReadMsg)
        {
            NotificationChar = characteristic;
            this.badReadMsg = badReadMsg;
            return Task.FromResult<AccessResult>(
                new AccessResult(
                    AccessStatus.Success,
                    null,
                    null)
                );
        }

        // This handles event firing from the characteristic, then does 
        // reads of the characteristics, then signals that the values have been read.
        private async void handleCharDataUpdated(Object sender, EventArgsWrapper<ICharacteristicData> e)
        {
            // async void keeps the event handler signature, so exceptions thrown by the awaited
            // task are passed to OnExceptionMessage here instead of escaping the handler.
            try
            {
                await HandleCharDataUpdatedAsync(e);
            }
            catch (Exception ex)
            {
                notifyDbgError(ex);
            }
        }

        /// <summary>
        /// Each run gets a fresh Guid so that the debug messages of overlapping notifications can
        /// be told apart.
        /// </summary>
        private async Task HandleCharDataUpdatedAsync(EventArgsWrapper<ICharacteristicData> e)
        {
            var debugGuid = Guid.NewGuid();
            notifyDbgMsg($"{debugGuid}: Watcher notified");
            // Enter critical section.
            notifyDbgMsg($"{debugGuid}: Entering Critical Section");
            // Waits here while a notification on this or any other instance is still being
            // handled.
            using (await _readCharsLock.LockAsync())
            {
                notifyDbgMsg($"{debugGuid}: Critical Section Entered");
                try
                {
                    await ReadChars(e);
                    if (WaitForReadNotification)
                    {
                        notifyDbgMsg($"{debugGuid}: Waiting for read notification.");
                        // The source and counter are prepared before the handlers run, so a
                        // NotifyRead call made from inside a handler finds them ready.
                        _waitForReadSource = new TaskCompletionSource<bool>();
                        // Two subscribed handlers give a counter of 2. With no subscribers the
                        // null list falls back to 0 through the ?? operator.
                        _waitForReadCounter = OnValuesRead?.GetInvocationList().Length ?? 0;
                        if (_waitForReadCounter == 0)
                        {
                            // With no handlers nothing would call NotifyRead, so the task
                            // completes at once and the await below returns immediately.
                            _waitForReadSource.SetResult(true);
                        }
                    }
                    // The handlers run synchronously here and receive the same objects that
                    // ReadChars has just filled.
                    OnValuesRead?.Invoke(this, _watchedChars.WrapReadResults());

                    // If we are waiting for notification, wait for all values to be read.
                    if (WaitForReadNotification)
                    {
                        // Holding the lock until the counter reaches zero stops the next
                        // notification from overwriting buffers that handlers are still using.
                        await _waitForReadSource.Task;
                        notifyDbgMsg($"{debugGuid}: All read.");
                    }
                    // Leave critical section.
                    notifyDbgMsg($"{debugGuid}: Leaving critical section.");
                }
                finally
                {
                    notifyDbgMsg($"{debugGuid}: Critical section left.");
                }
            }
        }

        /// <summary>
        /// Counts down one call at a time and completes the wait once the count reaches zero or
        /// below. For example, with three handlers the third call releases the waiting
        /// notification.
        /// </summary>
        public void NotifyRead()
        {
            lock (this)
            {
                _waitForReadCounter--;
                if (_waitForReadCounter <= 0)
                {
                    _waitForReadSource.SetResult(true);
                }
            }
        }
        private void notifyDbgMsg(String msg)
        {
            OnDebugMessage?.Invoke(this, new EventArgsWrapper<String>(msg));
        }

        /// <summary>
        /// Reads the characteristics strictly one after another, stamping each one with the current
        /// time before its read.
        /// </summary>
        private async Task ReadChars(EventArgsWrapper<ICharacteristicData> e)
        {
            foreach (var c in _watchedChars)
            {
                try
                {
                    c.TimeUpdated = DateTime.Now;
                    AccessResult<IBuffer> r;
                    // Matching by handle gives the notifying characteristic the payload that
                    // arrived with the event, instead of a second read.
                    if (c.Characteristic.Handle == NotificationChar.Handle)
                    {
                        r = AccessResult<IBuffer>.Success(e.Args.BufferVal);
                    }
                    else
                    {
                        r = await c.Characteristic.ReadAsync();
                    }
                    c.BufferVal = r.Result;
                }
                catch (Exception ex)
                {
                    // An exception becomes a readable text buffer, so the remaining
                    // characteristics are still read and handlers see the error message.
                    c.BufferVal = ValviTra.Utility.BufferUtility.GetBuffer(
                                  $"Error occurred while reading from char {c.Characteristic.Handle}. Error msg: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Starts all reads at once and waits for them together; read failures inside continuations
        /// go to OnExceptionMessage rather than into the buffer.
        /// </summary>
        private async Task ReadCharsParallel(EventArgsWrapper<ICharacteristicData> e)
        {
            // Each characteristic gets one continuation, and the method completes when all of them
            // have finished.
            List<Task> readTasks = new List<Task>();
            foreach (var c in _watchedChars)
            {
                try
                {
                    c.TimeUpdated = DateTime.Now;
                    Task<AccessResult<IBuffer>> r;
                    if (c.Characteristic.Handle == NotificationChar.Handle)
                    {
                        r = Task.FromResult(AccessResult<IBuffer>.Success(e.Args.BufferVal));
                    }
                    else
                    {
                        r = c.Characteristic.ReadAsync();
                    }
                    // If the read failed, tsk.Result throws here. The exception goes to
                    // OnExceptionMessage and the characteristic's buffer keeps its earlier value.
                    Task t = r.ContinueWith(tsk => 
                    {
                        try
                        {
                            c.BufferVal = tsk.Result.Result;
                        }
                        catch (Exception ex)
                        {
                            notifyDbgError(ex);
                        }
                    });
                    readTasks.Add(t);
                }
                catch (Exception ex)
                {
                    c.BufferVal = ValviTra.Utility.BufferUtility.GetBuffer(
                                  $"Error occurred while reading from char {c.Characteristic.Handle}. Error msg: {ex.Message}");
                }
            }
            await Task.WhenAll(readTasks);
        }
        private void notifyDbgError(Exception err)
        {
            OnExceptionMessage?.Invoke(this, new EventArgsWrapper<Exception>(err));
        }
        private int _waitForReadCounter = 0;
        private TaskCompletionSource<bool> _waitForReadSource;
        /// <summary>
        /// When this is false, the lock is released as soon as the handlers return.
        /// </summary>
        public bool WaitForReadNotification { get; set; }

        public event EventHandler<EventArgsWrapper<IEnumerable<ICharacteristicData>>> OnValuesRead;
        public event EventHandler<EventArgsWrapper<String>> OnDebugMessage;
        public event EventHandler<EventArgsWrapper<Exception>> OnExceptionMessage;
        private bool _isWatching=false;
        public bool IsWatching { get { return _isWatching; } }
        private readonly CriticalResource<IUnsubscribableAsync> 
            _watchUnsubscribableLock = new CriticalResource<IUnsubscribableAsync>();
        /// <summary>
        /// This is a no-op when there is no subscription. It shares a lock with Watch, so the two
        /// cannot interleave.
        /// </summary>
        public async Task StopWatching()
        {
            using (await _watchUnsubscribableLock.LockAsync())
            { 
                if (_watchUnsubscribableLock.Resource != null)
                {
                    await _watchUnsubscribableLock.Resource.UnsubscribeAsync();
                    _watchUnsubscribableLock.Resource=null;
                    _isWatching = false;
                }
            }
        }
        /// <summary>
        /// Returns the failing configuration result without subscribing. If anything throws, the
        /// exception is wrapped in a Failure result that names the notifying handle.
        /// </summary>
        public async Task<AccessResult> Watch(IEnumerable<ICharacteristicData> characteristics)
        {
            List<ICharacteristicData> chars = new List<ICharacteristicData>(characteristics);
            // The copied list is kept, so every notification reads into and reports the same
            // objects, whatever kind of sequence the caller passed.
            _watchedChars = chars;
            try
            {
                // The configuration is written before subscribing, so the device is set to send
                // notifications first; if that write fails, nothing is subscribed.
                var result = await NotificationChar.SetClientCharacteristicConfigurationAsync(CCC);
                if (result.Status != AccessStatus.Success)
                    return result;
                using (await _watchUnsubscribableLock.LockAsync())
                {
                    // A second Watch replaces the earlier subscription instead of adding to it.
                    if (_watchUnsubscribableLock.Resource != null)
                        await _watchUnsubscribableLock.Resource.UnsubscribeAsync();
                    // The returned handle is kept so that StopWatching, or a later Watch, can
                    // remove this exact handler.
                    _watchUnsubscribableLock.Resource = NotificationChar.RequestNotification(
                        this.handleCharDataUpdated);
                }
                _isWatching = true;
                return result;
            }
            catch (Exception ex)
            {
                return new AccessResult(AccessStatus.Failure,
                    $"Error occurred while watching sessionChar {NotificationChar.Handle}", ex);
            }
        }

        /// <summary>
        /// Completes after a no-op task and neither unsubscribes nor clears state; StopWatching
        /// does that.
        /// </summary>
        public async Task CleanupAsync()
        {
            await Task.Run(() => { return; });
        }

        /// <summary>
        /// Pairs a read outcome with the characteristic it came from. It is the input type of the
        /// badReadMsg callback given to Create.
        /// </summary>
        public class ReadResult
        {
            protected internal ReadResult(AccessResult<IBuffer> accessResult, IBLECharacteristic characteristic)
            {
                AccessResult = accessResult;
                Characteristic = characteristic;
            }
            public AccessResult<IBuffer> AccessResult { get; }
            public IBLECharacteristic Characteristic { get; }
        }

    }
}
