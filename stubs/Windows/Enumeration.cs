// Stand-in for Windows.Devices.Enumeration: device discovery and pairing, answered by the
// simulated peripherals registered with SimulatedPeripheral.Register (see Simulation.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Simulation;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind { Unknown, DeviceInterface, DeviceContainer, Device, DeviceInterfaceClass, AssociationEndpoint, AssociationEndpointContainer, AssociationEndpointService }

    public enum DeviceWatcherStatus { Created, Started, EnumerationCompleted, Stopping, Stopped, Aborted }

    public class DeviceInformation
    {
        internal DeviceInformation(SimulatedPeripheral peripheral, IEnumerable<string> requestedProperties)
        {
            Id = peripheral.Id;
            Name = peripheral.Name;
            Properties = SimulatedPeripheral.PropertiesOf(peripheral, requestedProperties);
            Pairing = new DeviceInformationPairing(peripheral);
        }

        public string Id { get; }
        public string Name { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }
        public DeviceInformationPairing Pairing { get; }

        /// <summary>The System.Devices.Aep properties belong to association endpoints; other kinds do not carry them.</summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
            => new DeviceWatcher(aqsFilter, additionalProperties.Where(p => kind == DeviceInformationKind.AssociationEndpoint || !p.StartsWith("System.Devices.Aep.")).ToList());

        public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId)
        {
            var peripheral = SimulatedPeripheral.Find(deviceId);
            if (peripheral == null)
                return new AsyncOperation<DeviceInformation>(Task.FromException<DeviceInformation>(new ArgumentException("Element not found.", nameof(deviceId))));
            return new AsyncOperation<DeviceInformation>(Task.FromResult(new DeviceInformation(peripheral, new string[0])));
        }

        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter)
            => new AsyncOperation<DeviceInformationCollection>(Task.FromResult(new DeviceInformationCollection(
                SimulatedPeripheral.Matching(aqsFilter).Select(p => new DeviceInformation(p, new string[0])).ToList())));
    }

    public class DeviceInformationCollection : System.Collections.ObjectModel.ReadOnlyCollection<DeviceInformation>
    {
        internal DeviceInformationCollection(IList<DeviceInformation> list) : base(list) { }
    }

    public class DeviceInformationUpdate
    {
        public string Id { get; internal set; }
        public IReadOnlyDictionary<string, object> Properties { get; internal set; }
    }

    /// <summary>
    /// Reports every registered peripheral that matches its filter, then EnumerationCompleted;
    /// each pass takes ScanTime, as a radio scan does.
    /// </summary>
    public class DeviceWatcher
    {
        internal static readonly TimeSpan ScanTime = TimeSpan.FromMilliseconds(20);
        private readonly string _filter;
        private readonly List<string> _properties;
        private Task _pass = Task.CompletedTask;
        private CancellationTokenSource _stop;

        internal DeviceWatcher(string filter, List<string> properties)
        {
            _filter = filter;
            _properties = properties;
        }

        public DeviceWatcherStatus Status { get; private set; }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        /// <summary>
        /// The stub never raises Updated or Removed, and each pass reports only the peripherals
        /// registered at that moment; Windows keeps raising Added, Updated and Removed as devices
        /// appear, change and vanish until the watcher is stopped.
        /// </summary>
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        public void Start()
        {
            if (Status == DeviceWatcherStatus.Started || Status == DeviceWatcherStatus.EnumerationCompleted || Status == DeviceWatcherStatus.Stopping)
                throw new InvalidOperationException("A method was called at an unexpected time.");
            Status = DeviceWatcherStatus.Started;
            var stop = _stop = new CancellationTokenSource();
            _pass = Task.Run(async () =>
            {
                await Task.Delay(ScanTime).ConfigureAwait(false);
                foreach (var peripheral in SimulatedPeripheral.Matching(_filter))
                {
                    if (stop.IsCancellationRequested) return;
                    Added?.Invoke(this, new DeviceInformation(peripheral, _properties));
                }
                if (stop.IsCancellationRequested) return;
                Status = DeviceWatcherStatus.EnumerationCompleted;
                EnumerationCompleted?.Invoke(this, null);
            });
        }

        public void Stop()
        {
            if (Status != DeviceWatcherStatus.Started && Status != DeviceWatcherStatus.EnumerationCompleted)
                throw new InvalidOperationException("A method was called at an unexpected time.");
            Status = DeviceWatcherStatus.Stopping;
            _stop.Cancel();
            var pass = _pass;
            Task.Run(async () =>
            {
                await pass.ConfigureAwait(false);
                Status = DeviceWatcherStatus.Stopped;
                Stopped?.Invoke(this, null);
            });
        }
    }

    public enum DevicePairingKinds : uint { None = 0, ConfirmOnly = 1, DisplayPin = 2, ProvidePin = 4, ConfirmPinMatch = 8 }

    public enum DevicePairingProtectionLevel { Default, None, Encryption, EncryptionAndAuthentication }

    public enum DevicePairingResultStatus
    {
        Paired, NotReadyToPair, NotPaired, AlreadyPaired, ConnectionRejected, TooManyConnections, HardwareFailure,
        AuthenticationTimeout, AuthenticationNotAllowed, AuthenticationFailure, NoSupportedProfiles,
        ProtectionLevelCouldNotBeMet, AccessDenied, InvalidCeremonyData, PairingCanceled,
        OperationAlreadyInProgress, RequiredHandlerNotRegistered, RejectedByHandler, RemoteDeviceHasAssociation, Failed
    }

    public enum DeviceUnpairingResultStatus { Unpaired, AlreadyUnpaired, OperationAlreadyInProgress, AccessDenied, Failed }

    public enum DeviceAccessStatus { Unspecified, Allowed, DeniedByUser, DeniedBySystem }

    public class DeviceInformationPairing
    {
        private readonly SimulatedPeripheral _peripheral;

        internal DeviceInformationPairing(SimulatedPeripheral peripheral) { _peripheral = peripheral; }

        public bool IsPaired => _peripheral.IsPaired;

        public DeviceInformationCustomPairing Custom => new DeviceInformationCustomPairing(_peripheral);

        public IAsyncOperation<DeviceUnpairingResult> UnpairAsync()
        {
            var status = _peripheral.IsPaired ? DeviceUnpairingResultStatus.Unpaired : DeviceUnpairingResultStatus.AlreadyUnpaired;
            _peripheral.IsPaired = false;
            return new AsyncOperation<DeviceUnpairingResult>(Task.FromResult(new DeviceUnpairingResult { Status = status }));
        }
    }

    public class DeviceUnpairingResult
    {
        public DeviceUnpairingResultStatus Status { get; internal set; }
    }

    public class DevicePairingResult
    {
        public DevicePairingResultStatus Status { get; internal set; }
        public DevicePairingProtectionLevel ProtectionLevelUsed { get; internal set; }
    }

    /// <summary>
    /// Pairs with the peripheral: a paired one answers AlreadyPaired; otherwise the handler of
    /// PairingRequested must accept, with the peripheral's own passkey where a PIN is asked for.
    /// </summary>
    public class DeviceInformationCustomPairing
    {
        private readonly SimulatedPeripheral _peripheral;

        internal DeviceInformationCustomPairing(SimulatedPeripheral peripheral) { _peripheral = peripheral; }

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported, DevicePairingProtectionLevel minProtectionLevel)
            => new AsyncOperation<DevicePairingResult>(PairCoreAsync(pairingKindsSupported, minProtectionLevel));

        private async Task<DevicePairingResult> PairCoreAsync(DevicePairingKinds kinds, DevicePairingProtectionLevel level)
        {
            await Task.Yield();
            // Pairing takes a link, so it connects the peripheral first, as Windows does.
            _peripheral.Access();
            // ProtectionLevelUsed echoes the requested minimum here, whereas Windows reports the
            // level that the pairing actually reached.
            DevicePairingResult Result(DevicePairingResultStatus status) => new DevicePairingResult { Status = status, ProtectionLevelUsed = level };
            if (_peripheral.IsPaired)
                return Result(DevicePairingResultStatus.AlreadyPaired);
            var handler = PairingRequested;
            if (handler == null)
                return Result(DevicePairingResultStatus.RequiredHandlerNotRegistered);

            // Only ProvidePin or ConfirmOnly is ever offered, and ConfirmOnly even when the
            // caller's supported kinds leave it out; Windows chooses among the kinds the caller
            // supports, DisplayPin and ConfirmPinMatch included.
            var args = new DevicePairingRequestedEventArgs((kinds & DevicePairingKinds.ProvidePin) != 0 ? DevicePairingKinds.ProvidePin : DevicePairingKinds.ConfirmOnly);
            handler(this, args);
            await args.Handled().ConfigureAwait(false);

            if (!args.Accepted)
                return Result(DevicePairingResultStatus.RejectedByHandler);
            if (args.PairingKind == DevicePairingKinds.ProvidePin && args.Pin != _peripheral.Passkey)
                return Result(DevicePairingResultStatus.AuthenticationFailure);
            _peripheral.IsPaired = true;
            return Result(DevicePairingResultStatus.Paired);
        }
    }

    public class DevicePairingRequestedEventArgs
    {
        private TaskCompletionSource<bool> _deferral;

        internal DevicePairingRequestedEventArgs(DevicePairingKinds kind) { PairingKind = kind; }

        public DevicePairingKinds PairingKind { get; }
        internal bool Accepted { get; private set; }
        internal string Pin { get; private set; }

        public Deferral GetDeferral()
        {
            var deferral = _deferral = new TaskCompletionSource<bool>();
            return new Deferral(() => deferral.TrySetResult(true));
        }

        internal Task Handled() => _deferral?.Task ?? Task.CompletedTask;

        public void Accept() => Accepted = true;

        public void Accept(string pin)
        {
            Accepted = true;
            Pin = pin;
        }
    }

    public class DeviceAccessInformation
    {
        /// <summary>
        /// Nothing in the stub raises AccessChanged, which Windows raises when access to the device
        /// changes.
        /// </summary>
        public event TypedEventHandler<DeviceAccessInformation, DeviceAccessChangedEventArgs> AccessChanged;
    }

    public class DeviceAccessChangedEventArgs
    {
        public string Id { get; internal set; }
        public DeviceAccessStatus Status { get; internal set; }
    }
}
