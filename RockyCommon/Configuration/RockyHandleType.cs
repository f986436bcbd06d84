/*
 * Defines two enumerations of the device's characteristic handles, a current set and a legacy set.
 * Every member carries a readable Description attribute, and most members of the current set also
 * carry a DefaultCommand attribute naming the GATT operation tied to that handle. The integer
 * values are explicit, and the two sets number the same handle differently. A value cast from one
 * enum to the other therefore lands on a different handle: DeviceName, for example, is 0 in
 * RockyHandleType but 1 in RockyHandleTypeLegacy.
 */
using ConnectCommon.BLE.Interface.Service;
using System;
using System.ComponentModel;

namespace RockyCommon.Configuration
{

    /// <summary>
    /// Provides the configured handles for Rocky devices.
    /// </summary>
    public enum RockyHandleType
    {

        /// <summary>
        /// Values run from 0 to 17 with no gaps, and the plain information handles from here to
        /// BatteryInformation are all tagged for reading.
        /// </summary>
        [Description("Device Name")]
        [DefaultCommand(GATTOperation.Read)]
        DeviceName = 0,

        [Description("Manufacturer Name")]
        [DefaultCommand(GATTOperation.Read)]
        ManufacturerName = 1,

        [Description("Serial Number")]
        [DefaultCommand(GATTOperation.Read)]
        SerialNumber = 2,

        [Description("Firmware Revision")]
        [DefaultCommand(GATTOperation.Read)]
        FirmwareRevision = 3,

        [Description("Software Revision")]
        [DefaultCommand(GATTOperation.Read)]
        SoftwareRevision = 4,

        [Description("Battery Information")]
        [DefaultCommand(GATTOperation.Read)]
        BatteryInformation = 5,

        /// <summary>
        /// Tagged as write with response, so a write here waits for the device to acknowledge it,
        /// unlike the read-only handles above.
        /// </summary>
        [Description("Measurement Control Point")]
        [DefaultCommand(GATTOperation.WriteWithResponse)]
        MeasurementControlPoint = 6,

        [Description("Final Result")]
        [DefaultCommand(GATTOperation.Read)]
        FinalResult = 7,

        [Description("Measurement Details")]
        [DefaultCommand(GATTOperation.Read)]
        MeasurementDetails = 8,

        [Description("Measurement Waveform")]
        [DefaultCommand(GATTOperation.Read)]
        MeasurementWaveform = 9,

        [Description("Measurement")]
        [DefaultCommand(GATTOperation.Read)]
        Measurement = 10,

        /// <summary>
        /// The service mode pair splits by direction: input is written without waiting for an
        /// acknowledgment, while output arrives as notifications.
        /// </summary>
        [Description("Service Mode Input")]
        [DefaultCommand(GATTOperation.WriteWithoutResponse)]
        ServiceModeInput = 11,

        [Description("Service Mode Output")]
        [DefaultCommand(GATTOperation.Notify)]
        ServiceModeOutput = 12,

        [Description("Update Control Point")]
        [DefaultCommand(GATTOperation.WriteWithResponse)]
        UpdateControlPoint = 13,

        /// <summary>
        /// Data is the only handle tagged with the Manufacturer operation.
        /// </summary>
        [Description("Data")]
        [DefaultCommand(GATTOperation.Manufacturer)]
        Data = 14,

        /// <summary>
        /// AuthChallenge and AuthResponse carry no DefaultCommand attribute, so a reflection lookup
        /// of that attribute finds nothing for these two members.
        /// </summary>
        [Description("Authentication Challenge")]
        AuthChallenge = 15,

        [Description("Authentication Response")]
        AuthResponse = 16,

        /// <summary>
        /// ModelNumber sits last at 17, apart from the other read-only information handles at 0 to
        /// 5.
        /// </summary>
        [Description("Model Number")]
        [DefaultCommand(GATTOperation.Read)]
        ModelNumber = 17,

    }

    /// <summary>
    /// Provides the legacy configured handles for Rocky devices.
    /// </summary>
    public enum RockyHandleTypeLegacy
    {

        /// <summary>
        /// Legacy members carry only a Description, which repeats the member name without spaces,
        /// and no DefaultCommand attribute; values run from 0 to 23.
        /// </summary>
        [Description("DateTime")]
        DateTime = 0,
        [Description("DeviceName")]
        DeviceName = 1,
        [Description("ManufacturerName")]
        ManufacturerName = 2,
        [Description("ModelNumber")]
        ModelNumber = 3,
        [Description("SerialNumber")]
        SerialNumber = 4,
        [Description("ClientReady")]
        ClientReady = 5,
        [Description("ServiceModePassword")]
        ServiceModePassword = 6,
        /// <summary>
        /// Here ServiceModeInput and ServiceModeOutput are 7 and 8, whereas the current enum
        /// numbers them 11 and 12.
        /// </summary>
        [Description("ServiceModeInput")]
        ServiceModeInput = 7,
        [Description("ServiceModeOutput")]
        ServiceModeOutput = 8,
        [Description("SequenceNumber")]
        SequenceNumber = 9,
        /// <summary>
        /// Final, individual and waveform measurements are split into OS and OD pairs, where the
        /// current enum has single FinalResult, Measurement and MeasurementWaveform handles.
        /// </summary>
        [Description("FinalMeasurementOS")]
        FinalMeasurementOS = 10,
        [Description("FinalMeasurementOD")]
        FinalMeasurementOD = 11,
        [Description("IndividualMeasurementOS")]
        IndividualMeasurementOS = 12,
        [Description("IndividualMeasurementOD")]
        IndividualMeasurementOD = 13,
        [Description("IndividualMeasurementWaveformOS")]
        IndividualMeasurementWaveformOS = 14,
        [Description("IndividualMeasurementWaveformOD")]
        IndividualMeasurementWaveformOD = 15,
        [Description("OSMeasurementIndex")]
        OSMeasurementIndex = 16,
        [Description("ODMeasurementIndex")]
        ODMeasurementIndex = 17,
        [Description("OSMeasurementDetails")]
        OSMeasurementDetails = 18,
        [Description("ODMeasurementDetails")]
        ODMeasurementDetails = 19,
        [Description("FinalNotification")]
        FinalNotification = 20,
        [Description("OSNotification")]
        OSNotification = 21,
        [Description("ODNotification")]
        ODNotification = 22,
        [Description("Trace")]
        Trace = 23,
    }

}
