namespace UpdateCommon.Interface
{
    public interface IProgressIndicator
    {
        event UpdateContextDelegates.UpdateProgressDelegate OnProgressUpdated;
        /// <summary>
        /// General Progress status of the operation, spanning between 0.0 - 1.0 i.e. 0% - 100%
        /// </summary>
        float Progress { get; }
        /// <summary>
        /// Unlike Progress, Load can also be set through this interface.
        /// </summary>
        float Load { get; set; }
    }
}
