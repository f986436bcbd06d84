using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValviTra.Event;

namespace ValviTra.Control
{
	/// <summary>
	/// Facilitates the creation and calling of a queue of syncrhonous and asynchronous actions and ensures that the chain returns upon requesting cancellation via a <see cref="CancellationToken"/>.
	/// </summary>
	public class CancellableExecutionChain
	{
		private readonly CancellationToken _cancellationToken;
		private Func<Task<AccessResult>> _finallyFunc;
		private readonly Queue<Func<Task<AccessResult>>> _taskQueue =
			new Queue<Func<Task<AccessResult>>>();

		/// <summary>
		/// Constructs a new <see cref="CancellableExecutionChain"/> object with an existing <see cref="CancellationToken"/> as the means for cancellation.
		/// </summary>
		/// <param name="cancellationToken">The <see cref="CancellationToken"/> that will be used to request cancellation.</param>
		public CancellableExecutionChain(CancellationToken cancellationToken)
		{
			_cancellationToken = cancellationToken;
		}

		/// <summary>
		/// Adds a task that returns an <see cref="AccessResult"/> to the queue.<br/>
		/// If the task needs to communicate some meaningful return value, it should mutate some state that can later be passed to other tasks or handlers for processing.
		/// </summary>
		/// <param name="t">The task to be queued.</param>
		/// <returns>A reference to this object with updated queue.</returns>
		public CancellableExecutionChain Chain(Func<Task<AccessResult>> t)
		{
			_taskQueue.Enqueue(t);
			return this;
		}

		public CancellableExecutionChain ChainFor<C>(
			C startC, 
			Func<C, bool> continueCond, 
			Func<C, C> increment, 
			Func<C, Task<AccessResult>> t)
		{
			Func<Task<AccessResult>> run = async () =>
			{
				try
				{
					C c = startC;

					while (continueCond(c))
					{
						_cancellationToken.ThrowIfCancellationRequested();
						var result = await t(c).ConfigureAwait(false);
						if (result.Status != AccessStatus.Success)
							return result;

						c = increment(c);
					}

					return new AccessResult(AccessStatus.Success);
				}
				catch (TaskCanceledException e)
				{
					return new AccessResult(AccessStatus.Cancelled, err: e);
				}
				catch (OperationCanceledException e)
				{
					return new AccessResult(AccessStatus.Cancelled, err: e);
				}
				catch (Exception e)
				{
					return new AccessResult(AccessStatus.Failure, err: e);
				}
			};

			_taskQueue.Enqueue(run);
			return this;
		}

		/// <summary>
		/// Adds a task that executes regardless of successful completion, failure due to exception, or cancellation.
		/// </summary>
		/// <param name="f">The final task</param>
		/// <returns>A reference to this object with updated state</returns>
		public CancellableExecutionChain Finally(Func<Task<AccessResult>> f)
		{
			if (_finallyFunc != null)
				throw new InvalidOperationException("Finally has already been set.");
			_finallyFunc = f;
			return this;
		}

		/// <summary>
		/// Iterates the existing queue of tasks, awaiting their completion one at a time.<br/>
		/// If the <see cref="CancellationToken"/> passed in the constructor requests cancellation, the chain of tasks will abort, terminating with an <see cref="AccessStatus.Cancelled"/> result.<br/>
		/// Any other exception type will also cause the chain of tasks to be aborted and result in an <see cref="AccessStatus.Failure"/>.
		/// </summary>
		/// <returns>An <see cref="AccessResult"/> describing the outcome.</returns>
		public async Task<AccessResult> ExecuteAsync()
		{
			try
			{
				foreach (var task in _taskQueue)
				{
					_cancellationToken.ThrowIfCancellationRequested();
					var result = await task().ConfigureAwait(false);
					if (result.Status != AccessStatus.Success)
						return result;
				}
				return new AccessResult(AccessStatus.Success);
			}
			catch (TaskCanceledException e)
			{
				return new AccessResult(AccessStatus.Cancelled, err: e);
			}
			catch (OperationCanceledException e)
			{
				return new AccessResult(AccessStatus.Cancelled, err: e);
			}
			catch (Exception e)
			{
				return new AccessResult(AccessStatus.Failure, err: e);
			}
			finally
			{
				if (_finallyFunc != null)
					await _finallyFunc().ConfigureAwait(false);
			}
		}
	}
}
