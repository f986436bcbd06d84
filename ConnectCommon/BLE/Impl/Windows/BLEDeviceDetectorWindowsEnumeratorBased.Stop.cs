using System.Threading.Tasks;
using ValviTra.Debug;

namespace ConnectCommon.BLE.Impl.Windows
{
    internal partial class BLEDeviceDetectorWindowsEnumeratorBased
    {
        /// <summary>
        /// Must run under _locker. Stops the watcher, waits until it reports Stopped, then detaches
        /// the handlers that StartDeviceWatcher attached; does nothing when it is not started.
        /// </summary>
        private async Task StopDeviceWatcher()
        {
            if (_deviceWatcher == null || !_deviceWatcherStarted)
            {
                return;
            }

            LogUtility.LogDebug(log, "Stopping device watcher.", nameof(StopDeviceWatcher));
            _deviceWatcherStarted = false;
            _deviceWatcherStoppedTcs = new TaskCompletionSource<object>();
            _deviceWatcher.Stop();
            await _deviceWatcherStoppedTcs.Task.ConfigureAwait(false);

            _deviceWatcher.EnumerationCompleted -= _deviceWatcher_EnumerationCompleted;
            _deviceWatcher.Added -= _deviceWatcher_Added;
            _deviceWatcher.Updated -= _deviceWatcher_Updated;
            _deviceWatcher.Removed -= _deviceWatcher_Removed;
            _deviceWatcher.Stopped -= _deviceWatcher_Stopped;
        }
    }
}
