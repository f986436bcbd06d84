/*
 * Polls one BLE characteristic at a given interval and republishes each read through a manual
 * indicator. SetupAsync sets the period, attaches the read handler and starts watching that
 * characteristic. Each batch of reads pushes the first value's buffer into the indicator.
 * ResetAsync stops an active watch so that setup can run again; CleanupAsync detaches the handler
 * and cleans up the watcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using ConnectCommon.BLE.Impl.Cross.Platform;
using ConnectCommon.BLE.Interface.Characteristic;
using ConnectCommon.Comm;

using ValviTra.Class;
using ValviTra.Event;

using Windows.Storage.Streams;

namespace ConnectCommon.BLE
{
    public class WatchedPolledValueContext : ICleanupAsync, IResetAsync
    {
        private readonly IndicatorManual<IBuffer> _indicator;

        public IIndicator<IBuffer> Indicator => _indicator;

        private readonly CharacteristicWatcherPolling _watcher;

        public WatchedPolledValueContext()
        {
            // This period is replaced by pollingInterval in SetupAsync.
            _watcher = new CharacteristicWatcherPolling(100000000u);
            _indicator = new IndicatorManual<IBuffer>();
        }

        public async Task<AccessResult> SetupAsync(
            uint pollingInterval,
            ICharacteristicData characteristicData,
            CancellationToken cancellationToken)
        {
            try
            {
                _watcher.Period = pollingInterval;
                _watcher.OnValuesRead += _watcher_OnValuesRead;
                return await _watcher.Watch(new ICharacteristicData[] { characteristicData });
            }
            catch (Exception e)
            {
                // An exception from setting up or starting the watch becomes a Failure result that
                // carries it.
                return new AccessResult(AccessStatus.Failure, null, e);
            }
        }

        /// <summary>
        /// Empty batches are ignored; only the first entry is used, since just one characteristic
        /// is watched.
        /// </summary>
        private async void _watcher_OnValuesRead(object sender, EventArgsWrapper<IEnumerable<ICharacteristicData>> e)
        {
            if (e.Args.Any())
            {
                await _indicator.UpdateValue(e.Args.First().BufferVal).ConfigureAwait(false);
            }
        }

        public async Task CleanupAsync()
        {
            _watcher.OnValuesRead -= _watcher_OnValuesRead;
            await _watcher.CleanupAsync().ConfigureAwait(false);
        }

        public async Task ResetAsync()
        {
            // The handler is detached whether or not watching started, so the next setup attaches
            // it once.
            _watcher.OnValuesRead -= _watcher_OnValuesRead;
            if (_watcher.IsWatching)
            {
                await _watcher.StopWatching().ConfigureAwait(false);
            }
        }
    }
}
