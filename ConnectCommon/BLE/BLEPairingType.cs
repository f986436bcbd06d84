/*
 * Pairing mode passed to PairAsync: none, confirm or authenticate.
 */
namespace ConnectCommon.BLE
{
    public enum BLEPairingType : uint
    {
        NONE,
        CONFIRM,
        AUTHENTICATE
    }
}
