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
        private readonly IStateInfo[] _StatesToMonitor;

        public HasAnyCondition(params IStateInfo[] StatesToMonitor
        )
        {
            _StatesToMonitor = StatesToMonitor;
        }

        public override IEnumerable<IStateInfo> MonitoredStates
        {
            get
            {
                return _StatesToMonitor;
            }
        }

        public override string PrettyText
        {
            get
            {
                var sb = new StringBuilder();
                sb.Append("HasAny( ");
                for (int i = 0; i < _StatesToMonitor.Length; i++)
                {
                    sb.Append(_StatesToMonitor[i].Name);
                    if (i < (_StatesToMonitor.Length - 1))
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
                // Shows only entered states, with the same trailing-comma behaviour as
                // HasAllCondition.
                for (int i = 0; i < _StatesToMonitor.Length; i++)
                {
                    if (_StatesToMonitor[i].CurStatus == StateStatus.Entered)
                    {
                        sb.Append(_StatesToMonitor[i].Name);
                        if (i < (_StatesToMonitor.Length - 1))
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
            // Requires a tracker; without WithStateTrackerIfNotSet this throws a null reference.
            return await _stateTracker.HasAnyAsync(_StatesToMonitor).ConfigureAwait(false);
        }
    }
}
