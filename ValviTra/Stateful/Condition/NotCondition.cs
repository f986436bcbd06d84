/*
 * Wraps one condition and inverts its result. Monitored states, display text and tracker
 * assignment are forwarded to the wrapped condition, so the wrapper can sit anywhere in a
 * condition tree.
 */
using ValviTra.Stateful.Interface;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;


namespace ValviTra.Stateful.Condition
{
    [DebuggerDisplay("{PrettyText}")]
    public class NotCondition : Condition
    {
        private ICondition _condition;

        public NotCondition(ICondition condition)
        {
            _condition = condition;
        }

        public override IEnumerable<IStateInfo> MonitoredStates
        {
            get
            {
                // Returns the wrapped condition's sequence itself, without copying it.
                return _condition.MonitoredStates;
            }
        }


        public override string PrettyText
        {
            get
            {
                return "!( " + _condition.PrettyText + " )";
            }
        }

        public override string PrettyEval
        {
            get
            {
                return "!( " + _condition.PrettyEval + " )";
            }
        }

        public override ICondition WithStateTrackerIfNotSet(IStateTracker StateTracker)
        {
            base.WithStateTrackerIfNotSet(StateTracker);
            // Forwarding is needed because the wrapped condition, not this wrapper, queries the
            // tracker; it keeps its own tracker if it already had one.
            _condition.WithStateTrackerIfNotSet(StateTracker);
            return this;
        }

        public override async Task<bool> IsSatisfiedAsync()
        {
            // The result is negated after awaiting, so an AND with no children becomes true when
            // wrapped here.
            return !await _condition.IsSatisfiedAsync().ConfigureAwait(false);
        }
    }
}
