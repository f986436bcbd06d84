// Stand-in only, no Windows counterpart: a simulated TonoVera tonometer on the simulated BLE
// radio. It lays out its GATT table from the handle types and handles that a DeviceSettings
// configuration names, one service per group of sixteen handles, with the properties each kind
// of characteristic has on the device.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Simulation
{
    public class SimulatedTonoVera : SimulatedPeripheral
    {
        private const GattCharacteristicProperties Read = GattCharacteristicProperties.Read,
            Write = GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse,
            Notify = GattCharacteristicProperties.Notify, Indicate = GattCharacteristicProperties.Indicate;

        private static readonly Dictionary<string, GattCharacteristicProperties> Kinds = new Dictionary<string, GattCharacteristicProperties>
        {
            ["BatteryInformation"] = Read | Notify,
            ["MeasurementControlPoint"] = Read | Write,
            ["FinalResult"] = Read | Notify | Indicate,
            ["Measurement"] = Read | Notify | Indicate,
            ["ServiceModeInput"] = Write,
            ["ServiceModeOutput"] = Read | Notify,
            ["UpdateControlPoint"] = Write | Indicate,
            ["Data"] = Write,
        };

        private readonly Dictionary<string, ushort> _handles;

        public SimulatedTonoVera(string name, string passkey, IEnumerable<KeyValuePair<string, ushort>> handles) : base(name, passkey)
        {
            _handles = handles.ToDictionary(h => h.Key, h => h.Value);
            foreach (var group in _handles.GroupBy(h => (ushort)(h.Value & 0xFFF0)))
            {
                var service = AddService(group.Key);
                foreach (var handle in group)
                    service.AddCharacteristic(handle.Value, Kinds.TryGetValue(handle.Key, out var kind) ? kind : Read,
                        Encoding.UTF8.GetBytes(handle.Key == "DeviceName" ? name : ""));
            }
        }

        public ushort Handle(string handleType) => _handles[handleType];

        public string Text(string handleType) => Encoding.UTF8.GetString(Value(Handle(handleType)));

        public void SetText(string handleType, string text) => SetValue(Handle(handleType), Encoding.UTF8.GetBytes(text));

        /// <summary>Notifies or indicates a text value, as the device sends its measurements.</summary>
        public void Send(string handleType, string text) => Notify(Handle(handleType), Encoding.UTF8.GetBytes(text));
    }
}
