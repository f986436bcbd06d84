/*
 * Outcome categories that an operation's access result can report.
 */
namespace ValviTra.Event
{
    public enum AccessStatus
    {
        Success,
        Failure,
        CriticalFailure,
        Timeout,
        Cancelled,
        Disconnected,
    }
}
