/*
 * Serializes async callers through one semaphore with a single slot per AsyncLocker: LockAsync
 * awaits the slot and returns an AsyncLock whose Dispose frees it, so holders wrap the awaited
 * lock in a using block.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ValviTra.Control
{
	public class AsyncLocker
	{
		public class AsyncLock : System.IDisposable
		{
			protected internal AsyncLocker _instance;
			protected internal AsyncLock(AsyncLocker asyncLocker)
			{
				_instance = asyncLocker;
			}
			protected internal async Task LockAsync()
			{
				await _instance.semaphoreSlim.WaitAsync().ConfigureAwait(false);
			}

			public virtual void Dispose()
			{
				_instance.semaphoreSlim.Release();
			}
		}

        /// <summary>
        /// Initial and maximum count of one, so a second waiter stays suspended until the first
        /// AsyncLock is disposed.
        /// </summary>
        protected SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        public async Task<AsyncLock> LockAsync()
        {
			AsyncLock l = new AsyncLock(this);
			await l.LockAsync().ConfigureAwait(false);
            return l;
        }
    }
}
