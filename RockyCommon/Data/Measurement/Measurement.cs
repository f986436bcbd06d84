/*
 * Defines the records that the bridge fills and the sequence context collects. Measurement holds
 * one reading, Result holds final OD and OS values with their statuses, and Sequence bundles lists
 * of both with device and patient details. All three use opt-in JSON serialization, so only
 * members marked JsonProperty are written. Sequence's Measurements and Results lists carry no such
 * mark and are left out of its JSON. Reading values stay as the strings split from device data,
 * with no numeric conversion.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ValviTra.Conversion;
using System;
using System.Collections.Generic;

namespace RockyCommon.Data.Measurement
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Measurement
    {
        [JsonProperty]
        public string Guid { get; set; }
        [JsonProperty]
        public string SequenceGuid { get; set; }
        /// <summary>
        /// The format string given to the converter keeps tenths of a second and has no time zone
        /// part.
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(ValviTra.Conversion.DateTimeConverter), "yyyyMMddTHHmmss.f")]
        public DateTime TimeReceived { get; set; }
        /// <summary>
        /// Serialized as the enum member name rather than its numeric value.
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        public MeasurementType MeasurementType { get; set; }
        [JsonProperty] public string IOPValue { get; set; }
        [JsonProperty] public string WaveformRegionOfInterest { get; set; }
        [JsonProperty] public string Index { get; set; }
        [JsonProperty] public string Baseline { get; set; }
        [JsonProperty] public string MaxIndex { get; set; }
        [JsonProperty] public string MinIndex { get; set; }
        [JsonProperty] public string Delta { get; set; }
        [JsonProperty] public string Slope { get; set; }
        [JsonProperty] public string ETA { get; set; }
        [JsonProperty] public string SpringConstant { get; set; }
        [JsonProperty] public string MaxDisp { get; set; }
        [JsonProperty] public string SlopeIop { get; set; }
        [JsonProperty] public string EtaIop { get; set; }
        [JsonProperty] public string SpringConstantIop { get; set; }
        [JsonProperty] public string Timeshift { get; set; }
        [JsonProperty] public string LostEnergyRatio { get; set; }
        [JsonProperty] public string Sigma { get; set; }
        [JsonProperty] public string CalculatedIOP { get; set; }
        [JsonProperty] public string Trigger { get; set; }
        [JsonProperty] public string PosX { get; set; }
        [JsonProperty] public string PosY { get; set; }
        [JsonProperty] public string PosZ { get; set; }
        [JsonProperty] public string TiltX { get; set; }
        [JsonProperty] public string TiltY { get; set; }
        [JsonProperty] public string TiltZ { get; set; }
        [JsonProperty] public string BaselineDepartureIndex { get; set; }
        [JsonProperty] public string Status { get; set; }
        [JsonProperty] public string Species { get; set; }
    }

    public static class MeasurementTypeMethods
    {
        /// <summary>
        /// True only for IndividualOD and IndividualOS; every other MeasurementType returns false.
        /// </summary>
        public static bool IsIndividual(this MeasurementType mt)
        {
            return mt == MeasurementType.IndividualOD || mt == MeasurementType.IndividualOS;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Result
    {
        /// <summary>
        /// The Order values fix the XML element order: Guid, OD value and status, OS value and
        /// status, species, tap type, shot count.
        /// </summary>
        [JsonProperty]
        [System.Xml.Serialization.XmlElement(Order = 1)]
        public string Guid { get; set; }
        [JsonProperty]
        [System.Xml.Serialization.XmlElement(Order = 2)]
        public string OdValue { get; set; }
        [JsonProperty]
        [System.Xml.Serialization.XmlElement(Order = 3)]
        public string OdValueStatus { get; set; }
        [JsonProperty]
        [System.Xml.Serialization.XmlElement(Order = 4)]
        public string OsValue { get; set; }
        [JsonProperty]
        [System.Xml.Serialization.XmlElement(Order = 5)]
        public string OsValueStatus { get; set; }
        [JsonProperty]
        [System.Xml.Serialization.XmlElement(Order = 6)]
        public string Species { get; set; }
        [JsonProperty]
        [System.Xml.Serialization.XmlElement(Order = 7)]
        public string TapType { get; set; }
        [JsonProperty]
        [System.Xml.Serialization.XmlElement(Order = 8)]
        public string ShotCount { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Sequence
    {
        /// <summary>
        /// Both lists are kept by reference from the constructor, so later changes by whoever
        /// supplied them show through Measurements and Results.
        /// </summary>
        private readonly List<Measurement> _measurements;
        private readonly List<Result> _results;

        [JsonProperty]
        public string SequenceGuid { get; set; }
        [JsonProperty]
        public string DeviceName { get; set; }
        [JsonProperty]
        public string SerialNumber { get; set; }
        [JsonProperty]
        public string FirmwareRevision { get; set; }
        [JsonProperty]
        public string SoftwareRevision { get; set; }
        [JsonProperty]
        public string Battery_SoC { get; set; }
        [JsonProperty]
        public string Battery_SoH { get; set; }
        [JsonProperty]
        public string PatientId { get; set; }

        public List<Measurement> Measurements { get => _measurements; }
        public List<Result> Results { get => _results; }

        /// <summary>
        /// Leaves both lists null. Measurements and Results have no setter, so only the other
        /// constructor provides them.
        /// </summary>
        public Sequence()
        {
        }

        public Sequence(
            string sequenceGuid
            , string deviceName
            , string serialNumber
            , string firmwareRevision
            , string softwareRevision
            , string batterySoC
            , string batterySoH
            , string patientId
            , List<Measurement> measurementResults
            , List<Result> finalMeasurementResults)
        {
            SequenceGuid = sequenceGuid;
            DeviceName = deviceName;
            SerialNumber = serialNumber;
            FirmwareRevision = firmwareRevision;
            SoftwareRevision = softwareRevision;
            Battery_SoC = batterySoC;
            Battery_SoH = batterySoH;
            PatientId = patientId;
            _measurements = measurementResults;
            _results = finalMeasurementResults;
        }
    }

    /// <summary>
    /// AutoMap builds columns from Sequence's members, and Measurements is then excluded from the
    /// CSV.
    /// </summary>
    public class SequenceResultMap : CsvHelper.Configuration.ClassMap<Sequence>
    {
        public SequenceResultMap()
            : base()
        {
            AutoMap();

            Map(m => m.Measurements, true).Ignore();
        }
    }
}
