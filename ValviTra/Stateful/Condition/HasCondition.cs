/*
 * Single-state condition that reads the state's own CurStatus instead of asking the tracker, so it
 * holds exactly when that state is marked Entered.
 */
using ValviTra.Stateful.Interface;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;


namespace ValviTra.Stateful.Condition
{
    [DebuggerDisplay("{PrettyText}")]
    public class HasCondition : Condition
    {
        private IStateInfo _state;

        public HasCondition(
            IStateInfo state
        )
        {
            _state = state;
        }

        public override IEnumerable<IStateInfo> MonitoredStates
        {
            get
            {
                // Returns a one-element list even when the state is null, so a null entry can
                // reach code that gathers monitored states.
                return new List<IStateInfo>
                {
                    _state
                };
            }
        }

        public override string PrettyText
        {
            get
            {
                return "Has(" + _state?.Name + ")";
            }
        }

        public override string PrettyEval
        {
            get
            {
                // A null state and a state that is not entered both render as "Has()".
                return "Has(" + (_state?.CurStatus == StateStatus.Entered ? _state?.Name : "") + ")";
            }
        }

        public override async Task<bool> IsSatisfiedAsync()
        {
            // Completes synchronously. A null state does not compare equal to Entered, so it
            // yields false.
            return await Task.FromResult(_state?.CurStatus == StateStatus.Entered).ConfigureAwait(false);
        }
    }
}
