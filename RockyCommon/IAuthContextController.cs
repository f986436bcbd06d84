using ConnectCommon.BLE;
using ConnectCommon.BLE.Interface.Characteristic;
using ValviTra.Event;
using System.Threading;
using System.Threading.Tasks;

namespace RockyCommon
{
    /// <summary>
    /// Provides an asynchronous controller for the Rocky Auth Context.
    /// </summary>
    public interface IAuthContextController
    {

        /*
            * Properties
            */

        /// <summary>
        /// Gets the BLE characteristic information for AuthChallenge.
        /// </summary>
        IBLECharacteristic AuthChallengeChar { get; }

        /*
            * Asynchronous Methods
            */

        /// <summary>
        /// Sends the authentication challenge.
        /// </summary>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> SendAuthChallenge();

        /// <summary>
        /// Sets up the Rocky Auth Context.
        /// </summary>
        /// <param name="requestTimeout">The request timeout in milliseconds.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns a result indicating whether or not the operation was successful.</returns>
        Task<AccessResult> SetupAsync(int requestTimeout, CancellationToken cancellationToken);

    }

}
