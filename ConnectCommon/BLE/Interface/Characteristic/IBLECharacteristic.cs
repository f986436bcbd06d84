/*
 * Contract for one characteristic: read and write through IBuffer, list its descriptors, get or
 * set its client characteristic configuration, and subscribe to value updates. RequestNotification
 * returns an IUnsubscribableAsync for that subscription. AccessInfo flags the allowed operations,
 * and reads default to useCached true.
 */
using System;
using System.Collections.Generic;
using ConnectCommon.BLE.Interface.Device.Context;
using ValviTra.Debug;
using ValviTra.Event;
using Windows.Storage.Streams;
using System.Threading.Tasks;

namespace ConnectCommon.BLE.Interface.Characteristic
{
    public interface IBLECharacteristic : IDisposable, IBLEInfo, IDebugMessage
    {
        event EventHandler<EventArgsWrapper<ICharacteristicData>> OnCharacteristicRead;
        Task<AccessResult<IBuffer>> ReadAsync(bool useCached = true);
        Task<AccessResult> WriteAsync(IBuffer buffer);
        Task<AccessResult<ICollection<IBLEDescriptor>>> GetDescriptorsAsync(bool useCached = true);
        Task<AccessResult<ClientCharacteristicConfiguration>> GetClientCharacteristicConfigurationAsync();
        Task<AccessResult> SetClientCharacteristicConfigurationAsync(ClientCharacteristicConfiguration ccc);
        IUnsubscribableAsync RequestNotification(EventHandler<EventArgsWrapper<ICharacteristicData>> updatedCharDataHandler);
        AccessInfo AccessInfo { get; }
    }
}
