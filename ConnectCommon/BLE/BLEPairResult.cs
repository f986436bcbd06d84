/*
 * Two-valued outcome of a pairing attempt: success or failure.
 */
namespace ConnectCommon.BLE
{
    public enum BLEPairResult
    {
        SUCCESS, FAILURE
    }
}
