/*
 * Base for conditions built from child conditions. It keeps the children in a list, reports the
 * union of every child's monitored states, and pushes a state tracker down to each child when one
 * is assigned.
 */
using ValviTra.Stateful.Interface;
using System.Collections.Generic;


namespace ValviTra.Stateful.Condition
{
    public abstract class CompositeCondition : Condition
    {
        internal readonly List<ICondition> _children = new List<ICondition>();

        protected CompositeCondition(params ICondition[] children)
        {
            // Copies the given array into a fresh list, replacing the initializer's list, so later
            // changes to the caller's array do not alter the children; an empty params call leaves
            // no children.
            _children = new List<ICondition>(children);
        }

        public override IEnumerable<IStateInfo> MonitoredStates
        {
            get
            {
                var monitoredStates = new HashSet<IStateInfo>();
                foreach (var child in _children)
                {
                    // The HashSet collapses states that several children share, so each state
                    // appears once.
                    monitoredStates.UnionWith(child.MonitoredStates);
                }
                return monitoredStates;
            }
        }

        public override ICondition WithStateTrackerIfNotSet(IStateTracker StateTracker)
        {
            // Sets this node's own tracker first. Each child is still offered the tracker even
            // when this node already had one, and each child keeps the first tracker it received.
            base.WithStateTrackerIfNotSet(StateTracker);
            foreach (var child in _children)
            {
                child.WithStateTrackerIfNotSet(StateTracker);
            }
            return this;
        }
    }
}
