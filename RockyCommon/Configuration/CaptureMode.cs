namespace RockyCommon.Configuration
{
    /// <summary>
    /// Describes the available capture modes.
    /// </summary>
    public enum CaptureMode
    {
        /// <summary>
        /// Capture modes offered to SetCaptureModeAsync. No numeric values are assigned.
        /// </summary>
        FULL,

        MINIMAL,

        /// <summary>
        /// The full capture also reads the tap type and shot count of the final result.
        /// </summary>
        DETAILED = FULL,

        /// <summary>
        /// The data formats offered to the user: three points of data is the minimal capture,
        /// post-hoc data the full one.
        /// </summary>
        Format3_Points_Data = MINIMAL,

        Format9_PostHoc = FULL,
    }

}
