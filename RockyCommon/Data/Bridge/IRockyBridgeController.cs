using ValviTra.Class;
using ValviTra.Event;
using ValviTra.Stateful.Interface;
using RockyCommon.Data.Measurement;
using System.Threading;
using System.Threading.Tasks;

namespace RockyCommon.Data.Bridge
{

    /// <summary>
    /// Provides an asynchronous controller for the Rocky Bridge between Rocky and client apps.
    /// </summary>
    public interface IRockyBridgeController : IResetAsync, ICleanupAsync
    {

        /*
            * Asynchronous Methods
            */

        /// <summary>
        /// Sets up the Rocky Bridge.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> SetupAsync(CancellationToken cancellationToken);

    }

}
