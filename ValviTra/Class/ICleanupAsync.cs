/*
 * Contract for objects that release their resources through an awaitable cleanup.
 */
using System.Threading.Tasks;

namespace ValviTra.Class
{
    public interface ICleanupAsync
    {
        Task CleanupAsync();
    }
}
