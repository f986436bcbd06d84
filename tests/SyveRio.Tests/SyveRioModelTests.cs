/*
 * Drives the application-level RockyContext end to end against a simulated TonoVera: discovery,
 * connection and pairing, reading identity and battery, switching device, reset and cleanup. It
 * also covers publishing each measurement sequence as EMR XML and as an encrypted full-data file.
 * xUnit builds the class for each test, so each test gets its own temp folder, device and context,
 * in Format9_PostHoc mode with the EMR and full-data folders inside the temp folder. Connect must
 * run before Measure. Measure waits until its sequence's full-data file decrypts, so the file
 * checks that follow see finished output.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using ConnectCommon.BLE;
using ConnectCommon.BLE.Impl.Cross.Platform.Default;
using ConnectCommon.BLE.Impl.Windows;
using RockyCommon.Configuration;
using RockyCommon.Data.Measurement;
using SyveRio.Model;
using SyveRio.Model.Configuration.Factory;
using ValviTra.Encryption;
using ValviTra.Event;
using ValviTra.Utility;
using Windows.Devices.Simulation;
using Xunit;

namespace SyveRio.Tests
{
    public class SyveRioModelTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("SyveRioData").FullName;
        private readonly SimulatedTonoVera _device = Simulated.TonoVera();
        private readonly RockyContext _context;
        /// <summary>
        /// Completed by the first battery value the context reports.
        /// </summary>
        private readonly TaskCompletionSource<string> _battery = new TaskCompletionSource<string>();
        private readonly TaskCompletionSource<string> _model = new TaskCompletionSource<string>();

        public SyveRioModelTests()
        {
            // The identity and battery texts are set before the context connects, so the reads
            // made during setup find them.
            _device.SetText("SerialNumber", "SN-0042");
            _device.SetText("FirmwareRevision", "2.7.99");
            _device.SetText("SoftwareRevision", "2.0.0.9");
            _device.SetText("ModelNumber", "TV-1");
            _device.SetText("BatteryInformation", "80:95");

            var configuration = new SyveRioContextConfiguration
            {
                DeviceSettings = Simulated.DeviceSettings(),
                UserSettings = new SyveRioUserSettings
                {
                    DataFolder = Path.Combine(_folder, "EMR"),
                    DataFolder_FullData = Path.Combine(_folder, "Full"),
                    CaptureMode = CaptureMode.Format9_PostHoc,
                },
            };
            _context = new RockyContext(new BLEFactoryDefault(new BLEFactoryWindows()), new RockyConfigurationFactory(configuration), configuration);
            // As the view model does.
            _context.DeviceContextInfo.OnPairResponseRequest += (s, e) => e.Args.Accept(_device.Passkey);
            _context.BatteryInformationIndicator.OnValueRead += (s, e) => { _battery.TrySetResult(BufferUtility.ReadString(e.Args)); return Task.CompletedTask; };
            _context.ModelNumberIndicator.OnValueRead += (s, e) => { _model.TrySetResult(BufferUtility.ReadString(e.Args)); return Task.CompletedTask; };
        }

        public void Dispose()
        {
            // Blocks because Dispose is synchronous. The context is cleaned up before the device
            // is unregistered, and the folder is deleted last.
            _context.CleanupAsync().Wait();
            SimulatedPeripheral.Unregister(_device);
            Directory.Delete(_folder, true);
        }

        private async Task Connect()
        {
            var found = new TaskCompletionSource<BLEDeviceInfo>();
            // The callback completes the source only for this test's device, since other simulated
            // devices may also be found.
            var discovery = _context.BeginDiscoverAsync(d => { if (d.DeviceName == _device.Name) found.TrySetResult(d); }, CancellationToken.None);
            var device = await found.Task.Within();
            // Discovery is ended before connecting, and the discovery task must then finish with
            // Success.
            await _context.EndDiscoverAsync();
            Assert.Equal(AccessStatus.Success, (await discovery.Within()).Status);

            Assert.Equal(AccessStatus.Success, (await _context.ConnectDeviceAsync(device, 5000, CancellationToken.None)).Status);
        }

        [Fact]
        public async Task DiscoveredDevice_ConnectsWithThePasskey_ReadsItsIdentityAndBattery_AndResetsAndCleansUp()
        {
            await Connect();
            Assert.True(_context.StateTracker.HasAll(new[] { _context.SetupCompleted, _context.DeviceReady, _context.CaptureSetUp, _context.PublishSetUp }));
            Assert.Equal(_device.Name, _context.DeviceName);
            Assert.True(_device.IsPaired);
            Assert.Equal(("SN-0042", "2.7.99", "2.0.0.9", _device.Name), (_context.SequenceContextInfo.SerialNumber, _context.SequenceContextInfo.FirmwareRevision, _context.SequenceContextInfo.SoftwareRevision, _context.SequenceContextInfo.DeviceName));
            Assert.Equal("TV-1", await _model.Task.Within());
            Assert.Equal("80:95", await _battery.Task.Within());
            // Setup has already written the capture mode: "OF" stands for Format9_PostHoc.
            Assert.Equal("OF", _device.Text("MeasurementControlPoint"));

            await _context.SetClientReadinessAsync(true);
            Assert.Equal("R1", _device.Text("MeasurementControlPoint"));

            // Switching to another device takes that device's name.
            var other = Simulated.TonoVera("Other");
            RockyCommon.ISelectDevice selector = null;
            // The first callback hands over the selector, and the second uses it once the other
            // device is seen. The selector must therefore arrive before any device is reported.
            var switched = await _context.SwitchDeviceAsync(s => selector = s, d => { if (d.DeviceName == other.Name) selector.Select(d); }, 5000, CancellationToken.None).Within();
            Assert.Equal(AccessStatus.Success, switched.Status);
            Assert.Equal(other.Name, _context.DeviceName);

            await _context.ResetDeviceAsync();
            // Reset goes back to the never-set-up states but keeps DeviceFound.
            Assert.True(_context.StateTracker.HasAll(new[] { _context.NeverSetUp, _context.NeverSetUpDevice, _context.DeviceFound }));
            Assert.False(_context.StateTracker.HasAny(new[] { _context.SetupCompleted, _context.DeviceReady }));

            await _context.CleanupAsync();
            Assert.True(_context.StateTracker.Has(_context.CleanedUp));
            Assert.False(_context.StateTracker.HasAny(new[] { _context.NeverCleanedUp, _context.NeverSetUp, _context.DeviceFound }));
            // After cleanup the context can no longer write readiness.
            Assert.Equal(AccessStatus.Failure, (await _context.SetClientReadinessAsync(true)).Status);
            // Dispose unregisters only _device, so the second device is removed here.
            SimulatedPeripheral.Unregister(other);
        }

        /// <summary>
        /// Subscribes before sending and waits until the recorded list holds both measurements
        /// before sending the final result, so the committed sequence contains both. The handlers
        /// are then removed, so later calls do not complete these sources.
        /// </summary>
        private async Task<Sequence> Measure(string od, string os)
        {
            var committed = new TaskCompletionSource<Sequence>();
            RockyCommon.Data.Publish.RockySequenceContextHandlers.SequenceResultHandler handler = s => { committed.TrySetResult(s); return Task.CompletedTask; };
            var measured = new TaskCompletionSource<int>();
            RockyCommon.Data.Publish.RockySequenceContextHandlers.MeasurementResultListHandler recorded = m => { if (m.Count == 2) measured.TrySetResult(m.Count); return Task.CompletedTask; };
            _context.SequenceContextInfo.OnSequenceCommitted += handler;
            _context.SequenceContextInfo.OnMeasurementResultsRecorded += recorded;
            _device.Send("Measurement", $"OD:{od}:0:1:0:10:20:30:1:2:3");
            _device.Send("Measurement", $"OS:{os}:0:1:0:10:20:30:1:2:3");
            await measured.Task.Within();
            _device.Send("FinalResult", $"{od}:0:{os}:0:1:T2:3");
            var sequence = await committed.Task.Within();
            _context.SequenceContextInfo.OnSequenceCommitted -= handler;
            _context.SequenceContextInfo.OnMeasurementResultsRecorded -= recorded;
            await FullData(sequence);
            return sequence;
        }

        /// <summary>
        /// The full-data file is written last, so once the file of this sequence reads whole and
        /// decrypts, the publish of the sequence has finished.
        /// </summary>
        private async Task<string> FullData(Sequence sequence)
        {
            // The private key that matches the encryption used for full-data files, copied into
            // the test output's Data folder.
            var privateKey = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "rsaPrivate.xml"));
            var folder = Path.Combine(_folder, "Full");
            // Up to 200 passes, 50 ms apart, so about 10 seconds. The delay is in the loop's
            // iterator, so it runs after each pass.
            for (var i = 0; i < 200; i++, await Task.Delay(50))
            {
                foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder, "TonoVera_Full_*.xml") : new string[0])
                {
                    try
                    {
                        var encrypted = Convert.FromHexString(XDocument.Load(file).Root.Element("Data").Value);
                        var xml = System.Text.Encoding.UTF8.GetString((await DecryptDefault.Create(privateKey).DecryptAsync(encrypted)).Result);
                        // Files of other sequences decrypt as well but are skipped by comparing
                        // GUIDs.
                        if (((Sequence)new XmlSerializer(typeof(Sequence)).Deserialize(new StringReader(xml))).SequenceGuid == sequence.SequenceGuid)
                            return xml;
                    }
                    catch (Exception e) when (e is IOException || e is XmlException) { }   // still being written
                }
            }
            throw new TimeoutException("No full-data file of sequence " + sequence.SequenceGuid);
        }

        [Fact]
        public async Task MeasurementSequence_IsPublishedAsEmrXml_AndAsEncryptedFullData_AndAWriteErrorIsReported()
        {
            await Connect();
            var sequence = await Measure("15.2", "16.1");

            // Exactly one EMR file so far, named "TonoVera_" followed by a 14-digit timestamp.
            var emrFile = Assert.Single(Directory.GetFiles(Path.Combine(_folder, "EMR"), "TonoVera_*.xml"));
            Assert.Matches(@"TonoVera_\d{14}\.xml$", emrFile);
            var emr = XDocument.Load(emrFile);
            Assert.Equal("GarvanorData-XML", emr.Root.Name.LocalName);
            Assert.Equal("15.2", emr.Root.Element("DataSet").Element("Tono_Data").Element("OD").Element("IOP").Value);
            Assert.Equal("16.1", emr.Root.Element("DataSet").Element("Tono_Data").Element("OS").Element("IOP").Value);
            var examTime = emr.Root.Element("Header").Element("ExamTime").Value;
            Assert.Matches(@"^\d\d:\d\d:\d\d$", examTime);
            Assert.Equal(DateTime.Now.Hour, int.Parse(examTime.Substring(0, 2)));   // a 24-hour clock

            // One full-data file per published sequence.
            Assert.Single(Directory.GetFiles(Path.Combine(_folder, "Full"), "TonoVera_Full_*.xml"));
            var xml = await FullData(sequence);
            Assert.Equal("SN-0042", ((Sequence)new XmlSerializer(typeof(Sequence)).Deserialize(new StringReader(xml))).SerialNumber);
            Assert.Contains("<IOPValue>16.1</IOPValue>", xml);
            Assert.Contains("<OdValue>15.2</OdValue>", xml);

            // A name with its own extension keeps it after the timestamp.
            _context.PublishContext.FileName = "exam.txt";
            // Publishes the same sequence again under the new name.
            Assert.Equal(AccessStatus.Success, (await _context.PublishContext.PublishAsync(sequence)).Status);
            Assert.Matches(@"exam_\d{14}\.txt$", Assert.Single(Directory.GetFiles(Path.Combine(_folder, "EMR"))));

            // Without the timestamp, each publish writes to the same "exam.xml".
            _context.PublishContext.AppendTimestampToFilename = false;
            _context.PublishContext.FileName = "exam";
            await Measure("17.0", "18.0");
            var staticFile = Assert.Single(Directory.GetFiles(Path.Combine(_folder, "EMR"), "*.xml"));
            Assert.EndsWith("exam.xml", staticFile);
            var staticEmr = XDocument.Load(staticFile);
            // The file holds the latest sequence, whose OD is 17.0.
            Assert.Equal("17.0", staticEmr.Root.Element("DataSet").Element("Tono_Data").Element("OD").Element("IOP").Value);

            var error = new TaskCompletionSource<string>();
            // Empty error messages are ignored, and only a real message completes the source.
            _context.PublishContext.OnError += (s, e) => { if (e.Args != "") error.TrySetResult(e.Args); };
            var blocked = Path.Combine(_folder, "blocked");
            // A plain file stands in the place of the EMR directory, so writing the EMR file
            // fails. Measure still returns because the full-data folder is separate.
            File.WriteAllText(blocked, "");
            _context.PublishContext.FileDirectory = blocked;
            var failed = await Measure("19.0", "20.0");
            Assert.Equal("File write error", await error.Task.Within());
            // Publishing the failed sequence directly also returns Failure.
            Assert.Equal(AccessStatus.Failure, (await _context.PublishContext.PublishAsync(failed)).Status);
        }

        [Fact]
        public void ShippedDefaultUserSettings_Load()
        {
            var defaults = GarvanorSettingsLoader<SyveRioUserSettings>.Load(new ResourceFileLoader(typeof(RockyContext).Assembly, "SyveRio.UserSettings.json"));
            Assert.Equal(AccessStatus.Success, defaults.Status);
            // The shipped defaults are FULL capture, no static file name and no device name, but
            // they do include a data folder.
            Assert.Equal((CaptureMode.FULL, false, ""), (defaults.Result.CaptureMode, defaults.Result.UseStaticFileName, defaults.Result.DeviceName));
            Assert.False(string.IsNullOrEmpty(defaults.Result.DataFolder));
        }
    }
}
