/*
 * Polls for updates in the background. Each round checks every configured current version against
 * the server and raises OnUpdateDetected once with all versions that have something newer, then
 * waits PollingInterval. PollForUpdates starts the loop and returns without waiting for it.
 * CancelAsync cancels the loop and then waits for it to end. Both take the same async lock, so the
 * token source and task are set and read together.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using ValviTra.Class;
using ValviTra.Control;
using ValmeTix;
using UpdateCommon.Interface;

namespace UpdateCommon.Impl
{
    public class UpdatePollerDefault : IUpdatePoller
    {
        /// <summary>
        /// Milliseconds passed to Task.Delay between rounds; 0 runs the rounds back to back.
        /// </summary>
        public int PollingInterval { get; set; }
        public event EventHandler<List<VersionComparison>> OnUpdateDetected;
        /// <summary>
        /// Guards _cancellationTokenSource and _pollingTask between PollForUpdates and CancelAsync.
        /// </summary>
        private readonly AsyncLocker _locker = new AsyncLocker();
        private readonly UpdateContextConfiguration _configuration;
        private Task _pollingTask;
        private CancellationTokenSource _cancellationTokenSource;
        public UpdatePollerDefault(UpdateContextConfiguration configuration)
        {
            _configuration = configuration;
        }

        public async Task CancelAsync()
        {
            Task pollingTask = null;
            using (await _locker.LockAsync().ConfigureAwait(false))
            {
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Cancel();
                    // The task is captured under the lock but awaited after release, so other
                    // callers are not held up while the current round finishes.
                    pollingTask = this._pollingTask;
                }
            }

            if (pollingTask != null)
            {
                await pollingTask.ConfigureAwait(false);
            }
        }

        public async Task PollForUpdates()
        {
            using (await _locker.LockAsync())
            {
                _cancellationTokenSource = new CancellationTokenSource();
                var token = _cancellationTokenSource.Token;
                // CheckForUpdates runs synchronously until its first await, so the first version
                // check begins inside the lock.
                _pollingTask = CheckForUpdates(token);
            }
        }

        private async Task CheckForUpdates(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var updates = new List<VersionComparison>();

                foreach (var versionInfo in _configuration.CurrentVersions)
                {
                    IUpdateCheckerController updateChecker =
                        new RockyUpdateChecker(_configuration, versionInfo,
                            _configuration.ComparatorMappings[versionInfo.ProductId]);
                    var result = await updateChecker.CheckForUpdateAsync().ConfigureAwait(false);

                    // A failed check or a null result adds nothing. Only a successful, non-null
                    // result counts as an update.
                    if (result.Status == ValviTra.Event.AccessStatus.Success && result.Result != null)
                    {
                        updates.Add(new VersionComparison()
                        {
                            CurrentVersion = versionInfo,
                            LatestVersion = result.Result
                        });
                    }

                    // Cancellation is checked after each product, so a cancel in mid-round returns
                    // without raising the event for a partial list.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                }

                if (updates.Count > 0)
                {
                    OnUpdateDetected?.Invoke(this, updates);
                }

                // Cancelling ends the wait at once; the loop then stops at its token check.
                await Task.Delay(PollingInterval, token).ContinueWith(t => { }).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Pairs an installed version with the newer version the checker reported for it.
    /// </summary>
    public class VersionComparison
    {
        public VersionInfo CurrentVersion { get; set; }
        public VersionInfo LatestVersion { get; set; }
    }
}
