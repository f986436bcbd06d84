/*
 * Polls a list of characteristic data objects on a timer instead of relying on notifications.
 * Watch starts a loop that reads each characteristic in turn and stores either its buffer or error
 * text. The loop then raises OnValuesRead and waits Period ticks before repeating. Cancelling the
 * shared token source stops the loop between reads or during the wait. StopWatching and
 * CleanupAsync both stop the loop through that token source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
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
    public class CharacteristicWatcherPolling : ICharacteristicWatcher,
                                                ValviTra.Debug.IDebugMessage, ICleanupAsync
    {
        private IEnumerable<ICharacteristicData> characteristics;
        private CancellationTokenSource cts;
        private CancellationToken ct;
        private Task watchTask;
        private Func<ReadResult, string> badReadMsg;

        public event EventHandler<EventArgsWrapper<IEnumerable<ICharacteristicData>>> OnValuesRead;
        public event EventHandler<EventArgsWrapper<String>> OnDebugMessage;
        public event EventHandler<EventArgsWrapper<Exception>> OnExceptionMessage;
        public uint Period { get; set; }

        /// <summary>
        /// Period is in ticks of 100 ns, so the default of 100000000 gives 10 seconds between
        /// cycles.
        /// </summary>
        public CharacteristicWatcherPolling(uint period = 100000000)
        {
            Period = period;
            // A read that returns a non-success status is stored as this text, for example "READ
            // ERROR: " followed by the reason.
            badReadMsg = r => $"READ ERROR: {r.AccessResult.Reason}";
        }

        /// <summary>
        /// Cancels the token without waiting for the loop to end. The fields are cleared in a
        /// continuation that runs after the loop finishes.
        /// </summary>
        public async Task StopWatching()
        {
            await Task.Run(() =>
            {
                if (IsWatching)
                {
                    cts.Cancel();
                    watchTask.ContinueWith(a =>
                    {
                        watchTask = null;
                        cts = null;
                    });
                }
            });
        }

        public async Task<AccessResult> Watch(IEnumerable<ICharacteristicData> characteristics)
        {
            return await Task.Run(() =>
            {
                // The sequence is kept as given and is enumerated again on every cycle.
                this.characteristics = characteristics;
                cts = new CancellationTokenSource();
                ct = cts.Token;
                // WatchCharsAsync runs until its first await and then returns its pending task,
                // which is kept for IsWatching and cleanup.
                watchTask = WatchCharsAsync(Period);
                return new AccessResult(AccessStatus.Success, null, null);
            });
        }
        /// <summary>
        /// A pending async method reports WaitingForActivation, so this stays true between cycles.
        /// It turns false once the loop ends as cancelled or faulted.
        /// </summary>
        public bool IsWatching { get { return cts != null && (watchTask.Status == TaskStatus.Running || watchTask.Status == TaskStatus.WaitingForActivation); } }
        public string Name { get; set; }
        private async Task WatchCharsAsync(UInt32 period)
        {
            while (!ct.IsCancellationRequested)
            {
                foreach (var c in characteristics)
                {
                    try
                    {
                        // Checking between reads lets a stop take effect without finishing the
                        // rest of the cycle.
                        if (ct.IsCancellationRequested)
                        {
                            break;
                        }
                        var result = await c.Characteristic.ReadAsync();
                        if (result.Status == AccessStatus.Success)
                        {
                            c.BufferVal = result.Result;
                        }
                        else
                        {
                            c.BufferVal = ValviTra.Utility.BufferUtility.GetBuffer(
                                          badReadMsg(new ReadResult(result, c.Characteristic)));
                        }
                    }
                    catch (Exception ex)
                    {
                        c.BufferVal = ValviTra.Utility.BufferUtility.GetBuffer("ERROR: " + ex.Message);
                    }
                }
                // A cycle interrupted by cancellation is not reported, so handlers never see a
                // partly refreshed set.
                if (!ct.IsCancellationRequested)
                {
                    OnValuesRead?.Invoke(this, characteristics.WrapReadResults());
                }
                // Cancellation during the delay throws and ends the loop. ConfigureAwait(false)
                // means later cycles and their OnValuesRead handlers may run on a thread-pool
                // thread.
                await Task.Delay(TimeSpan.FromTicks(period), ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Cancels a running loop, waits for it to finish, then drops the task reference.
        /// </summary>
        public async Task CleanupAsync()
        {
            if (watchTask != null)
            {
                if (watchTask.Status == TaskStatus.Running || watchTask.Status == TaskStatus.WaitingForActivation)
                {
                    cts.Cancel();
                }
                // A loop cancelled during its delay ends as cancelled, which is how watching
                // stops, so that cancellation is not passed on to the caller.
                try
                {
                    await watchTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                watchTask = null;
            }

        }

        /// <summary>
        /// Pairs a failed read with its characteristic so that badReadMsg can format the error
        /// text.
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
