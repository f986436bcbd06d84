/*
 * Two-state connection status: connected or disconnected.
 */
namespace ConnectCommon.BLE
{
    public enum ConnectionStatus
    {
        Connected,
        Disconnected
    }
}
