/*
 * Links a pairing prompt to the code awaiting its answer: each Accept completes a
 * TaskCompletionSource with the passkey. Because TrySetResult is used, only the first Accept takes
 * effect.
 */
using System.Threading.Tasks;
using ConnectCommon.BLE.Interface;

namespace ConnectCommon.BLE.Impl.Cross.Platform.Default
{
    internal class DevicePairResponseRequestDefault : IDevicePairResponseRequest, IDevicePairResponseRequestCompletion
    {
        /// <summary>
        /// Exposed through ResponseRequestCompletion so the pairing side can await the reply.
        /// </summary>
        readonly TaskCompletionSource<string> _responseRequestCompletion = new TaskCompletionSource<string>();

        public DevicePairResponseRequestDefault()
        {
        }

        public TaskCompletionSource<string> ResponseRequestCompletion => _responseRequestCompletion;

        public void Accept(string passkey)
        {
            _responseRequestCompletion.TrySetResult(passkey);
        }

        public void Accept()
        {
            // An empty result means the pairing was confirmed without a passkey.
            _responseRequestCompletion.TrySetResult("");
        }
    }
}
