/*
 * Lets a caller finish a pending device choice: Select completes the shared TaskCompletionSource,
 * so whoever awaits its Task receives the chosen device.
 */
using ConnectCommon.BLE;
using System.Threading.Tasks;
using ValviTra.Stateful.Interface;

namespace RockyCommon
{
    public class SelectDevice : ISelectDevice
    {
        public TaskCompletionSource<BLEDeviceInfo> SelectDeviceCompletion { get; }

        public SelectDevice(TaskCompletionSource<BLEDeviceInfo> selectDeviceCompletion)
        {
            SelectDeviceCompletion = selectDeviceCompletion;
        }

        public void Select(BLEDeviceInfo deviceInfo)
        {
            // TrySetResult lets only the first selection through; later calls, or calls after the
            // task was cancelled or faulted, change nothing.
            SelectDeviceCompletion.TrySetResult(deviceInfo);
        }
    }
}
