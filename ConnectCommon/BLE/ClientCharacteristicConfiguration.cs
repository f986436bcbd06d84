/*
 * CCC setting a characteristic is read or set to: none, notify, indicate.
 */
namespace ConnectCommon.BLE
{
    public enum ClientCharacteristicConfiguration : uint
    {
        NONE,
        NOTIFY,
        INDICATE
    }
}
