/*
 * Looks up one device by name, returning its info in an AccessResult; cancellable, with async
 * cleanup.
 */
using System.Threading;
using System.Threading.Tasks;
using ValviTra.Class;
using ValviTra.Event;

namespace ConnectCommon.BLE.Interface
{
    public interface IBLEDeviceFinder : ICleanupAsync
    {
        Task<AccessResult<BLEDeviceInfo>> Find(string deviceName,
            CancellationToken cancellationToken);
    }
}
