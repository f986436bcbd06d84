/*
 * Read-only ordered list of a device's services.
 */
using System.Collections.Generic;
using ValviTra.Event;

namespace ConnectCommon.BLE.Interface.Service
{
    public interface IServiceRepoInfo 
    {
        IReadOnlyList<IBLEService> Services { get; }
    }
}
