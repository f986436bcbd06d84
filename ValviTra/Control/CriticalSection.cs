/*
 * Serialises delegates through a SemaphoreSlim with one slot, so only one caller's delegate runs
 * inside the section at a time. The synchronous overloads and the first async overload use the
 * EnsureThat helpers, which free the slot afterwards and discard the delegate's exceptions. The
 * generic async overloads use try/finally and let exceptions reach the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ValviTra.Control
{
    [Obsolete]
    public class CriticalSection
    {
        protected SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        public void Execute(Action action)
        {
            // Release is registered before Wait runs, and After calls it in a finally block, so
            // the slot is freed even when action throws; that exception is not rethrown.
            EnsureThatAfterExecutor.EnsureThat(() => { semaphoreSlim.Release(); })
                                   .After(() =>
                                    {
                                        semaphoreSlim.Wait();
                                        action.Invoke();
                                    });
        }
        public U Execute<U>(Func<U> func)
        {
            // If func throws, the exception is discarded and the caller gets default(U).
            return EnsureThatAfterExecutorT<U>.EnsureThat<U>((u) => { semaphoreSlim.Release(); })
                                              .After(() =>
                                              {
                                                  semaphoreSlim.Wait();
                                                  return func.Invoke();
                                              });
        }
        public async Task ExecuteAsync(Func<Task> action)
        {
            // The release lambda is passed as an Action, so AfterAsync does not await it, and the
            // slot may be freed on a pool thread after this method returns.
            await EnsureThatAfterExecutorAsync.EnsureThatAsync(async () => { await Task.Run(() => semaphoreSlim.Release()); })
                                              .AfterAsync(async () => 
                                                          {
                                                              await semaphoreSlim.WaitAsync();
                                                              await action.Invoke();
                                                          });
        }
        public async Task ExecuteAsync(Action action)
        {
            await this.ExecuteAsync(async () => { await Task.Run(action); });
        }
        /// <summary>
        /// An exception from func reaches the caller once the semaphore is released.
        /// </summary>
        public async Task<U> ExecuteAsync<U>(Func<Task<U>> func)
        {
            U result = default;

            try
            {
                await semaphoreSlim.WaitAsync();
                result = await func.Invoke();
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return result;
        }
        public async Task<U> ExecuteAsync<U>(Func<U> func)
        {
            // func runs on the thread pool while the slot is held; its exception reaches the
            // caller through the overload above.
            return await this.ExecuteAsync<U>(async () => await Task.Run(() => func()));
        }
    }
}
