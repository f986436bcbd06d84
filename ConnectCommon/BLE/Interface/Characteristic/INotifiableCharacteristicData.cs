/*
 * Characteristic data that also raises PropertyChanged, with no members beyond ICharacteristicData
 * and INotifyPropertyChanged.
 */
using System.ComponentModel;

namespace ConnectCommon.BLE.Interface.Characteristic
{
    public interface INotifiableCharacteristicData : ICharacteristicData, INotifyPropertyChanged
    {
    }
}
