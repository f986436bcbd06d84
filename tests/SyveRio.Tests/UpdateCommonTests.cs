/*
 * Exercises the update stack against a local UpdateServer that each test instance starts on a free
 * loopback port. The constructor fills a temp folder with a version list, a product list and one
 * payload, then builds a configuration whose current versions the tests compare with the served
 * list. xUnit creates a fresh instance for every test, so each test gets its own folder and
 * server, and Dispose stops that server before deleting the folder. The tests cover polling and
 * version comparison, downloads and the product and update gateways, over-the-air BLE updates on
 * simulated peripherals, and the installer path with RestartSync run as a separate dotnet process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LanmeLia.Web.Impl;
using RockyCommon.Capture.Impl;
using RockyCommon.Configuration;
using RockyCommon.Service;
using UpdateCommon;
using UpdateCommon.Impl;
using UpdateCommon.Interface;
using ValmeTix;
using ValviTra.Event;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Simulation;
using Xunit;

namespace SyveRio.Tests
{
    public class UpdateCommonTests : IDisposable
    {
        /// <summary>
        /// Every instance gets a new temp folder, which Dispose removes recursively with all seeded
        /// and written files.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("SyveRioUpdates").FullName;
        private readonly UpdateServer.UpdateServer _server;
        private readonly UpdateContextConfiguration _configuration;
        /// <summary>
        /// The payload is 1000 bytes, where byte i is i*7 truncated by the cast (i=40 gives 280,
        /// stored as 24). It is served as payload g3 and also used as the firmware image, so its
        /// length sets the BLE chunk sizes checked later.
        /// </summary>
        private static readonly byte[] Installer = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();

        public UpdateCommonTests()
        {
            // The gateway entries are out of version order, and as text "v2.7.99" sorts after
            // "v2.10.0". v2.10.0 can only be picked as newest by comparing part by part. The ota
            // entry v2.7.9 is older than the configured current ota v2.7.99, so ota must produce
            // no update.
            File.WriteAllText(Path.Combine(_folder, "versions.json"), @"[
                {""ProductId"":""gateway"",""VersionNumber"":""v2.0.0.9"",""UpdatePayloadId"":""g1"",""ReleaseDate"":""2020-01-02T00:00:00""},
                {""ProductId"":""gateway"",""VersionNumber"":""v2.10.0"",""UpdatePayloadId"":""g3"",""ReleaseDate"":""2021-05-02T00:00:00""},
                {""ProductId"":""gateway"",""VersionNumber"":""v2.7.99"",""UpdatePayloadId"":""g2"",""ReleaseDate"":""2021-01-02T00:00:00""},
                {""ProductId"":""ota"",""VersionNumber"":""v2.7.9"",""UpdatePayloadId"":""o1"",""ReleaseDate"":""2020-01-02T00:00:00""}]");
            // At first only gateway is listed, which is why the product list later reads gateway
            // and then ota once ota has been added.
            File.WriteAllText(Path.Combine(_folder, "parts.json"), @"[{""Id"":""gateway"",""ProductName"":""SyveRio"",""InstallerProduct"":""SyveRioSetup""}]");
            Directory.CreateDirectory(Path.Combine(_folder, "payloads"));
            // Only g3 has a payload file, so a download for any other id has nothing to serve.
            File.WriteAllBytes(Path.Combine(_folder, "payloads", "g3"), Installer);

            // Binding to port 0 makes the OS choose a free port. The listener is stopped again so
            // the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new UpdateServer.UpdateServer(port, _folder);
            _server.Start();
            _configuration = new UpdateContextConfiguration
            {
                UpdateEndpoint = _server.Endpoint,
                CurrentVersions = new List<VersionInfo>
                {
                    new VersionInfo { ProductId = "gateway", VersionNumber = "v2.0.0.9" },
                    new VersionInfo { ProductId = "ota", VersionNumber = "v2.7.99" },
                },
                ComparatorMappings = new Dictionary<string, IVersionInfoComparator> { { "gateway", new SyveRioComparator() }, { "ota", new SyveRioComparator() } },
            };
        }

        public void Dispose()
        {
            // The server is stopped first, then the folder it served from is deleted.
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task Poller_ReportsOnlyProductsWithANewerVersion()
        {
            // The ten-minute interval is far longer than the test, so the result comes from the
            // explicit PollForUpdates call below.
            var poller = new UpdatePollerDefault(_configuration) { PollingInterval = 600000 };
            // TrySetResult keeps only the first reported list. Any later raise of the event is
            // ignored.
            var detected = new TaskCompletionSource<List<VersionComparison>>();
            poller.OnUpdateDetected += (s, e) => detected.TrySetResult(e);
            await poller.PollForUpdates();
            // Exactly one comparison is expected: gateway. Ota is excluded because its current
            // version is newer than the served one.
            var update = Assert.Single(await detected.Task.Within());
            // CancelAsync is bounded to 10 seconds, so a poller that never stops fails the test
            // instead of hanging it.
            await poller.CancelAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(("gateway", "v2.0.0.9", "v2.10.0"), (update.LatestVersion.ProductId, update.CurrentVersion.VersionNumber, update.LatestVersion.VersionNumber));

            var comparator = new SyveRioComparator();
            VersionInfo V(string number) => new VersionInfo { VersionNumber = number };
            // The second parts decide here: 0 < 7. The longer first version does not make it
            // larger.
            Assert.True(comparator.Compare(V("v2.0.0.9"), V("v2.7.99")) < 0);
            // 10 > 9 numerically, although "10" sorts before "9" as text.
            Assert.True(comparator.Compare(V("v2.10"), V("v2.9.9")) > 0);
            // A leading "v" or "V" and a missing trailing ".0" make no difference to the
            // comparison.
            Assert.Equal(0, comparator.Compare(V("v2.7"), V("V2.7.0")));

            // The server has no "/missing" route, and the checker reports this as a Failure status
            // rather than throwing.
            var unreachable = new RockyUpdateChecker(new UpdateContextConfiguration { UpdateEndpoint = _server.Endpoint + "/missing" }, V("v1"), comparator);
            Assert.Equal(AccessStatus.Failure, (await unreachable.CheckForUpdateAsync()).Status);
        }

        [Fact]
        public async Task DownloaderAndGateways_RoundTripThroughTheServer()
        {
            var latest = new VersionInfo { ProductId = "gateway", VersionNumber = "v2.10.0", UpdatePayloadId = "g3" };
            // The downloaded bytes must equal the file written to payloads/g3.
            Assert.Equal(Installer, (await new UpdateDownloaderDefault(_configuration).Download(latest)).Result);
            Assert.Equal(AccessStatus.Failure, (await new UpdateDownloaderDefault(_configuration).Download(new VersionInfo { UpdatePayloadId = "none" })).Status);
            // InstallerProduct comes from the parts.json entry for gateway.
            Assert.Equal("SyveRioSetup", (await new ProductInfoRepositoryDefault(_configuration).GetProductInfoAsync("gateway")).Result.InstallerProduct);
            // The shared helpers keep the endpoint's port when they add a query.
            var query = new Dictionary<string, string> { { "ProductId", "gateway" }, { "VersionNumber", "v2.10.0" } };
            Assert.Equal("g3", (await ValviTra.Http.HttpCommon.GetAndTransform<VersionInfo>(_server.Endpoint + "/version", query)).Result.UpdatePayloadId);

            // Writes through the gateway change the server's product list, so the read on the next
            // lines sees the product just added.
            var products = new ProductGateway(_server.Endpoint);
            Assert.Equal("ota", (await products.Add(new ProductPart { Id = "ota", ProductName = "TonoVera BT" })).Result.Id);
            // The expected order is the seeded product first, then the added one.
            Assert.Equal(new[] { "gateway", "ota" }, (await products.GetProducts()).Result.Select(p => p.Id));

            var updates = new UpdateGateway(_server.Endpoint);
            // Adds a version entry for ota through the server. The returned result echoes the
            // stored VersionInfo.
            var put = await updates.Update(new UpdateConfiguration
            {
                VersionInfo = new VersionInfo { ProductId = "ota", VersionNumber = "v3.0", UpdatePayloadId = "o3", ReleaseDate = new DateTime(2022, 3, 4) },
                Update = new Update { Id = "o3" },
            });
            Assert.Equal("v3.0", put.Result.VersionNumber);
            var version = await updates.GetVersionInfo(new VersionInfoIdentifier { ProductId = "ota", VersionNumber = "v3.0" });
            // The release date is stored and read back unchanged.
            Assert.Equal(new DateTime(2022, 3, 4), version.Result.ReleaseDate);
            Assert.Equal(AccessStatus.Success, (await updates.Remove(new VersionInfoIdentifier { ProductId = "ota", VersionNumber = "v3.0" })).Status);
            var removed = await updates.GetVersionInfo(new VersionInfoIdentifier { ProductId = "ota", VersionNumber = "v3.0" });
            // After removal, the lookup fails, and its Reason carries the HTTP status name.
            Assert.Equal(AccessStatus.Failure, removed.Status);
            Assert.Contains("NotFound", removed.Reason);
        }

        /// <summary>
        /// Connects to the simulated peripheral and sets up capture in FULL mode. Setup must
        /// succeed before CharacteristicRepo is used, so the method asserts it. It returns the
        /// capture, a matching FULL-mode configuration and the BLE context.
        /// </summary>
        private static async Task<(CaptureContextDefault capture, RockyCommon.Configuration.SyveRioContextConfiguration configuration, ConnectCommon.BLE.Interface.Device.Context.IBLEDeviceContext context)> Connect(SimulatedPeripheral device)
        {
            var context = await Simulated.ConnectAsync(device);
            var capture = new CaptureContextDefault(CaptureMode.FULL);
            Assert.Equal(AccessStatus.Success, (await capture.SetupAsync(context.BleDevice, CancellationToken.None)).Status);
            return (capture, Simulated.Configuration(CaptureMode.FULL), context);
        }

        [Fact]
        public async Task OtaBtUpdate_SendsTheImageInAcknowledgedChunks_AndFailsOnARefusalOrNoAnswer()
        {
            var device = Simulated.TonoVera();
            var chunks = new List<int>();
            // Only writes to the Data characteristic are recorded, by length, so the chunking can
            // be checked.
            device.Written += (handle, value) => { if (handle == device.Handle("Data")) chunks.Add(value.Length); };
            var (capture, configuration, _) = await Connect(device);
            var acknowledgements = new List<byte>();
            var barrier = new TaskCompletionSource<bool>();
            // Records the first byte of every indication on the control point. The value 9
            // completes the barrier, and only this test sends it, near the end.
            capture.CharacteristicRepo.Characteristics[device.Handle("UpdateControlPoint")].RequestNotification((s, e) =>
            {
                var ack = ValviTra.Utility.BufferUtility.ReadByte(e.Args.BufferVal);
                // The lock guards the list that the assertion further down reads under the same
                // lock.
                lock (acknowledgements) acknowledgements.Add(ack);
                if (ack == 9) barrier.TrySetResult(true);
            });

            var update = new ApplyOtaBtUpdate(Installer, configuration, capture.CharacteristicRepo);
            Assert.Equal(AccessStatus.Success, (await update.ApplyUpdate(CancellationToken.None)).Status);
            Assert.Equal(Installer, device.Firmware["BT"]);
            // 1000 bytes in chunks of at most 384 give 384 + 384 + 232.
            Assert.Equal(new[] { 384, 384, 232 }, chunks);
            Assert.Equal(1, update.Progress);

            // A flash size of 100 is smaller than the 1000-byte image. The device then refuses the
            // image, and the update reports Failure.
            device.FlashSize = 100;
            Assert.Equal(AccessStatus.Failure, (await new ApplyOtaBtUpdate(Installer, configuration, capture.CharacteristicRepo).ApplyUpdate(CancellationToken.None)).Status);
            // Each update writes the CCC again; every acknowledgement still arrives once. Indications
            // are delivered in order, so the last one shows that all before it have arrived.
            device.Notify(device.Handle("UpdateControlPoint"), new byte[] { 9 });
            await barrier.Task.Within();
            // The exact sequence ends with the injected 9, so any acknowledgement that was lost or
            // delivered twice across the two runs breaks the match.
            lock (acknowledgements) Assert.Equal(new byte[] { 0, 0, 0, 0, 1, 9 }, acknowledgements);

            // A Guid in the name keeps this registration apart from other simulated devices. It
            // reuses the TonoVera handles, so the same configuration addresses its
            // characteristics, but the test expects no acknowledgement from it.
            var silent = new SimulatedPeripheral("Silent " + Guid.NewGuid().ToString("N"), "123456");
            var ota = silent.AddService(0x0050);
            ota.AddCharacteristic(device.Handle("UpdateControlPoint"), GattCharacteristicProperties.Write | GattCharacteristicProperties.Indicate);
            ota.AddCharacteristic(device.Handle("Data"), GattCharacteristicProperties.Write);
            SimulatedPeripheral.Register(silent);
            var (silentCapture, _, _) = await Connect(silent);
            // An AckTimeout of 200 keeps the wait short. The result must be Timeout, not Failure.
            var unanswered = new ApplyOtaBtUpdate(Installer, configuration, silentCapture.CharacteristicRepo) { AckTimeout = 200 };
            Assert.Equal(AccessStatus.Timeout, (await unanswered.ApplyUpdate(CancellationToken.None)).Status);
        }

        [Fact]
        public async Task OtaStm32Update_GoesThroughTheServiceModeToTheMainController()
        {
            var device = Simulated.TonoVera();
            var (capture, configuration, context) = await Connect(device);
            // Service mode runs on the same capture, which the STM32 update uses to reach the main
            // controller.
            var serviceMode = new ServiceModeDefault(capture, new AccessConfirmationDefault());

            var update = new ApplyOtaStm32Update(Installer, configuration, capture.CharacteristicRepo, serviceMode, context);
            Assert.Equal(AccessStatus.Success, (await update.ApplyUpdate(CancellationToken.None)).Status);
            Assert.Equal(Installer, device.Firmware["STM32"]);
            // The STM32 path must leave the BT firmware slot untouched.
            Assert.False(device.Firmware.ContainsKey("BT"));
        }

        [Fact]
        public async Task InstallerUpdate_LeavesTheInstaller_AndRestartSyncRunsItOnlyWhenItsHashMatches()
        {
            // With a null second argument, the call still has to leave the payload as update.exe
            // in TempFolder.
            await new ApplyInstallerUpdate(Installer, null, "SyveRio.exe").ApplyUpdate(CancellationToken.None);
            var installerPath = Path.Combine(ApplyInstallerUpdate.TempFolder, "update.exe");
            Assert.Equal(Installer, File.ReadAllBytes(installerPath));

            // With no installer scheduled, the restart path finishes without starting RestartSync.
            var nothingScheduled = new UpdateContextForRestart(new UpdateContextConfiguration());
            nothingScheduled.OnUpdateFinished += _ => Task.CompletedTask;
            Assert.Equal(AccessStatus.Success, (await nothingScheduled.Update(CancellationToken.None)).Status);

            // RestartSync, as the restart path starts it, on a stand-in installer and program whose
            // paths hold a space.
            var installed = Path.Combine(_folder, "installed");
            var restarted = Path.Combine(_folder, "restarted");
            // Each script writes a marker file. The single quotes keep the marker paths whole for
            // sh, and Script puts every path under "Program Files", which holds a space.
            var installer = Script("installer.sh", $"echo done > '{installed}'");
            var app = Script("app.sh", $"echo done > '{restarted}'");
            // BitConverter.ToString gives uppercase hex pairs joined by hyphens. "00-11" below has
            // that format but cannot match a real SHA-256.
            string Sha(string file) => BitConverter.ToString(SHA256.HashData(File.ReadAllBytes(file)));

            // The short sleep gives RestartSync a live process id to wait for.
            using (var running = Process.Start("sleep", "0.3"))
                Assert.Equal(1, RestartSync(running.Id, app, installer, "00-11"));
            Assert.False(File.Exists(installed));

            using (var running = Process.Start("sleep", "0.3"))
            {
                // With the matching hash, the exit code is 0, and the watched process has already
                // exited by the time RestartSync returns.
                Assert.Equal(0, RestartSync(running.Id, app, installer, Sha(installer)));
                Assert.True(running.HasExited);
            }
            Assert.True(File.Exists(installed));
            // The program can be restarted after RestartSync exits, so the test polls for its
            // marker for up to 50 × 100 ms = 5 s.
            for (var i = 0; i < 50 && !File.Exists(restarted); i++) await Task.Delay(100);
            Assert.True(File.Exists(restarted));
        }

        private string Script(string name, string command)
        {
            // Every script goes into "Program Files" under the test folder, so each path contains
            // a space.
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "Program Files")).FullName, name);
            File.WriteAllText(path, "#!/bin/sh\n" + command + "\n");
            // Owner read, write and execute rights let the "#!/bin/sh" line run the file directly.
            // This API exists only on Unix.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        private static int RestartSync(int processId, string app, string installer, string sha)
        {
            // RestartSync.dll is loaded from the test output folder and run through the dotnet
            // host.
            var restarter = Path.Combine(AppContext.BaseDirectory, "RestartSync.dll");
            // The arguments come from UpdateContextForRestart.RestartSyncArguments, so quoting of
            // paths with spaces is tested exactly as the restart path builds it.
            using (var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{restarter}\" " + UpdateContextForRestart.RestartSyncArguments(processId, app, installer, sha)) { RedirectStandardError = true }))
            {
                // Waits up to 30 seconds before the exit code is read.
                process.WaitForExit(30000);
                return process.ExitCode;
            }
        }
    }
}
