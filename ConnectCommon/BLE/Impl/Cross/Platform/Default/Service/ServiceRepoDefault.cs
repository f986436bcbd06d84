/*
 * Holds the services a device reports. SetupAsync asks the device to detect services, copies them
 * in only on success and returns the detection result unchanged. CleanupAsync disposes each
 * service and empties the list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ConnectCommon.BLE.Interface;
using ConnectCommon.BLE.Interface.Service;
using ValviTra.Event;

namespace ConnectCommon.BLE.Impl.Cross.Platform.Default.Service
{
    public class ServiceRepoDefault :IServiceRepo
    {
        private readonly List<IBLEService> _services = new List<IBLEService>();
        public IReadOnlyList<IBLEService> Services => _services;

        public async Task CleanupAsync()
        {
            await Task.Run(() =>
            {
                foreach (var svc in _services)
                {
                    svc.Dispose();
                }
                _services.Clear();
            });
        }

        public async Task<AccessResult> SetupAsync(IBLEDevice device, CancellationToken cancellationToken)
        {
            // Cleared before detection, so a failed detection leaves the list empty rather than
            // holding services from an earlier setup.
            _services.Clear();
            var serviceDetectionResult = await device.DetectServicesAsync().ConfigureAwait(false);

            if (serviceDetectionResult.Status == AccessStatus.Success)
            {
                foreach (var svc in serviceDetectionResult.Result)
                    _services.Add(svc);
            }

            return serviceDetectionResult;
        }
    }
}
