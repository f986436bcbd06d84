/*
 * Acts as the WPF view model for a desktop client that finds, pairs and connects to a Bluetooth LE
 * measuring device, then shows its connection state, device details, battery readings and
 * measurement results. The constructor loads device and user settings, builds the device context,
 * subscribes to its status and data events and creates the relay commands. Status changes from the
 * device context and from the client-readiness state all funnel into
 * HandleConnectionStatusChanged, which recomputes DeviceState on the UI dispatcher. User commands
 * for discovery, connect, passkey entry and disconnect drive the context and save the chosen
 * device name to the user settings file. An update poller, started by a command, downloads and
 * applies each detected product update and then closes the main window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using ConnectCommon.BLE;
using ConnectCommon.BLE.Impl.Cross.Platform.Default;
using ConnectCommon.BLE.Impl.Windows;
using ConnectCommon.BLE.Interface;
using ConnectCommon.BLE.Interface.Device.Context;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using log4net;
using log4net.Appender;
using ValviTra.Debug;
using ValviTra.Event;
using ValviTra.Stateful;
using ValviTra.Stateful.Condition;
using ValviTra.Stateful.Impl;
using ValviTra.Stateful.Interface;
using ValviTra.Utility;
using ValmeTix;
using SyveRio.Model;
using SyveRio.Model.Configuration.Factory;
using RockyCommon;
using RockyCommon.Configuration;
using RockyCommon.Configuration.Factory;
using RockyCommon.Data.Bridge;
using RockyCommon.Data.Measurement;
using RockyCommon.Data.Publish;
using RockyCommon.Service;
using RockyCommon.Service.Interface;
using UpdateCommon;
using UpdateCommon.Impl;
using UpdateCommon.Interface;
using Application = System.Windows.Application;
using RockyContext = SyveRio.Model.RockyContext;

namespace SyveRio.ViewModel
{
    /// <summary>
    /// Extends MainViewModelStates, which supplies the _stateContext, _clientNeverReady,
    /// _clientReady and _clientReadinessCoordinator members this class uses to track whether the
    /// client side is ready.
    /// </summary>
    public class MainViewModel : MainViewModelStates
    {
        /// <summary>
        /// Single UI-facing state, set by the status evaluation, the bridge events and the command
        /// handlers; Handler_Key_Enter and Handler_Key_Esc choose their action from its current
        /// value.
        /// </summary>
        public enum DeviceStates
        {
            None_Selected,
            BLE_Off,
            Discovering,
            Discover_Cancelling,
            Selected,
            Pairing,
            Pairing_Requires_Key,
            Pairing_Key_Sent,
            Attempting_Connection,
            Attempting_Connection_Cancelling,
            Retrying,
            Not_Connected,
            Connected,
            Ready_To_Receive,
            Receiving_Sequence,
            Receive_Complete,
            Disconnecting,
            Disconnected
        }

        private DeviceStates _deviceState;
        private string _device_Name;
        private string _dataOutputPath;
        private bool _dataOutput_UseStaticFileName;
        private string _dataOutput_FileName;
        private string _dataOutputPath_FullData;
        private string _data_ResultOD;
        private string _data_ResultOS;
        private string _device_SerialNumber;
        private string _device_SoftwareVersion;
        private string _device_BLEFirmwareVersion;
        private string _device_SoC;
        private string _device_SoH;
        private string _device_Error;
        private string _windowTitle;
        private string _device_Passkey;
        private readonly IBLEFactory _bleFactory;
        private readonly IRockyContext _rockyContext;
        private readonly SyveRioContextConfiguration _rockyConfiguration;
        private readonly ServiceModeDefault _rockyServiceMode;
        private readonly AppSettingsFileLoader _userSettingsLoader;
        private readonly ResourceFileLoader _deviceSettingsLoader;
        /// <summary>
        /// The same file name builds _userSettingsPath, the user settings loader and the recovery
        /// write in the constructor, so every settings write goes to the file the loader reads.
        /// </summary>
        private const string UserSettingsFile = "UserSettings.json";
        private readonly string _userSettingsPath;
        private log4net.ILog log;
        private CaptureMode _captureMode;
        private const string ProductName = "SyveRio";
        private bool _dataFormat_Checked;
        private bool _showResults_Checked;
        public bool _showResults;

        private bool _showConfigPanel;

        /// <summary>
        /// Pending passkey request from OnPairResponseRequest; Handler_Ble_Passkey_Enter answers it
        /// only while it is non-null, and both passkey entry and connect cancel clear it.
        /// </summary>
        private EventArgsWrapper<IDevicePairResponseRequest> _eventPasskeyRequest;

        /// <summary>
        /// Discovery token source and task; both are null when no discovery was started, and
        /// Handler_Ble_Discover_Cancel and Handler_Ble_Connect use the task to end a running
        /// discovery.
        /// </summary>
        private CancellationTokenSource _CancellationSource_Discover;
        private Task<AccessResult> _Task_Ble_Discover;
        private BLEDeviceInfo _devices_SelectedItem;

        /// <summary>
        /// Connect token source, also used for the startup SetupAsync call; it is null whenever no
        /// connect or setup is running, which is how cancel paths tell whether there is anything to
        /// cancel.
        /// </summary>
        private CancellationTokenSource _CancellationSource_Connect;
        private Task<AccessResult> _Task_Ble_Connect;

        /// <summary>
        /// Product identifiers; each one keys an entry in currentVersions and in the comparator
        /// map, and UpdatePoller_OnUpdateDetected chooses the installer kind by comparing a
        /// detected product id against them.
        /// </summary>
        private const string GatewayId = "b2672556-d888-45d9-8b4d-dc0b596a6274";
        private const string OtaId = "d0795c9f-51c2-4290-995c-e52ec861e0d4";
        private const string OtaStm32Id = "2ac43b31-a113-472b-a595-3b0ce80071f5";

        private readonly UpdateContextConfiguration _updateConfiguration;
        /// <summary>
        /// Set once an update is detected so that repeated detections are ignored.
        /// </summary>
        private bool _updateDetected;
        private bool _updatePollingStarted;
        /// <summary>
        /// Non-null only while an update is being applied; Cmd_Update_Cancel is enabled exactly
        /// when it is set.
        /// </summary>
        private CancellationTokenSource _updateCts;

        private readonly UpdateCommon.Impl.UpdatePollerDefault _updatePoller;

        /// <summary>
        /// Installed version of each product, handed to the update configuration as the baseline
        /// that the poller compares the latest versions against.
        /// </summary>
        private VersionInfo[] currentVersions = new[]
        {
            new VersionInfo{ProductId = GatewayId, VersionNumber = "v2.0.0.9"},
            new VersionInfo{ProductId = OtaId, VersionNumber = "v2.0.0.0"},
            new VersionInfo{ProductId = OtaStm32Id, VersionNumber = "v2.7.99"}};

        #region Observables

        public DeviceStates DeviceState
        {
            get => _deviceState;
            set
            {
                // Set returns true only when the value actually changes, so the debug log records
                // real transitions and not repeated assignments.
                if (Set(ref _deviceState, value)) log.Debug($"DeviceState -- {value}");
            }
        }

        public string Device_Name
        {
            get => _device_Name;
            set
            {
                // A new name reruns the status evaluation with null arguments; the handler ignores
                // both, and its fallback branch then picks None_Selected or Not_Connected for the
                // new name.
                if (Set(ref _device_Name, value))
                {
                    HandleConnectionStatusChanged(null, null);
                }
            }
        }

        public string DataOutputPath
        {
            get => _dataOutputPath;
            set => Set(ref _dataOutputPath, value);
        }

        public bool DataOutput_UseStaticFileName
        {
            get => _dataOutput_UseStaticFileName;
            set => Set(ref _dataOutput_UseStaticFileName, value);
        }

        public string DataOutput_FileName
        {
            get => _dataOutput_FileName;
            set => Set(ref _dataOutput_FileName, value);
        }

        public string DataOutputPath_FullData
        {
            get => _dataOutputPath_FullData;
            set => Set(ref _dataOutputPath_FullData, value);
        }
        
        public string Data_ResultOD
        {
            get => _data_ResultOD;
            set => Set(ref _data_ResultOD, value);
        }

        public string Data_ResultOS
        {
            get => _data_ResultOS;
            set => Set(ref _data_ResultOS, value);
        }

        public string Device_SerialNumber
        {
            get => _device_SerialNumber;
            set => Set(ref _device_SerialNumber, value);
        }

        public string Device_SoftwareVersion
        {
            get => _device_SoftwareVersion;
            set => Set(ref _device_SoftwareVersion, value);
        }

        public string Device_BLEFirmwareVersion
        {
            get => _device_BLEFirmwareVersion;
            set => Set(ref _device_BLEFirmwareVersion, value);
        }

        public string Device_SoC
        {
            get => _device_SoC;
            set => Set(ref _device_SoC, value);
        }

        public string Device_SoH
        {
            get => _device_SoH;
            set => Set(ref _device_SoH, value);
        }

        public string Device_Error
        {
            get => _device_Error;
            set => Set(ref _device_Error, value);
        }

        /// <summary>
        /// Subscribes eight device status events and the _clientReady state to one evaluator, hooks
        /// the measurement events, and seeds the displayed values from the user settings. It reads
        /// _rockyContext, _rockyConfiguration and _clientReady, so it must run after they exist; a
        /// second call would subscribe every handler twice.
        /// </summary>
        public void StatusContext_Setup()
        {
            _rockyContext.DeviceContextInfo.Connecting.OnStatusChanged += HandleConnectionStatusChanged;
            _rockyContext.DeviceContextInfo.Connected.OnStatusChanged += HandleConnectionStatusChanged;
            _rockyContext.DeviceContextInfo.ConnectingTimedOut.OnStatusChanged += HandleConnectionStatusChanged;
            _rockyContext.DeviceContextInfo.Pairing.OnStatusChanged += HandleConnectionStatusChanged;
            _rockyContext.DeviceContextInfo.Paired.OnStatusChanged += HandleConnectionStatusChanged;
            _rockyContext.DeviceContextInfo.PairedTimedOut.OnStatusChanged += HandleConnectionStatusChanged;
            _rockyContext.DeviceContextInfo.Retrying.OnStatusChanged += HandleConnectionStatusChanged;
            _rockyContext.DeviceContextInfo.Cancelled.OnStatusChanged += HandleConnectionStatusChanged;

            _rockyContext.RockyBridgeInfo.OnMeasurementResultCaptured +=
                RockyBridgeInfo_OnMeasurementResultsRecorded;
            _rockyContext.RockyBridgeInfo.OnFinalMeasurementResultCaptured +=
                RockyBridgeInfo_OnFinalMeasurementResultCaptured;

            // Readiness changes re-evaluate DeviceState as well, so Ready_To_Receive follows the
            // client state and not only the link state.
            _clientReady.OnStatusChanged += HandleConnectionStatusChanged;

            // This assignment already queues an evaluation on the dispatcher; the direct
            // DeviceState choice below gives an immediate value until that evaluation runs and may
            // overwrite it.
            Device_Name = _rockyConfiguration.UserSettings.DeviceName;

            if (string.IsNullOrEmpty(Device_Name))
                DeviceState = DeviceStates.None_Selected;
            else DeviceState = DeviceStates.Not_Connected;
            DataOutputPath = _rockyConfiguration.UserSettings.DataFolder;
            DataOutputPath_FullData = _rockyConfiguration.UserSettings.DataFolder_FullData;

            DataOutput_UseStaticFileName = _rockyConfiguration.UserSettings.UseStaticFileName;
            DataOutput_FileName = _rockyConfiguration.UserSettings.FileName;

            // Clears info and results so nothing from a previous session is displayed before a
            // device connects.
            ResetInfoFields();
            ResetDataFields();
        }

        /// <summary>
        /// Version fields show a placeholder until Ready_To_Receive copies real values in; battery
        /// fields stay blank until a battery reading is parsed.
        /// </summary>
        private void ResetInfoFields()
        {
            Device_SerialNumber = "N/A";
            Device_SoftwareVersion = "N/A";
            Device_BLEFirmwareVersion = "N/A";
            Device_SoC = "";
            Device_SoH = "";
        }

        /// <summary>
        /// ShowResults is computed from the two result strings and has no setter of its own, so its
        /// change must be raised by hand after they are cleared.
        /// </summary>
        private void ResetDataFields()
        {
            Data_ResultOD = string.Empty;
            Data_ResultOS = string.Empty;
            RaisePropertyChanged("ShowResults");

            Device_Error = "";
        }

        /// <summary>
        /// Every captured measurement moves the UI to Receiving_Sequence; the handler does no
        /// asynchronous work, so it returns a completed task.
        /// </summary>
        private Task RockyBridgeInfo_OnMeasurementResultsRecorded(IRockyBridgeInfo sender, Measurement measurement)
        {
            DeviceState = DeviceStates.Receiving_Sequence;

            return Task.CompletedTask;
        }

        /// <summary>
        /// The final result ends the sequence; ShowResults is raised so the results panel can
        /// appear once the result strings are set.
        /// </summary>
        private Task RockyBridgeInfo_OnFinalMeasurementResultCaptured(IRockyBridgeInfo sender, Result result)
        {
            DeviceState = DeviceStates.Receive_Complete;
            RaisePropertyChanged("ShowResults");
            return Task.CompletedTask;
        }


        /// <summary>
        /// async void because it is an event handler. It ignores sender and args, reads a fresh
        /// snapshot of all connection and client states on the UI dispatcher, and maps them by
        /// priority: Retrying, then Pairing, then Connecting, then Connected together with Paired,
        /// and otherwise a reset. For example, if Retrying and Connected are both entered, the
        /// result is Retrying.
        /// </summary>
        private async void HandleConnectionStatusChanged(State sender, EventArgsWrapper<IStatusChangeInfo> args)
        {
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // Entered indexes this dictionary directly, so every state tested below must be in
                // this list; a missing key would throw KeyNotFoundException.
                var dictConnection = await _rockyContext.DeviceContextInfo.StateTracker.GetStatuses(
                    _rockyContext.DeviceContextInfo.NeverConnected,
                    _rockyContext.DeviceContextInfo.NeverPaired,
                    _rockyContext.DeviceContextInfo.Connecting,
                    _rockyContext.DeviceContextInfo.Connected,
                    _rockyContext.DeviceContextInfo.ConnectingTimedOut,
                    _rockyContext.DeviceContextInfo.Pairing,
                    _rockyContext.DeviceContextInfo.Paired,
                    _rockyContext.DeviceContextInfo.PairedTimedOut,
                    _rockyContext.DeviceContextInfo.Retrying,
                    _rockyContext.DeviceContextInfo.Cancelled);
                var dictClient = await _stateContext.GetStatuses(
                    _clientNeverReady,
                    _clientReady);


                // Builds a debug line of entered state names, for example "Connected, Paired,
                // _clientReady, " with the trailing separator left in.
                var outputConnection = "";
                foreach (var stat in dictConnection)
                    if (stat.Value == StateStatus.Entered)
                        outputConnection += $"{stat.Key.Name}, ";
                    
                foreach (var stat in dictClient)
                    if (stat.Value == StateStatus.Entered)
                        outputConnection += $"{stat.Key.Name}, ";
                log.Debug($"HandleConnectionStatusChanged -- {outputConnection}");


                if (Entered(dictConnection, _rockyContext.DeviceContextInfo.Retrying))
                {
                    DeviceState = DeviceStates.Retrying;
                }
                else if (Entered(dictConnection, _rockyContext.DeviceContextInfo.Pairing))
                {
                    DeviceState = DeviceStates.Pairing;
                }
                else if (Entered(dictConnection, _rockyContext.DeviceContextInfo.Connecting))
                {
                    DeviceState = DeviceStates.Attempting_Connection;
                }
                else if (Entered(dictConnection, _rockyContext.DeviceContextInfo.Connected) &&
                         Entered(dictConnection, _rockyContext.DeviceContextInfo.Paired))
                {
                    // The serial number and revisions are copied from the sequence context only
                    // once the client is ready, since until then the fields keep their
                    // placeholder.
                    if (Entered(dictClient, _clientReady))
                    {
                        DeviceState = DeviceStates.Ready_To_Receive;
                        Device_SerialNumber = _rockyContext.SequenceContextInfo.SerialNumber;
                        Device_SoftwareVersion = _rockyContext.SequenceContextInfo.SoftwareRevision;
                        Device_BLEFirmwareVersion = _rockyContext.SequenceContextInfo.FirmwareRevision;
                    }
                    else if (DeviceState != DeviceStates.Connected)
                    {
                        DeviceState = DeviceStates.Connected;
                    }
                }
                else
                {
                    // Any state set that matches none of the branches above, such as
                    // NeverConnected or Cancelled alone, clears the displayed device and result
                    // data.
                    ResetInfoFields();
                    ResetDataFields();

                    if (string.IsNullOrEmpty(Device_Name))
                        DeviceState = DeviceStates.None_Selected;
                    else DeviceState = DeviceStates.Not_Connected;
                }
            });
        }

        /// <summary>
        /// Returns true only when the state is marked Entered in the snapshot; any other status
        /// counts as not entered.
        /// </summary>
        private static bool Entered(Dictionary<IStateInfo, StateStatus> dict, IStateInfo state)
        {
            return dict[state].Equals(StateStatus.Entered);
        }

        public string WindowTitle
        {
            get => _windowTitle;
            set => Set(ref _windowTitle, value);
        }

        public string Device_Passkey
        {
            get => _device_Passkey;
            set
            {
                if (Set(ref _device_Passkey, value))
                {
                    // Pairing clears the passkey from a pool thread; the buttons listen on the UI
                    // thread.
                    Application.Current.Dispatcher.Invoke(Cmd_Ble_Passkey_Enter.RaiseCanExecuteChanged);
                }
            }
        }

        /// <summary>
        /// The new mode is pushed to the device only while Connected; otherwise the field alone
        /// changes, and ClientReadinessCoordinator_OnReadinessChanged sends _captureMode once the
        /// client becomes ready.
        /// </summary>
        public CaptureMode CaptureMode
        {
            get => _captureMode;
            set
            {
                if (Set(ref _captureMode, value))
                    if (_rockyContext.DeviceContextInfo.StateTracker.Has(_rockyContext.DeviceContextInfo.Connected))
                    {
                        // The dispatcher operation is not awaited, so the setter returns before
                        // the device has accepted the mode.
                        Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            await _rockyContext.SetCaptureModeAsync(_captureMode).ConfigureAwait(false);
                        });
                    }
            }
        }

        public RelayCommand Cmd_Application_Loaded { get; }

        public RelayCommand Cmd_Application_Close { get; }

        public RelayCommand Cmd_DataOutputPath_Select { get; }

        public RelayCommand<string> Cmd_DataOutputFileName_Set { get; }
        public RelayCommand Cmd_StaticFileName_Set { get; }

        public RelayCommand<object> Cmd_DataFormat_Set { get; }

        public RelayCommand<object> Cmd_ShowResults_Set { get; }

        public RelayCommand Cmd_ToggleConfigPanel { get; }

        public RelayCommand Cmd_Handler_Key_Enter { get; }
        public RelayCommand Cmd_Handler_Key_Esc { get; }

        /// <summary>
        /// Snapshot taken in the constructor from the saved capture mode; nothing here changes it
        /// or raises its change notification.
        /// </summary>
        public bool DataFormat_Checked => _dataFormat_Checked;

        public bool ShowResults_Checked
        {
            get => _showResults_Checked;
            set
            {
                // ShowResults is raised even when the value did not change, because it depends on
                // this flag and on the result strings.
                Set(ref _showResults_Checked, value);
                RaisePropertyChanged("ShowResults");
            }
        }

        /// <summary>
        /// Example: checked with OD "12" and OS empty gives true; unchecked gives false whatever
        /// the results; checked with both empty gives false.
        /// </summary>
        public bool ShowResults => _showResults_Checked && (!string.IsNullOrEmpty(Data_ResultOD) || !string.IsNullOrEmpty(Data_ResultOS));

        public bool ShowConfigPanel
        {
            get => _showConfigPanel;
            set => Set(ref _showConfigPanel, value);
        }

        #endregion

        /// <summary>
        /// Order matters: settings are loaded first, then the context is built, then the status
        /// wiring, commands, event handlers and readiness condition. Any exception is logged and
        /// shuts the application down, leaving later readonly fields unset.
        /// </summary>
        public MainViewModel()
        {
            _windowTitle = string.Empty;
            _userSettingsPath = AppSettingsContext.GetPath(ProductName, UserSettingsFile, "Garvanor");
            log = LogManager.GetLogger(typeof(MainViewModel));

            try
            {
                WindowTitle =
                    $"SyveRio™ ({Assembly.GetExecutingAssembly().GetName().Version})";

                _bleFactory = new BLEFactoryDefault(new BLEFactoryWindows());

                // Load the SyveRio configuration from a file.
                var loader = new SyveRioConfigurationLoader();
                _userSettingsLoader = new AppSettingsFileLoader(ProductName, UserSettingsFile, "Garvanor");
                _deviceSettingsLoader = new ResourceFileLoader(Assembly.GetExecutingAssembly(),
                    "SyveRio.Configuration.DeviceSettings.json");
                // Loads the embedded device settings together with the user settings file. On
                // failure the embedded default user settings are written to the per-user settings
                // folder and the load is retried; if the default resource is also missing, the
                // exception raised is caught below and the application shuts down.
                var loadResult = loader.Load(_deviceSettingsLoader, _userSettingsLoader);
                if (loadResult.Status != AccessStatus.Success)
                {
                    log?.Error(loadResult.GetProblemPhrase());
                    var defaultUserSettings = new ResourceFileLoader(Assembly.GetExecutingAssembly(), "SyveRio.UserSettings.json");
                    var defaultLoadResult = defaultUserSettings.Load();
                    if(defaultLoadResult.Status != AccessStatus.Success)
                        throw new InvalidOperationException($"Could not load configuration: \n\r {loadResult.GetProblemPhrase()}");

                    // The folder must exist before WriteAllBytes, which does not create
                    // directories.
                    Directory.CreateDirectory(AppSettingsContext.GetAppSettingsPath(ProductName, "Garvanor"));
                    File.WriteAllBytes(AppSettingsContext.GetPath(ProductName, UserSettingsFile, "Garvanor"), BufferUtility.ReadBytes(defaultLoadResult.Result));

                    loadResult = loader.Load(_deviceSettingsLoader, _userSettingsLoader);
                }

                _rockyConfiguration = loadResult.Result;
                // Creates the configured data folder up front so that publishing can write into
                // it; CreateDirectory does nothing if it already exists.
                Directory.CreateDirectory(_rockyConfiguration.UserSettings.DataFolder);

                var rockyConfigFactory = new RockyConfigurationFactory(_rockyConfiguration);

                _captureMode = _rockyConfiguration.UserSettings.CaptureMode;
                _showResults_Checked = _rockyConfiguration.UserSettings.ShowResults;
                // The data-format checkbox is checked only for Format3_Points_Data; any other
                // saved mode shows it unchecked.
                _dataFormat_Checked = _captureMode == CaptureMode.Format3_Points_Data;


                _rockyContext = new RockyContext(
                    _bleFactory,
                    rockyConfigFactory,
                    _rockyConfiguration);
                // StatusContext_Setup reads _rockyContext and _rockyConfiguration, so it must
                // follow their assignment.
                StatusContext_Setup();

                Devices = new ObservableCollection<BLEDeviceInfo>();


                Cmd_Application_Loaded = new RelayCommand(Handler_Application_Loaded);
                Cmd_Application_Close = new RelayCommand(Handler_Application_Close);
                Cmd_DataOutputPath_Select = new RelayCommand(Handler_DataOutputPath_Select);
                Cmd_DataFormat_Set = new RelayCommand<object>(Handler_DataFormat_Set);
                Cmd_DataOutputFileName_Set = new RelayCommand<string>(Handler_DataOutputFileName_Set);
                Cmd_StaticFileName_Set = new RelayCommand(Handler_StaticFileName_Set);
                Cmd_ShowResults_Set = new RelayCommand<object>(Handler_ShowResults_Set);
                Cmd_ToggleConfigPanel = new RelayCommand(Handler_ToggleConfigPanel);

                // Connect and passkey commands have real CanExecute checks, re-queried when the
                // selection or the passkey changes; the other checks here always return true.
                Cmd_Ble_Disconnect = new RelayCommand(Handler_Ble_Disconnect, Cmd_Ble_Disconnect_CanExecute);
                Cmd_Ble_Discover = new RelayCommand(Handler_Ble_Discover, Cmd_Ble_Discover_CanExecute);
                Cmd_Ble_Discover_Cancel = new RelayCommand(Handler_Ble_Discover_Cancel, Cmd_Ble_Discover_CanExecute);
                Cmd_Ble_Connect = new RelayCommand(Handler_Ble_Connect, Cmd_Ble_Connect_CanExecute);
                Cmd_Ble_Connect_Cancel = new RelayCommand(Handler_Ble_Connect_Cancel, Cmd_Ble_Connect_Cancel_CanExecute);
                Cmd_Ble_Passkey_Enter = new RelayCommand(Handler_Ble_Passkey_Enter, Cmd_Ble_Passkey_Enter_CanExecute);
                Cmd_Handler_Key_Enter = new RelayCommand(Handler_Key_Enter);
                Cmd_Handler_Key_Esc = new RelayCommand(Handler_Key_Esc);

                // Pair requests and results, debug and exception messages, final results and
                // pairing outcomes are wired here after the commands exist, because some handlers
                // invoke those commands.
                _rockyContext.DeviceContextInfo.OnPairResponseRequest += DeviceContextInfo_OnPairResponseRequest;
                _rockyContext.OnPairResult += RockyContext_OnPairResult;
                _rockyContext.OnDebugMessage += RockyContext_OnDebugMessage;
                _rockyContext.OnExceptionMessage += RockyContext_OnExceptionMessage;
                _rockyContext.SequenceContextInfo.OnFinalMeasurementResultsRecorded += SequenceContextInfo_OnFinalMeasurementResultsRecorded;
                // Both pairing outcomes, success and timeout, clear the typed passkey.
                _rockyContext.DeviceContextInfo.Paired.OnStatusChanged += DeviceContextInfo_HandlePairingDone;
                _rockyContext.DeviceContextInfo.PairedTimedOut.OnStatusChanged += DeviceContextInfo_HandlePairingDone;

                _rockyContext.PublishContext.OnError += RockyPublish_OnError;

                // The client counts as ready only when the context has SetupCompleted and the
                // device is Connected; each HasC is given the tracker that holds its state so the
                // condition is evaluated against the right tracker.
                var clientReadyCondition = StaticConditionMethods
                    .AndC(
                        StaticConditionMethods
                            .HasC(_rockyContext.SetupCompleted)
                            .WithStateTrackerIfNotSet(_rockyContext.StateTracker)
                        ,
                        StaticConditionMethods
                            .HasC(_rockyContext.DeviceContextInfo.Connected))
                    .WithStateTrackerIfNotSet(_rockyContext.DeviceContextInfo.StateTracker);

                // The coordinator raises OnReadinessChanged whenever the combined condition flips,
                // which moves _stateContext between the never-ready and ready states.
                _clientReadinessCoordinator.Setup(clientReadyCondition);
                _clientReadinessCoordinator.Name = nameof(_clientReadinessCoordinator);
                _clientReadinessCoordinator.OnReadinessChanged += ClientReadinessCoordinator_OnReadinessChanged;

                _rockyServiceMode = new ServiceModeDefault(_rockyContext.CaptureContext, new AccessConfirmationDefault());

                Cmd_Update_Start = new RelayCommand(Handler_Update_Start, Cmd_Update_Start_CanExecute);
                Cmd_Update_Cancel = new RelayCommand(Handler_Update_Cancel, Cmd_Update_Cancel_CanExecute);

                // The endpoint comes from the AppSettings key UpdateEndpoint in the application
                // config file and is null when the key is missing; all three products share one
                // comparator type.
                _updateConfiguration = new UpdateContextConfiguration
                {
                    UpdateEndpoint = System.Configuration.ConfigurationManager.AppSettings["UpdateEndpoint"],
                    CurrentVersions = currentVersions.ToList(),
                    ComparatorMappings = new Dictionary<string, IVersionInfoComparator>
                    {
                        {GatewayId, new SyveRioComparator()},
                        {OtaId, new SyveRioComparator()},
                        {OtaStm32Id, new SyveRioComparator()},
                    }
                };

                // The poller is only created here; Handler_Update_Start begins polling.
                _updatePoller = new UpdatePollerDefault(_updateConfiguration);
                _updatePoller.OnUpdateDetected += UpdatePoller_OnUpdateDetected;

                // Starting in the never-ready state gives the client status snapshot a defined
                // entry before any readiness change arrives.
                _stateContext.Enter(_clientNeverReady);

                _rockyContext.BatteryInformationIndicator.OnValueRead += BatteryInformationIndicator_OnValueRead;
                _rockyContext.ModelNumberIndicator.OnValueRead += ModelNumberIndicator_OnValueRead;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Decodes the model number buffer as a string on a pool thread and only logs it.
        /// </summary>
        private async Task ModelNumberIndicator_OnValueRead(ConnectCommon.Comm.IIndicator<Windows.Storage.Streams.IBuffer> sender, EventArgsWrapper<Windows.Storage.Streams.IBuffer> args)
        {
            await Task.Run(() =>
            {
                var modelNumber = BufferUtility.ReadString(args.Args);

                log.Info($"Model Number: {modelNumber}");
            });
        }

        /// <summary>
        /// Expects a reading that starts with two colon-separated numbers. For example "85:97" sets
        /// SoC to 85 and SoH to 97, while a reading with no leading "digits:digits" blanks both
        /// fields.
        /// </summary>
        private async Task BatteryInformationIndicator_OnValueRead(ConnectCommon.Comm.IIndicator<Windows.Storage.Streams.IBuffer> sender, EventArgsWrapper<Windows.Storage.Streams.IBuffer> args)
        {
            await Task.Run(() =>
            {
                var info = BufferUtility.ReadString(args.Args);
                log.Info($"BatteryInformation: {info}");

                var match = System.Text.RegularExpressions.Regex.Match(info, @"^(\d+):(\d+)");

                if (match.Success)
                {
                    Device_SoC = match.Groups[1].Value;
                    Device_SoH = match.Groups[2].Value;
                }
                else
                {
                    Device_SoC = string.Empty;
                    Device_SoH = string.Empty;
                }
            });
        }

        /// <summary>
        /// The sender's type name is logged with the message text; async void because it is an
        /// event handler.
        /// </summary>
        private async void RockyContext_OnDebugMessage(object sender, EventArgsWrapper<string> e)
        {
            var senderType = await Task.Run(() => sender.GetType().ToString());

            log.Debug($"{senderType} -- {e.Args}");
        }

        private async void RockyContext_OnExceptionMessage(object sender, EventArgsWrapper<Exception> e)
        {
            var senderType = await Task.Run(() => sender.GetType().ToString());

            // Uses the log4net overload taking a message and an exception, so the exception and
            // its stack trace are logged with the sender's type.
            log.Debug($"{senderType} -- ", e.Args);
        }

        /// <summary>
        /// Publishing errors stay on screen until ResetDataFields clears Device_Error.
        /// </summary>
        private void RockyPublish_OnError(object sender, EventArgsWrapper<string> e)
        {
            Device_Error = e.Args;
        }

        /// <summary>
        /// Cancels any connect and discovery, tells the device the client is no longer ready if it
        /// is connected, then cleans up the context. The finally block shuts the application down
        /// on the UI thread whether or not the cleanup failed.
        /// </summary>
        public async Task CleanupAsync()
        {
            try
            {
                LogUtility.LogDebug(log, "Cleaning up", nameof(CleanupAsync));

                _CancellationSource_Connect?.Cancel();
                _CancellationSource_Discover?.Cancel();

                // Because it's necessary to re-request ready state in the next device connection...
                if (await _rockyContext.DeviceContextInfo.StateTracker
                    .HasAsync(_rockyContext.DeviceContextInfo.Connected).ConfigureAwait(false))
                {
                    await _rockyContext.SetClientReadinessAsync(false).ConfigureAwait(false);
                }

                await _rockyContext.CleanupAsync();
            }
            catch (Exception e)
            {
                log?.Error(e);
            }
            finally
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Application.Current.Shutdown();
                });
            }
        }

        private async void Handler_Application_Close()
        {
            await CleanupAsync();
        }

        /// <summary>
        /// At load, reconnects automatically to the saved device name, if any. The token source
        /// exists only while SetupAsync runs, so a connect cancel during startup can stop it;
        /// errors are logged and the window stays open.
        /// </summary>
        private async void Handler_Application_Loaded()
        {
            log.Info($"Garvanor Connect Version {Assembly.GetExecutingAssembly().GetName().Version}");

            try
            {
                if (!string.IsNullOrEmpty(Device_Name))
                {
                    _CancellationSource_Connect = new CancellationTokenSource();
                    await _rockyContext.SetupAsync(Device_Name, cancellationToken: _CancellationSource_Connect.Token);
                    _CancellationSource_Connect = null;
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        /// <summary>
        /// Runs the check on a pool thread; a failure only cancels setup while a passkey is
        /// awaited, whereas a timeout or disconnection cancels it in any state.
        /// </summary>
        private async Task RockyContext_OnPairResult(IRockyContext sender, EventArgsWrapper<IDevicePairResult> args)
        {
            log.Info($"Received PairResult {args.Args?.Status}");

            await Task.Run(() =>
            {
                if (args.Args != null)
                {
                    // Setup is cancelled when pairing fails while waiting for a passkey, and when
                    // pairing ends by an inaction timeout or a disconnection. Cancelling also
                    // clears the saved device name, as Handler_Ble_Connect_Cancel does.
                    if ((DeviceState == DeviceStates.Pairing_Requires_Key && args.Args.Status == PairStatus.Failure) ||
                        args.Args.Status == PairStatus.InactionTimeout ||
                        args.Args.Status == PairStatus.Disconnected)
                    {
                        log.Info($"Received pair status of {args.Args.Status}.  Cancelling setup.");
                        // The cancel runs only while a connect token exists and has not been
                        // cancelled yet, so a pair result that arrives after setup has finished or
                        // been cancelled does nothing.
                        if ((_CancellationSource_Connect != null) && !_CancellationSource_Connect.IsCancellationRequested)
                            Handler_Ble_Connect_Cancel();
                    }
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Saves the chosen folder to the user settings, then updates both the displayed path and
        /// the publish directory; a dismissed dialog changes nothing.
        /// </summary>
        private void Handler_DataOutputPath_Select()
        {
            using (var folderBrowserDialog = new FolderBrowserDialog())
            {
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    var writer = new RockyConfigurationWriter(_userSettingsLoader, _userSettingsPath);
                    writer.WriteSetting(nameof(_rockyConfiguration.UserSettings.DataFolder), folderBrowserDialog.SelectedPath);

                    DataOutputPath = folderBrowserDialog.SelectedPath;
                    _rockyContext.PublishContext.FileDirectory = folderBrowserDialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Saves the name and applies it to the publishing context at once.
        /// </summary>
        private void Handler_DataOutputFileName_Set(string fileName)
        {
            var writer = new RockyConfigurationWriter(_userSettingsLoader, _userSettingsPath);
            writer.WriteSetting(nameof(_rockyConfiguration.UserSettings.FileName), fileName);
            _rockyContext.PublishContext.FileName = fileName;
        }

        /// <summary>
        /// Saves both the flag and the current name. With the flag set, files use the typed name
        /// with no timestamp; otherwise they use a fixed base name with a timestamp appended, so
        /// successive files do not overwrite each other.
        /// </summary>
        private void Handler_StaticFileName_Set()
        {
            var writer = new RockyConfigurationWriter(_userSettingsLoader, _userSettingsPath);
            writer.WriteSetting(nameof(_rockyConfiguration.UserSettings.UseStaticFileName), DataOutput_UseStaticFileName);
            writer.WriteSetting(nameof(_rockyConfiguration.UserSettings.FileName), DataOutput_FileName);

            if (DataOutput_UseStaticFileName)
            {
                _rockyContext.PublishContext.FileName = DataOutput_FileName;
                _rockyContext.PublishContext.AppendTimestampToFilename = false;
            }
            else
            {
                _rockyContext.PublishContext.FileName = "TonoVera";
                _rockyContext.PublishContext.AppendTimestampToFilename = true;
            }
        }

        /// <summary>
        /// The command parameter must be a bool or the cast throws. Checked selects
        /// Format3_Points_Data and unchecked selects Format9_PostHoc; the CaptureMode setter pushes
        /// the mode to a connected device before the choice is saved.
        /// </summary>
        private void Handler_DataFormat_Set(object isChecked)
        {
            if ((bool)isChecked) CaptureMode = CaptureMode.Format3_Points_Data;
            else CaptureMode = CaptureMode.Format9_PostHoc;
            var writer = new RockyConfigurationWriter(_userSettingsLoader, _userSettingsPath);
            writer.WriteSetting(nameof(_rockyConfiguration.UserSettings.CaptureMode), CaptureMode);
        }

        /// <summary>
        /// Only saves the choice; the on-screen flag is held by ShowResults_Checked.
        /// </summary>
        private void Handler_ShowResults_Set(object isChecked)
        {
            var writer = new RockyConfigurationWriter(_userSettingsLoader, _userSettingsPath);
            writer.WriteSetting(nameof(_rockyConfiguration.UserSettings.ShowResults), (bool) isChecked);
        }


        private void Handler_ToggleConfigPanel()
        {
            ShowConfigPanel = !ShowConfigPanel;
        }

        /// <summary>
        /// Enter acts by state: with no device selected it starts discovery, while discovering with
        /// a selection it connects, and while a passkey is required and valid it sends the passkey.
        /// Any other state ignores the key.
        /// </summary>
        private void Handler_Key_Enter()
        {
            if (DeviceState == DeviceStates.None_Selected && Cmd_Ble_Discover_CanExecute())
            {
                Handler_Ble_Discover();
            }
            else if (DeviceState == DeviceStates.Discovering && Cmd_Ble_Connect_CanExecute())
            {
                Handler_Ble_Connect(); 
            }
            else if (DeviceState == DeviceStates.Pairing_Requires_Key && Cmd_Ble_Passkey_Enter_CanExecute())
            {
                Handler_Ble_Passkey_Enter();
            }
        }

        /// <summary>
        /// Esc cancels discovery while discovering, and cancels the connection while connecting or
        /// waiting for a passkey; any other state ignores the key.
        /// </summary>
        private void Handler_Key_Esc()
        {
            if (DeviceState == DeviceStates.Discovering && Cmd_Ble_Discover_Cancel_CanExecute())
            {
                Handler_Ble_Discover_Cancel();
            }
            else if (DeviceState == DeviceStates.Attempting_Connection && Cmd_Ble_Connect_Cancel_CanExecute())
            {
                Handler_Ble_Connect_Cancel(); 
            }
            else if (DeviceState == DeviceStates.Pairing_Requires_Key && Cmd_Ble_Connect_Cancel_CanExecute())
            {
                Handler_Ble_Connect_Cancel();
            }
        }

        /// <summary>
        /// The request is kept for Handler_Ble_Passkey_Enter; the new state enables passkey entry
        /// through Enter and cancel through Esc.
        /// </summary>
        private void DeviceContextInfo_OnPairResponseRequest(object sender, EventArgsWrapper<IDevicePairResponseRequest> e)
        {
            _eventPasskeyRequest = e;
            DeviceState = DeviceStates.Pairing_Requires_Key;
        }

        private void DeviceContextInfo_HandlePairingDone(object sender, EventArgsWrapper<IStatusChangeInfo> args)
        {
            Device_Passkey = string.Empty;
        }

        /// <summary>
        /// Only the first result is displayed; an empty list sets both strings to null, which makes
        /// ShowResults false.
        /// </summary>
        private async Task SequenceContextInfo_OnFinalMeasurementResultsRecorded(List<Result> finalMeasurementResults)
        {
            await Task.Run(() =>
            {
                Data_ResultOD = finalMeasurementResults.FirstOrDefault()?.OdValue;
                Data_ResultOS = finalMeasurementResults.FirstOrDefault()?.OsValue;
                RaisePropertyChanged("ShowResults");
            });
        }

        /// <summary>
        /// Moves the client state between never-ready and ready, which fires the _clientReady
        /// status event and re-evaluates DeviceState. When connected it then sends the capture mode
        /// before the readiness flag, so the device has the mode by the time it is told the client
        /// is ready.
        /// </summary>
        private async void ClientReadinessCoordinator_OnReadinessChanged(object sender, EventArgsWrapper<bool> e)
        {
            log.Info($"Client readiness: {e.Args}");
            try
            {
                if (e.Args)
                {
                    await _stateContext.LeaveAsync(_clientNeverReady);
                    await _stateContext.EnterAsync( _clientReady);
                }
                else
                {
                    await _stateContext.LeaveAsync(_clientReady);
                }

                if (_rockyContext.DeviceContextInfo.StateTracker.Has(_rockyContext.DeviceContextInfo.Connected))
                {
                    await _rockyContext.SetCaptureModeAsync(_captureMode);
                    await _rockyContext.SetClientReadinessAsync(e.Args);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }
        #region Connection Commands

        #region Observables

        public RelayCommand Cmd_Ble_Discover { get; }
        public RelayCommand Cmd_Ble_Discover_Cancel { get; }

        public RelayCommand Cmd_Ble_Connect { get; }
        public RelayCommand Cmd_Ble_Connect_Cancel { get; }

        public RelayCommand Cmd_Ble_Passkey_Enter { get; }

        public RelayCommand Cmd_Ble_Disconnect { get; }

        #endregion

        #region Execution Control

        public bool Cmd_Ble_Discover_CanExecute()
        {
            return true;
        }

        public bool Cmd_Ble_Discover_Cancel_CanExecute()
        {
            return true;
        }

        public bool Cmd_Ble_Connect_CanExecute()
        {
            return Devices_SelectedItem != null;
        }

        public bool Cmd_Ble_Connect_Cancel_CanExecute()
        {
            return true;
        }

        public bool Cmd_Ble_Passkey_Enter_CanExecute()
        {
            // Valid only for exactly six characters that are all digits: "012345" passes, while
            // "12345" and "12a456" fail. char.IsDigit also accepts Unicode decimal digits from
            // other scripts.
            return Device_Passkey != null && Device_Passkey.Length == 6 && Device_Passkey.All(char.IsDigit);
        }

        public bool Cmd_Ble_Disconnect_CanExecute()
        {
            return true;
        }
        #endregion

        #region Handlers               

        /// <summary>
        /// Clears the list, marks Discovering and starts discovery without awaiting it; the task is
        /// kept so that a cancel or a connect can end it.
        /// </summary>
        private void Handler_Ble_Discover()
        {
            Devices.Clear();
            DeviceState = DeviceStates.Discovering;

            _CancellationSource_Discover = new CancellationTokenSource();
            _Task_Ble_Discover = _rockyContext.BeginDiscoverAsync(Handle_DeviceDetected, cancel: _CancellationSource_Discover.Token);
        }

        /// <summary>
        /// Only devices whose name starts with a fixed prefix are offered; they are added on the
        /// dispatcher because the collection is bound to the UI.
        /// </summary>
        private async void Handle_DeviceDetected(BLEDeviceInfo device)
        {
            if (device.DeviceName.StartsWith("TonoVera"))
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Handle_DeviceAdd(device);
                });
        }

        /// <summary>
        /// Awaiting the discovery task means None_Selected is shown only after discovery has
        /// actually stopped.
        /// </summary>
        private async void Handler_Ble_Discover_Cancel()
        {
            DeviceState = DeviceStates.Discover_Cancelling;
            // Nothing to cancel if no discovery was started in this session.
            _CancellationSource_Discover?.Cancel();

            if (_Task_Ble_Discover != null)
            {
                await _Task_Ble_Discover;
                _Task_Ble_Discover = null;
            }

            _CancellationSource_Discover = null;

            DeviceState = DeviceStates.None_Selected;
        }

        #endregion
        #endregion

        #region Devices

        /// <summary>
        /// A change of selection re-queries Cmd_Ble_Connect, whose CanExecute requires a selected
        /// device.
        /// </summary>
        public BLEDeviceInfo Devices_SelectedItem
        {
            get => _devices_SelectedItem;
            set
            {
                if (Set(ref _devices_SelectedItem, value))
                {
                    Cmd_Ble_Connect.RaiseCanExecuteChanged();
                }
            }
        }

        public ObservableCollection<BLEDeviceInfo> Devices { get; }

        /// <summary>
        /// Deduplicates by name: First throws InvalidOperationException when no entry matches, and
        /// the catch then adds the device. A repeated detection of the same name leaves the first
        /// entry in place.
        /// </summary>
        private void Handle_DeviceAdd(BLEDeviceInfo device)
        {
            try
            {
                var existingDevice = Devices.First(x => x.DeviceName == device.DeviceName);
            }
            catch
            {
                Devices.Add(device);
            }
        }

        /// <summary>
        /// Saves the selected name, sets Device_Name, which triggers a status evaluation, ends any
        /// running discovery, and then starts the connection without awaiting it. The task and its
        /// token source are kept for Handler_Ble_Connect_Cancel.
        /// </summary>
        private async void Handler_Ble_Connect()
        {

            if (Devices_SelectedItem != null)
            {
                var writer = new RockyConfigurationWriter(_userSettingsLoader, _userSettingsPath);
                writer.WriteSetting(nameof(_rockyConfiguration.UserSettings.DeviceName), Devices_SelectedItem.DeviceName);

                Device_Name = Devices_SelectedItem.DeviceName;
                if (_Task_Ble_Discover != null)
                {
                    await _rockyContext.EndDiscoverAsync();
                    _Task_Ble_Discover = null;
                }


                _CancellationSource_Connect = new CancellationTokenSource();
                _Task_Ble_Connect =
                    _rockyContext.ConnectDeviceAsync(Devices_SelectedItem, cancel: _CancellationSource_Connect.Token);
            }
        }        

        /// <summary>
        /// Cancels and awaits any connect in progress, drops the pending passkey request, clears
        /// the saved and displayed device name, and returns the UI to None_Selected.
        /// </summary>
        private async void Handler_Ble_Connect_Cancel()
        {
            DeviceState = DeviceStates.Attempting_Connection_Cancelling;

            // No connect token source exists once startup setup has finished and set it to null.
            _CancellationSource_Connect?.Cancel();
            if (_Task_Ble_Connect != null)
                await _Task_Ble_Connect;

            _CancellationSource_Connect = null;
            _eventPasskeyRequest = null;

            var writer = new RockyConfigurationWriter(_userSettingsLoader, _userSettingsPath);
            writer.WriteSetting(nameof(_rockyConfiguration.UserSettings.DeviceName), string.Empty);

            Device_Name = null;

            DeviceState = DeviceStates.None_Selected;
        }

        /// <summary>
        /// Answers the pending pairing request with the typed six-character key, then drops the
        /// request and clears the field; the new state holds until the pairing status events move
        /// it on.
        /// </summary>
        private async void Handler_Ble_Passkey_Enter()
        {
            if (_eventPasskeyRequest != null)
            {
                if (Device_Passkey?.Length == 6)
                {
                    _eventPasskeyRequest.Args.Accept(Device_Passkey);
                    _eventPasskeyRequest = null;
                    DeviceState = DeviceStates.Pairing_Key_Sent;
                    Device_Passkey = null;
                }
            }
        }

        /// <summary>
        /// The client is marked not ready before the device is reset, because the reset ends the
        /// connection over which that flag is sent. The client state then returns to never-ready,
        /// and the saved and displayed device name are cleared.
        /// </summary>
        private async void Handler_Ble_Disconnect()
        {
            // Because it's necessary to re-request ready state in the next device connection...
            if (await _rockyContext.DeviceContextInfo.StateTracker.HasAsync(_rockyContext.DeviceContextInfo.Connected).ConfigureAwait(false))
            {
                await _rockyContext.SetClientReadinessAsync(false).ConfigureAwait(false);
            }

            await _rockyContext.ResetDeviceAsync();

            await _stateContext.LeaveAsync(_clientReady);
            await _stateContext.EnterAsync(_clientNeverReady);

            var writer = new RockyConfigurationWriter(_userSettingsLoader, _userSettingsPath);
            writer.WriteSetting(nameof(_rockyConfiguration.UserSettings.DeviceName), string.Empty);

            Device_Name = null;
        }

        #endregion

        #region GarvanorGateway Data

        public bool UpdateDetected
        {
            get => _updateDetected;
            set => Set(ref _updateDetected, value);
        }

        public RelayCommand Cmd_Update_Start { get; }
        public RelayCommand Cmd_Update_Cancel { get; }

        /// <summary>
        /// Handles only the first detection: it stops polling, marks UpdateDetected, then for each
        /// newer product fetches its product info and, by product id, downloads and applies the
        /// installer, the Bluetooth OTA image or the STM32 OTA image. Errors anywhere are logged.
        /// </summary>
        private async void UpdatePoller_OnUpdateDetected(object sender, List<VersionComparison> e)
        {
            try
            {
                log.Info($"New version detected: \n{Newtonsoft.Json.JsonConvert.SerializeObject(e)}");

                if (!UpdateDetected)
                {
                    // If _updatePoller is null, the null-conditional gives a null Task and
                    // awaiting it throws.
                    await _updatePoller?.CancelAsync();

                    UpdateDetected = true;

                    var gateway = new ProductInfoRepositoryDefault(_updateConfiguration);

                    foreach (var result in e)
                    {
                        var productRequest = await gateway
                            .GetProductInfoAsync(result.LatestVersion.ProductId)
                            .ConfigureAwait(false);

                        if (productRequest.Status == AccessStatus.Success)
                        {
                            //Combo Gateway Application
                            if (result.LatestVersion.ProductId.Equals(GatewayId))
                            {
                                var request = await new UpdateDownloaderDefault(_updateConfiguration)
                                    .Download(result.LatestVersion).ConfigureAwait(false);

                                if (request.Status == AccessStatus.Success)
                                {
                                    var applyUpdate = new ApplyInstallerUpdate(
                                        request.Result,
                                        _rockyConfiguration,
                                        Assembly.GetExecutingAssembly().Location);

                                    // A fresh token source is created for each update and enables
                                    // the cancel command; the re-query runs on the UI thread
                                    // because this code continues on a pool thread after
                                    // ConfigureAwait(false).
                                    _updateCts = new CancellationTokenSource();
                                    Application.Current.Dispatcher.Invoke(Cmd_Update_Cancel.RaiseCanExecuteChanged);

                                    await applyUpdate.ApplyUpdate(_updateCts.Token);
                                }
                            }
                            //Combo OtaBT
                            else if (result.LatestVersion.ProductId.Equals(OtaId))
                            {
                                var request = await new UpdateDownloaderDefault(_updateConfiguration)
                                    .Download(result.LatestVersion).ConfigureAwait(false);

                                if (request.Status == AccessStatus.Success)
                                {
                                    var applyUpdate = new ApplyOtaBtUpdate(
                                        request.Result, 
                                        _rockyConfiguration, 
                                        _rockyContext.CaptureContext.CharacteristicRepo);

                                    _updateCts = new CancellationTokenSource();
                                    Application.Current.Dispatcher.Invoke(Cmd_Update_Cancel.RaiseCanExecuteChanged);

                                    await applyUpdate.ApplyUpdate(_updateCts.Token);
                                }
                                else
                                {
                                    log.Error(request.GetProblemPhrase());
                                }
                            }
                            //Stm32
                            else if (result.LatestVersion.ProductId.Equals(OtaStm32Id))
                            {
                                log.Info($"Associated product: {Newtonsoft.Json.JsonConvert.SerializeObject(productRequest.Result)}");
                                var request = await new UpdateDownloaderDefault(_updateConfiguration)
                                    .Download(result.LatestVersion).ConfigureAwait(false);

                                if (request.Status == AccessStatus.Success)
                                {
                                    var applyUpdate = new ApplyOtaStm32Update(
                                        request.Result,
                                        _rockyConfiguration,
                                        _rockyContext.CaptureContext.CharacteristicRepo,
                                        _rockyServiceMode,
                                        _rockyContext.DeviceContextInfo);

                                    _updateCts = new CancellationTokenSource();
                                    Application.Current.Dispatcher.Invoke(Cmd_Update_Cancel.RaiseCanExecuteChanged);

                                    await applyUpdate.ApplyUpdate(_updateCts.Token);
                                }
                                else
                                {
                                    log.Error(request.GetProblemPhrase());
                                }
                            }

                            // Queued without awaiting; the window close is requested after each
                            // product whose info request succeeded, whether or not its download
                            // succeeded.
                            Application.Current.Dispatcher.InvokeAsync(() => { Application.Current.MainWindow.Close();});
                        }
                    }
                }
            }
            catch (Exception except)
            {
                log.Error(except);
            }
        }

        /// <summary>
        /// Starts polling once, with an interval of 10000; the flag is set only after
        /// PollForUpdates returns, so later starts do nothing.
        /// </summary>
        private async void Handler_Update_Start()
        {
            if (!_updatePollingStarted)
            {
                _updatePoller.PollingInterval = 10000;
                await _updatePoller.PollForUpdates();

                _updatePollingStarted = true;
            }
        }

        private bool Cmd_Update_Start_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Clearing the token source disables Cmd_Update_Cancel at its next CanExecute query.
        /// </summary>
        private void Handler_Update_Cancel()
        {
            // Nothing to cancel when no update is in progress.
            _updateCts?.Cancel();
            _updateCts = null;
        }

        private bool Cmd_Update_Cancel_CanExecute()
        {
            return _updateCts != null;
        }

        #endregion
    }
}
