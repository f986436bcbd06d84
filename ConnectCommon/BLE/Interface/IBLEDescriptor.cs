/*
 * A descriptor type that adds no members to those of IBLEInfo.
 */
namespace ConnectCommon.BLE.Interface
{
    public interface IBLEDescriptor : IBLEInfo
    {
    }
}
