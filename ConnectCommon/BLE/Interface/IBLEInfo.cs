/*
 * Handle and description; characteristic handles key CharacteristicRepoDefault's dictionary.
 */
namespace ConnectCommon.BLE.Interface
{
    public interface IBLEInfo
    {
        ushort Handle { get; }
        string Description { get; }
    }
}
