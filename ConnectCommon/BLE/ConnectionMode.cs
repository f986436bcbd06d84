/*
 * Two connection modes, automatic and manual, as a plain enum.
 */
namespace ConnectCommon.BLE
{
    public enum ConnectionMode
    {
        AUTO,
        MANUAL
    }
}
