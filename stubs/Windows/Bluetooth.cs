// Stand-in for Windows.Devices.Bluetooth and its GenericAttributeProfile namespace: a Bluetooth
// LE device and its GATT services, characteristics and descriptors, answered by the simulated
// peripheral behind them (see Simulation.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.Simulation;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public enum BluetoothCacheMode { Cached, Uncached }

    public class BluetoothLEDevice
    {
        private readonly SimulatedPeripheral _peripheral;

        internal BluetoothLEDevice(SimulatedPeripheral peripheral)
        {
            _peripheral = peripheral;
            DeviceInformation = new DeviceInformation(peripheral, new string[0]);
        }

        public string DeviceId => _peripheral.Id;
        public BluetoothConnectionStatus ConnectionStatus => _peripheral.ConnectionStatus;
        public DeviceInformation DeviceInformation { get; }
        public DeviceAccessInformation DeviceAccessInformation { get; } = new DeviceAccessInformation();

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        internal void RaiseConnectionStatusChanged() => ConnectionStatusChanged?.Invoke(this, null);

        /// <summary>Gives null when no such device is known, as Windows does.</summary>
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            var peripheral = SimulatedPeripheral.Find(deviceId);
            return new AsyncOperation<BluetoothLEDevice>(Task.FromResult(peripheral?.Open()));
        }

        /// <summary>
        /// Gives the stub's own prefix followed by True or False (the bool turned into text),
        /// whereas Windows returns an AQS filter string.
        /// </summary>
        public static string GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus connectionStatus)
            => SimulatedPeripheral.ConnectedSelector + (connectionStatus == BluetoothConnectionStatus.Connected);

        /// <summary>
        /// Gives the stub's prefix joined to the raw name, whereas Windows builds an AQS filter
        /// string from the name.
        /// </summary>
        public static string GetDeviceSelectorFromDeviceName(string deviceName)
            => SimulatedPeripheral.NameSelector + deviceName;

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync()
            => GetServices(_peripheral.Services);

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
            => GetServices(_peripheral.Services.Where(s => s.Uuid == serviceUuid));

        private IAsyncOperation<GattDeviceServicesResult> GetServices(IEnumerable<GattDeviceService> services)
        {
            var status = _peripheral.Access();
            return Done(new GattDeviceServicesResult
            {
                Status = status,
                Services = status == GattCommunicationStatus.Success ? services.ToList() : new List<GattDeviceService>(),
            });
        }

        /// <summary>
        /// This stub always answers Allowed; Windows can also answer with a denied or unspecified
        /// status.
        /// </summary>
        public IAsyncOperation<DeviceAccessStatus> RequestAccessAsync() => Done(DeviceAccessStatus.Allowed);

        internal static IAsyncOperation<T> Done<T>(T result) => new AsyncOperation<T>(Task.FromResult(result));
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }

    /// <summary>
    /// This enum lacks ReliableWrites (256) and WritableAuxiliaries (512), which the Windows enum
    /// defines.
    /// </summary>
    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0, Broadcast = 1, Read = 2, WriteWithoutResponse = 4, Write = 8, Notify = 16, Indicate = 32,
        AuthenticatedSignedWrites = 64, ExtendedProperties = 128,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None = 0, Notify = 1, Indicate = 2 }

    public class GattResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public byte? ProtocolError { get; internal set; }
    }

    public class GattDeviceServicesResult : GattResult
    {
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    public class GattCharacteristicsResult : GattResult
    {
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public class GattDescriptorsResult : GattResult
    {
        public IReadOnlyList<GattDescriptor> Descriptors { get; internal set; }
    }

    public class GattReadResult : GattResult
    {
        public IBuffer Value { get; internal set; }
    }

    public class GattWriteResult : GattResult
    {
    }

    public class GattReadClientCharacteristicConfigurationDescriptorResult : GattResult
    {
        public GattClientCharacteristicConfigurationDescriptorValue ClientCharacteristicConfigurationDescriptor { get; internal set; }
    }

    public class GattDeviceService : IDisposable
    {
        private readonly SimulatedPeripheral _peripheral;
        private readonly List<GattCharacteristic> _characteristics = new List<GattCharacteristic>();

        internal GattDeviceService(SimulatedPeripheral peripheral, ushort handle, Guid uuid)
        {
            _peripheral = peripheral;
            AttributeHandle = handle;
            Uuid = uuid;
        }

        public ushort AttributeHandle { get; }
        public Guid Uuid { get; }
        internal IReadOnlyList<GattCharacteristic> Characteristics => _characteristics;

        /// <summary>Simulation: gives the peripheral's service a characteristic.</summary>
        public GattCharacteristic AddCharacteristic(ushort handle, GattCharacteristicProperties properties, byte[] value = null, Guid uuid = default)
        {
            var characteristic = new GattCharacteristic(_peripheral, handle, properties, uuid, value ?? new byte[0]);
            _characteristics.Add(characteristic);
            return characteristic;
        }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync() => GetCharacteristics(_characteristics);

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
            => GetCharacteristics(_characteristics.Where(c => c.Uuid == characteristicUuid));

        private IAsyncOperation<GattCharacteristicsResult> GetCharacteristics(IEnumerable<GattCharacteristic> characteristics)
        {
            var status = _peripheral.Access();
            return BluetoothLEDevice.Done(new GattCharacteristicsResult
            {
                Status = status,
                Characteristics = status == GattCommunicationStatus.Success ? characteristics.ToList() : new List<GattCharacteristic>(),
            });
        }

        /// <summary>
        /// This does nothing here, whereas in Windows Dispose closes the service object.
        /// </summary>
        public void Dispose() { }
    }

    public class GattDescriptor
    {
        internal GattDescriptor(ushort handle) { AttributeHandle = handle; }

        public ushort AttributeHandle { get; }
    }

    public class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value) { CharacteristicValue = value; Timestamp = DateTimeOffset.Now; }

        public IBuffer CharacteristicValue { get; }
        public DateTimeOffset Timestamp { get; }
    }

    /// <summary>
    /// A characteristic of the simulated peripheral: reads give its value, writes change it and
    /// reach the peripheral, and its pushed values reach ValueChanged once the client has written
    /// the client characteristic configuration descriptor (the CCCD, at the next handle).
    /// </summary>
    public class GattCharacteristic
    {
        private const byte ReadNotPermitted = 0x02, WriteNotPermitted = 0x03;
        private readonly SimulatedPeripheral _peripheral;
        private byte[] _value;
        private GattClientCharacteristicConfigurationDescriptorValue _cccd;
        private Task _pushes = Task.CompletedTask;

        internal GattCharacteristic(SimulatedPeripheral peripheral, ushort handle, GattCharacteristicProperties properties, Guid uuid, byte[] value)
        {
            _peripheral = peripheral;
            AttributeHandle = handle;
            CharacteristicProperties = properties;
            Uuid = uuid;
            _value = value;
        }

        public ushort AttributeHandle { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }
        public Guid Uuid { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        internal byte[] Value
        {
            get { lock (this) return _value; }
            set { lock (this) _value = value; }
        }

        /// <summary>Simulation: the peripheral changes the value and notifies or indicates it to a subscribed client.</summary>
        internal void Push(byte[] value)
        {
            Value = value;
            if (_cccd != GattClientCharacteristicConfigurationDescriptorValue.None)
            {
                // Delivered off the caller's thread, one after another, in the order pushed.
                var handler = ValueChanged;
                lock (this)
                    _pushes = _pushes.ContinueWith(_ => handler?.Invoke(this, new GattValueChangedEventArgs(value.AsBuffer())), TaskScheduler.Default);
            }
        }

        private bool Has(GattCharacteristicProperties property) => (CharacteristicProperties & property) != 0;

        private T Answer<T>(T result, bool permitted, byte error) where T : GattResult
        {
            result.Status = _peripheral.Access();
            if (result.Status == GattCommunicationStatus.Success && !permitted)
            {
                result.Status = GattCommunicationStatus.ProtocolError;
                result.ProtocolError = error;
            }
            return result;
        }

        /// <summary>
        /// The cacheMode argument is ignored, and every read gives the current simulated value;
        /// Windows may answer a Cached read from its own cache without reaching the device.
        /// </summary>
        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            var result = Answer(new GattReadResult(), Has(GattCharacteristicProperties.Read), ReadNotPermitted);
            if (result.Status == GattCommunicationStatus.Success)
                result.Value = ((byte[])Value.Clone()).AsBuffer();
            return BluetoothLEDevice.Done(result);
        }

        public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value)
        {
            var result = Answer(new GattWriteResult(), Has(GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse), WriteNotPermitted);
            if (result.Status == GattCommunicationStatus.Success)
            {
                Value = value.ToArray();
                _peripheral.RaiseWritten(AttributeHandle, Value);
            }
            return BluetoothLEDevice.Done(result);
        }

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            var permitted = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.None
                || Has(clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify ? GattCharacteristicProperties.Notify : GattCharacteristicProperties.Indicate);
            var result = Answer(new GattWriteResult(), permitted, WriteNotPermitted);
            if (result.Status == GattCommunicationStatus.Success)
                _cccd = clientCharacteristicConfigurationDescriptorValue;
            return BluetoothLEDevice.Done(result.Status);
        }

        public IAsyncOperation<GattReadClientCharacteristicConfigurationDescriptorResult> ReadClientCharacteristicConfigurationDescriptorAsync()
        {
            var result = Answer(new GattReadClientCharacteristicConfigurationDescriptorResult(), Has(GattCharacteristicProperties.Notify | GattCharacteristicProperties.Indicate), ReadNotPermitted);
            result.ClientCharacteristicConfigurationDescriptor = _cccd;
            return BluetoothLEDevice.Done(result);
        }

        /// <summary>
        /// Lists at most one descriptor, the CCCD at the next handle, and only for notify or
        /// indicate characteristics; Windows lists every descriptor the device declares.
        /// </summary>
        public IAsyncOperation<GattDescriptorsResult> GetDescriptorsAsync()
        {
            var result = Answer(new GattDescriptorsResult(), true, 0);
            result.Descriptors = Has(GattCharacteristicProperties.Notify | GattCharacteristicProperties.Indicate)
                ? new List<GattDescriptor> { new GattDescriptor((ushort)(AttributeHandle + 1)) }
                : new List<GattDescriptor>();
            return BluetoothLEDevice.Done(result);
        }
    }
}
