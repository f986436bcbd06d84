namespace UpdateCommon.Interface
{
    /// <summary>
    /// One update step that can be applied and reports its progress.
    /// </summary>
    public interface IApplyUpdate : IApplyUpdateController, IProgressIndicator
    {
    }
}
