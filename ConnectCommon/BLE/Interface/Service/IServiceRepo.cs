/*
 * Joins IServiceRepoInfo, IServiceRepoController and ICleanupAsync into one type and adds no
 * members of its own.
 */
using ValviTra.Class;

namespace ConnectCommon.BLE.Interface.Service
{
    public interface IServiceRepo : IServiceRepoInfo, IServiceRepoController, ICleanupAsync
    {
    }
}
