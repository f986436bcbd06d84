/*
 * Implements IUpdateGateway by mapping each operation onto an HTTP call against the base endpoint
 * given at construction. Version lookups pass their identifiers as query parameters through
 * HttpCommon. Creating an update uses PUT with a JSON body, and removing a version uses DELETE
 * with form-encoded fields.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValviTra.Event;
using ValmeTix;
using LanmeLia.Web.Interface;

namespace LanmeLia.Web.Impl
{
    public class UpdateGateway : IUpdateGateway
    {
        private readonly string _updateEndpoint;

        public UpdateGateway(string updateEndpoint)
        {
            _updateEndpoint = updateEndpoint;
        }

        public async Task<AccessResult<VersionInfoIdentifier>> Update(UpdateConfiguration updateConfiguration)
        {
            return await HttpCommon.Put<UpdateConfiguration, VersionInfoIdentifier>(_updateEndpoint + "/update/version", updateConfiguration)
                .ConfigureAwait(false);
        }

        public async Task<AccessResult<VersionInfo>> GetVersionInfo(VersionInfoIdentifier versionInfoIdentifier)
        {
            // Identifiers travel as query parameters. For example, ProductId "P" and VersionNumber
            // "1.0" request "/version?ProductId=P&VersionNumber=1.0".
            return await HttpCommon.GetAndTransform<VersionInfo>(_updateEndpoint + "/version", new Dictionary<string, string>()
            {
                {"ProductId", versionInfoIdentifier.ProductId},
                {"VersionNumber", versionInfoIdentifier.VersionNumber},
            }).ConfigureAwait(false);
        }

        public async Task<AccessResult<string>> GetUpdateDownloadLinkAsync(string updateId)
        {
            try
            {
                // Unlike the other reads, this calls GetAsync directly and returns the body text
                // as-is instead of JSON-deserializing it. A non-success status reports the status
                // code and reason phrase, not the body.
                using (var response =
                    await HttpCommon.GetAsync(_updateEndpoint + "/update/" + updateId))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        return AccessResult<string>.Success(await response.Content.ReadAsStringAsync());
                    }

                    return AccessResult<string>.Failure($"{response.StatusCode}: {response.ReasonPhrase}", null);
                }
            }
            catch (Exception e)
            {
                return AccessResult<string>.Failure(null, e);
            }
        }

        public async Task<AccessResult<List<VersionInfo>>> GetVersionInfos(ProductPartIdentifier productIdentifier)
        {
            // Only the product id is sent, and the trailing slash stays on the path in front of
            // the query.
            return await HttpCommon
                .GetAndTransform<List<VersionInfo>>(_updateEndpoint + "/version/product/", new Dictionary<string, string>()
                {
                    {"ProductId", productIdentifier.Id},
                }).ConfigureAwait(false);
        }

        public async Task<AccessResult<object>> Remove(VersionInfoIdentifier versionInfoIdentifier)
        {
            // The identifiers go in the DELETE request body rather than the URL, and a success
            // body is deserialized as a plain object.
            return await HttpCommon
                .Delete<object>(_updateEndpoint + "/version/product/", new Dictionary<string, string>()
            {
                {"ProductId", versionInfoIdentifier.ProductId},
                {"VersionNumber", versionInfoIdentifier.VersionNumber},
            }).ConfigureAwait(false);
        }
    }
}
