/*
 * Read-only view of characteristics, looked up by their ushort handle.
 */
using System.Collections.Generic;
using ValviTra.Event;

namespace ConnectCommon.BLE.Interface.Characteristic
{
    public interface ICharacteristicRepoInfo
    {
        IReadOnlyDictionary<ushort, IBLECharacteristic> Characteristics { get; }
    }
}
