/*
 * Each check builds a fresh UpdateGateway on UpdateEndpoint, fetches every version of
 * CurrentVersion's product, and ranks them only with the injected comparator. Exceptions thrown
 * during the check are turned into a Failure result instead of propagating to the caller.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LanmeLia.Web.Impl;
using ValmeTix;
using ValviTra.Event;
using UpdateCommon.Interface;

namespace UpdateCommon.Impl
{
    /// <summary>
    /// Asks the update server for the versions of the current version's product and gives the
    /// newest one that is newer than the current; Success with a null Result when none is.
    /// </summary>
    public class RockyUpdateChecker : IUpdateChecker
    {
        private readonly UpdateContextConfiguration _configuration;
        private readonly IVersionInfoComparator _comparator;

        public RockyUpdateChecker(UpdateContextConfiguration configuration, VersionInfo currentVersion, IVersionInfoComparator comparator)
        {
            _configuration = configuration;
            _comparator = comparator;
            CurrentVersion = currentVersion;
        }

        /// <summary>
        /// This is read on every check, so changing it moves the baseline for the next
        /// CheckForUpdateAsync.
        /// </summary>
        public VersionInfo CurrentVersion { get; set; }

        public async Task<AccessResult<VersionInfo>> CheckForUpdateAsync()
        {
            try
            {
                var versions = await new UpdateGateway(_configuration.UpdateEndpoint)
                    .GetVersionInfos(new ProductPartIdentifier { Id = CurrentVersion.ProductId }).ConfigureAwait(false);
                // A non-Success gateway answer is wrapped into a Failure without its Result being
                // looked at.
                if (versions.Status != AccessStatus.Success)
                {
                    return AccessResult<VersionInfo>.Failure(versions);
                }

                // The filter keeps only versions strictly newer than CurrentVersion, and the fold
                // keeps the largest. The null seed makes an empty list give null instead of making
                // Aggregate throw. Example: current 2.0 with server versions 1.9, 2.1 and 2.3
                // gives 2.3. When two versions compare equal, the one listed first is kept.
                var newest = versions.Result
                    .Where(v => _comparator.Compare(v, CurrentVersion) > 0)
                    .Aggregate((VersionInfo)null, (best, v) => best == null || _comparator.Compare(v, best) > 0 ? v : best);
                return AccessResult<VersionInfo>.Success(newest);
            }
            catch (Exception e)
            {
                return AccessResult<VersionInfo>.Failure(err: e);
            }
        }
    }
}
