using ValviTra.Stateful.Interface;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValviTra.Stateful.Condition
{
    public interface ICondition
    {
        /// <summary>
        /// Attaches the tracker only when none is present, leaving an existing one in place.
        /// </summary>
        ICondition WithStateTrackerIfNotSet(IStateTracker StateTracker);
        Task<bool> IsSatisfiedAsync();
        IEnumerable<IStateInfo> MonitoredStates { get; }
        string PrettyText { get; }
        string PrettyEval { get; }
        bool AlreadyHasStateTracker { get; }
    }
}
