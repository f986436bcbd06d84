/*
 * Runs queued asynchronous steps in the order they were chained and stops at the first step whose
 * AccessResult is not Success. Cancellation and exceptions come back as an AccessResult instead of
 * being thrown. Each step receives the chain itself, so steps share data through Context.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValviTra.Event;

namespace ValviTra.Control
{
    public class CancellableExecutionChain<T> : IChainContext<T>
    {
        private readonly Queue<Func<IChainContext<T>, Task<AccessResult>>> _taskQueue = new Queue<Func<IChainContext<T>, Task<AccessResult>>>();
        private readonly CancellationToken _cancellationToken;
        public T Context { get; set; }
        public CancellableExecutionChain(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }
        public CancellableExecutionChain<T> Chain(Func<IChainContext<T>, Task<AccessResult>> t)
        {
            _taskQueue.Enqueue(t);
            return this;
        }
        public async Task<AccessResult> ExecuteAsync()
        {
            try
            {
                // The queue is enumerated, not dequeued, so the steps stay queued and a second
                // ExecuteAsync runs them all again; an empty queue yields Success.
                foreach (Func<IChainContext<T>, Task<AccessResult>> task in _taskQueue)
                {
                    _cancellationToken.ThrowIfCancellationRequested();
                    AccessResult response = await task.Invoke(this).ConfigureAwait(false);
                    if (response.Status != AccessStatus.Success)
                        return response;
                }
                return new AccessResult(AccessStatus.Success);
            }
            catch (TaskCanceledException tcex)
            {
                return new AccessResult(AccessStatus.Timeout, err: tcex);
            }
            catch (OperationCanceledException ocex)
            {
                return new AccessResult(AccessStatus.Cancelled, err: ocex);
            }
            catch (Exception ex)
            {
                return new AccessResult(AccessStatus.Failure, err: ex);
            }
        }
    }
}
