/*
 * Tests the BLE layer (device finder, device context, service and characteristic repositories,
 * value watchers) against peripherals simulated through Windows.Devices.Simulation. Peripheral
 * builds and registers each device and records it so Dispose can unregister it after the test.
 * SetUp then connects and pairs a device context, answering the pair request with a given passkey.
 * Repositories builds the service repository from the connected device and the characteristic
 * repository from those services, and later tests need that order. Results are checked through
 * AccessStatus values and the flags held by the context's StateTracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ConnectCommon.BLE;
using ConnectCommon.BLE.Impl.Cross.Platform;
using ConnectCommon.BLE.Impl.Cross.Platform.Default;
using ConnectCommon.BLE.Impl.Cross.Platform.Default.Characteristic;
using ConnectCommon.BLE.Impl.Cross.Platform.Default.Service;
using ConnectCommon.BLE.Impl.Windows;
using ConnectCommon.BLE.Interface;
using ConnectCommon.BLE.Interface.Characteristic;
using ConnectCommon.BLE.Interface.Device.Context;
using ValviTra.Event;
using ValviTra.Utility;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Simulation;
using Xunit;

namespace SyveRio.Tests
{
    public class ConnectCommonTests : IDisposable
    {
        /// <summary>
        /// Attribute handles of the three characteristics on every simulated peripheral. Notifying
        /// is the only one that can notify, and Control is write-only.
        /// </summary>
        private const ushort Notifying = 0x0012, Info = 0x0015, Control = 0x0018;
        /// <summary>
        /// Every peripheral made by Peripheral, kept so Dispose can unregister all of them.
        /// </summary>
        private readonly List<SimulatedPeripheral> _peripherals = new List<SimulatedPeripheral>();
        private readonly IBLEFactory _factory = new BLEFactoryDefault(new BLEFactoryWindows());

        /// <summary>
        /// Builds a peripheral with passkey "123456" and one service 0x0010. The service holds
        /// Notifying (read and notify, starting as "first"), Info (read-only, "info 1") and Control
        /// (write-only, no initial value).
        /// </summary>
        private SimulatedPeripheral Peripheral(string name)
        {
            var peripheral = new SimulatedPeripheral(name, "123456");
            var service = peripheral.AddService(0x0010);
            service.AddCharacteristic(Notifying, GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify, Encoding.UTF8.GetBytes("first"));
            service.AddCharacteristic(Info, GattCharacteristicProperties.Read, Encoding.UTF8.GetBytes("info 1"));
            service.AddCharacteristic(Control, GattCharacteristicProperties.Write);
            // Registered before it is returned, so a test can find or connect to it at once.
            SimulatedPeripheral.Register(peripheral);
            _peripherals.Add(peripheral);
            return peripheral;
        }

        /// <summary>
        /// xUnit builds a new instance of this class for each test and disposes it afterwards, so
        /// each test's registrations are removed before the next test runs.
        /// </summary>
        public void Dispose() => _peripherals.ForEach(SimulatedPeripheral.Unregister);

        /// <summary>
        /// Appends the first 6 hex digits of a new GUID, for example "TonoVera 3f9a1c", so
        /// peripherals with the same base name still have distinct names.
        /// </summary>
        private static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>
        /// Returns the context together with its setup result, so a caller can still check the
        /// context's state after a failed setup. A null passkey is passed to Accept only if a pair
        /// request is actually raised.
        /// </summary>
        private async Task<(IBLEDeviceContext context, AccessResult result)> SetUp(SimulatedPeripheral peripheral, string passkey)
        {
            var context = _factory.CreateDeviceContext();
            // A 20 second cap on the whole setup. The 5000 passed to SetupAsync is a separate
            // argument.
            var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            context.OnPairResponseRequest += (s, e) => e.Args.Accept(passkey);
            context.OnPairEvent += (s, e) =>
            {
                // Any pair outcome other than Success cancels the token, so SetupAsync stops
                // instead of running until the 20 second cap.
                if (e.Args.Status != PairStatus.Success) cancel.Cancel();
                return Task.CompletedTask;
            };
            var info = new BLEDeviceInfo { DeviceName = peripheral.Name, DeviceId = peripheral.Id };
            return (context, await context.SetupAsync(info, 5000, cancel.Token));
        }

        /// <summary>
        /// Each step asserts Success, so a broken repository fails the test here rather than
        /// through a missing key later.
        /// </summary>
        private static async Task<ICharacteristicRepo> Repositories(IBLEDeviceContext context)
        {
            var services = new ServiceRepoDefault();
            Assert.Equal(AccessStatus.Success, (await services.SetupAsync(context.BleDevice, CancellationToken.None)).Status);
            var characteristics = new CharacteristicRepoDefault();
            Assert.Equal(AccessStatus.Success, (await characteristics.SetupAsync(services, CancellationToken.None)).Status);
            return characteristics;
        }

        [Fact]
        public async Task Finder_PicksTheNamedDeviceOutOfSeveral_AndStopsWhenCancelled()
        {
            // Both "TonoVera" peripherals get different suffixes from Unique, so the finder has to
            // match the exact name and not the prefix. "Other" is a further device that must not
            // be chosen.
            var wanted = Peripheral(Unique("TonoVera"));
            Peripheral(Unique("TonoVera"));
            Peripheral(Unique("Other"));

            var finder = _factory.CreateDeviceFinder();
            var found = await finder.Find(wanted.Name, new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
            Assert.Equal(AccessStatus.Success, found.Status);
            Assert.Equal(wanted.Id, found.Result.DeviceId);
            await finder.CleanupAsync();

            // No peripheral has this name, so the 300 ms token expires. The finder then reports
            // Cancelled with a null result rather than throwing.
            var missing = await _factory.CreateDeviceFinder().Find(Unique("Absent"), new CancellationTokenSource(300).Token);
            Assert.Equal(AccessStatus.Cancelled, missing.Status);
            Assert.Null(missing.Result);
        }

        [Fact]
        public async Task DeviceContext_ConnectsAndPairsWithThePasskey_AndAWrongPasskeyFails()
        {
            var peripheral = Peripheral(Unique("TonoVera"));
            // With the wrong passkey "000000", setup fails and neither the context nor the
            // peripheral records a pairing.
            var (wrong, wrongResult) = await SetUp(peripheral, "000000");
            Assert.NotEqual(AccessStatus.Success, wrongResult.Status);
            Assert.False(wrong.StateTracker.Has(wrong.Paired));
            Assert.False(peripheral.IsPaired);

            // The same peripheral with the right passkey ends in both Connected and Paired, and
            // NeverPaired is cleared.
            var (context, result) = await SetUp(peripheral, "123456");
            Assert.Equal(AccessStatus.Success, result.Status);
            Assert.True(context.StateTracker.HasAll(new[] { context.Connected, context.Paired }));
            Assert.False(context.StateTracker.Has(context.NeverPaired));
            Assert.True(peripheral.IsPaired);

            // A paired device answers AlreadyPaired and asks for no passkey.
            var (again, againResult) = await SetUp(peripheral, null);
            // This passes only through the already-paired path, because a pair request here would
            // receive a null passkey.
            Assert.Equal(AccessStatus.Success, againResult.Status);

            await context.CleanupAsync();
            // After cleanup the context holds neither Connected nor NeverConnected, so the record
            // of having once connected is kept.
            Assert.False(context.StateTracker.HasAny(new[] { context.Connected, context.NeverConnected }));
        }

        [Fact]
        public async Task DeviceContext_ADeviceThatCannotBeOpenedFailsAtOnce()
        {
            var context = _factory.CreateDeviceContext();
            // An id that no registered peripheral has, so the device cannot be opened.
            var info = new BLEDeviceInfo { DeviceName = "gone", DeviceId = "BluetoothLE#none" };
            // The 60 second connect timeout is much longer than the 10 second WaitAsync. A
            // timeout-driven failure would therefore throw here, so the result must come from the
            // open failing, and ConnectingTimedOut must stay unset.
            var result = await context.SetupAsync(info, 60000, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(AccessStatus.Failure, result.Status);
            Assert.False(context.StateTracker.HasAny(new[] { context.ConnectingTimedOut, context.Connected }));
        }

        [Fact]
        public async Task Repositories_ListTheHandles_WritesReachTheDevice_AndReadsAreChecked()
        {
            var peripheral = Peripheral(Unique("TonoVera"));
            var (context, _) = await SetUp(peripheral, "123456");
            var repo = await Repositories(context);
            // The keys are sorted first because the test does not depend on the repository's own
            // key order.
            Assert.Equal(new ushort[] { Notifying, Info, Control }, repo.Characteristics.Keys.OrderBy(k => k));

            var written = new TaskCompletionSource<byte[]>();
            // The peripheral raises Written with the handle and the bytes. TrySetResult keeps only
            // the first write to Control.
            peripheral.Written += (handle, value) => { if (handle == Control) written.TrySetResult(value); };
            Assert.Equal(AccessStatus.Success, (await repo.Characteristics[Control].WriteAsync(BufferUtility.GetBuffer("R1"))).Status);
            // The buffer made from "R1" reaches the device as the UTF-8 bytes of "R1".
            Assert.Equal("R1", Encoding.UTF8.GetString(await written.Task));

            Assert.Equal("info 1", BufferUtility.ReadString((await repo.Characteristics[Info].ReadAsync(false)).Result));
            // Reading the write-only Control and writing the read-only Info both return Failure,
            // matching the properties set in Peripheral.
            Assert.Equal(AccessStatus.Failure, (await repo.Characteristics[Control].ReadAsync()).Status);
            Assert.Equal(AccessStatus.Failure, (await repo.Characteristics[Info].WriteAsync(BufferUtility.GetBuffer("x"))).Status);
        }

        [Fact]
        public async Task Watchers_DeliverPushedAndPolledValues()
        {
            var peripheral = Peripheral(Unique("TonoVera"));
            var (context, _) = await SetUp(peripheral, "123456");
            var repo = await Repositories(context);

            var cccd = new CharacteristicWatcherCCCD(ClientCharacteristicConfiguration.NOTIFY);
            // Binds the notification watcher to the Notifying characteristic.
            await cccd.Create(repo.Characteristics[Notifying], r => r.AccessResult.Reason);
            var pushed = new TaskCompletionSource<string[]>();
            // Each event's data items are turned into strings in their reported order. Only the
            // first event completes the source.
            cccd.OnValuesRead += (s, e) => pushed.TrySetResult(e.Args.Select(d => BufferUtility.ReadString(d.BufferVal)).ToArray());
            // A lazy sequence: the watcher reads into and reports the same objects every time.
            var watched = new[] { Notifying, Info }.Select(h => (ICharacteristicData)new CharacteristicData(repo.Characteristics[h]));
            Assert.Equal(AccessStatus.Success, (await cccd.Watch(watched)).Status);
            // Info changes before the notification is sent, so the value reported for it must come
            // from a read made at notify time.
            peripheral.SetValue(Info, Encoding.UTF8.GetBytes("info 2"));
            peripheral.Notify(Notifying, Encoding.UTF8.GetBytes("OD:15.2"));
            // A notification on Notifying alone reports both watched characteristics, in the order
            // given to Watch: "OD:15.2" from the push and "info 2" from Info.
            Assert.Equal(new[] { "OD:15.2", "info 2" }, await pushed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            await cccd.StopWatching();
            // After StopWatching the watcher reports that it is no longer watching.
            Assert.False(cccd.IsWatching);

            // A characteristic that cannot notify refuses the configuration write.
            var refused = new CharacteristicWatcherCCCD(ClientCharacteristicConfiguration.NOTIFY);
            await refused.Create(repo.Characteristics[Info], r => r.AccessResult.Reason);
            // Info was created with Read only, so the configuration write, and with it Watch,
            // fails.
            Assert.Equal(AccessStatus.Failure, (await refused.Watch(new ICharacteristicData[] { new CharacteristicData(repo.Characteristics[Info]) })).Status);

            // A value pushed to an indicator nobody listens to yet is kept.
            var battery = new ConnectCommon.Comm.IndicatorManual<Windows.Storage.Streams.IBuffer>();
            await battery.UpdateValue(BufferUtility.GetBuffer("80:95"));
            // UpdateValue with no subscriber still stores the buffer in Value.
            Assert.Equal("80:95", BufferUtility.ReadString(battery.Value));

            var polling = new CharacteristicWatcherPolling(100000);
            var polled = new TaskCompletionSource<string>();
            // Single requires exactly one data item per event, since only Info is polled.
            polling.OnValuesRead += (s, e) =>
            {
                var value = BufferUtility.ReadString(e.Args.Single().BufferVal);
                // Polls that still return "info 1" are ignored, and only the updated value
                // completes the source.
                if (value == "info 3") polled.TrySetResult(value);
            };
            await polling.Watch(new ICharacteristicData[] { new CharacteristicData(repo.Characteristics[Info]) });
            // The value changes after Watch has started, so only a later poll can deliver it.
            peripheral.SetValue(Info, Encoding.UTF8.GetBytes("info 3"));
            Assert.Equal("info 3", await polled.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            await polling.StopWatching();
        }

        [Fact]
        public async Task Disconnect_LeavesTheConnectedState()
        {
            var peripheral = Peripheral(Unique("TonoVera"));
            var (context, _) = await SetUp(peripheral, "123456");
            // Completes the same setup as the other tests, although the repository itself is not
            // used.
            await Repositories(context);
            var disconnected = new TaskCompletionSource<ConnectionStatus>();
            // Only the first connection event after this point sets the result, which here is the
            // drop caused below.
            context.OnDeviceConnectionEvent += (s, e) => disconnected.TrySetResult(e.Args.Result.Status);

            peripheral.Disconnect();
            Assert.Equal(ConnectionStatus.Disconnected, await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            // The disconnection also clears the Connected flag.
            Assert.False(context.StateTracker.Has(context.Connected));
        }
    }
}
