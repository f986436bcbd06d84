/*
 * Combines child conditions with logical or and renders them as text for display and debugging.
 */
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ValviTra.Stateful.Condition
{
	[DebuggerDisplay("{PrettyText}")]
	public class OrCondition : CompositeCondition
	{
		public OrCondition(params ICondition[] children) : base(children) { }
		public override string PrettyText => buildText();
		public override string PrettyEval => buildEval();

		/// <summary>
		/// Every child is awaited in order even after one is true, since next is awaited before the
		/// ||; no children gives false.
		/// </summary>
		public override async Task<bool> IsSatisfiedAsync()
		{
			var result = false;

			foreach (var child in _children)
			{
				var cur = result;
				var next = await child.IsSatisfiedAsync().ConfigureAwait(false);
				result = cur || next;
			}

			return result;
		}

		/// <summary>
		/// For children A and B this builds "( A) || (B)"; one child gives "( A)" and none gives "(
		/// )".
		/// </summary>
		private string buildText()
		{
			var result = new StringBuilder();

			result.Append("( ");
			for (int i = 0; i < _children.Count; i++)
			{
				result.Append(_children[i].PrettyText);

				if (i < _children.Count - 1)
					result.Append(") || (");
			}
			result.Append(")");

			return result.ToString();
		}

		/// <summary>
		/// Same layout as buildText, filled with each child's PrettyEval.
		/// </summary>
		private string buildEval()
		{
			var result = new StringBuilder();

			result.Append("( ");
			for (int i = 0; i < _children.Count; i++)
			{
				result.Append(_children[i].PrettyEval);

				if (i < _children.Count - 1)
					result.Append(") || (");
			}
			result.Append(")");

			return result.ToString();
		}
	}
}
