/*
 * Runs each registered update applier in turn. If ScheduleInstall was called during that run, it
 * writes the installer bytes to a temp folder, hashes them with SHA-256, and starts the
 * RestartSync program. RestartSync receives the current process id, the app path, the installer
 * path and that hash. OnUpdateFinished is raised either way. Any exception is logged and returned
 * as a failed AccessResult instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using ValviTra.Event;
using ValviTra.Utility;
using ValmeTix;
using UpdateCommon.Interface;

namespace UpdateCommon.Impl
{
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Security.Cryptography;

    public class UpdateContextForRestart : IUpdateContext, IScheduleInstaller
    {
        public UpdateContextForRestart(UpdateContextConfiguration updateContextConfiguration)
        {
            this.UpdateAppliers = new List<IApplyUpdate>();
            this._updateContextConfiguration = updateContextConfiguration;
        }

        private UpdateContextConfiguration _updateContextConfiguration;
        private byte[] _installerCode;
        private string _tempFolder;
        public List<IApplyUpdate> UpdateAppliers { get; set; }
        /// <summary>
        /// The program that RestartSync starts again after installing.
        /// </summary>
        public string AppPath { get; set; }
        public float Progress { get; private set; }
        
        public event UpdateContextDelegates.UpdateProgressDelegate OnProgressUpdated;
        private static ILog log = LogManager.GetLogger(typeof(UpdateContextForRestart));
        
        public async Task<AccessResult> Update(CancellationToken token)
        {
            try
            {
                // Clears any earlier schedule, so only an install scheduled while this call's
                // appliers run gets written and started.
                _installerCode = null;
                _tempFolder = null;
                
                foreach (IApplyUpdate updateApplier in UpdateAppliers)
                {
                    // Appliers run one after another in list order. An exception from one skips
                    // the rest and lands in the catch below.
                    await updateApplier.ApplyUpdate(token);
                }

                var tempInstallerPath = default(string);

                if (_installerCode != null)
                {
                    if (!Directory.Exists(_tempFolder))
                    {
                        Directory.CreateDirectory(_tempFolder);
                    }

                    tempInstallerPath = Path.Combine(_tempFolder, "update.exe");
                }

                using (var installerSha = SHA256.Create())
                {
                    // With no installer scheduled there is nothing to write or run.
                    if (_installerCode != null)
                    {
                        // BitConverter.ToString gives upper-case hex pairs joined by dashes, so
                        // the 32-byte SHA-256 digest becomes a 95-character string such as
                        // "0A-1B-…".
                        var sha = BitConverter.ToString(installerSha.ComputeHash(_installerCode));
                        File.WriteAllBytes(tempInstallerPath, _installerCode);

                        var processId = Process.GetCurrentProcess().Id;
                        // Without an AppPath set, the location of the executing assembly is the
                        // program to restart.
                        var appPath = AppPath ?? Assembly.GetExecutingAssembly().Location;
                        var assembly =
                            Assembly.Load(new AssemblyName {Name = "RestartSync"});
                        var startInfo = new ProcessStartInfo();
                        startInfo.FileName = assembly.Location;
                        startInfo.Arguments = RestartSyncArguments(processId, appPath, tempInstallerPath, sha);
                        Process.Start(startInfo);
                    }
                    // Awaited whether or not an installer was started. It fires once RestartSync
                    // is launched, not once it has finished.
                    await OnUpdateFinished(this).ConfigureAwait(false);
                    return AccessResult<object>.Success(null);
                }
            }
            catch (Exception e)
            {
                log.Error(e);
                return AccessResult<object>.Failure(err: e);
            }
        }

        /// <summary>
        /// The argument line RestartSync is started with; the two paths are quoted, as they may
        /// hold spaces.
        /// </summary>
        public static string RestartSyncArguments(int processId, string appPath, string installerPath, string sha)
            => $"-p {processId} -a \"{appPath}\" -i \"{installerPath}\" -c {sha}";

        /// <summary>
        /// Only stores the bytes and folder. Nothing is written or run until Update has finished
        /// its appliers.
        /// </summary>
        public void ScheduleInstall(byte[] installerCode, string tempFolder)
        {
            _installerCode = installerCode;
            _tempFolder = tempFolder;
        }

        public event IUpdateContextDelegate.OnUpdateFinishedHandler OnUpdateFinished;

        public float Load { get; set; }
    }
}
