/*
 * Pairing outcome: a PairStatus plus a reason string.
 */
namespace ConnectCommon.BLE.Interface
{
    public interface IDevicePairResult
    {
        PairStatus Status { get; }
        string Reason { get; }
    }
}
