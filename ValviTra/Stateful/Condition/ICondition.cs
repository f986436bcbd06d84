/*
 * Contract and base class for state conditions. Each condition exposes the states it watches, a
 * static and a live display string, an asynchronous truth test, and a once-only hook for receiving
 * the state tracker that tracker-based conditions query.
 */
using ValviTra.Stateful.Interface;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace ValviTra.Stateful.Condition
{
    public interface ICondition
    {
        IEnumerable<IStateInfo> MonitoredStates { get; }
        string PrettyText { get; }
        string PrettyEval { get; }

        Task<bool> IsSatisfiedAsync();

        ICondition WithStateTrackerIfNotSet(IStateTracker StateTracker);

        bool AlreadyHasStateTracker { get; }
    }

    public abstract class Condition : ICondition
    {
        /// <summary>
        /// Stays null until the first WithStateTrackerIfNotSet call, and subclasses that query the
        /// tracker depend on it being set.
        /// </summary>
        protected IStateTracker _stateTracker;

        public abstract IEnumerable<IStateInfo> MonitoredStates { get; }
        public abstract string PrettyText { get; }
        public abstract string PrettyEval { get; }

        public abstract Task<bool> IsSatisfiedAsync();

        public bool AlreadyHasStateTracker { get; private set; }

        public virtual ICondition WithStateTrackerIfNotSet(IStateTracker StateTracker)
        {
            // The first tracker wins: later calls leave the stored tracker in place even when they
            // pass a different one, and a null passed first still counts as set.
            if (!AlreadyHasStateTracker)
            {
                _stateTracker = StateTracker;
                AlreadyHasStateTracker = true;
            }
            return this;
        }
    }
}
