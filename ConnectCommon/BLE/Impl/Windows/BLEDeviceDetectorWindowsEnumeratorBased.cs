/*
 * Discovers connectable BLE devices on Windows through a DeviceWatcher and reports each one to
 * subscribed handlers. SetupAsync must run first, because it creates the watcher that every other
 * method uses. Detect subscribes a handler, and the first subscriber starts the watcher. Added and
 * Updated notifications both go through AddDevice, which checks the started flag under the async
 * lock and raises OnDeviceDetected for named, connectable devices. When an enumeration pass
 * completes, the watcher is stopped and started again; removing the last subscriber, or calling
 * CleanupAsync, stops it.
 */
using ConnectCommon.BLE.Interface;
using Newtonsoft.Json;
using ValviTra.Class;
using ValviTra.Control;
using ValviTra.Debug;
using ValviTra.Event;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using log4net;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace ConnectCommon.BLE.Impl.Windows
{
    internal partial class BLEDeviceDetectorWindowsEnumeratorBased : IBLEDeviceDetector, ICleanupAsync
    {
        // Additional properties we would like about the device.
        // Property strings are documented here https://msdn.microsoft.com/en-us/library/windows/desktop/ff521659(v=vs.85).aspx
        static string[] RequestedProperties = { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected", "System.Devices.Aep.Bluetooth.Le.IsConnectable"};
        private static readonly ILog log = LogManager.GetLogger(typeof(BLEDeviceDetectorWindowsEnumeratorBased));

        /// <summary>
        /// The asynchronous Bluetooth LE Device Watcher that is used to discover devices.
        /// </summary>
        DeviceWatcher _deviceWatcher = null;
        /// <summary>
        /// Set by StartDeviceWatcher and read under _locker by AddDevice and the
        /// enumeration-completed handler; device notifications that arrive while it is false are
        /// dropped.
        /// </summary>
        bool _deviceWatcherStarted = false;
        /// <summary>
        /// Completed by the Stopped handler once the watcher reports that it has stopped.
        /// </summary>
        TaskCompletionSource<object> _deviceWatcherStoppedTcs;

        /// <summary>
        /// Async lock that serializes subscribing, unsubscribing, cleanup, the restart after
        /// enumeration and reads of the started flag.
        /// </summary>
        private AsyncLocker _locker = new AsyncLocker();

        /// <summary>
        /// Constructor for the Bluetooth LE Device Watcher.
        /// </summary>
        public BLEDeviceDetectorWindowsEnumeratorBased()
        {
            _deviceWatcher = null;
        }

        /// <summary>
        /// Passes no update args, so the device's own properties decide whether it is connectable.
        /// </summary>
        private void _deviceWatcher_Added(DeviceWatcher sender, DeviceInformation devInfo)
        {
            AddDevice(devInfo);
        }

        static private bool IsConnectable(DeviceInformation deviceInformation)
        {
            // If no device name, don't show item.  Most of the devices 
            // without a name are beacons which nobody wants to see.
            if (string.IsNullOrEmpty(deviceInformation.Name))
            {
                return false;
            }

            return IsConnectable(deviceInformation.Properties);
        }

        /// <summary>
        /// True only when the IsConnectable property is present and equals true; a missing key or a
        /// null value both give false.
        /// </summary>
        static private bool IsConnectable(IReadOnlyDictionary<string, object> properties)
        {
            if (properties.ContainsKey("System.Devices.Aep.Bluetooth.Le.IsConnectable"))
            {
                return
                    (bool?)properties["System.Devices.Aep.Bluetooth.Le.IsConnectable"] ==
                    true;
            }

            return false;
        }

        /// <summary>
        /// The lock is held only while the started flag is read and is released before the event is
        /// raised, so handlers run without holding it.
        /// </summary>
        private async void AddDevice(DeviceInformation devInfo, DeviceInformationUpdate args = null)
        {
            bool started;
            using (await _locker.LockAsync().ConfigureAwait(false))
            {
                started = _deviceWatcherStarted;
            }

            if (started && IsConnectable(devInfo, args))
            {
                LogUtility.LogDebug(log, devInfo.Name, nameof(AddDevice));

                // The address is left empty; only the name and id come from the watcher's
                // information.
                var device = new BLEDeviceInfo
                {
                    DeviceName = devInfo.Name,
                    DeviceId = devInfo.Id,
                    BLEAddress = "",
                };

                // The null-conditional call covers the case where there are no subscribers, in
                // which the event is null.
                OnDeviceDetected?.Invoke(this, new EventArgsWrapper<BLEDeviceInfo>(device));
            }
        }

        /// <summary>
        /// When an update is given, its properties decide the result, because they carry the
        /// changed values. For example, an update saying IsConnectable is false returns false even
        /// if the looked-up device information said true.
        /// </summary>
        private bool IsConnectable(DeviceInformation devInfo, DeviceInformationUpdate args = null)
        {
            // If no device name, don't show item.  Most of the devices 
            // without a name are beacons which nobody wants to see.
            if (string.IsNullOrEmpty(devInfo.Name))
            {
                return false;
            }

            if (args == null)
            {
                return IsConnectable(devInfo.Properties);
            }
            else
            {
                return IsConnectable(args.Properties);
            }
        }

        /// <summary>
        /// Writes each property pair as JSON to the debug log; if serializing any pair throws, a
        /// single message naming the device is logged instead.
        /// </summary>
        private static void LogProperties(DeviceInformation devInfo, DeviceInformationUpdate args = null)
        {
            try
            {

                if (args != null)
                {
                    LogUtility.LogDebug(log, $"{devInfo.Id} {devInfo.Name} updated.", nameof(LogProperties));
                    foreach (var kv in args.Properties)
                    {
                        string s = JsonConvert.SerializeObject(kv);
                        LogUtility.LogDebug(log, s ?? "", nameof(LogProperties));
                    }
                }
                else
                {
                    LogUtility.LogDebug(log, $"{devInfo.Id} {devInfo.Name} detected.", nameof(LogProperties));
                    foreach (var kv in devInfo.Properties)
                    {
                        string s = JsonConvert.SerializeObject(kv);
                        LogUtility.LogDebug(log, s ?? "", nameof(LogProperties));
                    }
                }
            }
            catch (Exception)
            {
                LogUtility.LogDebug(log, $"Could not serialize properties of {devInfo.Name}", nameof(LogProperties));
            }
        }

        /// <summary>
        /// Updates carry only an id and the changed properties, so the full device information is
        /// looked up first. Because this handler is async void, the catch keeps a lookup failure
        /// from escaping.
        /// </summary>
        private async void _deviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            try
            {
                var devInfo = await DeviceInformation.CreateFromIdAsync(args.Id);
                AddDevice(devInfo, args);
            }
            catch (Exception e)
            {
                // The device went away before it could be looked up; it is not reported.
                log.Error(e);
            }
        }

        /// <summary>
        /// Removals are ignored and produce no notification for subscribers.
        /// </summary>
        private void _deviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
        }

        /// <summary>
        /// If the watcher is marked started, it is stopped and started again while the lock is
        /// held, so a new enumeration pass reports devices again. If it is not marked started,
        /// nothing happens.
        /// </summary>
        private async void _deviceWatcher_EnumerationCompleted(DeviceWatcher sender, object args)
        {
            using (await _locker.LockAsync())
            {
                if (_deviceWatcherStarted)
                {
                    LogUtility
                        .LogDebug(
                            log,
                            $"Enumeration completed.  Restarting watcher.",
                            nameof(_deviceWatcher_EnumerationCompleted)
                        );

                    await StopDeviceWatcher();
                    StartDeviceWatcher();
                }
            }
        }

        /// <summary>
        /// Stops the watcher under the lock but leaves the subscribed handlers in place.
        /// </summary>
        public async Task CleanupAsync()
        {
            LogUtility.LogDebug(log, "Cleaning device detector.", nameof(CleanupAsync));
            LogUtility.LogDebug(log, "Entering critical section.", nameof(CleanupAsync));

            using (await _locker.LockAsync())
            {
                await StopDeviceWatcher();
            }

            LogUtility.LogDebug(log, "Leaving critical section.", nameof(CleanupAsync));
        }

        private void _deviceWatcher_Stopped(DeviceWatcher sender, object args)
        {
            LogUtility.LogDebug(log, "device watcher stopped.", nameof(_deviceWatcher_Stopped));
            _deviceWatcherStoppedTcs.SetResult(true);
        }

        /// <summary>
        /// Only creates the watcher without starting it. The selector limits it to devices not
        /// currently connected, and it requests the three listed properties. Any exception becomes
        /// a Failure result that carries it.
        /// </summary>
        public async Task<AccessResult> SetupAsync(System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                _deviceWatcher = DeviceInformation.CreateWatcher(
                        BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Disconnected),
                        RequestedProperties,
                        DeviceInformationKind.AssociationEndpoint);

                return await Task.FromResult(new AccessResult(AccessStatus.Success, null, null)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                log.Error(e);
                return new AccessResult(AccessStatus.Failure, null, e);
            }
        }

        /// <summary>
        /// Private, so outside code can reach it only through Detect.
        /// </summary>
        private event EventHandler<EventArgsWrapper<BLEDeviceInfo>> OnDeviceDetected;
        /// <summary>
        /// The returned object's unsubscribe action removes this same handler, which may stop the
        /// watcher if it was the last one.
        /// </summary>
        public async Task<IUnsubscribableAsync> Detect(
            EventHandler<EventArgsWrapper<BLEDeviceInfo>> deviceDetectedHandler)
        {
            LogUtility.LogDebug(log, "Detecting devices", nameof(Detect));
            await Subscribe(deviceDetectedHandler);
            return new ActionBasedUnsubscribableAsync(async () => { await Unsubscribe(deviceDetectedHandler); });
        }

        readonly List<EventHandler<EventArgsWrapper<BLEDeviceInfo>>> deviceDetectedHandlers = new List<EventHandler<EventArgsWrapper<BLEDeviceInfo>>>();
        /// <summary>
        /// Unsubscribe from notification for devices detected and stops the device watcher (if there are no other 
        /// subscribers to the event).
        /// </summary>
        private async Task Unsubscribe(EventHandler<EventArgsWrapper<BLEDeviceInfo>> deviceDetectedHandler)
        {
            LogUtility.LogDebug(log, "Entering critical section.", nameof(Unsubscribe));

            using (await _locker.LockAsync())
            {
                // Removing a handler that is not subscribed leaves the event unchanged.
                OnDeviceDetected -= deviceDetectedHandler;

                // If there are no subscribers, stop the device watcher to save processor time when it's not
                // being used and will not be used for a while.
                if (OnDeviceDetected == null || OnDeviceDetected.GetInvocationList().Length == 0)
                {
                    // Runs only when no handlers remain.
                    await StopDeviceWatcher();
                }
            }

            LogUtility.LogDebug(log, "Leaving critical section.", nameof(Unsubscribe));
        }

        /// <summary>
        /// Subscribe the caller to be notified when a device is detected and starts the device watcher (if not already started).
        /// </summary>
        private async Task Subscribe(EventHandler<EventArgsWrapper<BLEDeviceInfo>> deviceDetectedHandler)
        {
            LogUtility.LogDebug(log, "Entering critical section.", nameof(Subscribe));

            using (await _locker.LockAsync())
            {
                // Computed before the handler is added, since after += the list is never empty.
                // The first Detect sees null and gives true, starting the watcher; a second sees a
                // length of 1 and gives false.
                var shouldStart = OnDeviceDetected == null || OnDeviceDetected.GetInvocationList().Length == 0;

                LogUtility.LogDebug(log, $"{nameof(shouldStart)}: {shouldStart}", nameof(Subscribe));
                OnDeviceDetected += deviceDetectedHandler;

                if (shouldStart)
                {
                    StartDeviceWatcher();
                }
            }

            LogUtility.LogDebug(log, "Leaving critical section.", nameof(Subscribe));
        }


        /// <summary>
        /// Callers hold _locker, so the flag is set without further locking. Added notifications
        /// raised during Start wait for that lock in AddDevice until the caller releases it, and so
        /// they see the flag as true.
        /// </summary>
        private void StartDeviceWatcher()
        {
            LogUtility.LogDebug(log, "Starting device watcher.", nameof(StartDeviceWatcher));

            _deviceWatcher.EnumerationCompleted += _deviceWatcher_EnumerationCompleted;

            _deviceWatcher.Added += _deviceWatcher_Added;
            _deviceWatcher.Updated += _deviceWatcher_Updated;
            _deviceWatcher.Removed += _deviceWatcher_Removed;
            _deviceWatcher.Stopped += _deviceWatcher_Stopped;

            // Start the watcher
            _deviceWatcher.Start();

            _deviceWatcherStarted = true;
        }
    }
}
