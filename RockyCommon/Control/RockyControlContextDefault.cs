/*
 * Sends text commands to the device's measurement control point characteristic. The constructor
 * finds that handle's configuration by handle type name. SetupAsync resolves the characteristic
 * from the shared characteristic repo, so it must run after that repo has been filled by the
 * capture context's setup. SetClientReadinessAsync writes "R1" or "R0", and SetCaptureModeAsync
 * writes "OF" or "OM". Both report failures as AccessResult rather than throwing, and the chosen
 * capture mode is remembered even when its write fails.
 */
using ConnectCommon.BLE.Interface.Characteristic;
using ConnectCommon.Capture;
using log4net;
using ValviTra.Event;
using ValviTra.Utility;
using RockyCommon.Configuration;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RockyCommon.Control
{
    public class RockyControlContextDefault : IRockyControlContext
    {
        private ILog log = LogManager.GetLogger(typeof(RockyControlContextDefault));

        private readonly ICharacteristicRepoInfo _characteristicRepo;
        private readonly HandleContext _measurementControlPointHandleContext;
        private CaptureMode _captureMode;

        private IBLECharacteristic _measurementControlPointCharacteristic;

        public RockyControlContextDefault(
            ICharacteristicRepoInfo characteristicRepo,
            SyveRioContextConfiguration configuration)
        {
            _characteristicRepo = characteristicRepo;
            _captureMode = configuration.UserSettings.CaptureMode;
            // Find returns null when no configuration has that handle type; SetupAsync then throws
            // when it reads Handle.
            _measurementControlPointHandleContext = configuration.DeviceSettings.HandleConfigurations.Find(
                h => h.HandleType.Equals(
                    RockyHandleType.MeasurementControlPoint.GetName()));
        }

        public async Task<AccessResult> SetClientReadinessAsync(bool readiness)
        {
            // Before SetupAsync there is no characteristic to write to, so readiness reports
            // Failure instead of throwing.
            if (_measurementControlPointCharacteristic == null)
            {
                return new AccessResult(AccessStatus.Failure);
            }

            try
            {
                // true writes "R1" and false writes "R0", encoded as a buffer by BufferUtility.
                var command = readiness ? "R1" : "R0";
                return await _measurementControlPointCharacteristic.WriteAsync(
                    BufferUtility.GetBuffer(command)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return new AccessResult(AccessStatus.Failure, err: ex);
            }
        }

        public async Task<AccessResult> SetCaptureModeAsync(CaptureMode captureMode)
        {
            try
            {
                _captureMode = captureMode;
                // Only CaptureMode.FULL maps to "OF"; any other mode writes "OM". The field is
                // updated before the write, so it keeps the new mode even if the write fails.
                var buffer = BufferUtility.GetBuffer(_captureMode.Equals(CaptureMode.FULL) ? "OF" : "OM");
                // Unlike readiness there is no null check here; before SetupAsync this throws and
                // lands in the catch as Failure.
                return await _measurementControlPointCharacteristic.WriteAsync(buffer).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return new AccessResult(AccessStatus.Failure, err: ex);
            }
        }

        public async Task<AccessResult> SetupAsync(CancellationToken cancellationToken)
        {
            // The repo indexer throws when the handle is not loaded, and SetupAsync has no catch,
            // so that exception reaches the caller.
            _measurementControlPointCharacteristic = _characteristicRepo.Characteristics[
                _measurementControlPointHandleContext.Handle];
            

            // Resolution is synchronous, so when nothing threw the result is always Success.
            return await Task.FromResult(new AccessResult(AccessStatus.Success)).ConfigureAwait(false);
        }
    }
}
