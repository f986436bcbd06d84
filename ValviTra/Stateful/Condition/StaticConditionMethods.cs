/*
 * Builds condition trees with fluent extension methods and static factories. AndC and OrC keep
 * trees flat by merging into an existing composite of the same kind, which they change in place
 * and return, instead of nesting one composite inside another.
 */
using ValviTra.Stateful.Interface;

namespace ValviTra.Stateful.Condition
{
	public static class StaticConditionMethods
	{
		internal static TCompositeCondition Concat<TCompositeCondition>(this TCompositeCondition cur, TCompositeCondition next) where TCompositeCondition : CompositeCondition
		{
			// next keeps its own children too, so afterwards both composites share the same child
			// objects.
			cur._children.AddRange(next._children);
			return cur;
		}

		public static  ICondition AndC(this ICondition cur, ICondition next)
		{
			if (cur is AndCondition && next is AndCondition)
			{
				var left = cur as AndCondition;
				var right = next as AndCondition;

				return left.Concat(right);
			}
			else if (cur is AndCondition)
			{
				// (A && B).AndC(C) adds C to that same AndCondition, giving A, B, C.
				return Append(cur, next);
			}
			else if (next is AndCondition)
			{
				// A.AndC(B && C) inserts A at the front of the right-hand AndCondition, giving A,
				// B, C.
				return Prepend(cur, next);
			}

			// Neither side is an AndCondition, so a new two-child one is made; an OrCondition
			// operand becomes a single nested child.
			return new AndCondition(cur, next);
		}

		private static ICondition Append(ICondition cur, ICondition next)
		{
			var composite = cur as CompositeCondition;
			composite._children.Add(next);

			return composite;
		}

		private static ICondition Prepend(ICondition cur, ICondition next)
		{
			var composite = next as CompositeCondition;
			composite._children.Insert(0, cur);

			return composite;
		}

		public static  ICondition OrC(this ICondition cur, ICondition next)
		{
			if (cur is OrCondition && next is OrCondition)
			{
				var left = cur as OrCondition;
				var right = next as OrCondition;

				return left.Concat(right);
			}
			else if (cur is OrCondition)
			{
				return Append(cur, next);
			}
			else if (next is OrCondition)
			{
				return Prepend(cur, next);
			}
			return new OrCondition(cur, next);
		}

		public static ICondition NotC(ICondition condition)
			=> new NotCondition(condition);

		public static ICondition HasAllC(params IStateInfo[] statesToMonitor)
			=> new HasAllCondition(statesToMonitor);

		public static ICondition HasAnyC(params IStateInfo[] statesToMonitor)
			=> new HasAnyCondition(statesToMonitor);

		public static ICondition HasC(IStateInfo state)
			=> new HasCondition(state);
	}
}
