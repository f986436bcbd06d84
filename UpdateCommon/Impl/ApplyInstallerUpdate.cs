using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RockyCommon.Configuration;
using ValviTra.Event;
using UpdateCommon.Interface;

namespace UpdateCommon.Impl
{
    /// <summary>
    /// Updates the program itself: the downloaded installer goes to the restart path, which
    /// leaves it in a temp folder and starts RestartSync to run it once this program has ended,
    /// then start the program again.
    /// </summary>
    public class ApplyInstallerUpdate : ApplyUpdateBase
    {
        public static readonly string TempFolder = Path.Combine(Path.GetTempPath(), "SyveRio", "Update");

        private readonly byte[] _installer;
        private readonly string _appPath;

        public ApplyInstallerUpdate(byte[] installer, SyveRioContextConfiguration configuration, string appPath)
        {
            _installer = installer;
            _appPath = appPath;
        }

        public override async Task<AccessResult> ApplyUpdate(CancellationToken token)
        {
            Progress = 0;
            var restart = new UpdateContextForRestart(new UpdateContextConfiguration()) { AppPath = _appPath };
            restart.UpdateAppliers.Add(new ScheduleStep(restart, _installer));
            restart.OnUpdateFinished += finished =>
            {
                Progress = 1;
                return Task.CompletedTask;
            };
            return await restart.Update(token).ConfigureAwait(false);
        }

        /// <summary>
        /// The step the restart path runs first: it schedules the installer there.
        /// </summary>
        private class ScheduleStep : ApplyUpdateBase
        {
            private readonly IScheduleInstaller _scheduler;
            private readonly byte[] _installer;

            public ScheduleStep(IScheduleInstaller scheduler, byte[] installer)
            {
                _scheduler = scheduler;
                _installer = installer;
            }

            public override Task<AccessResult> ApplyUpdate(CancellationToken token)
            {
                _scheduler.ScheduleInstall(_installer, TempFolder);
                return Task.FromResult(new AccessResult(AccessStatus.Success));
            }
        }
    }
}
