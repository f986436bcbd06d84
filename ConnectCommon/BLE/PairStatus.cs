/*
 * Pairing outcomes; only Success stops BLEPairingManagerDefault's retry loop.
 */
namespace ConnectCommon.BLE
{
    public enum PairStatus
    {
        Success,
        Failure,
        Timeout,
        InactionTimeout,
        Disconnected
    }
}
