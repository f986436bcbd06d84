/*
 * Holds the async handler type for the update-finished event, which receives the context that ran.
 */
using System.Threading.Tasks;

namespace UpdateCommon.Interface
{
    public static class IUpdateContextDelegate
    {
        public delegate Task OnUpdateFinishedHandler(IUpdateContext updateContext);
    }
}
