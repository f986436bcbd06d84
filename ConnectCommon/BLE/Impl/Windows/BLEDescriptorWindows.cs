/*
 * Adapts a Windows GATT descriptor to IBLEDescriptor, exposing its attribute handle; the
 * description is always an empty string.
 */
using ConnectCommon.BLE.Interface;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace ConnectCommon.BLE.Impl.Windows
{
    public class BLEDescriptorWindows : IBLEDescriptor
    {
        private GattDescriptor gattDescriptor;

        public BLEDescriptorWindows(GattDescriptor gattDescriptor)
        {
            this.gattDescriptor = gattDescriptor;
        }

        public ushort Handle => gattDescriptor.AttributeHandle;

        public string Description => "";
    }
}
