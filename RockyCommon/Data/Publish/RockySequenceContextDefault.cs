/*
 * Collects the measurements and final results of one sequence and publishes them. The record
 * methods append under an async lock and raise an event with a copy of the whole list, and each
 * measurement is stamped with the current sequence GUID. CommitAsync bundles a snapshot with the
 * device and patient properties into a Sequence for OnSequenceCommitted, then removes what it
 * committed. ResetAsync and CleanupAsync clear both lists and start a new GUID.
 */
using log4net;
using ValviTra.Class;
using ValviTra.Control;
using ValviTra.Event;
using RockyCommon.Data.Measurement;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RockyCommon.Data.Publish
{
    using Measurement = RockyCommon.Data.Measurement.Measurement;

    public class RockySequenceContextDefault : IRockySequenceContext
    {
        /// <summary>
        /// Replaced by CommitAsync and ResetSequence; measurements recorded after a replacement
        /// take the new value.
        /// </summary>
        private string _guid;
        public string SequenceGuid { get => _guid; }

        private static readonly ILog log = LogManager.GetLogger(typeof(RockySequenceContextDefault));
        private readonly List<Measurement> _measurementResults = new List<Measurement>();
        private readonly List<Result> _finalMeasurementResults = new List<Result>();
        /// <summary>
        /// Guards both lists. The record methods, CommitAsync and ResetSequence change the lists
        /// only while holding it.
        /// </summary>
        private readonly AsyncLocker _lock = new AsyncLocker();

        public RockySequenceContextDefault()
        {
            _guid = Guid.NewGuid().ToString();
        }

        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareRevision { get; set; }
        public string SoftwareRevision { get; set; }
        public string BatterySoC { get; set; }
        public string BatterySoH { get; set; }
        public string PatientId { get; set; }

        public event RockySequenceContextHandlers.MeasurementResultListHandler OnMeasurementResultsRecorded;
        public event RockySequenceContextHandlers.FinalMeasurementResultListHandler OnFinalMeasurementResultsRecorded;
        public event RockySequenceContextHandlers.SequenceResultHandler OnSequenceCommitted;

        public async Task CleanupAsync()
        {
            // The AccessResult is discarded, so a failed reset shows up only in the log.
            _ = await ResetSequence().ConfigureAwait(false);
        }

        public async Task<AccessResult> CommitAsync()
        {
            // The copies are taken under the lock, and the GUID changes with them, so a record
            // arriving during the commit belongs to the next sequence.
            List<Measurement> measurementResults;
            List<Result> finalMeasurementResults;
            string guid;
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                measurementResults = CopyMeasurementResults();
                finalMeasurementResults = CopyFinalMeasurementResults();
                guid = _guid;
                _guid = Guid.NewGuid().ToString();
            }

            // The Sequence gets the copies, so removing the committed records below does not
            // empty what subscribers receive.
            var sequence = new Sequence(
                guid,
                DeviceName,
                SerialNumber,
                FirmwareRevision,
                SoftwareRevision,
                BatterySoC,
                BatterySoH,
                PatientId,
                measurementResults,
                finalMeasurementResults);

            if (OnSequenceCommitted != null)
            {
                // Only the first step is awaited before the records are removed. If the handler
                // throws, the exception propagates and the records stay.
                await OnSequenceCommitted(sequence);
            }

            // Only the committed records are removed; records that arrived during the handler
            // stay for the next sequence.
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                // Contains uses reference equality because neither type overrides Equals, so only
                // the exact committed objects are removed. With three committed and one added
                // during the handler, one remains.
                _measurementResults.RemoveAll(measurementResults.Contains);
                _finalMeasurementResults.RemoveAll(finalMeasurementResults.Contains);
            }
            return new AccessResult(AccessStatus.Success);
        }

        private List<Result> CopyFinalMeasurementResults()
        {
            return new List<Result>(_finalMeasurementResults);
        }

        private List<Measurement> CopyMeasurementResults()
        {
            return new List<Measurement>(_measurementResults);
        }

        private async Task<AccessResult> ResetSequence()
        {
            // The GUID is replaced before the lock is taken; both lists are emptied after that.
            _guid = Guid.NewGuid().ToString();

            try
            {
                using (await _lock.LockAsync().ConfigureAwait(false))
                {
                    _measurementResults.Clear();
                    _finalMeasurementResults.Clear();
                }

                return new AccessResult(AccessStatus.Success);
            }
            catch (Exception e)
            {
                log.Error(e);
                return new AccessResult(AccessStatus.Failure);
            }
        }

        /// <summary>
        /// Final results are stored as given; unlike measurements, they get no sequence GUID.
        /// </summary>
        public async Task<AccessResult> RecordFinalMeasurementAsync(Result finalMeasurementResult)
        {
            try
            {
                using (await _lock.LockAsync().ConfigureAwait(false))
                {
                    _finalMeasurementResults.Add(finalMeasurementResult);

                    if (OnFinalMeasurementResultsRecorded != null)
                    {
                        // The handler gets a fresh copy and never sees later changes. It is
                        // awaited inside the locked block, before Success is returned.
                        await OnFinalMeasurementResultsRecorded(CopyFinalMeasurementResults()).ConfigureAwait(false);
                    }
                    return new AccessResult(AccessStatus.Success);
                }
            }
            catch (Exception e)
            {
                log.Error(e);
                return new AccessResult(AccessStatus.Failure, err: e);
            }
        }

        public async Task<AccessResult> RecordMeasurementAsync(Measurement measurementResult)
        {
            try
            {
                // Stamps the current sequence GUID before the measurement is stored. A null
                // argument throws here and is returned as Failure.
                measurementResult.SequenceGuid = _guid;

                using (await _lock.LockAsync().ConfigureAwait(false))
                {
                    _measurementResults.Add(measurementResult);

                    if (OnMeasurementResultsRecorded != null)
                    {
                        // Same pattern as final results: a copy of all measurements so far,
                        // awaited inside the locked block.
                        await OnMeasurementResultsRecorded(CopyMeasurementResults()).ConfigureAwait(false);
                    }

                    return new AccessResult(AccessStatus.Success);
                }
            }
            catch (Exception e)
            {
                log.Error(e);
                return new AccessResult(AccessStatus.Failure, err: e);
            }
        }

        public async Task ResetAsync()
        {
            _ = await ResetSequence().ConfigureAwait(false);
        }

        /// <summary>
        /// Nothing to prepare, so it always returns Success.
        /// </summary>
        public async Task<AccessResult> SetupAsync(System.Threading.CancellationToken cancellationToken)
        {
            return await Task.FromResult(new AccessResult(AccessStatus.Success));
        }
    }
}
