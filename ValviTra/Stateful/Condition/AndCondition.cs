/*
 * Combines child conditions with logical AND, building on CompositeCondition's list of children
 * and its tracker propagation. PrettyText joins each child's static text, and PrettyEval joins
 * each child's current evaluation in the same shape. IsSatisfiedAsync awaits the children in order
 * and yields true only when the list is non-empty and every child is satisfied.
 */
using ValviTra.Stateful.Interface;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;


namespace ValviTra.Stateful.Condition
{
    [DebuggerDisplay("{PrettyText}")]
    public class AndCondition : CompositeCondition
    {
        public AndCondition(params ICondition[] children)
            : base(children)
        {
        }

        public override string PrettyText
        {
            get
            {
                var sb = new StringBuilder();
                sb.Append("( ");
                // Separators go only between children, so children A and B render as "( A) && (B
                // )", a single child A renders as "( A )", and no children give "(  )".
                for (int i = 0; i < _children.Count; i++)
                {
                    sb.Append(_children[i].PrettyText);
                    if (i < (_children.Count - 1))
                    {
                        sb.Append(") && (");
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
                sb.Append("( ");
                for (int i = 0; i < _children.Count; i++)
                {
                    sb.Append(_children[i].PrettyEval);
                    if (i < (_children.Count - 1))
                    {
                        sb.Append(") && (");
                    }
                }
                sb.Append(" )");
                return sb.ToString();
            }
        }

        public override async Task<bool> IsSatisfiedAsync()
        {
            if (_children.Count > 0)
            {
                bool isSatisfied = true;
                foreach (var child in _children)
                {
                    // The non-short-circuit & keeps awaiting the remaining children after one
                    // returns false, so every child is evaluated, one after another.
                    isSatisfied = isSatisfied & await child.IsSatisfiedAsync().ConfigureAwait(false);
                }
                return isSatisfied;
            }
            else
            {
                // An AND over no children counts as unsatisfied rather than as vacuously true.
                return false;
            }
        }
    }
}
