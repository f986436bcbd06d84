namespace RockyCommon.Data.Measurement
{

    /// <summary>
    /// Describes the available measurement types.
    /// </summary>
    public enum MeasurementType
    {
        /// <summary>
        /// Declaration order fixes the implicit values, from IndividualOS = 0 to FinalOD = 3.
        /// </summary>
        IndividualOS,
        IndividualOD,
        FinalOS,
        FinalOD,
    }

}
