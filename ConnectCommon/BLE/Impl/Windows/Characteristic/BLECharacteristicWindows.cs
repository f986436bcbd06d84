using ConnectCommon.BLE.Impl.Cross.Platform;
using ConnectCommon.BLE.Interface;
using ConnectCommon.BLE.Interface.Characteristic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValviTra.Debug;
using ValviTra.Event;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace ConnectCommon.BLE.Impl.Windows.Characteristic
{
    /// <summary>
    /// Handles interactions with a BLE characteristic.
    /// </summary>
    public partial class BLECharacteristicWindows:IBLECharacteristic
    {
        /// <summary>
        /// Filled only by an uncached descriptor discovery and keyed by attribute handle; null
        /// means discovery has not yet succeeded.
        /// </summary>
        private Dictionary<UInt16, IBLEDescriptor> bleDescriptors;
        private AccessInfo _accessInfo;
        /// <summary>
        /// Set once a CCC write succeeds and the value-changed handler is attached, so later CCC
        /// writes do not attach it again; Cleanup detaches the handler and sets it back to false.
        /// </summary>
        private bool _watching = false;
        /// <summary>
        /// Private so that subscribers can only attach through RequestNotification and detach
        /// through the object it returns.
        /// </summary>
        private event EventHandler<EventArgsWrapper<ICharacteristicData>> CharDataUpdated;
        public event EventHandler<EventArgsWrapper<ICharacteristicData>> OnCharacteristicRead;
        #region IBLEInfo

        public event EventHandler<EventArgsWrapper<string>> OnDebugMessage;
        public event EventHandler<EventArgsWrapper<Exception>> OnExceptionMessage;

        /// <summary>
        /// Exposed for platform specific pulling of information
        /// </summary>
        public GattCharacteristic GattChar { get; }

        public AccessInfo AccessInfo => _accessInfo;
        public UInt16 Handle => GattChar.AttributeHandle;
        public string Description => "";

        #endregion


        /// <summary>
        /// Abstraction for Characteristics
        /// </summary>
        /// <param name="gattChar">Characteristic</param>
        public BLECharacteristicWindows(GattCharacteristic gattChar)
        {
            GattChar = gattChar;

            // Map access rights into abstracted form
            _accessInfo = AccessInfo.NONE;
            // Each GATT property flag maps to one AccessInfo flag, so a characteristic with both
            // Read and Notify ends up READABLE | NOTIFIABLE.
            if((gattChar.CharacteristicProperties & GattCharacteristicProperties.Read) != 0) {
                _accessInfo |= AccessInfo.READABLE;
            }
            if ((gattChar.CharacteristicProperties & GattCharacteristicProperties.Write) != 0) {
                _accessInfo |= AccessInfo.WRITABLE;
            }
            if ((gattChar.CharacteristicProperties & GattCharacteristicProperties.Notify) != 0) {
                _accessInfo |= AccessInfo.NOTIFIABLE;
            }
            if ((gattChar.CharacteristicProperties & GattCharacteristicProperties.Indicate) != 0) {
                _accessInfo |= AccessInfo.INDICATABLE;
            }
        }

        /// <summary>
        /// Read value of Characteristic asynchronously.
        /// </summary>
        /// <param name="useCached">True if trying to access cached characteristic.</param>
        /// <returns>Buffer or exception information</returns>
        public async Task<AccessResult<IBuffer>> ReadAsync(bool useCached =  true)
        {
            notifyDbgMsg($"Start reading {this.Handle}.");
            // Cached mode may return the value Windows already holds without contacting the
            // device; pass false to force a fresh read over the air.
            var gattReadResult = await GattChar.ReadValueAsync(GetCachedMode(useCached));
            notifyDbgMsg($"Finished reading {this.Handle}");

            // A failed read returns before any event is raised, so OnCharacteristicRead fires only
            // for successful reads.
            if (gattReadResult.Status != GattCommunicationStatus.Success)
            {
                notifyDbgMsg($"{this.Handle}: ERROR.  {gattReadResult.ProtocolError}");
                return AccessResult<IBuffer>.Failure($"Asynchronous operation failure: status: {gattReadResult.Status} protocol error: {gattReadResult.ProtocolError}");
            }

            // An empty buffer is reported to listeners as a null BufferVal, but the caller still
            // gets the zero-length buffer in the result.
            if(gattReadResult.Value.Length > 0)
            {
                CharacteristicData cData = new CharacteristicData(this);
                cData.BufferVal = gattReadResult.Value;
                OnCharacteristicRead?.Invoke(this, new EventArgsWrapper<ICharacteristicData>(cData));
            }
            else
            {
                OnCharacteristicRead?.Invoke(this, new EventArgsWrapper<ICharacteristicData>(new CharacteristicData(this) { BufferVal = null}));
            }

            return AccessResult<IBuffer>.Success(gattReadResult.Value);
        }

        private void notifyDbgMsg(string msg)
        {
            OnDebugMessage?.Invoke(this, new EventArgsWrapper<string>(msg));
        }

        /// <summary>
        /// Loads List of descriptors for Characteristic.  
        /// </summary>
        /// <param name="useCached">True if using cached values.</param>
        /// <returns></returns>
        public async Task<AccessResult<ICollection<IBLEDescriptor>>> GetDescriptorsAsync(bool useCached = true)
        {
            // The cache is used only after a successful discovery, because a failed discovery
            // returns before the dictionary is assigned.
            if(useCached && bleDescriptors != null)
            {
                return AccessResult<ICollection<IBLEDescriptor>>.Success(bleDescriptors.Values);
            }

            GattDescriptorsResult descriptorResult = await GattChar.GetDescriptorsAsync();
            if(descriptorResult.Status != GattCommunicationStatus.Success)
            {
                return new AccessResult<ICollection<IBLEDescriptor>>(null, AccessStatus.Failure, $"There was an error discovering descriptors for {GattChar.AttributeHandle}" +
                    $" - status: {descriptorResult.Status} protocol error: {descriptorResult.ProtocolError}");
            }

            // A new dictionary replaces the old one on every uncached call, so descriptors that
            // are gone from the device drop out.
            bleDescriptors = new Dictionary<ushort, IBLEDescriptor>();
            foreach(GattDescriptor d in descriptorResult.Descriptors)
            {
                // Add throws if two descriptors share an attribute handle.
                bleDescriptors.Add(d.AttributeHandle, new BLEDescriptorWindows(d));
            }

            return AccessResult<ICollection<IBLEDescriptor>>.Success(bleDescriptors.Values);
        }

        /// <summary>
        /// Get Client Client Characteristic ConfigurationCharacteristic.
        /// </summary>
        /// <returns>AccessResult containing ClientCharacteristicConfiguration or exception indicating error.</returns>
        public async Task<AccessResult<ClientCharacteristicConfiguration>> GetClientCharacteristicConfigurationAsync()
        {
            var cccResult = await GattChar.ReadClientCharacteristicConfigurationDescriptorAsync();

            // On failure the result holds a message rather than a value, so callers must check the
            // status before reading the configuration.
            if(cccResult.Status == GattCommunicationStatus.Success)
            {
                return AccessResult<ClientCharacteristicConfiguration>.Success(toCCC(cccResult.ClientCharacteristicConfigurationDescriptor));
            }

            return AccessResult<ClientCharacteristicConfiguration>.Failure($"Could not access Client Characteristic Configuration Descriptor " +
                $"from characteristic {GattChar.AttributeHandle}.  Status: {cccResult.Status}. Protocol Error {cccResult.ProtocolError}.");
        }

        /// <summary>
        /// Helper for converting platform specific CCC to abstracted form.
        /// </summary>
        /// <param name="clientCharacteristicConfigurationDescriptor">Platform specific CCC.</param>
        /// <returns>Abstracted version of ClientCharacteristicConfiguration.</returns>
        private ClientCharacteristicConfiguration toCCC(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptor)
        {
            switch(clientCharacteristicConfigurationDescriptor)
            {
                case GattClientCharacteristicConfigurationDescriptorValue.None:
                    return ClientCharacteristicConfiguration.NONE;
                case GattClientCharacteristicConfigurationDescriptorValue.Notify:
                    return ClientCharacteristicConfiguration.NOTIFY;
                case GattClientCharacteristicConfigurationDescriptorValue.Indicate:
                    return ClientCharacteristicConfiguration.INDICATE;
                default:
                    // Values outside the three known ones are reported as NONE.
                    return ClientCharacteristicConfiguration.NONE;
            }
        }

        /// <summary>
        /// Writes Client Characteristic Configuration (used to enable notifications)
        /// </summary>
        /// <param name="ccc">Abstracted configuratin of ClientCharacteristicConfiguration</param>
        /// <returns></returns>
        public async Task<AccessResult> SetClientCharacteristicConfigurationAsync(ClientCharacteristicConfiguration ccc)
        {
            try
            {
                // A write the device refuses or cannot take leaves the handler detached.
                var status = await GattChar.WriteClientCharacteristicConfigurationDescriptorAsync(fromCCC(ccc));
                if (status != GattCommunicationStatus.Success)
                    return new AccessResult(AccessStatus.Failure, $"Could not write Client Characteristic Configuration {ccc} to characteristic {GattChar.AttributeHandle}: Status: {status}");

                // Can't watch unless writing a valid CCC.
                lock(this) // need because event handlers could come in here
                {
                    if (!_watching)
                        GattChar.ValueChanged += GattChar_ValueChanged;
                    _watching = true;
                }

                return new AccessResult(AccessStatus.Success);
            }
            catch(Exception e)
            {
                return new AccessResult(AccessStatus.Failure, $"Could not write Client Characteristic Configuration {ccc} to characteristic {GattChar.AttributeHandle}: Error: {e.Message}", e);
            }
        }

        /// <summary>
        /// Handles changed characteristic values after CCC write.
        /// </summary>
        /// <param name="sender">Platform Specific Characteristic</param>
        /// <param name="args">Event arguments</param>
        private async void GattChar_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            notifyDbgMsg("Char val changed");
            CharacteristicData cData = new CharacteristicData(this);
            cData.BufferVal = args.CharacteristicValue;
            // Only RequestNotification subscribers get pushed values; OnCharacteristicRead is
            // raised only by ReadAsync.
            CharDataUpdated?.Invoke(this, new EventArgsWrapper<ICharacteristicData>(cData));
        }

        /// <summary>
        /// Helper for converting from abstracted CCC to platform specific.
        /// </summary>
        /// <param name="ccc">Abstracted CCC</param>
        /// <returns>Windows specific CCC(GattClientCharacteristicConfigurationDescriptorValue)</returns>
        private GattClientCharacteristicConfigurationDescriptorValue fromCCC(ClientCharacteristicConfiguration ccc)
        {
            switch (ccc)
            {
                case ClientCharacteristicConfiguration.NONE:
                    return GattClientCharacteristicConfigurationDescriptorValue.None;
                case ClientCharacteristicConfiguration.NOTIFY:
                    return GattClientCharacteristicConfigurationDescriptorValue.Notify;
                case ClientCharacteristicConfiguration.INDICATE:
                    return GattClientCharacteristicConfigurationDescriptorValue.Indicate;
                default:
                    // Unknown values become None, which would turn notifications off on the
                    // device.
                    return GattClientCharacteristicConfigurationDescriptorValue.None;
            }
        }

        /// <summary>
        /// Closes service and associated objects.
        /// </summary>
        public void Dispose()
        {
            // Cleanup is declared in another part of this partial class.
            Cleanup();
        }

        /// <summary>
        /// Convenience function for caller to determine cache usage of platform specific object.
        /// </summary>
        /// <param name="useCached">True if caller want to use platform cache.</param>
        /// <returns></returns>
        private BluetoothCacheMode GetCachedMode(bool useCached)
        {
            if (useCached)
            {
                return BluetoothCacheMode.Cached;
            }

            return BluetoothCacheMode.Uncached;
        }

        /// <summary>
        /// Request notification when a new value is read from a Characteristic and CCC is set.
        /// </summary>
        /// <param name="updatedCharDataHandler">EventHandler to be called when receiving notifications.</param>
        /// <returns>Object used to cancel notifications.</returns>
        public IUnsubscribableAsync RequestNotification(EventHandler<EventArgsWrapper<ICharacteristicData>> updatedCharDataHandler)
        {
            // Adding the same handler twice means it must be unsubscribed twice, because each
            // returned object removes only one copy.
            CharDataUpdated += updatedCharDataHandler;
            return new ActionBasedUnsubscribableAsync(() => {
                CharDataUpdated -= updatedCharDataHandler;
            });
        }

        /// <summary>
        /// Write value back to characteristic
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public async Task<AccessResult> WriteAsync(IBuffer buffer)
        {
            // This uses a write with response, so a protocol error from the device comes back in
            // the result rather than being lost.
            GattWriteResult writeResult = await GattChar.WriteValueWithResultAsync(buffer);

            if (writeResult.Status == GattCommunicationStatus.Success)
            {
                return new AccessResult(AccessStatus.Success);
            }
            else
            {
                return new AccessResult(AccessStatus.Failure, $"Protocol error: {writeResult.ProtocolError}");
            }
        }
    }
}
