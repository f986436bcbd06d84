using ValviTra.Class;
using UpdateCommon.Interface;

namespace UpdateCommon
{
    /// <summary>
    /// Couples the version string used for comparison with the checker that performs that
    /// comparison.
    /// </summary>
    public interface IVersionContext : ISetupAsync
    {
        /// <summary>
        /// The Version of the Update Item used for comparison with newly downloaded Updates
        /// </summary>
        string Version { get; }
        /// <summary>
        /// The Updater Object that will be used to compare version and get Updates
        /// </summary>
        IUpdateChecker Updater { get; }
    }
}
