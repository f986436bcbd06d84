/*
 * Exposes two state descriptors: client never ready and client ready.
 */
using ValviTra.Stateful.Interface;

namespace SyveRio.ViewModel
{
    public interface IMainViewModelStates
    {
        IStateInfo ClientNeverReady { get; }
        IStateInfo ClientReady { get; }
    }
}
