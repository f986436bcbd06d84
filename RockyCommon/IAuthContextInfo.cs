using ConnectCommon.BLE;
using ConnectCommon.BLE.Interface.Characteristic;
using ValviTra.Event;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace RockyCommon
{
    /// <summary>
    /// Provides asynchronous information for the Rocky Auth Context.
    /// </summary>
    public interface IAuthContextInfo
    {

        /*
            * Properties
            */

        /// <summary>
        /// Gets the BLE characteristic information for <c>AuthResponse</c>.
        /// </summary>
        IBLECharacteristic AuthResponseChar { get; }

        /*
            * Asynchronous Events
            */

        /// <summary>
        /// Occurs when the authentication response is read.
        /// </summary>
        event AuthContextTempDelegates.OnAuthResponseReadHandler OnAuthResponseRead;

        /*
            * Asynchronous Methods
            */

        /// <summary>
        /// Waits for an authentication response to be read.
        /// </summary>
        /// <param name="timeout">The timeout in milliseconds.</param>
        /// <returns>Returns the response string.</returns>
        Task<AccessResult<string>> WaitForAuthResponse(int timeout);

    }

}
