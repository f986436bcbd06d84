/*
 * Wraps an asynchronous delegate supplied by the caller, so CancelAsync just awaits it and any
 * lambda can act as an ICancellableAsync.
 */
using System;
using System.Threading.Tasks;

namespace ValviTra.Class
{
    public class ActionBasedCancellableAsync : ICancellableAsync
    {
        readonly Func<Task> _cancelAction;
        public ActionBasedCancellableAsync(Func<Task> cancelAction) => _cancelAction = cancelAction;
        public async Task CancelAsync() => await _cancelAction.Invoke().ConfigureAwait(false);
    }
}
