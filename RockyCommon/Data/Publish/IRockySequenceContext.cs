using ValviTra.Class;
using ValviTra.Event;
using RockyCommon.Data.Measurement;
using System.Threading.Tasks;

namespace RockyCommon.Data.Publish
{
    /// <summary>
    /// Provides asynchronous controls for the Rocky Sequence Context.
    /// </summary>
    public interface IRockySequenceContext : IRockySequenceContextInfo, IRockySequenceContextController, ICleanupAsync, IResetAsync
    {
        new string DeviceName { get; set; }

        new string SerialNumber { get; set; }

        new string FirmwareRevision { get; set; }

        new string SoftwareRevision { get; set; }
    }

    public interface IRockySequenceContextController : IRockySequenceContextProperties
    {

        /*
            * Asynchronous Methods
            */

        /// <summary>
        /// Commits this measurement sequence into the local database.
        /// </summary>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> CommitAsync();

        /// <summary>
        /// Records a final measurement result.
        /// </summary>
        /// <param name="finalMeasurementResult">The final measurement result to record.</param>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> RecordFinalMeasurementAsync(Result finalMeasurementResult);

        /// <summary>
        /// Records a non-final measurement result.
        /// </summary>
        /// <param name="measurementResult">The measurement result to record.</param>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> RecordMeasurementAsync(Measurement.Measurement measurementResult);

        /*
            * Asynchronous Setup Methods
            */

        /// <summary>
        /// Sets up the Rocky Sequence Context.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> SetupAsync(System.Threading.CancellationToken cancellationToken);

    }

    /// <summary>
    /// Provides asynchronous information for the Rocky Sequence Context.
    /// </summary>
    public interface IRockySequenceContextInfo
    {

        /*
            * Properties
            */

        /// <summary>
        /// Gets the universally-unique sequence GUID.
        /// </summary>
        string SequenceGuid { get; }

        /// <summary>
        /// Gets the device name.
        /// </summary>
        string DeviceName { get; }

        /// <summary>
        /// Gets the serial number of the device.
        /// </summary>
        string SerialNumber { get; }

        /// <summary>
        /// Gets the device firmware revision.
        /// </summary>
        string FirmwareRevision { get; }

        /// <summary>
        /// Gets the device software revision.
        /// </summary>
        string SoftwareRevision { get; }

        /// <summary>
        /// Gets the device battery state of charge.
        /// </summary>
        string BatterySoC { get; }

        /// <summary>
        /// Gets the device battery state of health.
        /// </summary>
        string BatterySoH { get; }

        /// <summary>
        /// Gets the patient ID.
        /// </summary>
        string PatientId { get; }

        /*
            * Asynchronous Events
            */

        /// <summary>
        /// Occurs upon publish.
        /// </summary>
        event RockySequenceContextHandlers.SequenceResultHandler OnSequenceCommitted;

        /// <summary>
        /// Occurs upon recording measurement results.
        /// </summary>
        event RockySequenceContextHandlers.MeasurementResultListHandler OnMeasurementResultsRecorded;

        /// <summary>
        /// Occurs upon recording final measurement results.
        /// </summary>
        event RockySequenceContextHandlers.FinalMeasurementResultListHandler OnFinalMeasurementResultsRecorded;

    }

    /// <summary>
    /// Provides a set of write-only properties for use within the Rocky Sequence Context.
    /// </summary>
    public interface IRockySequenceContextProperties
    {

        /*
            * Properties
            */

        /// <summary>
        /// Sets the device name.
        /// </summary>
        string DeviceName { set; }

        /// <summary>
        /// Sets the serial number of the device.
        /// </summary>
        string SerialNumber { set; }

        /// <summary>
        /// Sets the device firmware revision.
        /// </summary>
        string FirmwareRevision { set; }

        /// <summary>
        /// Sets the device software revision.
        /// </summary>
        string SoftwareRevision { set; }

        /// <summary>
        /// Sets the device battery state of charge.
        /// </summary>
        string BatterySoC { set; }

        /// <summary>
        /// Sets the device battery state of health.
        /// </summary>
        string BatterySoH { set; }

        /// <summary>
        /// Sets the patient ID.
        /// </summary>
        string PatientId { set; }

    }

    /// <summary>
    /// Provides the asynchronous delegates for the Rocky Sequence Context's events.
    /// </summary>
    public static class RockySequenceContextHandlers
    {

        /*
            * Asynchronous Event Handlers
            */

        /// <summary>
        /// This defines the event handler for <c>OnSequenceCommitted</c>.
        /// </summary>
        /// <param name="sequenceResult">The sequence result.</param>
        /// <returns>Returns the processing task during the asynchronous operation.</returns>
        public delegate Task SequenceResultHandler(Sequence sequenceResult);

        /// <summary>
        /// This defines the event handler for <c>OnMeasurementResultsRecorded</c>.
        /// </summary>
        /// <param name="measurementResults">The recorded measurement results.</param>
        /// <returns>Returns the processing task during the asynchronous operation.</returns>
        public delegate Task MeasurementResultListHandler(System.Collections.Generic.List<Measurement.Measurement> measurementResults);

        /// <summary>
        /// This defines the event handler for <c>OnFinalMeasurementResultsRecorded</c>.
        /// </summary>
        /// <param name="measurementResults">The recorded final measurement results.</param>
        /// <returns>Returns the processing task during the asynchronous operation.</returns>
        public delegate Task FinalMeasurementResultListHandler(System.Collections.Generic.List<Result> measurementResults);

    }

}
