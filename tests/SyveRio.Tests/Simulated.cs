/*
 * Shared helpers for the tests. The device settings are read from the DeviceSettings.json embedded
 * in the SyveRio assembly, and a context configuration is built from them. TonoVera creates and
 * registers a simulated TonoVera whose handles follow those settings. ConnectAsync connects a
 * device context that answers pairing with the peripheral's own passkey, and Within caps awaited
 * tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConnectCommon.BLE;
using ConnectCommon.BLE.Impl.Cross.Platform.Default;
using ConnectCommon.BLE.Impl.Windows;
using ConnectCommon.BLE.Interface.Device.Context;
using RockyCommon.Configuration;
using ValviTra.Event;
using ValviTra.Utility;
using Windows.Devices.Simulation;
using Xunit;

namespace SyveRio.Tests
{
    /// <summary>Test helper: simulated TonoVera devices laid out by the shipped DeviceSettings.json.</summary>
    internal static class Simulated
    {
        public const string DeviceSettingsResource = "SyveRio.Configuration.DeviceSettings.json";

        public static SyveRioDeviceSettings DeviceSettings()
            => GarvanorSettingsLoader<SyveRioDeviceSettings>.Load(new ResourceFileLoader(typeof(SyveRio.Model.RockyContext).Assembly, DeviceSettingsResource)).Result;

        public static SyveRioContextConfiguration Configuration(CaptureMode mode)
            => new SyveRioContextConfiguration { DeviceSettings = DeviceSettings(), UserSettings = new SyveRioUserSettings { CaptureMode = mode } };

        public static SimulatedTonoVera TonoVera(string prefix = "TonoVera")
        {
            // Pairs each handle type, such as "Measurement", with its handle, so the simulated
            // device's layout matches the shipped settings.
            var handles = DeviceSettings().HandleConfigurations.Select(h => new KeyValuePair<string, ushort>(h.HandleType, h.Handle));
            // Six hex digits from a new GUID keep devices with the same prefix apart. The passkey
            // is always "123456".
            var tonoVera = new SimulatedTonoVera(prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 6), "123456", handles);
            SimulatedPeripheral.Register(tonoVera);
            return tonoVera;
        }

        public static async Task<IBLEDeviceContext> ConnectAsync(SimulatedPeripheral peripheral)
        {
            var context = new BLEFactoryDefault(new BLEFactoryWindows()).CreateDeviceContext();
            context.OnPairResponseRequest += (s, e) => e.Args.Accept(peripheral.Passkey);
            var info = new BLEDeviceInfo { DeviceName = peripheral.Name, DeviceId = peripheral.Id };
            // A failed connection stops the calling test here.
            Assert.Equal(AccessStatus.Success, (await context.SetupAsync(info, 5000, CancellationToken.None)).Status);
            return context;
        }

        /// <summary>
        /// WaitAsync throws TimeoutException if the task has not finished within 10 seconds.
        /// </summary>
        public static Task<T> Within<T>(this Task<T> task) => task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
