/*
 * The update runs in stages. It returns at once unless the device is connected, opens the service
 * mode channel if it is closed, sends TargetCommand, and waits up to AckTimeout ms for the first
 * message received. That reply is checked with AccessConfirmationDefault, and then the image
 * transfer is handed to an ApplyOtaBtUpdate whose progress is relayed into this step's Progress.
 * Any stage that fails returns its AccessResult at once, so the later stages never run and the
 * image is never sent.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConnectCommon.BLE.Interface.Characteristic;
using ConnectCommon.BLE.Interface.Device.Context;
using ValviTra.Control;
using ValviTra.Event;
using RockyCommon.Configuration;
using RockyCommon.Service;

namespace UpdateCommon.Impl
{
    /// <summary>
    /// Updates the firmware of the device's main controller: the service mode channel tells the
    /// device that the image that follows is for the main controller, then the image goes over the
    /// same acknowledged transfer as the Bluetooth module's own update.
    /// </summary>
    public class ApplyOtaStm32Update : ApplyUpdateBase
    {
        /// <summary>
        /// This text goes over service mode ahead of the image, and the Timeout message quotes it.
        /// </summary>
        public const string TargetCommand = "OTA STM32";

        private readonly byte[] _binary;
        private readonly SyveRioContextConfiguration _configuration;
        private readonly ICharacteristicRepoInfo _characteristicRepo;
        private readonly ServiceModeDefault _serviceMode;
        private readonly IBLEDeviceContextInfo _deviceContext;

        public ApplyOtaStm32Update(byte[] binary, SyveRioContextConfiguration configuration, ICharacteristicRepoInfo characteristicRepo,
            ServiceModeDefault serviceMode, IBLEDeviceContextInfo deviceContext)
        {
            _binary = binary;
            _configuration = configuration;
            _characteristicRepo = characteristicRepo;
            _serviceMode = serviceMode;
            _deviceContext = deviceContext;
            // The default wait is 10000 ms. The same value bounds the wait for the command's
            // answer and is handed to the transfer step.
            AckTimeout = 10000;
        }

        public int AckTimeout { get; set; }

        public override async Task<AccessResult> ApplyUpdate(CancellationToken token)
        {
            if (!_deviceContext.StateTracker.Has(_deviceContext.Connected))
            {
                return new AccessResult(AccessStatus.Disconnected, "The device is not connected.");
            }

            if (!_serviceMode.IsOpen)
            {
                // The handles are keyed by HandleType. ToDictionary throws on a duplicate handle
                // type, and the indexers below throw KeyNotFoundException if either service mode
                // handle is missing from the configuration.
                var handles = _configuration.DeviceSettings.HandleConfigurations.ToDictionary(h => h.HandleType);
                var output = handles[RockyHandleType.ServiceModeOutput.GetName()];
                // The output handle is passed as both of Open's first two arguments.
                var opened = await _serviceMode.Open(output, output, handles[RockyHandleType.ServiceModeInput.GetName()]).ConfigureAwait(false);
                if (opened.Status != AccessStatus.Success)
                {
                    return opened;
                }
            }

            // The handler is attached before Send, so a reply that arrives while Send is still
            // running is not missed. TrySetResult keeps only the first message, and later ones are
            // ignored.
            var reply = new TaskCompletionSource<string>();
            void replied(object sender, EventArgsWrapper<string> e) => reply.TrySetResult(e.Args);
            _serviceMode.OnMessageReceived += replied;
            try
            {
                var sent = await _serviceMode.Send(TargetCommand).ConfigureAwait(false);
                if (sent.Status != AccessStatus.Success)
                {
                    return sent;
                }

                // The cancellation token is not observed here; only AckTimeout bounds this wait.
                var answer = await reply.Task.WithTimeout(AckTimeout).ConfigureAwait(false);
                if (answer.TimedOut)
                {
                    return new AccessResult(AccessStatus.Timeout, "The device did not answer " + TargetCommand);
                }
                // A reply that is not a grant becomes the failure message as it stands.
                if (!new AccessConfirmationDefault().IsAccessGranted(answer.Result))
                {
                    return new AccessResult(AccessStatus.Failure, answer.Result);
                }
            }
            finally
            {
                // The handler is detached on every exit path, including early returns and
                // exceptions, so later messages no longer reach this method's completion source.
                _serviceMode.OnMessageReceived -= replied;
            }

            // This step never sets Progress itself, so every progress report from here on comes
            // from the transfer.
            var transfer = new ApplyOtaBtUpdate(_binary, _configuration, _characteristicRepo) { AckTimeout = AckTimeout };
            transfer.OnProgressUpdated += (sender, e) =>
            {
                Progress = e.Args;
                return Task.CompletedTask;
            };
            // The token reaches only the transfer, not the earlier service mode stages.
            return await transfer.ApplyUpdate(token).ConfigureAwait(false);
        }
    }
}
