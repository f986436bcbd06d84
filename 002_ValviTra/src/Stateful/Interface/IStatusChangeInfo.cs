namespace ValviTra.Stateful.Interface
{
    /// <summary>
    /// Describes one status transition and the context that caused it.
    /// </summary>
    public interface IStatusChangeInfo
    {
        IStateContext Invoker { get; }
        StateStatus Last { get; }
        StateStatus Current { get; }
    }

}
