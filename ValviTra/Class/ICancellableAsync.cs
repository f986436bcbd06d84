/*
 * Contract for objects whose pending asynchronous work can be cancelled with an awaitable call.
 */
using System.Threading.Tasks;

namespace ValviTra.Class
{
    public interface ICancellableAsync
    {
        Task CancelAsync();
    }
}
