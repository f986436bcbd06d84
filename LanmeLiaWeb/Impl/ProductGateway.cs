/*
 * Implements IProductGateway as thin calls into HttpCommon, appending fixed /product/part paths to
 * the base endpoint given at construction. Add uses PUT with a JSON body, and both reads use GET
 * with the response deserialized into product parts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ValviTra.Event;
using ValmeTix;
using LanmeLia.Web.Interface;

namespace LanmeLia.Web.Impl
{
    public class ProductGateway : IProductGateway
    {
        private readonly string _updateEndpoint;

        public ProductGateway(string updateEndpoint)
        {
            _updateEndpoint = updateEndpoint;
        }

        public async Task<AccessResult<ProductPartIdentifier>> Add(ProductPart product)
        {
            return await HttpCommon.Put<ProductPart, ProductPartIdentifier>(_updateEndpoint + "/product/part", product)
                .ConfigureAwait(false);
        }

        public async Task<AccessResult<ProductPart>> GetProduct(ProductPartIdentifier productIdentifier)
        {
            return await HttpCommon.GetAndTransform<ProductPart>(_updateEndpoint + "/product/part/" + productIdentifier.Id)
                .ConfigureAwait(false);
        }

        public async Task<AccessResult<List<ProductPart>>> GetProducts()
        {
            return await HttpCommon.GetAndTransform<List<ProductPart>>(_updateEndpoint + "/product/part")
                .ConfigureAwait(false);
        }

        public async Task<AccessResult> Remove(ProductPartIdentifier productIdentifier)
        {
            return await Task.FromResult(new AccessResult(AccessStatus.Failure, "This is API function is not implemented yet.", null)).ConfigureAwait(false);
        }
    }
}
