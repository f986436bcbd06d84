using ConnectCommon.Capture.Interface;
using ValviTra;
using ValviTra.Event;
using RockyCommon.Configuration;
using RockyCommon.Configuration.Factory;
using System.Threading;
using System.Threading.Tasks;

namespace RockyCommon.Control
{

    /// <summary>
    /// Provides an asynchronous controller for the Rocky Control Context.
    /// </summary>
    public interface IRockyControlContext
    {

        /*
         * Asynchronous Methods
         */

        /// <summary>
        /// Sets the client readiness of the device.
        /// </summary>
        /// <param name="readiness">The client readiness indicator.</param>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> SetClientReadinessAsync(bool readiness);

        /// <summary>
        /// Sets the capture mode for use.
        /// </summary>
        /// <param name="captureMode">The capture mode.</param>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> SetCaptureModeAsync(CaptureMode captureMode);

        /// <summary>
        /// Sets up the Rocky Control Context once characteristics/services/etc. are defined.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> SetupAsync(CancellationToken cancellationToken);

    }

}
