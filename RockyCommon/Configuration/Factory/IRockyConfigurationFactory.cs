using ConnectCommon.Capture.Interface;
using RockyCommon.Control;
using RockyCommon.Data.Bridge;
using RockyCommon.Data.Publish;


namespace RockyCommon.Configuration.Factory
{
    /// <summary>
    /// Provides a configuration factory for Rocky.
    /// </summary>
    public interface IRockyConfigurationFactory
    {

        /// <summary>
        /// Gives a new <c>CaptureContext</c> instance only if no other instance exists.
        /// </summary>
        /// <returns>Returns a new <c>CaptureContext</c> instance only if no other instance exists.</returns>
        ICaptureContext GiveCaptureContext();

        /// <summary>
        /// Gives a new <c>RockyControlContext</c> instance.
        /// </summary>
        /// <returns>Returns a new <c>RockyControlContext</c> instance.</returns>
        IRockyControlContext GiveControlContext();

        /// <summary>
        /// Gives a new <c>RockyBridge</c> instance.
        /// </summary>
        /// <returns>Returns a new <c>RockyBridge</c> instance.</returns>
        IRockyBridge GiveRockyBridge();

        /// <summary>
        /// Gives a new <c>RockySequenceContext</c> instance.
        /// </summary>
        /// <returns>Returns a new <c>RockySequenceContext</c> instance.</returns>
        IRockySequenceContext GiveRockySequenceContext();

        /// <summary>
        /// Gives a new <c>RockyPublish</c> instance.
        /// </summary>
        /// <returns>Returns a new <c>RockyPublish</c> instance.</returns>
        IRockyPublish GiveRockyPublish();

    }

}
