/*
 * One-shot signal built on a semaphore that starts empty with a maximum count of one.
 * WaitForCompletionAsync waits until Complete releases it; a second Complete before any wait
 * throws SemaphoreFullException.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ValviTra.Control
{
    public class TaskCompletion
    {
        private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(0, 1);
        public void Complete()
        {
            _semaphoreSlim.Release();
        }
        public async Task WaitForCompletionAsync()
        {
            await _semaphoreSlim.WaitAsync().ConfigureAwait(false);
        }
    }
}
