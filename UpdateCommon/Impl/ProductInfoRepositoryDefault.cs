/*
 * Fetches a product part's information from the update server. Each call builds a new
 * ProductGateway on the configured UpdateEndpoint, wraps the id in a ProductPartIdentifier and
 * returns the gateway's result unchanged. Exceptions thrown by the gateway are not caught here,
 * unlike in RockyUpdateChecker.
 */
using System.Threading.Tasks;
using LanmeLia.Web.Impl;
using ValmeTix;
using ValviTra.Event;
using UpdateCommon.Interface;

namespace UpdateCommon.Impl
{
    public class ProductInfoRepositoryDefault : IProductInfoRepository
    {
        private readonly UpdateContextConfiguration _configuration;

        public ProductInfoRepositoryDefault(UpdateContextConfiguration configuration)
        {
            _configuration = configuration;
        }

        public async Task<AccessResult<ProductPart>> GetProductInfoAsync(string id)
        {
            return await new ProductGateway(_configuration.UpdateEndpoint)
                .GetProduct(new ProductPartIdentifier { Id = id }).ConfigureAwait(false);
        }
    }
}
