/*
 * Builds the BLE objects. Devices, detectors and device-info updates come from the
 * platform-specific factory, while pairing managers, device contexts and device finders are built
 * directly. Contexts and finders receive this factory, so they create devices, detectors and
 * pairing managers through it. Disposing this factory disposes the platform-specific one.
 */
using ConnectCommon.BLE.Interface;
using ConnectCommon.BLE.Interface.Device.Context;
using System;
using System.Threading.Tasks;

namespace ConnectCommon.BLE.Impl.Cross.Platform.Default
{
    public class BLEFactoryDefault : IBLEFactory
    {
        private readonly IBLEFactoryPlatformSpecific _platformSpecificFactory;

        public BLEFactoryDefault(IBLEFactoryPlatformSpecific platformSpecificFactory)
        {
            _platformSpecificFactory = platformSpecificFactory;
        }

        public IBLEDevice CreateDevice(BLEDeviceInfo bleDeviceInfo)
        {
            return _platformSpecificFactory.CreateDevice(bleDeviceInfo);
        }

        public IBLEDeviceDetector CreateDeviceDetector()
        {
            return _platformSpecificFactory.CreateDeviceDetector();
        }

        public IBLEPairingManager CreatePairingManager(IBLEDevice bleDevice)
        {
            // Each call returns a new manager bound to the given device; the device context cleans
            // it up after every pairing attempt.
            return new BLEPairingManagerDefault(bleDevice);
        }

        public async Task<BLEDeviceInfo> Update(BLEDeviceInfo oldInfo)
        {
            return await _platformSpecificFactory.Update(oldInfo).ConfigureAwait(false);
        }

        public IBLEDeviceContext CreateDeviceContext()
        {
            // Each call returns a new context holding its own state and device.
            return new BLEDeviceContextDefault(this);
        }

        public IBLEDeviceFinder CreateDeviceFinder()
        {
            return new BLEDeviceFinderDefault(this);
        }

        #region IDisposable Support
        /// <summary>
        /// Makes disposal run once: a second Dispose does nothing, so the platform-specific factory
        /// is never disposed twice.
        /// </summary>
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _platformSpecificFactory.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
