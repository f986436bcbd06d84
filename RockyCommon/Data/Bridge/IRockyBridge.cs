/*
 * Joins IRockyBridgeInfo and IRockyBridgeController into one type and adds no members.
 */
namespace RockyCommon.Data.Bridge
{
    public interface IRockyBridge : IRockyBridgeInfo, IRockyBridgeController
    {
    }
}
