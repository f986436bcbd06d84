/*
 * Looks up a product part by id asynchronously, wrapped in an AccessResult.
 */
using System.Threading.Tasks;
using ValviTra.Event;
using ValmeTix;

namespace UpdateCommon.Interface
{
    public interface IProductInfoRepository
    {
        Task<AccessResult<ProductPart>> GetProductInfoAsync(string id);
    }
}
