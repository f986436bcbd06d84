/*
 * Fills a characteristic repository from the services in a service repo; takes a cancellation
 * token and returns an AccessResult.
 */
using System.Threading;
using System.Threading.Tasks;
using ConnectCommon.BLE.Interface.Service;
using ValviTra.Event;

namespace ConnectCommon.BLE.Interface.Characteristic
{
    public interface ICharacteristicRepoController
    {
        Task<AccessResult> SetupAsync(IServiceRepo serviceRepo, CancellationToken cancellationToken);
    }
}
