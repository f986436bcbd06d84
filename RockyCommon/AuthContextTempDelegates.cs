using ConnectCommon.BLE.Interface.Characteristic;
using ValviTra.Event;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace RockyCommon
{
    /// <summary>
    /// Provides asynchronous temporary delegates that are to be used during specific timeframes.
    /// </summary>
    public static class AuthContextTempDelegates
    {

        /*
            * Asynchronous Event Handlers (Temporary)
            */

        /// <summary>
        /// This defines the event handler for <c>OnAuthResponseRead</c>.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="authResponseRead">The contents of the read authentication response.</param>
        /// <returns>Returns the processing task.</returns>
        public delegate Task OnAuthResponseReadHandler(IAuthContextInfo sender, EventArgsWrapper<IBuffer> authResponseRead);

    }

}
