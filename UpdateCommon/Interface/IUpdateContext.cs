/*
 * Describes an update run: a list of appliers, a cancellable Update call, and an event raised when
 * the run completes, plus the inherited progress members.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValviTra.Event;

namespace UpdateCommon.Interface
{
    public interface IUpdateContext : IProgressIndicator
    {
        List<IApplyUpdate> UpdateAppliers { get; set; }
        Task<AccessResult> Update(CancellationToken token);
        event IUpdateContextDelegate.OnUpdateFinishedHandler OnUpdateFinished;
    }
}
