/*
 * Tests the capture, control, service-mode and configuration parts of the Rocky stack over a
 * simulated TonoVera. Capture connects the device and sets up a capture context in the chosen
 * mode. A bridge built on that context turns packets sent on the Measurement and FinalResult
 * characteristics into events, and Recorder collects those events into a sequence that it then
 * commits. Other tests check the text the control context writes to the control point and the
 * service-mode console's command round trip. The last test runs the configuration loader and
 * writer against files in an app-settings folder made for that run only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConnectCommon.Capture;
using RockyCommon.Capture.Impl;
using RockyCommon.Configuration;
using RockyCommon.Configuration.Factory;
using RockyCommon.Control;
using RockyCommon.Data.Bridge;
using RockyCommon.Data.Measurement;
using RockyCommon.Data.Publish;
using RockyCommon.Service;
using ValviTra.Event;
using ValviTra.Utility;
using Windows.Devices.Simulation;
using Xunit;
using Measurement = RockyCommon.Data.Measurement.Measurement;

namespace SyveRio.Tests
{
    public class RockyCommonTests
    {
        /// <summary>
        /// Returns the device so tests can push values to it, the capture context that is already
        /// set up, and a configuration from the shipped device settings with the given mode.
        /// </summary>
        private static async Task<(SimulatedTonoVera device, CaptureContextDefault capture, SyveRioContextConfiguration configuration)> Capture(CaptureMode mode)
        {
            var device = Simulated.TonoVera();
            var context = await Simulated.ConnectAsync(device);
            var configuration = Simulated.Configuration(mode);
            var capture = new CaptureContextDefault(mode);
            Assert.Equal(AccessStatus.Success, (await capture.SetupAsync(context.BleDevice, CancellationToken.None)).Status);
            return (device, capture, configuration);
        }

        /// <summary>
        /// Records each captured measurement into Sequence. Each final result is recorded and the
        /// sequence is then committed, which completes Committed. TrySetResult keeps only the first
        /// committed sequence.
        /// </summary>
        private class Recorder
        {
            public readonly RockySequenceContextDefault Sequence = new RockySequenceContextDefault { DeviceName = "TonoVera" };
            public readonly TaskCompletionSource<Sequence> Committed = new TaskCompletionSource<Sequence>();
            /// <summary>
            /// Replaced by each call to Next, so only measurements captured after that call can
            /// complete it.
            /// </summary>
            private TaskCompletionSource<Measurement> _next = new TaskCompletionSource<Measurement>();

            public Recorder(IRockyBridge bridge)
            {
                // The measurement is recorded before _next completes, so a test awaiting Next
                // finds it already in the sequence.
                bridge.OnMeasurementResultCaptured += async (s, m) => { await Sequence.RecordMeasurementAsync(m); _next.TrySetResult(m); };
                bridge.OnFinalMeasurementResultCaptured += async (s, r) => { await Sequence.RecordFinalMeasurementAsync(r); await Sequence.CommitAsync(); };
                Sequence.OnSequenceCommitted += sequence => { Committed.TrySetResult(sequence); return Task.CompletedTask; };
            }

            /// <summary>
            /// Call this before sending the packet it waits for. The new source is installed first,
            /// so a measurement captured earlier completes the old source and is never returned
            /// here. Within limits the wait to 10 seconds.
            /// </summary>
            public Task<Measurement> Next()
            {
                var next = _next = new TaskCompletionSource<Measurement>();
                return next.Task.Within();
            }
        }

        [Fact]
        public async Task PushedMeasurementsAndFinalResult_BecomeACommittedSequence()
        {
            var (device, capture, configuration) = await Capture(CaptureMode.Format9_PostHoc);
            var bridge = new RockyBridgeDefault(capture, configuration);
            var recorder = new Recorder(bridge);
            Assert.Equal(AccessStatus.Success, (await bridge.SetupAsync(CancellationToken.None)).Status);

            // The waveform and the details are placed on the device before the Measurement packet,
            // because the assertions below expect values from them in the OD measurement.
            device.SetValue(device.Handle("MeasurementWaveform"), new byte[] { 0, 0, 0x34, 0x12, 0xCD, 0xAB, 0x01 });
            device.SetText("MeasurementDetails", "D:100:7:3:40:12:0.5:0.9:1.1:0.3:14.9:15.1:15.0:2:0.8:0.1:15.2");
            var first = recorder.Next();
            // A well-formed measurement packet: eye code, IOP, then nine more colon-separated
            // fields, 11 in all.
            device.Send("Measurement", "OD:15.2:0:1:0:10:20:30:1:2:3");
            var od = await first;
            Assert.Equal(MeasurementType.IndividualOD, od.MeasurementType);
            Assert.Equal(("15.2", "3", "1234ABCD", "100", "15.2"), (od.IOPValue, od.TiltZ, od.WaveformRegionOfInterest, od.Baseline, od.CalculatedIOP));
            // Every measurement is stamped with the GUID of the recorder's open sequence.
            Assert.Equal(recorder.Sequence.SequenceGuid, od.SequenceGuid);

            // Malformed packets are dropped and capture goes on.
            var second = recorder.Next();
            device.Send("Measurement", "XX:15.2:0:1:0:10:20:30:1:2:3");
            device.Send("Measurement", "OS:16.1:0:1");
            device.Send("Measurement", "OS:16.1:0:1:0:10:20:30:1:2:3:extra");
            // Waits for the first OS measurement that gets past the three packets above.
            Assert.Equal(MeasurementType.IndividualOS, (await second).MeasurementType);

            device.Send("FinalResult", "15.2:0:16.1:0");
            // Results holds one entry with TapType "T2" and ShotCount "3". Those values exist only
            // in the 7-field packet, so the 4-field packet makes no result.
            device.Send("FinalResult", "15.2:0:16.1:0:1:T2:3");
            var sequence = await recorder.Committed.Task.Within();
            // The sequence holds the OD and OS measurements captured above.
            Assert.Equal(2, sequence.Measurements.Count);
            var result = Assert.Single(sequence.Results);
            Assert.Equal(("15.2", "16.1", "T2", "3"), (result.OdValue, result.OsValue, result.TapType, result.ShotCount));
            Assert.Equal("TonoVera", sequence.DeviceName);
            // The committed sequence keeps the GUID that its measurements were stamped with.
            Assert.Equal(od.SequenceGuid, sequence.SequenceGuid);
        }

        [Fact]
        public async Task SequenceContext_KeepsARecordMadeWhileACommitIsPublished()
        {
            var context = new RockySequenceContextDefault();
            var late = new Measurement();
            var sequences = new List<Sequence>();
            // During the first commit the handler records another measurement, checking where a
            // record made during publishing ends up.
            context.OnSequenceCommitted += async sequence =>
            {
                sequences.Add(sequence);
                if (sequences.Count == 1) await context.RecordMeasurementAsync(late);
            };
            await context.RecordMeasurementAsync(new Measurement());
            await context.CommitAsync();
            await context.CommitAsync();
            // The first sequence keeps only the measurement recorded before its commit. The late
            // record goes into the next sequence and takes that sequence's GUID.
            Assert.Single(sequences[0].Measurements);
            Assert.Same(late, Assert.Single(sequences[1].Measurements));
            Assert.Equal(sequences[1].SequenceGuid, late.SequenceGuid);
        }

        [Fact]
        public async Task MinimalCapture_TakesOnlyTheIndicatedMeasurementText()
        {
            // Format3_Points_Data mode takes the IOP from the same packet layout but fills no
            // waveform region.
            var (device, capture, configuration) = await Capture(CaptureMode.Format3_Points_Data);
            var bridge = new RockyBridgeDefault(capture, configuration);
            var recorder = new Recorder(bridge);
            await bridge.SetupAsync(CancellationToken.None);

            device.SetValue(device.Handle("MeasurementWaveform"), new byte[] { 0, 0, 0x34, 0x12 });
            var next = recorder.Next();
            device.Send("Measurement", "OS:17.0:0:1:0:10:20:30:1:2:3");
            var os = await next;
            Assert.Equal("17.0", os.IOPValue);
            Assert.Null(os.WaveformRegionOfInterest);

            // A 5-field final result gives the OS value but no tap type.
            device.Send("FinalResult", "15.2:0:17.0:0:1");
            var result = Assert.Single((await recorder.Committed.Task.Within()).Results);
            Assert.Equal("17.0", result.OsValue);
            Assert.Null(result.TapType);
        }

        [Fact]
        public async Task ControlContext_WritesReadinessAndCaptureModeToTheControlPoint()
        {
            var (device, capture, configuration) = await Capture(CaptureMode.FULL);
            var control = new RockyControlContextDefault(capture.CharacteristicRepo, configuration);
            // Before SetupAsync the control context cannot write, so setting readiness fails.
            Assert.Equal(AccessStatus.Failure, (await control.SetClientReadinessAsync(true)).Status);

            await control.SetupAsync(CancellationToken.None);
            Assert.Equal(AccessStatus.Success, (await control.SetClientReadinessAsync(true)).Status);
            // Readiness true writes "R1". In the lines below, Format3_Points_Data writes "OM" and
            // Format9_PostHoc writes "OF".
            Assert.Equal("R1", device.Text("MeasurementControlPoint"));
            await control.SetCaptureModeAsync(CaptureMode.Format3_Points_Data);
            Assert.Equal("OM", device.Text("MeasurementControlPoint"));
            await control.SetCaptureModeAsync(CaptureMode.Format9_PostHoc);
            Assert.Equal("OF", device.Text("MeasurementControlPoint"));
        }

        [Fact]
        public async Task ServiceMode_SendsCommandsAndRaisesTheDevicesReplies()
        {
            var (device, capture, configuration) = await Capture(CaptureMode.FULL);
            // Single throws if the device settings have no handle, or more than one handle, of the
            // given type.
            HandleContext Handle(string type) => configuration.DeviceSettings.HandleConfigurations.Single(h => h.HandleType == type);
            // Makes the simulated device echo each write on ServiceModeInput back on
            // ServiceModeOutput, prefixed with "ack ".
            device.Written += (handle, bytes) =>
            {
                if (handle == device.Handle("ServiceModeInput"))
                    device.Send("ServiceModeOutput", "ack " + System.Text.Encoding.UTF8.GetString(bytes));
            };
            var console = new ServiceModeConsoleDefault(capture, new AccessConfirmationDefault());
            var opened = await console.Open(Handle("ServiceModeOutput"), Handle("ServiceModeOutput"), Handle("ServiceModeInput"));
            Assert.Equal(AccessStatus.Success, opened.Status);
            Assert.True(console.IsOpen);

            var reply = new TaskCompletionSource<string>();
            console.OnMessageReceived += (s, e) => reply.TrySetResult(e.Args);
            Assert.Equal(AccessStatus.Success, (await console.Send("VER")).Status);
            Assert.Equal("ack VER", await reply.Task.Within());

            await console.Send("BAT");
            // Every command sent is kept in order in Commands.
            Assert.Equal(new[] { "VER", "BAT" }, console.Commands);
            console.IncCommand();
            Assert.Equal("BAT", console.CurrentCommand);
            console.IncCommand();
            console.DecCommand();
            // Stepping forward and then back leaves the current command at "BAT".
            Assert.Equal("BAT", console.CurrentCommand);

            var confirmation = new AccessConfirmationDefault();
            // The confirmation turns down "Access DENIED" and accepts "granted".
            Assert.False(confirmation.IsAccessGranted("Access DENIED"));
            Assert.True(confirmation.IsAccessGranted("granted"));
            // Handle 0x0999 is not among the device's characteristics, so opening the service mode
            // fails.
            Assert.Equal(AccessStatus.Failure, (await new ServiceModeDefault(capture, confirmation).Open(Handle("ServiceModeOutput"), new HandleContext { Handle = 0x0999 }, Handle("ServiceModeInput"))).Status);
        }

        [Fact]
        public void ConfigurationLoaderAndWriter_ReadSettings_ChangeOne_AndRefuseBrokenFiles()
        {
            // A product name unique to this run keeps its settings folder apart from other runs.
            // The finally block deletes that folder whether or not the test passes.
            var product = "SyveRioTests-" + Guid.NewGuid().ToString("N");
            var path = AppSettingsContext.GetPath(product, "UserSettings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try
            {
                File.WriteAllText(path, "{\"DataFolder\":\"/data\",\"FileName\":\"exam\",\"CaptureMode\":\"MINIMAL\",\"ShowResults\":true,\"DeviceName\":\"TonoVera 1\"}");
                var users = new AppSettingsFileLoader(product, "UserSettings.json");
                var devices = new ResourceFileLoader(typeof(SyveRio.Model.RockyContext).Assembly, Simulated.DeviceSettingsResource);
                // Loads the device settings from the embedded resource and the user settings from
                // the file written just above.
                var loaded = new SyveRioConfigurationLoader().Load(devices, users);
                Assert.Equal(AccessStatus.Success, loaded.Status);
                Assert.Equal(CaptureMode.MINIMAL, loaded.Result.UserSettings.CaptureMode);
                // In the shipped device settings the Measurement characteristic sits at handle
                // 0x0038.
                Assert.Equal(0x0038, loaded.Result.DeviceSettings.HandleConfigurations.Single(h => h.HandleType == "Measurement").Handle);
                // A handle that is not hex fails the load instead of becoming handle 0.
                File.WriteAllText(AppSettingsContext.GetPath(product, "DeviceSettings.json"), "{\"HandleConfigurations\":[{\"HandleType\":\"Data\",\"Handle\":\"zz\"}]}");
                Assert.Equal(AccessStatus.Failure, new SyveRioConfigurationLoader().Load(new AppSettingsFileLoader(product, "DeviceSettings.json"), users).Status);

                var writer = new RockyConfigurationWriter(users, path);
                // Changing FileName keeps the other settings, here DataFolder "/data" and
                // ShowResults true.
                var written = writer.WriteSetting("FileName", "visit");
                Assert.Equal(("visit", "/data", true), (written.Result.FileName, written.Result.DataFolder, written.Result.ShowResults));
                // "yes" is not a boolean value, and "Missing" is not a known setting, so both
                // writes fail.
                Assert.Equal(AccessStatus.Failure, writer.WriteSetting("ShowResults", "yes").Status);
                Assert.Equal(AccessStatus.Failure, writer.WriteSetting("Missing", "x").Status);

                // Truncated JSON makes the load fail.
                File.WriteAllText(path, "{\"DataFolder\":");
                Assert.Equal(AccessStatus.Failure, new SyveRioConfigurationLoader().Load(devices, users).Status);
                // No resource named "none" exists, so reading the device settings fails.
                Assert.Equal(AccessStatus.Failure, new SyveRioConfigurationLoader().Load(new ResourceFileLoader(typeof(RockyCommonTests).Assembly, "none"), users).Status);
            }
            finally
            {
                Directory.Delete(AppSettingsContext.GetAppSettingsPath(product), true);
            }
        }
    }
}
