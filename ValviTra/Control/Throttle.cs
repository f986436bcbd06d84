/*
 * Runs scheduled asynchronous actions one at a time, in FIFO order, on a single background loop,
 * with a pause valve that holds back the next action. ScheduleAsync enqueues a wrapper under the
 * queue lock, wakes the loop and waits until that wrapper has run. The loop, started by the
 * constructor, drains the queue through GetActionsToPerformTask and publishes that drain task so
 * WaitForQueuedActionsAsync can await it. It then sleeps on a one-slot semaphore until it is
 * signalled again. Pause takes the valve and Unpause returns it; Cleanup cancels the loop,
 * unpauses and signals so the loop can wake and exit.
 */
using ValviTra.Class;
using log4net;
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace ValviTra.Control
{
    public class Throttle
    {
        private static ILog log = LogManager.GetLogger(typeof(Throttle));

        /// <summary>
        /// Loop started in the constructor; Cleanup awaits it to know that shutdown has finished.
        /// </summary>
        private Task _doActionsTask;
        /// <summary>
        /// Pending action wrappers. Only the drain loop dequeues, so a Count seen above zero stays
        /// above zero until the following Dequeue.
        /// </summary>
        private readonly CriticalResource<Queue<Func<Task>>> _actionsLock = new Queue<Func<Task>>();
        /// <summary>
        /// True while Pause holds the valve. It is read and written only under _valveLock, so Pause
        /// and Unpause take and return the valve at most once per pause.
        /// </summary>
        private bool _paused;
        /// <summary>
        /// Wake-up signal for the loop; it starts empty and has capacity one, so several signals
        /// sent before the loop waits collapse into one pass.
        /// </summary>
        private SemaphoreSlim _doActionsSemaphore = new SemaphoreSlim(0, 1);

        /// <summary>
        /// Current drain task, replaced at the start of each loop pass and read by
        /// WaitForQueuedActionsAsync; it is null until the first pass assigns it.
        /// </summary>
        readonly CriticalResource<Task> _actionsToPerformTaskCriticalResource = new CriticalResource<Task>();
        readonly AsyncLocker _valveLock = new AsyncLocker();
        /// <summary>
        /// Pause valve with one slot. The drain loop takes and immediately returns it before each
        /// action, so while Pause holds it the next action waits.
        /// </summary>
        readonly SemaphoreSlim _valve = new SemaphoreSlim(1, 1);

        readonly CancellationTokenSource _taskCancellationSource = new CancellationTokenSource();
        /// <summary>
        /// Serialises the CurrentCount check and the Release in SignalDoActionsTask, so the
        /// semaphore count never goes past its maximum of one.
        /// </summary>
        private readonly AsyncLocker _doMoreActionsLock = new AsyncLocker();

        public Throttle()
        {
            log.Debug("Starting up throttle");
            var token = _taskCancellationSource.Token;
            _doActionsTask = DoActions(token);
        }

        /// <summary>
        /// Cancellation is checked only at the top of each pass. After cancelling, Cleanup must
        /// still wake the loop from the semaphore wait for the loop to exit.
        /// </summary>
        private async Task DoActions(CancellationToken token)
        {
            log.Debug("Starting DoActions task");

            while (!token.IsCancellationRequested)
            {
                log.Debug("Entering _actionsToPerformTaskCriticalResource");
                using (await _actionsToPerformTaskCriticalResource.LockAsync().ConfigureAwait(false))
                {
                    log.Debug("_actionsToPerformTaskCriticalResource entered.");
                    _actionsToPerformTaskCriticalResource.Resource = GetActionsToPerformTask();
                }
                log.Debug("_actionsToPerformTaskCriticalResource exited");

                log.Debug("Waiting for all queued actions.");
                await _actionsToPerformTaskCriticalResource.Resource.ConfigureAwait(false);
                log.Debug("Waiting for more actions to be queued or for cancellation.");
                await _doActionsSemaphore.WaitAsync().ConfigureAwait(false);
            }

            log.Debug("Finished DoActions task");
        }

        /// <summary>
        /// Awaits whichever drain pass is current when called, and returns at once if the loop has
        /// not yet assigned one.
        /// </summary>
        public async Task WaitForQueuedActionsAsync()
        {
            log.Debug("Starting WaitForQueuedActionsAsync");

            Task actionsToPerform = null;
            using (await _actionsToPerformTaskCriticalResource.LockAsync().ConfigureAwait(false))
            {
                actionsToPerform = _actionsToPerformTaskCriticalResource.Resource;
            }
            if(actionsToPerform != null)
                await actionsToPerform.ConfigureAwait(false);

            log.Debug("Finished WaitForQueuedActionsAsync");
        }

        private async Task<bool> HasActions()
        {
            log.Debug("Starting HasActions");
            try
            {
                using (await _actionsLock.LockAsync().ConfigureAwait(false))
                {
                    return _actionsLock.Resource.Count > 0;
                }
            }
            finally
            {
                log.Debug("Finished HasActions");
            }
        }

        /// <summary>
        /// Completes only after the queued action has run, so callers observe FIFO completion. An
        /// exception from the action is rethrown to its caller and does not stop the loop.
        /// </summary>
        public async Task ScheduleAsync(Func<Task> action)
        {
            // Released by the wrapper once the action ends, whether or not it threw, so the wait
            // below completes as soon as the action has run.
            var actionFinished = new SemaphoreSlim(0, 1);
            Exception actionError = null;

            using (await _actionsLock.LockAsync().ConfigureAwait(false))
            {
                _actionsLock.Resource.Enqueue(async () => {
                    try
                    {
                        await action.Invoke().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        actionError = e;
                    }
                    actionFinished.Release();
                });
            }
            SignalDoActionsTask();
            await actionFinished.WaitAsync().ConfigureAwait(false);
            // Capture keeps the original stack trace when the error is rethrown in the caller.
            if (actionError != null)
                ExceptionDispatchInfo.Capture(actionError).Throw();
        }

        /// <summary>
        /// Synchronous actions run on the thread pool through Task.Run and pass through the same
        /// queue.
        /// </summary>
        public async Task ScheduleAsync(Action action) => await ScheduleAsync(async () => await Task.Run(action).ConfigureAwait(false)).ConfigureAwait(false);
            
        /// <summary>
        /// Callers do not await this async void. It releases only when the count is zero, so
        /// repeated calls between passes leave one pending wake-up.
        /// </summary>
        private async void SignalDoActionsTask()
        {
            using (await _doMoreActionsLock.LockAsync().ConfigureAwait(false))
            {
                if (_doActionsSemaphore.CurrentCount == 0)
                {
                    _doActionsSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Drains the queue until a check finds it empty; actions enqueued after that check wait
        /// for the next signal-driven pass.
        /// </summary>
        private async Task GetActionsToPerformTask()
        {
            log.Debug("Starting GetActionsToPerformTask");

            while (await HasActions().ConfigureAwait(false))
            {
                // Passing the valve: this blocks while paused and continues once Unpause returns
                // the slot.
                await _valve.WaitAsync().ConfigureAwait(false);
                _valve.Release(); //we don't want to hold this since may want to pause in the midst of performing actions

                Func<Task> action;
                using (await _actionsLock.LockAsync().ConfigureAwait(false))
                {
                    action = _actionsLock.Resource.Dequeue();
                }
                
                await action.Invoke().ConfigureAwait(false);
            }

            log.Debug("Finished GetActionsToPerformTask");
        }
        
        /// <summary>
        /// Unpausing first lets a loop parked at the valve finish its pass. The signal then wakes
        /// it from the semaphore so it sees the cancelled token.
        /// </summary>
        public async Task Cleanup()
        {
            log.Debug("Starting Cleanup");
            _taskCancellationSource.Cancel();
            await Unpause().ConfigureAwait(false);
            SignalDoActionsTask();
            await _doActionsTask.ConfigureAwait(false);
            log.Debug("Finished Cleanup");
        }

        /// <summary>
        /// The outer task completes once the paused state is recorded. The returned inner task
        /// completes when the valve is actually held, or it is null if already paused. An action
        /// that is already running keeps going.
        /// </summary>
        public async Task<Task> Pause()
        {
            log.Debug("Starting Pause");
            try
            {
                Task ret = null;
                using (await _valveLock.LockAsync().ConfigureAwait(false))
                {
                    if (!_paused)
                    {
                        ret = _valve.WaitAsync();
                        _paused = true;
                    }
                }
                return ret;
            }
            finally
            {
                log.Debug("Finished Pause");
            }
        }
        /// <summary>
        /// Does nothing unless paused, so an extra call cannot push the valve above its single
        /// slot.
        /// </summary>
        public async Task Unpause()
        {
            log.Debug("Starting Unpause");
            try
            {
                using (await _valveLock.LockAsync().ConfigureAwait(false))
                {
                    if (_paused)
                    {
                        _valve.Release();
                        _paused = false;
                    }
                }
            }
            finally
            {
                log.Debug("Finished Unpause");
            }
        }
    }
}
