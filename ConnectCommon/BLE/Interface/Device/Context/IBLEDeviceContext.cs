using ValviTra.Class;

namespace ConnectCommon.BLE.Interface.Device.Context
{
    /// <summary>
    /// One device session: its states and events, its setup, and its cleanup and reset.
    /// </summary>
    public interface IBLEDeviceContext : IBLEDeviceContextInfo, IBLEDeviceContextController, ICleanupAsync, IResetAsync
    {
    }
}
