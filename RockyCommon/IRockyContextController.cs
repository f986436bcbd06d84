using ConnectCommon.BLE;
using ConnectCommon.BLE.Interface;
using ConnectCommon.BLE.Interface.Characteristic;
using ConnectCommon.BLE.Interface.Device;
using ConnectCommon.BLE.Interface.Device.Context;
using ConnectCommon.BLE.Interface.Service;
using ConnectCommon.Capture;
using ConnectCommon.Capture.Interface;
using ConnectCommon.Comm;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ValviTra;
using ValviTra.Event;
using ValviTra.Stateful.Interface;
using RockyCommon.Configuration;
using RockyCommon.Configuration.Factory;
using RockyCommon.Data.Bridge;
using RockyCommon.Data.Measurement;
using RockyCommon.Data.Publish;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Windows.Devices.Bluetooth;
using Windows.Storage.Streams;

namespace RockyCommon
{
    /// <summary>
    /// Provides an asynchronous controller for the Rocky Context.
    /// </summary>
    public interface IRockyContextController
    {

        /*
            * Asynchronous Methods
            */

        Task<AccessResult> ClearMeasurementDataAsync();

        /// <summary>
        /// Commits publish data to destined locations.
        /// </summary>
        /// <param name="patientId">The patient's identification.</param>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> PublishAsync(string patientId);

        /// <summary>
        /// Switches to the given device.
        /// </summary>
        /// <param name="receiveDeviceSelector">The device to select for switching.</param>
        /// <param name="deviceDetectedHandler">The delegate for handling devices that are detected.</param>
        /// <param name="requestTimeout">The request timeout in milliseconds.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> SwitchDeviceAsync(Action<ISelectDevice> receiveDeviceSelector, Action<BLEDeviceInfo> deviceDetectedHandler, int requestTimeout, CancellationToken cancellationToken);

        /// <summary>
        /// Sets the client readiness of the device.
        /// </summary>
        /// <param name="readiness">The client readiness indicator.</param>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> SetClientReadinessAsync(bool readiness);

        /// <summary>
        /// Sets the capture mode for capture context use.
        /// </summary>
        /// <param name="captureMode">The capture mode.</param>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> SetCaptureModeAsync(CaptureMode captureMode);

        /// <summary>
        /// Sets up the capture context once services/characteristics are defined/found.
        /// </summary>
        /// <param name="deviceName">The device name of the Rocky device.</param>
        /// <param name="requestTimeout">The request timeout in milliseconds; -1 waits without limit.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> SetupAsync(string deviceName, int requestTimeout = -1, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reset the device.
        /// </summary>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> ResetDeviceAsync();

        /// <summary>
        /// Attempts to discover Rocky devices asynchronously.
        /// </summary>
        /// <param name="deviceDetectedHandler">The delegate for handling devices that are detected.</param>
        /// <param name="cancel">The cancellation token.</param>
        /// <returns>Returns the processing task result.</returns>
        Task<AccessResult> BeginDiscoverAsync(Action<BLEDeviceInfo> deviceDetectedHandler, CancellationToken cancel);

        /// <summary>
        /// Stops discovering Rocky devices asynchronously.
        /// </summary>
        /// <returns>Returns the processing task result.</returns>
        Task<AccessResult> EndDiscoverAsync();

        /// <summary>
        /// Connects to the given Rocky device.
        /// </summary>
        /// <param name="device">The device to connect to.</param>
        /// <param name="requestTimeout">The request timeout in milliseconds; -1 waits without limit.</param>
        /// <param name="cancel">The cancellation token.</param>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> ConnectDeviceAsync(BLEDeviceInfo device, int requestTimeout = -1, CancellationToken cancel = default);

    }

}
