/*
 * Named state holder that starts as NotEntered, keeps its status in a settable property, and
 * relays status changes to subscribers through an event that StateContext raises after changing
 * the status.
 */
using System.Diagnostics;
using ValviTra.Event;
using ValviTra.Stateful.Interface;


namespace ValviTra.Stateful.Impl
{
    [DebuggerDisplay("{Name}")]
    public class State : IState, IStateInfoController, IStateInfo
    {
        public State(string name)
        {
            Name = name;
            CurStatus = StateStatus.NotEntered;
        }

        public string Name { get; set; }

        public StateStatus CurStatus { get; set; }

        /// <summary>
        /// Backing delegate behind the public event's custom accessors; RaiseOnStatusChanged is the
        /// only place that invokes it.
        /// </summary>
        private event StatusChangeHandler _onStatusChanged;
        public event StatusChangeHandler OnStatusChanged
        {
            add
            {
                _onStatusChanged += value;
            }
            remove
            {
                _onStatusChanged -= value;
            }
        }

        public void RaiseOnStatusChanged(IStatusChangeInfo statusChangeInfo)
        {
            // Passes this state as the sender and wraps the change details; when there are no
            // subscribers, nothing is invoked.
            _onStatusChanged?.Invoke(this, new EventArgsWrapper<IStatusChangeInfo>(statusChangeInfo));
        }
    }
}
