/*
 * Factories for the BLE layer. The platform-specific part builds devices and detectors and
 * refreshes device info, and IBLEFactory adds device context, pairing manager and finder creation.
 */
using System;
using System.Threading.Tasks;
using ConnectCommon.BLE.Interface.Device.Context;

namespace ConnectCommon.BLE.Interface
{
    public interface IBLEFactory: IBLEFactoryPlatformSpecific
    {
        IBLEDeviceContext CreateDeviceContext();

        IBLEPairingManager CreatePairingManager(IBLEDevice bleDevice);

        IBLEDeviceFinder CreateDeviceFinder();
    }

    public interface IBLEFactoryPlatformSpecific: IDisposable
    {
        IBLEDevice CreateDevice(BLEDeviceInfo bleDeviceInfo);

        IBLEDeviceDetector CreateDeviceDetector();

        Task<BLEDeviceInfo> Update(BLEDeviceInfo oldInfo);
    }
}
