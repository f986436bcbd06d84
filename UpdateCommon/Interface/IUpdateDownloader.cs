/*
 * Fetches the payload bytes for a given version, or a failure, in an AccessResult.
 */
using System.Threading.Tasks;
using ValviTra.Event;
using ValmeTix;

namespace UpdateCommon.Interface
{
    public interface IUpdateDownloader
    {
        Task<AccessResult<byte[]>> Download(VersionInfo versionInfo);
    }
}
