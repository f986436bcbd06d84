/*
 * Races a task against a timer and reports which finished first, without cancelling the loser. The
 * two overloads without a token return a TimeoutResult flag. The two with a token return an
 * AccessResult whose status is Success, Timeout, Cancelled or Failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValviTra.Event;

namespace ValviTra.Control
{
    public static class TaskExtensionMethods
    {
        public static async Task<TimeoutResult> WithTimeout(this Task task, int milliseconds)
        {
            // The delay is never cancelled, so its timer runs out even when the task wins; that
            // late result is ignored because WhenAny has already picked the winner.
            Task<TimeoutResult> timeoutResult = Task.Delay(TimeSpan.FromMilliseconds(milliseconds)).ContinueWith(t => new TimeoutResult(true));

            // This continuation runs however the task ends, so a faulted task still reports
            // TimedOut false. Example: with milliseconds 500, a task done at 200 ms gives false;
            // one still running at 500 ms gives true and keeps running.
            Task<TimeoutResult> taskResult = task.ContinueWith(t => new TimeoutResult(false));

            var firstCompleteTask = await Task.WhenAny(taskResult, timeoutResult).ConfigureAwait(false);

            return await firstCompleteTask.ConfigureAwait(false);
        }
        public static async Task<TimeoutResult<T>> WithTimeout<T>(this Task<T> task, int milliseconds)
        {
            T dflt = default(T);
            Task<TimeoutResult<T>> timeoutResult = Task.Delay(TimeSpan.FromMilliseconds(milliseconds)).ContinueWith(t => new TimeoutResult<T>(dflt, true));

            // Reading t.Result on a faulted or cancelled task throws inside the continuation, so
            // if this wrapper wins, awaiting it below rethrows to the caller.
            Task<TimeoutResult<T>> taskResult = task.ContinueWith(t => new TimeoutResult<T>(t.Result, false));

            var firstCompleteTask = await Task.WhenAny(taskResult, timeoutResult).ConfigureAwait(false);

            return await firstCompleteTask.ConfigureAwait(false);
        }
        public static async Task<AccessResult> WithTimeout(this Task task, int milliseconds, CancellationToken cancellationToken)
        {
            // Task.Delay is inside the try, so a negative milliseconds value other than -1, which
            // means infinite, raises ArgumentOutOfRangeException, and that comes back as Failure.
            try
            {
                // If the token is cancelled, the delay and so this continuation are cancelled, and
                // awaiting it below throws TaskCanceledException, which the catch reports as Cancelled.
                Task<AccessResult> timeoutResult = Task.Delay(TimeSpan.FromMilliseconds(milliseconds), cancellationToken).ContinueWith(t => new AccessResult(AccessStatus.Timeout), TaskContinuationOptions.OnlyOnRanToCompletion);

                // A faulted task becomes Failure carrying its AggregateException; one that ran to
                // completion becomes Success.
                Task<AccessResult> taskResult = task.ContinueWith(t => t.IsFaulted ? new AccessResult(AccessStatus.Failure, err: t.Exception) : new AccessResult(AccessStatus.Success));

                var firstCompleteTask = await Task.WhenAny(taskResult, timeoutResult).ConfigureAwait(false);

                // When the timeout wins, Timeout is returned while the task keeps running.
                return await firstCompleteTask.ConfigureAwait(false);

            }
            catch (TaskCanceledException)
            {
                return new AccessResult(AccessStatus.Cancelled);
            }
            catch (Exception ex)
            {
                return new AccessResult(AccessStatus.Failure, err: ex);
            }
        }
        public static async Task<AccessResult<T>> WithTimeout<T>(this Task<T> task, int milliseconds, CancellationToken cancellationToken)
        {
            try
            {
                T dflt = default(T);
                // As in the non-generic overload, a cancelled token cancels the delay and this
                // continuation, which the catch below reports as Cancelled.
                Task<AccessResult<T>> timeoutResult = Task.Delay(TimeSpan.FromMilliseconds(milliseconds), cancellationToken).ContinueWith(t => new AccessResult<T>(dflt, AccessStatus.Timeout), TaskContinuationOptions.OnlyOnRanToCompletion);

                // A faulted task makes t.Result throw here, so this wrapper faults and, if it
                // wins, the general catch returns Failure.
                Task<AccessResult<T>> taskResult = task.ContinueWith(t => new AccessResult<T>(t.Result, AccessStatus.Success));

                var firstCompleteTask = await Task.WhenAny(taskResult, timeoutResult).ConfigureAwait(false);

                return await firstCompleteTask.ConfigureAwait(false);

            }
            catch (TaskCanceledException)
            {
                return new AccessResult<T>(default, AccessStatus.Cancelled);
            }
            catch (Exception ex)
            {
                return new AccessResult<T>(default, AccessStatus.Failure, err: ex);
            }
        }

        /// <summary>
        /// Result holds default(T) when TimedOut is true.
        /// </summary>
        public class TimeoutResult<T>
        {
            public TimeoutResult(T result, bool timedOut)
            {
                Result = result;
                TimedOut = timedOut;
            }
            public T Result { get; }
            public bool TimedOut { get; }
        }

        public class TimeoutResult
        {
            public TimeoutResult(bool timedOut)
            {
                TimedOut = timedOut;
            }

            public bool TimedOut { get; }
        }
    }
}
