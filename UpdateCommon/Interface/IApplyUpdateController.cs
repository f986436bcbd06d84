/*
 * Declares one cancellable step that applies an update and reports its outcome.
 */
using System.Threading;
using System.Threading.Tasks;
using ValviTra.Event;

namespace UpdateCommon.Interface
{
    public interface IApplyUpdateController
    {
        Task<AccessResult> ApplyUpdate(CancellationToken token);
    }
}
