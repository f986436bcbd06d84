/*
 * Awaits a function for its result, discards any exception, then awaits the continuation with that
 * result, which is default(T) if the function threw. The static factory is generic in its own U
 * and returns an executor for U, so the class's T does not constrain it.
 */
using System;
using System.Threading.Tasks;

namespace ValviTra.Control
{
    public class EnsureThatAfterExecutorAsync<T>
    {
        private Func<T, Task> ContinueWithAsync { get; set; }
        public static EnsureThatAfterExecutorAsync<U> EnsureThatAsync<U>(Func<U, Task> continueWith)
        {
            return new EnsureThatAfterExecutorAsync<U>() { ContinueWithAsync = continueWith };
        }
        public async Task<T> AfterAsync(Func<Task<T>> doFunc)
        {
            T result = default;

            try
            {
                result = await doFunc.Invoke().ConfigureAwait(false);
            }
            catch (Exception)
            { }
            finally
            {
                await ContinueWithAsync.Invoke(result).ConfigureAwait(false);
            }

            return result;
        }
    }
}
