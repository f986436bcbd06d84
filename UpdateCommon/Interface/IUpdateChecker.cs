/*
 * Joins IUpdateCheckerController and IUpdateCheckerInfo, and redeclares CurrentVersion with a
 * getter and a setter; the new modifier hides the inherited member of that name.
 */
using ValmeTix;

namespace UpdateCommon.Interface
{
    public interface IUpdateChecker : IUpdateCheckerController, IUpdateCheckerInfo
    {
        new VersionInfo CurrentVersion { get; set; }
    }
}
