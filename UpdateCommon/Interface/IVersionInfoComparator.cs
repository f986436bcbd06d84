/*
 * Compares two versions and returns the outcome as a short.
 */
namespace UpdateCommon.Interface
{
    public interface IVersionInfoComparator
    {
        short Compare(ValmeTix.VersionInfo versionInfo1, ValmeTix.VersionInfo versionInfo2);
    }
}
