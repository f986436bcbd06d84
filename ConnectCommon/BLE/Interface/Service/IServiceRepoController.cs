/*
 * Fills a service repository from a device's detected services; takes a cancellation token and
 * returns an AccessResult.
 */
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using ValviTra.Class;
using ValviTra.Event;

namespace ConnectCommon.BLE.Interface.Service
{
    public interface IServiceRepoController 
    {
        Task<AccessResult> SetupAsync(IBLEDevice device, CancellationToken cancellationToken);
    }
}
