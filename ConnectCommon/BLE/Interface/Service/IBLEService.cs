/*
 * One service. It lists all, writable or readable characteristics, fetches one by handle, or
 * fetches several by UUID. useCached defaults to true, and CharacteristicRepoDefault passes false.
 * ServiceRepoDefault disposes services during cleanup.
 */
using ConnectCommon.BLE.Interface.Characteristic;
using ValviTra.Event;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ConnectCommon.BLE.Interface.Service
{
    public interface IBLEService : IDisposable
    {
        Task<AccessResult<ICollection<IBLECharacteristic>>> GetCharacteristicsAsync(bool useCached = true);
        Task<AccessResult<ICollection<IBLECharacteristic>>> GetWritableCharacteristicsAsync(bool useCached = true);
        Task<AccessResult<ICollection<IBLECharacteristic>>> GetReadableCharacteristicsAsync(bool useCached = true);
        Task<AccessResult<IBLECharacteristic>> GetCharacteristicAsync(ushort handle, bool useCached = true);
        Task<AccessResult<System.Collections.Generic.IReadOnlyList<IBLECharacteristic>>> GetCharacteristicsFromGuidAsync(Guid guid);
    }
}
