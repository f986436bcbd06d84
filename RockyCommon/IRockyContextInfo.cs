using ConnectCommon.BLE.Interface;
using ConnectCommon.BLE.Interface.Device.Context;
using ConnectCommon.Capture.Interface;
using ConnectCommon.Comm;
using ValviTra.Event;
using ValviTra.Stateful.Interface;
using RockyCommon.Data.Bridge;
using RockyCommon.Data.Publish;
using Windows.Storage.Streams;

namespace RockyCommon
{

    /// <summary>
    /// Provides asynchronous information for the Rocky Context.
    /// </summary>
    public interface IRockyContextInfo : IRockyContextInfoStates
    {

        /*
            * Properties
            */

        /// <summary>
        /// Gets the state tracker.
        /// </summary>
        IStateTracker StateTracker { get; }

        /// <summary>
        /// Gets the device name.
        /// </summary>
        string DeviceName { get; }

        /// <summary>
        /// Gets the device context information.
        /// </summary>
        IBLEDeviceContextInfo DeviceContextInfo { get; }

        /// <summary>
        /// Gets the Rocky Bridge information.
        /// </summary>
        IRockyBridgeInfo RockyBridgeInfo { get; }

        /// <summary>
        /// Gets the capture context.
        /// </summary>
        ICaptureContext CaptureContext { get; }

        /// <summary>
        /// Gets the publish context.
        /// </summary>
        IRockyPublish PublishContext { get; }

        /// <summary>
        /// Gets the sequence context information.
        /// </summary>
        IRockySequenceContextInfo SequenceContextInfo { get; }

        /// <summary>
        /// Gets the sequence context properties.
        /// </summary>
        IRockySequenceContextProperties SequenceContextProperties { get; }

        /// <summary>
        /// Gets the battery indicator.
        /// </summary>
        IIndicator<IBuffer> BatteryInformationIndicator { get; }

        /// <summary>
        /// Gets the model number indicator
        /// </summary>
        IIndicator<IBuffer> ModelNumberIndicator { get; }

        /*
            * Asynchronous Events
            */

        /// <summary>
        /// Occurs upon a successful pair.
        /// </summary>
        event AsyncDelegate<IRockyContext, IDevicePairResult>.AsyncHandler OnPairResult;

    }

}
