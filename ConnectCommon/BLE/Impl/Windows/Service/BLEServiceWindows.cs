/*
 * Wraps one GATT service of a BLE device and keeps a cache of its characteristics, keyed by
 * attribute handle. RefreshCharacteristicsAsync reloads that cache from the device through
 * refreshGattChars. The getters either read the cache directly or, when useCached is false,
 * refresh it first, then filter it by AccessInfo flags. Device and exception failures come back as
 * Failure results, except in GetCharacteristicAsync, which throws when a handle is not in the
 * cache. The cache stays null until a refresh succeeds, so cached reads need an earlier successful
 * refresh, and Dispose empties the cache and releases the GATT service.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ConnectCommon.BLE.Interface.Service;
using ConnectCommon.BLE.Interface.Characteristic;
using ConnectCommon.BLE.Impl.Windows.Characteristic;
using System.Threading.Tasks;
using ValviTra.Event;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth;

namespace ConnectCommon.BLE.Impl.Windows.Service
{
    public class BLEServiceWindows : IBLEService
    {
        const GattCharacteristicProperties ALL = (GattCharacteristicProperties)0xFFFFFFFF;

        readonly BluetoothLEDevice bluetoothLEDevice;
        /// <summary>
        /// Set to null by Dispose, so later calls that use it are only valid before disposal.
        /// </summary>
        GattDeviceService gattService;

        /// <summary>
        /// Replaced as a whole on each successful refresh and also used as the lock object by
        /// readers.
        /// </summary>
        Dictionary<ushort, IBLECharacteristic> bleCharDict;

        public BLEServiceWindows(BluetoothLEDevice bluetoothLEDevice, GattDeviceService gattService) 
        {
            this.gattService = gattService;
            this.bluetoothLEDevice = bluetoothLEDevice;
        }

        /// <summary>
        /// Reloads the characteristic cache from the device. Failures and exceptions are returned
        /// as a Failure result rather than thrown, and the previous cache is kept when the call
        /// fails.
        /// </summary>
        public async Task<AccessResult> RefreshCharacteristicsAsync() 
        {
            try
            {
                var charsResult = await gattService.GetCharacteristicsAsync();
                if (charsResult.Status == GattCommunicationStatus.Success)
                {
                    refreshGattChars(charsResult.Characteristics);

                    return new AccessResult(AccessStatus.Success);
                }
                else
                {
                    return new AccessResult(AccessStatus.Failure, $"An error occurred while attempting to enumerate characteristics.  Protocol error: {charsResult.ProtocolError}");
                }
            }
            catch(Exception e)
            {
                return new AccessResult(AccessStatus.Failure, $"An error occurred: {e.Message}", e);
            }
        }

        public void Dispose()
        {
            // Clears the cache, then releases the service. Nulling the field makes a second
            // Dispose call skip the service.
            bleCharDict?.Clear();
            gattService?.Dispose();
            gattService = null;
        }

        /// <summary>
        /// Builds a new dictionary rather than clearing the old one. A duplicate attribute handle
        /// would make Add throw, and the catch in the caller turns that into a Failure.
        /// </summary>
        private void refreshGattChars(IReadOnlyList<GattCharacteristic> gattChars)
        {
            var refreshed = new Dictionary<ushort, IBLECharacteristic>();
            foreach (GattCharacteristic characteristic in gattChars)
            {
                refreshed.Add(characteristic.AttributeHandle, new BLECharacteristicWindows(characteristic));
            }
            // Published only once filled, so a reader sees the old dictionary or the whole new one.
            bleCharDict = refreshed;
        }

        public async Task<AccessResult<ICollection<IBLECharacteristic>>> GetCharacteristicsAsync(bool useCached = true)
        {
            // Passes AccessInfo.ALL so that every cached characteristic with any access flag is
            // returned.
            return await GetCharacteristicsAsync(AccessInfo.ALL, useCached);
        }

        async Task<AccessResult<ICollection<IBLECharacteristic>>> GetCharacteristicsAsync(AccessInfo flags, bool useCached)
        {
            // When the cache is bypassed, a failed refresh is repackaged with a null value,
            // keeping its reason and exception. A successful refresh falls through to read the
            // newly built cache.
            if (!useCached)
            {
                var result = await RefreshCharacteristicsAsync();
                if (result.Status == AccessStatus.Failure)
                {
                    return new AccessResult<ICollection<IBLECharacteristic>>(null, result.Status, result.Reason, result.Err);
                }
            }
            else
            {
                return GetCachedCharacteristics(flags);
            }
            return GetCachedCharacteristics(flags);
        }

        AccessResult<ICollection<IBLECharacteristic>> GetCachedCharacteristics(AccessInfo flags)
        {
            IEnumerable<IBLECharacteristic> list;
            lock (bleCharDict)
            {
                // Keeps a characteristic when its AccessInfo shares at least one bit with flags,
                // so it matches if any one of the requested flags is set.
                list = bleCharDict.Values.Where(v => ((v.AccessInfo & flags) != AccessInfo.NONE));
            }
            // Copies the filtered values into a new List, so the caller's collection is separate
            // from the cache dictionary.
            return AccessResult<ICollection<IBLECharacteristic>>.Success(new List<IBLECharacteristic>(list));
        }

        public async Task<AccessResult<ICollection<IBLECharacteristic>>> GetWritableCharacteristicsAsync(bool useCached = true)
        {
            return await GetCharacteristicsAsync(AccessInfo.WRITABLE, useCached);
        }

        public async Task<AccessResult<ICollection<IBLECharacteristic>>> GetReadableCharacteristicsAsync(bool useCached = true)
        {
            return await GetCharacteristicsAsync(AccessInfo.READABLE, useCached);
        }

        private static string notDetected(ushort charHandle, ushort serviceHandle)
        {
            return $"The characteristic, {charHandle} has not been detected for service {serviceHandle}.";
        }

        public async Task<AccessResult<IReadOnlyList<IBLECharacteristic>>> GetCharacteristicsFromGuidAsync(Guid guid)
        {
            try
            {
                // Asks the device directly on every call, ignoring the cache, and the results are
                // not added to it. ConfigureAwait(false) lets the rest of the method run off the
                // caller's context.
                var charsResult = await gattService.GetCharacteristicsForUuidAsync(guid).AsTask().ConfigureAwait(false);
                if (charsResult.Status == GattCommunicationStatus.Success)
                {
                    List<IBLECharacteristic> list = new List<IBLECharacteristic>();
                    var characteristics = charsResult.Characteristics;
                    foreach (GattCharacteristic characteristic in characteristics)
                    {
                        // Builds fresh wrappers each time, so two calls return different objects
                        // for the same characteristic.
                        list.Add(new BLECharacteristicWindows(characteristic));
                    }
                    return AccessResult<IReadOnlyList<IBLECharacteristic>>.Success(list);
                }
                else
                {
                    // A non-success status reports both the status and the protocol error in the
                    // reason text.
                    return AccessResult<IReadOnlyList<IBLECharacteristic>>.Failure($"Status: {charsResult.Status} Protocol Error: {charsResult.ProtocolError}");
                }

            }
            catch(Exception e)
            {
                // Passes the caught exception with no reason text.
                return AccessResult<IReadOnlyList<IBLECharacteristic>>.Failure(null, e);

            }
        }

        public async Task<AccessResult<IBLECharacteristic>> GetCharacteristicAsync(ushort handle, bool useCached = true)
        {
            IBLECharacteristic characteristic;
            // With useCached false, a failed refresh returns a Failure result before the cache is
            // read, the same way the list getters do.
            if (!useCached)
            {
                AccessResult result = await RefreshCharacteristicsAsync();
                if (result.Status == AccessStatus.Failure)
                {
                    return new AccessResult<IBLECharacteristic>(null, result.Status, result.Reason, result.Err);
                }
            }
            lock (bleCharDict)
            {
                // TryGetValue leaves characteristic null when the handle is absent, which leads to
                // the throws below.
                bleCharDict.TryGetValue(handle, out characteristic);
            }
            if (characteristic != null)
            {
                return AccessResult<IBLECharacteristic>.Success(characteristic);
            }
            // A missing handle is thrown as InvalidOperationException instead of being returned as
            // a Failure. The message includes both the characteristic handle and this service's
            // attribute handle.
            if (useCached)
                throw new InvalidOperationException(notDetected(handle, gattService.AttributeHandle) + "  You might need to refresh service by setting useCached to true.");
            throw new InvalidOperationException(notDetected(handle, gattService.AttributeHandle));
        }
    }
}
