/*
 * Declares the asynchronous product-part operations, each reporting its outcome through an
 * AccessResult.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ValviTra.Event;
using ValmeTix;

namespace LanmeLia.Web.Interface
{
    public interface IProductGateway
    {
        Task<AccessResult<ProductPartIdentifier>> Add(ProductPart product);

        Task<AccessResult<ProductPart>> GetProduct(ProductPartIdentifier productIdentifier);

        Task<AccessResult<List<ProductPart>>> GetProducts();

        Task<AccessResult> Remove(ProductPartIdentifier productIdentifier);
    }
}
