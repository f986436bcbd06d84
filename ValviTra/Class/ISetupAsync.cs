/*
 * Contract for cancellable asynchronous setup that reports its outcome as an AccessResult.
 */
using ValviTra.Event;
using System.Threading;
using System.Threading.Tasks;

namespace ValviTra.Class
{
    public interface ISetupAsync
    {
        Task<AccessResult> SetupAsync(CancellationToken cancellationToken);
    }
}
