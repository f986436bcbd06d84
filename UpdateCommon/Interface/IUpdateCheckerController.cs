using System.Threading.Tasks;
using ValviTra.Event;
using ValmeTix;

namespace UpdateCommon.Interface
{
    public interface IUpdateCheckerController
    {
        /// <summary>
        /// The Assembly Version of the associated Product we want to check to check for Updates from our Version and Update Server.
        /// </summary>
        VersionInfo CurrentVersion { set; }
        /// <summary>
        /// Set CurrentVersion before calling, since it is the baseline this check compares against.
        /// </summary>
        Task<AccessResult<VersionInfo>> CheckForUpdateAsync();
    }
}
