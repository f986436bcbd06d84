/*
 * Declares asynchronous operations for publishing update versions, reading and removing version
 * information, and fetching an update's download link, each returning an AccessResult.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ValviTra.Event;
using ValmeTix;

namespace LanmeLia.Web.Interface
{
    public interface IUpdateGateway
    {
        Task<AccessResult<VersionInfoIdentifier>> Update(UpdateConfiguration updateConfiguration);

        Task<AccessResult<List<VersionInfo>>> GetVersionInfos(ProductPartIdentifier productIdentifier);

        Task<AccessResult<object>> Remove(VersionInfoIdentifier versionInfoIdentifier);

        Task<AccessResult<VersionInfo>> GetVersionInfo(VersionInfoIdentifier versionInfoIdentifier);

        /// <summary>
        /// Yields the response text itself rather than a parsed object.
        /// </summary>
        Task<AccessResult<string>> GetUpdateDownloadLinkAsync(string updateId);
    }
}
