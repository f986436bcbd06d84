/*
 * One characteristic value: raw buffer, description and optional update time, tied to its
 * characteristic.
 */
using Windows.Storage.Streams;

namespace ConnectCommon.BLE.Interface.Characteristic
{
    public interface ICharacteristicData
    {
        IBLECharacteristic Characteristic { get; }
        string Description { get; set; }
        IBuffer BufferVal { get; set; }
        System.DateTime? TimeUpdated { get; set; }
    }
}
