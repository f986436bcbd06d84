// Stand-in only, no Windows counterpart: a simulated TonoVera tonometer on the simulated BLE
// radio. It lays out its GATT table from the handle types and handles that a DeviceSettings
// configuration names, one service per group of sixteen handles, with the properties each kind
// of characteristic has on the device. It takes firmware over the air: commands on
// UpdateControlPoint (1 prepare, 2 upload with the length, 3 verify with the CRC-32, 7 abort, each
// answered by an indicated status byte, 0 = OK), the image in chunks on Data; the service mode
// command "OTA STM32" sends the next image to the main controller instead of the Bluetooth module.
using System;
using System.Collections.Generic;
using System.IO;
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

        private const byte Prepare = 1, Upload = 2, Verify = 3, Abort = 7, Ok = 0, Refused = 1;
        private readonly Dictionary<string, ushort> _handles;
        private readonly Dictionary<string, byte[]> _firmware = new Dictionary<string, byte[]>();
        private string _target = "BT";
        private bool _prepared;
        private uint _expected;
        private MemoryStream _image;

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
            Written += Receive;
        }

        /// <summary>The largest image the device takes; a longer upload is refused.</summary>
        public int FlashSize { get; set; } = 1 << 20;

        /// <summary>The verified images, by target: "BT" or "STM32".</summary>
        public IReadOnlyDictionary<string, byte[]> Firmware => _firmware;

        private void Receive(ushort handle, byte[] value)
        {
            if (_handles.TryGetValue("ServiceModeInput", out var input) && handle == input && Encoding.UTF8.GetString(value) == "OTA STM32")
            {
                _target = "STM32";
                Send("ServiceModeOutput", "OTA STM32 ready");
            }
            else if (_handles.TryGetValue("Data", out var data) && handle == data)
            {
                _image?.Write(value, 0, value.Length);
            }
            else if (_handles.TryGetValue("UpdateControlPoint", out var control) && handle == control && value.Length > 0)
            {
                var argument = value.Length >= 5 ? BitConverter.ToUInt32(value, 1) : 0;
                switch (value[0])
                {
                    case Prepare:
                        _prepared = true;
                        _image = null;
                        Acknowledge(Ok);
                        break;
                    case Upload:
                        var fits = _prepared && argument <= FlashSize;
                        _expected = argument;
                        _image = fits ? new MemoryStream() : null;
                        Acknowledge(fits ? Ok : Refused);
                        break;
                    case Verify:
                        var image = _image?.ToArray();
                        var verified = image != null && image.Length == _expected && Crc32(image) == argument;
                        if (verified) _firmware[_target] = image;
                        Reset();
                        Acknowledge(verified ? Ok : Refused);
                        break;
                    case Abort:
                        Reset();
                        break;
                }
            }
        }

        private void Reset()
        {
            _prepared = false;
            _image = null;
            _target = "BT";
        }

        private void Acknowledge(byte status) => Notify(Handle("UpdateControlPoint"), new[] { status });

        private static uint Crc32(byte[] bytes)
        {
            var crc = 0xFFFFFFFF;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return crc ^ 0xFFFFFFFF;
        }

        public ushort Handle(string handleType) => _handles[handleType];

        public string Text(string handleType) => Encoding.UTF8.GetString(Value(Handle(handleType)));

        public void SetText(string handleType, string text) => SetValue(Handle(handleType), Encoding.UTF8.GetBytes(text));

        /// <summary>Notifies or indicates a text value, as the device sends its measurements.</summary>
        public void Send(string handleType, string text) => Notify(Handle(handleType), Encoding.UTF8.GetBytes(text));
    }
}
