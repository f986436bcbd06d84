/*
 * Declares the asynchronous operations of a controller for a BLE device: discovering and
 * connecting, setup and reset, capture mode and client readiness, and clearing or publishing
 * measurement data by patient id. Each returns an AccessResult, and three take a
 * CancellationToken.
 */
using ConnectCommon.BLE;
using ValviTra.Event;
using RockyCommon.Configuration;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace SyveRio.Model
{
    public interface IRockyContextController
    {
        Task<AccessResult> ClearMeasurementDataAsync();
        Task<AccessResult> PublishAsync(string patientId);
        Task<AccessResult> SetClientReadinessAsync(bool readiness);
        Task<AccessResult> SetCaptureModeAsync(CaptureMode captureMode);
        Task<AccessResult> SetupAsync(string deviceName, int requestTimeout, CancellationToken cancellationToken);
        Task<AccessResult> ResetDeviceAsync();
        /// <summary>
        /// Each BLEDeviceInfo passed to the handler is the type that ConnectDeviceAsync accepts.
        /// </summary>
        Task<AccessResult> BeginDiscoverAsync(Action<BLEDeviceInfo> deviceDetectedHandler, CancellationToken cancellationToken);
        Task<AccessResult> ConnectDeviceAsync(BLEDeviceInfo device, int requestTimeout, CancellationToken cancellationToken);
    }
}
