/*
 * Contract for objects that can asynchronously restore their initial state.
 */
using System.Threading.Tasks;

namespace ValviTra.Class
{
    public interface IResetAsync
    {
        Task ResetAsync();
    }
}
