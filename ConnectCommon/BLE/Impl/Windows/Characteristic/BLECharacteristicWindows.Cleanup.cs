namespace ConnectCommon.BLE.Impl.Windows.Characteristic
{
    public partial class BLECharacteristicWindows
    {
        /// <summary>
        /// Detaches the value-changed handler that a CCC write attached, and drops the
        /// notification subscribers.
        /// </summary>
        private void Cleanup()
        {
            lock (this)
            {
                GattChar.ValueChanged -= GattChar_ValueChanged;
                _watching = false;
            }
            CharDataUpdated = null;
        }
    }
}
