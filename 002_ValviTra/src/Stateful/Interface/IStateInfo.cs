namespace ValviTra.Stateful.Interface
{
    public interface IStateInfo
    {
        string Name { get; }
        StateStatus CurStatus { get; }
        event StatusChangeHandler OnStatusChanged;
    }

    /// <summary>
    /// Write side of IStateInfo, kept separate from the read-only view.
    /// </summary>
    public interface IStateInfoController
    {
        string Name { set; }
        StateStatus CurStatus { set; }
        void RaiseOnStatusChanged(IStatusChangeInfo statusChangeInfo);
    }

}
