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
    }

}
