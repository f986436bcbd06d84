using ValviTra.Stateful.Interface;

namespace UpdateCommon.Interface
{
    /// <summary>
    /// Serves as a bridge between the IUpdateContext, providing access to UpdateApplier their StateTracker.
    /// The IUpdateContext has granular control over what information from the update pipeline is made available.
    /// </summary>
    public interface IApplyUpdateInfo
    {
        IStateTracker StateTracker { get; }
        /// <summary>
        /// Appliers get the tracker together with the never updated, updating and finished state
        /// values.
        /// </summary>
        IStateInfo NeverUpdated { get; }
        IStateInfo Updating { get; }
        IStateInfo UpdateFinished { get; }
    }
}
