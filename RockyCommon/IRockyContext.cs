using ValviTra.Class;
using ValviTra.Debug;

namespace RockyCommon
{
    /// <summary>
    /// A TonoVera session: what can be read of it, what it can be asked to do, and its cleanup,
    /// reset and debug messages.
    /// </summary>
    public interface IRockyContext : IRockyContextInfo, IRockyContextController, ICleanupAsync, IResetAsync, IDebugMessage
    {
    }
}
