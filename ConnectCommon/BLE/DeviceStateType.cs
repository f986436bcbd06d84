/*
 * Device lifecycle states, from discovery through connection, pairing, characteristic reads and
 * removal, plus failure states; DEVICE_STATE_NONE is zero.
 */
namespace ConnectCommon.BLE
{
    public enum DeviceStateType
    {
        DEVICE_STATE_NONE,
        DEVICE_STATE_FOUND,
        DEVICE_STATE_CONNECTED,
        DEVICE_STATE_PAIRED,
        DEVICE_STATE_DISCONN,
        DEVICE_STATE_ERR,
        DEVICE_STATE_REMOVED,
        DEVICE_STATE_PAIR_FAILED,
        DEVICE_STATE_READ_CHAR,
        DEVICE_STATE_SUCCESS,
        DEVICE_STATE_READ_CHAR_FAILED,
        DEVICE_STATE_RECONNECTED
    }
}
