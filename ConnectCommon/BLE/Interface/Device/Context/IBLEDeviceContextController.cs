/*
 * Sets up a device context from device info, with a timeout, a cancellation token and an optional
 * PIN response timeout.
 */
using System.Threading;
using System.Threading.Tasks;
using ValviTra.Event;

namespace ConnectCommon.BLE.Interface.Device.Context
{
    public interface IBLEDeviceContextController
    {
        Task<AccessResult> SetupAsync(BLEDeviceInfo deviceInfo,
            int timeout, CancellationToken cancellationToken, int? pinResponseTimeout = null);
    }
}
