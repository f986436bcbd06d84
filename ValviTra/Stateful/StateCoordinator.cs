/*
 * Defines the status values, the state interfaces, and StateContext, which records entered states
 * as membership in one set. Enter, Leave and LeaveAllExceptFor change that set, update the
 * CurStatus of each affected state, then raise the state's own event followed by the context's
 * OnStateChanged. The Has queries read the set, while GetStatuses reads CurStatus from the states
 * themselves. Each async method takes the context's lock and runs the matching synchronous method,
 * which takes no lock of its own.
 */
using log4net;
using ValviTra.Control;
using ValviTra.Debug;
using ValviTra.Event;
using ValviTra.Stateful.Impl;
using ValviTra.Stateful.Interface;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;


namespace ValviTra.Stateful
{
    public enum StateStatus
    {
        /// <summary>
        /// NotEntered is the zero value, so it is also what default(StateStatus) gives.
        /// </summary>
        NotEntered,
        Entered
    }

    public interface IIgnitionArgs { }
}

namespace ValviTra.Stateful.Interface
{
    /// <summary>
    /// Extends IStateInfo with a raise method so that a controller can fire the state's change
    /// event from outside the state.
    /// </summary>
    public interface IState : IStateInfo
    {
        event StatusChangeHandler OnStatusChanged;

        void RaiseOnStatusChanged(IStatusChangeInfo statusChangeInfo);
    }

    public interface IStateController : IStateTracker
    {
        Task EnterAsync(IState state);

        void Enter(IState state);

        Task LeaveAsync(IState state);

        void Leave(IState state);

        Task LeaveAllExceptForAsync(params IState[] exceptFor);

        void LeaveAllExceptFor(params IState[] exceptFor);
    }

    public interface IStateCondition
    {
        IEnumerable<IStateInfo> MonitoredStates { get; }
    }

    public interface IStateContext : IStateTracker, IStateController
    {
        event EventHandler<Tuple<IStateInfo, IStatusChangeInfo>> OnStateChanged;
    }

    public interface IStateInfo
    {
        string Name { get; set; }

        /// <summary>
        /// Anyone holding the interface can set this. StateContext keeps it in step with its set,
        /// but setting it directly neither changes the set nor raises an event.
        /// </summary>
        StateStatus CurStatus { get; set; }

        event StatusChangeHandler OnStatusChanged;
    }

    public interface IStateInfoController
    {
        StateStatus CurStatus { get; set; }
    }

    public interface IStateTracker
    {
        Task<bool> HasAnyAsync(params IStateInfo[] states);

        bool HasAny(IStateInfo[] states);

        Task<bool> HasAllAsync(params IStateInfo[] states);

        bool HasAll(IStateInfo[] states);

        Task<bool> HasAsync(IStateInfo state);

        bool Has(IStateInfo state);

        Task<Dictionary<IStateInfo, StateStatus>> GetStatuses(params IStateInfo[] stateInfos);
    }

    public interface IStatusChangeInfo
    {
        IStateContext Invoker { get; }

        StateStatus Last { get; }

        StateStatus Current { get; }
    }
}

namespace ValviTra.Stateful.Impl
{
    [DebuggerDisplay("{StateReadout}")]
    public class StateContext : IStateContext, IStateTracker, IStateController
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(StateContext));
        private readonly AsyncLocker _lock = new AsyncLocker();

        /// <summary>
        /// Each entry is cast to the concrete State type, so this getter succeeds only when every
        /// member is a State instance.
        /// </summary>
        public HashSet<State> DebugStates
        {
            get
            {
                return new HashSet<State>(_states.Select(s => (State)s).ToList());
            }
        }

        public string StateReadout
        {
            // Lists names in the set's enumeration order, which is not the order of entry; an
            // empty context shows "(  )".
            get => "( " + string.Join(", ", _states.Select(s => s.Name).ToList()) + " )";
        }

        /// <summary>
        /// The set of entered states. Membership here is what HasAny, HasAll and Has report, and
        /// each state's CurStatus mirrors it.
        /// </summary>
        public HashSet<IState> _states = new HashSet<IState>();

        public event EventHandler<Tuple<IStateInfo, IStatusChangeInfo>> OnStateChanged;

        /// <summary>
        /// Perform an enter on an IState that causes it to become Entered
        /// </summary>
        /// <param name="state">The state that is to be entered</param>
        /// <returns>a Task</returns>
        public async Task EnterAsync(IState state)
        {
            // The lock is held for the whole of Enter, including every event handler it triggers.
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                Enter(state);
            }
        }

        public void Enter(IState state)
        {
            // Entering a state that is already present does nothing and raises no events.
            if (!_states.Contains(state))
            {
                _states.Add(state);
                // The status is set before the events fire, so handlers that read CurStatus or the
                // set already see the new value.
                state.CurStatus = StateStatus.Entered;
                var statusChangeInfo = new StatusChangeInfo
                {
                    Invoker = this,
                    Current = StateStatus.Entered,
                    Last = StateStatus.NotEntered,
                };
                // The state's own subscribers run before the context-wide OnStateChanged
                // subscribers.
                state.RaiseOnStatusChanged(statusChangeInfo);
                OnStateChanged?.Invoke(this, Tuple.Create((IStateInfo)state, (IStatusChangeInfo)statusChangeInfo));
            }
        }

        /// <summary>
        /// Perform a leave on an IState that causes it to become NotEntered
        /// </summary>
        /// <param name="state">The state that is to be left</param>
        /// <returns>a Task</returns>
        public async Task LeaveAsync(IState state)
        {
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                Leave(state);
            }
        }

        public void Leave(IState state)
        {
            // Leaving a state that is not present does nothing and raises no events.
            if (_states.Contains(state))
            {
                _states.Remove(state);
                state.CurStatus = StateStatus.NotEntered;
                var statusChangeInfo = new StatusChangeInfo
                {
                    Invoker = this,
                    Current = StateStatus.NotEntered,
                    Last = StateStatus.Entered,
                };
                state.RaiseOnStatusChanged(statusChangeInfo);
                OnStateChanged?.Invoke(this, Tuple.Create((IStateInfo)state, (IStatusChangeInfo)statusChangeInfo));
            }
        }

        /// <summary>
        /// Perform a leave on every registered state except the ones provided in a params list
        /// </summary>
        /// <param name="exceptFor"></param>
        /// <returns>A Task</returns>
        public async Task LeaveAllExceptForAsync(params IState[] exceptFor)
        {
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                LeaveAllExceptFor(exceptFor);
            }
        }

        public void LeaveAllExceptFor(params IState[] exceptFor)
        {
            // The states to leave are captured before the set shrinks. For example, with A, B and
            // C entered and exceptFor holding B and D, A and C are left, the set becomes just B,
            // and D is not added.
            var statesToLeave = new HashSet<IState>(_states.Except(exceptFor));
            // The set is cut down in one step before any event fires, so every handler sees the
            // final set rather than a partial one.
            _states.IntersectWith(exceptFor);

            // Events fire in the HashSet's enumeration order, not in any order the caller gives.
            foreach (var state in statesToLeave)
            {
                state.CurStatus = StateStatus.NotEntered;
                var statusChangeInfo = new StatusChangeInfo
                {
                    Invoker = this,
                    Current = StateStatus.NotEntered,
                    Last = StateStatus.Entered,
                };
                state.RaiseOnStatusChanged(statusChangeInfo);
                OnStateChanged?.Invoke(this, Tuple.Create((IStateInfo)state, (IStatusChangeInfo)statusChangeInfo));
            }
        }

        /// <summary>
        /// Methods to query whether the set if states are entered
        /// </summary>
        /// <param name="states"></param>
        /// <returns>Task of Bool</returns>
        public async Task<bool> HasAnyAsync(params IStateInfo[] states)
        {
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                return HasAny(states);
            }
        }

        public bool HasAny(IStateInfo[] states)
        {
            // True when any given state is in the set; an empty array gives false.
            return _states.Intersect(states).Any();
        }

        public async Task<bool> HasAllAsync(params IStateInfo[] states)
        {
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                return HasAll(states);
            }
        }

        public bool HasAll(IStateInfo[] states)
        {
            // Removes the entered states from the requested ones, and nothing left over means all
            // are entered. For example, with A and B entered, a request for A and C leaves C and
            // gives false. An empty array gives true, and duplicates in the request count once.
            return !new HashSet<IStateInfo>(states).Except(_states).Any();
        }

        public async Task<bool> HasAsync(IStateInfo state)
        {
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                return Has(state);
            }
        }

        public bool Has(IStateInfo state)
        {
            return _states.Contains(state);
        }

        public async Task<Dictionary<IStateInfo, StateStatus>> GetStatuses(params IStateInfo[] stateInfos)
        {
            using (await _lock.LockAsync())
            {
                // Reads each state's own CurStatus, not its membership in the set. A state listed
                // twice makes ToDictionary throw ArgumentException for the duplicate key.
                return stateInfos.ToDictionary<IStateInfo, IStateInfo, StateStatus>(s => s, s => s.CurStatus);
            }
        }
    }
}

namespace ValviTra.Stateful
{
    /// <summary>
    /// Describes one transition. The setters are limited to this assembly and derived types, so
    /// subscribers can only read it.
    /// </summary>
    internal class StatusChangeInfo : IStatusChangeInfo
    {
        public IStateContext Invoker { get; protected internal set; }

        public StateStatus Last { get; protected internal set; }

        public StateStatus Current { get; protected internal set; }
    }
}
