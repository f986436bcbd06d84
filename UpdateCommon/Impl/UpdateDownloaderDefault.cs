/*
 * Downloads an update payload in two steps. It asks the update gateway at the configured endpoint
 * for a download link for the version's payload id, then fetches that link over HTTP and returns
 * the body bytes. A failed link lookup, a non-success HTTP status or any exception is logged and
 * returned as a failed AccessResult.
 */
using System;
using System.Threading.Tasks;
using log4net;
using ValviTra.Event;
using ValviTra.Http;
using ValmeTix;
using LanmeLia.Web.Impl;
using UpdateCommon.Interface;

namespace UpdateCommon.Impl
{
    using System.Net.Http;
    using LanmeLia.Web.Interface;

    public class UpdateDownloaderDefault : IUpdateDownloader
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(UpdateDownloaderDefault));
        private readonly UpdateContextConfiguration _configuration;

        public UpdateDownloaderDefault(UpdateContextConfiguration configuration)
        {
            _configuration = configuration;
        }

        public async Task<AccessResult<byte[]>> Download(VersionInfo versionInfo)
        {
            try
            {
                // A new gateway is built on each call from the endpoint held in configuration at
                // that moment.
                IUpdateGateway gateway = new UpdateGateway(_configuration.UpdateEndpoint);
                var downloadLink = await gateway.GetUpdateDownloadLinkAsync(versionInfo.UpdatePayloadId);

                if (downloadLink.Status == AccessStatus.Success)
                {
                    var httpClient = new HttpClient();
                    var response = await httpClient.GetAsync(downloadLink.Result);

                    if (response.IsSuccessStatusCode)
                    {
                        // The whole response body is buffered in memory before being returned.
                        return AccessResult<byte[]>.Success(await response.Content.ReadAsByteArrayAsync());
                    }

                    // A non-success status is turned into a readable reason that is both logged
                    // and carried in the failure.
                    var reason = GarvanorHttpUtility.GetReasonPhrase(response);
                    log.Error(reason);
                    return AccessResult<byte[]>.Failure(reason);
                }
                else
                {
                    log.Error(downloadLink.GetProblemPhrase());
                    return AccessResult<byte[]>.Failure(downloadLink);
                }
            }
            catch (Exception e)
            {
                log.Error(e);
                return AccessResult<byte[]>.Failure(err: e);
            }
        }
    }
}
