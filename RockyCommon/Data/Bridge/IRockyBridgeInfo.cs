using ValviTra.Event;
using RockyCommon.Data.Measurement;

namespace RockyCommon.Data.Bridge
{

    /// <summary>
    /// Provides asynchronous information for the Rocky Bridge between Rocky and client apps.
    /// </summary>
    public interface IRockyBridgeInfo
    {

        /*
            * Asynchronous Events
            */

        /// <summary>
        /// Occurs upon a measurement result being captured.
        /// </summary>
        event RockyBridgeInfoHandlers.MeasurementResultCapturedHandler OnMeasurementResultCaptured;

        /// <summary>
        /// Occurs upon a final measurement result being captured.
        /// </summary>
        event RockyBridgeInfoHandlers.FinalMeasurementResultCapturedHandler OnFinalMeasurementResultCaptured;

    }

}
