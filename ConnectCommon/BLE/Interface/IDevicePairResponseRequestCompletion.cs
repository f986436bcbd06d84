/*
 * Exposes the task source that completes when a pairing prompt is answered.
 */
using System.Threading.Tasks;

namespace ConnectCommon.BLE.Interface
{
    public interface IDevicePairResponseRequestCompletion
    {
        TaskCompletionSource<string> ResponseRequestCompletion { get; }
    }
}
