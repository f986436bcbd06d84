/*
 * Turns device captures into measurement objects and raises them as events. SetupAsync registers
 * two captures with the capture context. One is for final results. The other is for individual
 * measurements, and its handle set and client characteristic configuration depend on the
 * configured capture mode. Each capture calls a handler with a list of CaptureData:
 * HandleMeasurement merges the entries of one call into a single Measurement by handle type, and
 * HandleFinalMeasurement parses a colon-separated Result from the first entry. The unsubscribe
 * handles returned by setup are kept in two fields and released by CleanupAsync or ResetAsync.
 */
using ConnectCommon.BLE;
using ConnectCommon.Capture;
using ConnectCommon.Capture.Interface;
using log4net;
using ValviTra.Class;
using ValviTra.Conversion;
using ValviTra.Control;
using ValviTra.Event;
using ValviTra.Utility;
using RockyCommon.Configuration;
using RockyCommon.Data.Measurement;
using RockyCommon.Data.Publish;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace RockyCommon.Data.Bridge
{
    using Measurement = RockyCommon.Data.Measurement.Measurement;

    /// <summary>
    /// Parsing helpers used by the bridge: a time comparison and readers that step through
    /// colon-separated fields with a shared index.
    /// </summary>
    public static class BridgeUtilityMethods
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BridgeUtilityMethods));

        /// <summary>
        /// Returns whichever time has fewer ticks and keeps the first argument on a tie; for
        /// 10:00:05 and 10:00:03 it returns 10:00:03. Only Ticks are compared, so DateTimeKind is
        /// not taken into account.
        /// </summary>
        public static DateTime Earlier(DateTime timeReceived, DateTime otherTimeReceived)
        {
            if (otherTimeReceived.Ticks < timeReceived.Ticks)
            {
                timeReceived = otherTimeReceived;
            }

            return timeReceived;
        }

        /// <summary>
        /// Reads values[i] and advances i even when parsing fails, so a caller stepping through
        /// fields stays aligned. An unparsable field yields null, and an index past the end throws.
        /// </summary>
        private static int? TryParseInt(string[] values, ref int i)
        {
            if (int.TryParse(values[i++], out int result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Same contract as TryParseInt, for float fields.
        /// </summary>
        private static float? TryParseFloat(string[] values, ref int i)
        {
            if (float.TryParse(values[i++], out float result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Fills only the detail fields of an existing Measurement from a colon-separated string
        /// and leaves its other fields untouched.
        /// </summary>
        public static void BuildMeasurementDetails(ref Measurement measurementResult, string data)
        {
            try
            {
                // A null string throws here, and the error is only logged.
                var values = data.Split(':');
                // Index 0 is skipped, and the sixteen fields after it are read in a fixed order,
                // so the string needs at least 17 parts. For example, "x:a:b:..." gives Baseline
                // "a" and BaselineDepartureIndex "b".
                var i = 1;
                measurementResult.Baseline = values[i++];
                measurementResult.BaselineDepartureIndex = values[i++];
                measurementResult.MinIndex = values[i++];
                measurementResult.MaxIndex = values[i++];
                measurementResult.Delta = values[i++];
                measurementResult.Slope = values[i++];
                measurementResult.ETA = values[i++];
                measurementResult.SpringConstant = values[i++];
                measurementResult.MaxDisp = values[i++];
                measurementResult.SlopeIop = values[i++];
                measurementResult.EtaIop = values[i++];
                measurementResult.SpringConstantIop = values[i++];
                measurementResult.Timeshift = values[i++];
                measurementResult.LostEnergyRatio = values[i++];
                measurementResult.Sigma = values[i++];
                measurementResult.CalculatedIOP = values[i++];
            }
            catch (Exception e)
            {
                // A short string throws IndexOutOfRangeException part way through. Fields already
                // assigned keep their new values, later ones are left as they were, and the caller
                // sees no error.
                log.Error(e);
            }
        }
    }

    public class RockyBridgeInfoHandlers
    {
        /// <summary>
        /// Handlers return Task so the bridge can await them; the bridge passes itself as the
        /// IRockyBridgeInfo sender.
        /// </summary>
        public delegate Task MeasurementResultCapturedHandler(IRockyBridgeInfo sender, Measurement measurementResult);
        public delegate Task FinalMeasurementResultCapturedHandler(IRockyBridgeInfo sender, Result finalMeasurementResult);
    }

    public class RockyBridgeDefault : IRockyBridge
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(RockyBridgeDefault));
        private readonly ICaptureContext _captureContext;
        private readonly CaptureMode _captureMode;
        private readonly List<HandleContext> _handleContexts;
        /// <summary>
        /// Handle contexts from device settings, keyed by HandleType so setup can look up each
        /// handle by its RockyHandleType name.
        /// </summary>
        private readonly Dictionary<string, HandleContext> _outputTypeToHandleContexts;
        /// <summary>
        /// Unsubscribe handle for the final-result capture. It is non-null only after a successful
        /// setup, until UnsubscribeAsync releases it.
        /// </summary>
        private ValviTra.Event.IUnsubscribableAsync _stopWatchingFinal;
        /// <summary>
        /// Unsubscribe handle for the per-measurement capture, with the same lifetime as the
        /// final-result handle.
        /// </summary>
        private ValviTra.Event.IUnsubscribableAsync _stopWatchingIndividual;

        public event RockyBridgeInfoHandlers.MeasurementResultCapturedHandler OnMeasurementResultCaptured;
        public event RockyBridgeInfoHandlers.FinalMeasurementResultCapturedHandler OnFinalMeasurementResultCaptured;

        public RockyBridgeDefault(
              ICaptureContext captureContext
            , SyveRioContextConfiguration configuration)
        {
            _captureContext = captureContext;
            // Read once at construction. It decides how the measurement capture is set up and how
            // many final-result fields are parsed.
            _captureMode = configuration.UserSettings.CaptureMode;
            _handleContexts = configuration.DeviceSettings.HandleConfigurations;
            // Two handle configurations with the same HandleType make ToDictionary throw
            // ArgumentException, so construction fails.
            _outputTypeToHandleContexts = _handleContexts.ToDictionary(h => h.HandleType);
        }

        public IRockySequenceContext SequenceContext { get; }

        public async Task CleanupAsync()
        {
            await UnsubscribeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Releases the final capture first, then the individual one, and sets each field to null
        /// after release so a second call does nothing. Any exception is caught and ignored, so
        /// CleanupAsync and ResetAsync finish without reporting it.
        /// </summary>
        private async Task UnsubscribeAsync()
        {
            try
            {
                if (_stopWatchingFinal != null)
                {
                    await _stopWatchingFinal.UnsubscribeAsync().ConfigureAwait(false);
                    _stopWatchingFinal = null;
                }

                if (_stopWatchingIndividual != null)
                {
                    await _stopWatchingIndividual.UnsubscribeAsync().ConfigureAwait(false);
                    _stopWatchingIndividual = null;
                }
            }
            catch (Exception) { }
        }

        public async Task ResetAsync()
        {
            await UnsubscribeAsync().ConfigureAwait(false);
        }

        public async Task<AccessResult> SetupAsync(System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // The final-result capture is chained first and the per-measurement capture
                // second; the chain's AccessResult is what the method returns.
                var chain = new CancellableExecutionChain(cancellationToken);
                chain
                    .Chain(async () =>
                    {
                        var result = await SetupFinalMeasurementCapture().ConfigureAwait(false);
                        if (result.Status == AccessStatus.Success)
                        {
                            _stopWatchingFinal = result.Result;
                        }

                        return result;
                    })
                    .Chain(async () =>
                    {
                        var result = await SetupMeasurementCapture().ConfigureAwait(false);
                        if (result.Status == AccessStatus.Success)
                        {
                            _stopWatchingIndividual = result.Result;
                        }

                        return result;
                    });

                return await chain.ExecuteAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Any exception that reaches here becomes a Failure result that carries the
                // exception.
                return new AccessResult(AccessStatus.Failure, err: e);
            }
        }

        private async Task<AccessResult<IUnsubscribableAsync>> SetupMeasurementCapture()
        {
            AccessResult<IUnsubscribableAsync> result;

            // MINIMAL mode subscribes only to the Measurement handle, using indications. Other
            // modes use notifications and also collect the waveform and details handles, so
            // HandleMeasurement must handle all three handle types.
            if (_captureMode.Equals(CaptureMode.MINIMAL))
            {
                // A handle type missing from the configuration throws KeyNotFoundException at
                // these lookups.
                result = await _captureContext.CaptureAsync(
                       HandleMeasurement
                     , _outputTypeToHandleContexts[RockyHandleType.Measurement.GetName()]
                     , ClientCharacteristicConfiguration.INDICATE
                     , "Measurement"
                     , 100000000
                     , _outputTypeToHandleContexts[RockyHandleType.Measurement.GetName()]
                    ).ConfigureAwait(false);
            }
            else
            {
                result = await _captureContext.CaptureAsync(
                    HandleMeasurement
                    , _outputTypeToHandleContexts[RockyHandleType.Measurement.GetName()]
                    , ClientCharacteristicConfiguration.NOTIFY
                    , "Individual"
                    , 100000000
                    , _outputTypeToHandleContexts[RockyHandleType.Measurement.GetName()]
                    , _outputTypeToHandleContexts[RockyHandleType.MeasurementWaveform.GetName()]
                    , _outputTypeToHandleContexts[RockyHandleType.MeasurementDetails.GetName()]
                    ).ConfigureAwait(false);
            }

            // The SetupAsync chain step also sets this field; both store the same result.
            if (result.Status == AccessStatus.Success)
            {
                _stopWatchingIndividual = result.Result;
            }

            return result;
        }

        /// <summary>
        /// Builds one Measurement from every entry of a single callback. Because the method is
        /// async void, no caller sees it complete, so every error is caught and logged below.
        /// </summary>
        private async void HandleMeasurement(List<CaptureData> capturedData)
        {
            try
            {
                var measurement = new Measurement();
                // Starts at the current time and drops to the earliest TimeReceived among the
                // entries, so the measurement carries the arrival time of its earliest part.
                var timeReceived = DateTime.Now;

                foreach (var data in capturedData)
                {
                    timeReceived = BridgeUtilityMethods.Earlier(timeReceived, data.TimeReceived);

                    if (data.HandleContext.HandleType.Equals(RockyHandleType.Measurement.GetName()))
                    {
                        var values = BufferUtility.ReadString(data.Data).Split(':');
                        var i = 0;
                        // The first field is the side. The match is exact and case-sensitive, and
                        // any value other than "OS" or "OD" aborts the whole callback without
                        // raising the event.
                        var side = values[i++];

                        if (side.Equals("OS"))
                            measurement.MeasurementType = MeasurementType.IndividualOS;
                        else if (side.Equals("OD"))
                            measurement.MeasurementType = MeasurementType.IndividualOD;
                        else
                            throw new InvalidOperationException($"Side, \"{side}\", must be \"OD\" or \"OS\"");

                        // Ten fields follow the side in a fixed order. The string therefore needs
                        // at least 11 parts, or the catch drops the whole batch.
                        measurement.IOPValue = values[i++];
                        measurement.Status = values[i++];
                        measurement.Species = values[i++];
                        measurement.Trigger = values[i++];
                        measurement.PosX = values[i++];
                        measurement.PosY = values[i++];
                        measurement.PosZ = values[i++];
                        measurement.TiltX = values[i++];
                        measurement.TiltY = values[i++];
                        measurement.TiltZ = values[i++];
                    }
                    else if (data.HandleContext.HandleType.Equals(RockyHandleType.MeasurementWaveform.GetName()))
                    {
                        var values = BufferUtility.ReadUInt16Array(data.Data);
                        var sb = new StringBuilder();

                        // Skips the first element. Each remaining value's bytes are reversed and
                        // written as hex with no separators. On a little-endian machine 0x1234
                        // gives bytes 34 12, reversed to 12 34 and written as "1234", so [5,
                        // 0x1234, 0x00FF] yields "123400FF".
                        foreach (var value in values.Skip(1).ToArray())
                        {
                            var bytes = BitConverter.GetBytes(value);
                            Array.Reverse(bytes);
                            sb.Append(BitConverter.ToString(bytes).Replace("-", string.Empty));
                        }

                        measurement.WaveformRegionOfInterest = sb.ToString();
                    }
                    else if (data.HandleContext.HandleType.Equals(RockyHandleType.MeasurementDetails.GetName()))
                    {
                        var details = BufferUtility.ReadString(data.Data);

                        // The details parser logs its own errors. A malformed details string
                        // therefore leaves the measurement partly filled, but the measurement is
                        // still raised.
                        BridgeUtilityMethods.BuildMeasurementDetails(ref measurement, details);
                    }
                    else
                        throw new InvalidOperationException($"Invalid handle type: {data.HandleContext.HandleType}");
                }

                // Assigned after the loop so the earliest time across all entries is used.
                measurement.TimeReceived = timeReceived;

                // With several subscribers, every one is invoked, but only the last one's Task is
                // awaited.
                if (OnMeasurementResultCaptured != null)
                {
                    await OnMeasurementResultCaptured(this, measurement).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        /// <summary>
        /// Final results always use indications on the FinalResult handle, whatever the capture
        /// mode.
        /// </summary>
        private async Task<AccessResult<IUnsubscribableAsync>> SetupFinalMeasurementCapture()
        {
            var result = await _captureContext.CaptureAsync(
                HandleFinalMeasurement
                , _outputTypeToHandleContexts[RockyHandleType.FinalResult.GetName()]
                , ClientCharacteristicConfiguration.INDICATE
                , "Final"
                , 100000000
                , _outputTypeToHandleContexts[RockyHandleType.FinalResult.GetName()]
                ).ConfigureAwait(false);

            if (result.Status == AccessStatus.Success)
            {
                _stopWatchingFinal = result.Result;
            }

            return result;
        }
        /// <summary>
        /// Parses only the first captured entry; an empty list throws, and the error is logged.
        /// Result.Guid is not set here.
        /// </summary>
        private async void HandleFinalMeasurement(List<CaptureData> capturedData)
        {
            try
            {
                var values = ValviTra.Utility.BufferUtility.ReadString(capturedData[0].Data).Split(':');
                var result = new Result();
                var i = 0;

                // Field order is OD value, OD status, OS value, OS status, species, so at least
                // five parts are needed.
                result.OdValue = values[i++];
                result.OdValueStatus = values[i++];
                result.OsValue = values[i++];
                result.OsValueStatus = values[i++];
                result.Species = values[i++];

                // DETAILED mode reads two more fields, seven parts in all. In every other mode any
                // extra parts are ignored.
                if (_captureMode == CaptureMode.DETAILED)
                {
                    result.TapType = values[i++];
                    result.ShotCount = values[i++];
                }

                if (OnFinalMeasurementResultCaptured != null)
                {
                    await OnFinalMeasurementResultCaptured(this, result);
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }
    }
}
