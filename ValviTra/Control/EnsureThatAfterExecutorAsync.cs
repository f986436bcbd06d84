/*
 * Awaits an asynchronous action, discards any exception from it, then calls the continuation from
 * EnsureThatAsync. The continuation is a plain Action called synchronously; if it is an async
 * lambda, AfterAsync returns without waiting for it.
 */
using System;
using System.Threading.Tasks;

namespace ValviTra.Control
{
    public class EnsureThatAfterExecutorAsync
    {
        private Action ContinueWithAsync { get; set; }
        public static EnsureThatAfterExecutorAsync EnsureThatAsync(Action continueWith)
        {
            return new EnsureThatAfterExecutorAsync() { ContinueWithAsync = continueWith };
        }
        public async Task AfterAsync(Func<Task> doFunc)
        {
            try
            {
                await doFunc.Invoke().ConfigureAwait(false);
            }
            catch (Exception)
            { }
            finally
            {
                ContinueWithAsync.Invoke();
            }
        }
    }
}
