/*
 * Exposes, read-only, the version an update checker compares against.
 */
using ValmeTix;

namespace UpdateCommon.Interface
{
    public interface IUpdateCheckerInfo
    {
        VersionInfo CurrentVersion { get; }
    }
}
