// Stand-in only, no Windows counterpart: the simulated TonoVera-like BLE peripheral that the
// Bluetooth and enumeration stand-ins talk to. Tests register a peripheral, give it services and
// characteristics, push notifications and react to the client's writes through it.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Simulation
{
    public class SimulatedPeripheral
    {
        internal const string ConnectedSelector = "System.Devices.Aep.IsConnected:=";
        internal const string NameSelector = "System.ItemNameDisplay:=";
        private static readonly List<SimulatedPeripheral> Registered = new List<SimulatedPeripheral>();
        private readonly List<BluetoothLEDevice> _clients = new List<BluetoothLEDevice>();
        private readonly List<GattDeviceService> _services = new List<GattDeviceService>();

        public SimulatedPeripheral(string name, string passkey)
        {
            Name = name;
            Passkey = passkey;
            Id = "BluetoothLE#BluetoothLE" + Guid.NewGuid().ToString("N");
        }

        public string Id { get; }
        public string Name { get; }
        public string Passkey { get; }
        public bool IsConnectable { get; set; } = true;
        public bool IsPaired { get; set; }
        public BluetoothConnectionStatus ConnectionStatus { get; private set; }
        public IReadOnlyList<GattDeviceService> Services => _services;

        /// <summary>Raised with the handle and the bytes of every write the client makes.</summary>
        public event Action<ushort, byte[]> Written;

        public static void Register(SimulatedPeripheral peripheral)
        {
            lock (Registered) Registered.Add(peripheral);
        }

        public static void Unregister(SimulatedPeripheral peripheral)
        {
            lock (Registered) Registered.Remove(peripheral);
        }

        internal static SimulatedPeripheral Find(string id)
        {
            lock (Registered) return Registered.FirstOrDefault(p => p.Id == id);
        }

        /// <summary>
        /// Only the two selectors above are understood, an exact IsConnected value or an exact
        /// name; any other filter matches every registered peripheral, where Windows evaluates the
        /// full AQS query.
        /// </summary>
        internal static List<SimulatedPeripheral> Matching(string selector)
        {
            lock (Registered)
                return Registered.Where(p =>
                    selector.StartsWith(ConnectedSelector) ? selector == ConnectedSelector + (p.ConnectionStatus == BluetoothConnectionStatus.Connected)
                    : !selector.StartsWith(NameSelector) || selector == NameSelector + p.Name).ToList();
        }

        internal static IReadOnlyDictionary<string, object> PropertiesOf(SimulatedPeripheral peripheral, IEnumerable<string> requested)
        {
            var all = new Dictionary<string, object>
            {
                ["System.Devices.Aep.DeviceAddress"] = peripheral.Id.Substring(peripheral.Id.Length - 12),
                ["System.Devices.Aep.IsConnected"] = peripheral.ConnectionStatus == BluetoothConnectionStatus.Connected,
                ["System.Devices.Aep.Bluetooth.Le.IsConnectable"] = peripheral.IsConnectable,
            };
            return requested.Where(all.ContainsKey).ToDictionary(k => k, k => all[k]);
        }

        public GattDeviceService AddService(ushort handle, Guid uuid = default)
        {
            var service = new GattDeviceService(this, handle, uuid);
            _services.Add(service);
            return service;
        }

        public GattCharacteristic Characteristic(ushort handle)
            => _services.SelectMany(s => s.Characteristics).Single(c => c.AttributeHandle == handle);

        public byte[] Value(ushort handle) => Characteristic(handle).Value;

        /// <summary>Changes a value without telling the client.</summary>
        public void SetValue(ushort handle, byte[] value) => Characteristic(handle).Value = value;

        /// <summary>Changes a value and notifies or indicates it, if the client asked for that.</summary>
        public void Notify(ushort handle, byte[] value) => Characteristic(handle).Push(value);

        internal BluetoothLEDevice Open()
        {
            var device = new BluetoothLEDevice(this);
            lock (_clients) _clients.Add(device);
            return device;
        }

        /// <summary>A GATT request connects the link first, as Windows does.</summary>
        internal GattCommunicationStatus Access()
        {
            if (Find(Id) == null) return GattCommunicationStatus.Unreachable;
            if (ConnectionStatus == BluetoothConnectionStatus.Disconnected) SetConnectionStatus(BluetoothConnectionStatus.Connected);
            return GattCommunicationStatus.Success;
        }

        public void Disconnect() => SetConnectionStatus(BluetoothConnectionStatus.Disconnected);

        private void SetConnectionStatus(BluetoothConnectionStatus status)
        {
            if (ConnectionStatus == status) return;
            ConnectionStatus = status;
            List<BluetoothLEDevice> clients;
            lock (_clients) clients = _clients.ToList();
            foreach (var client in clients) client.RaiseConnectionStatusChanged();
        }

        internal void RaiseWritten(ushort handle, byte[] value) => Written?.Invoke(handle, value);
    }
}
