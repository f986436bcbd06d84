/*
 * Builds a view-model base that creates a state context, two named states and a signal coordinator
 * in its constructor. The states are exposed read-only as IStateInfo, while subclasses reach all
 * four objects through protected fields.
 */
using GalaSoft.MvvmLight;
using ValviTra.Stateful;
using ValviTra.Stateful.Impl;
using ValviTra.Stateful.Interface;

namespace SyveRio.ViewModel
{
    public class MainViewModelStates : ViewModelBase, IMainViewModelStates
    {
        protected readonly IStateContext _stateContext;
        protected readonly SignalCoordinator _clientReadinessCoordinator;

        /// <summary>
        /// Unlike the readonly fields above, these state fields can be reassigned by a subclass
        /// after construction.
        /// </summary>
        protected IState _clientNeverReady;
        protected IState _clientReady;

        public IStateInfo ClientNeverReady { get => _clientNeverReady; }
        public IStateInfo ClientReady { get => _clientReady; }


        public MainViewModelStates() : base()
        {
            _stateContext = new StateContext();

            _clientNeverReady = new State("ClientNeverReady");
            _clientReady = new State("ClientReady");

            _clientReadinessCoordinator = new SignalCoordinator(false);

        }
    }
}
