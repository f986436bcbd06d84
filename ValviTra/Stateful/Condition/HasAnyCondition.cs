/*
 * Condition over a fixed set of states that holds when the state tracker reports at least one of
 * them as entered. The states double as the monitored states. PrettyText lists all their names,
 * while PrettyEval lists only those whose CurStatus is Entered. IsSatisfiedAsync defers to the
 * tracker assigned through WithStateTrackerIfNotSet.
 */
using ValviTra.Stateful.Interface;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;


namespace ValviTra.Stateful.Condition
{
    [DebuggerDisplay("{PrettyText}")]
    public class HasAnyCondition : Condition
    {
        /// <summary>
        /// Holds the params array as passed, without copying it, so the caller can still change its
        /// contents.
        /// </summary>
        private readonly IStateInfo[] _statesToMonitor;

        public HasAnyCondition(params IStateInfo[] statesToMonitor
        )
        {
            _statesToMonitor = statesToMonitor;
        }

        public override IEnumerable<IStateInfo> MonitoredStates
        {
            get
            {
                return _statesToMonitor;
            }
        }

        public override string PrettyText
        {
            get
            {
                var sb = new StringBuilder();
                sb.Append("HasAny( ");
                for (int i = 0; i < _statesToMonitor.Length; i++)
                {
                    sb.Append(_statesToMonitor[i].Name);
                    if (i < (_statesToMonitor.Length - 1))
                    {
                        sb.Append(", ");
                    }
                }
                sb.Append(" )");
                return sb.ToString();
            }
        }

        public override string PrettyEval
        {
            get
            {
                var sb = new StringBuilder();
                sb.Append("HasAny( ");
                for (int i = 0; i < _statesToMonitor.Length; i++)
                {
                    // Here membership is read from each state's own CurStatus, whereas
                    // IsSatisfiedAsync asks the tracker's set.
                    if (_statesToMonitor[i].CurStatus == StateStatus.Entered)
                    {
                        sb.Append(_statesToMonitor[i].Name);
                        if (i < (_statesToMonitor.Length - 1))
                        {
                            sb.Append(", ");
                        }
                    }
                }
                sb.Append(" )");
                return sb.ToString();
            }
        }

        public override async Task<bool> IsSatisfiedAsync()
        {
            // Uses the base _stateTracker, which stays null until WithStateTrackerIfNotSet is
            // called, so that call must come before evaluation. With no states, StateContext's
            // HasAny returns false because the intersection is empty.
            return await _stateTracker.HasAnyAsync(_statesToMonitor).ConfigureAwait(false);
        }
    }
}
