/*
 * Joins ICharacteristicRepoInfo, ICharacteristicRepoController and ICleanupAsync into one type and
 * adds no members of its own.
 */
using ValviTra.Class;

namespace ConnectCommon.BLE.Interface.Characteristic
{
    public interface ICharacteristicRepo : ICharacteristicRepoInfo, ICharacteristicRepoController, ICleanupAsync
    {
    }
}
