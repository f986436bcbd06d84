/*
 * Creates one fixed set of named State objects for the stages of a setup and cleanup sequence,
 * from device search through capture, bridge, sequence-context and publish setup to cancellation,
 * fault, timeout and completion. Each state is built once in the constructor and never replaced,
 * so every reader of one instance sees the same objects. Derived classes can reach the full IState
 * through the protected fields, while the public properties expose only the IStateInfo view of
 * each state.
 */
using RockyCommon.Data;
using ValviTra.Class;
using ValviTra.Stateful.Impl;
using ValviTra.Stateful.Interface;

namespace RockyCommon
{
    public class RockyContextInfoStates : IRockyContextInfoStates
    {
        /// <summary>
        /// Readonly and protected: assigned only in this constructor and shared with subclasses as
        /// IState, which the properties narrow to IStateInfo.
        /// </summary>
        readonly protected IState _neverSetUp;
        readonly protected IState _settingUp;
        readonly protected IState _neverFoundDevice;
        readonly protected IState _searchingForDevice;
        readonly protected IState _deviceFound;
        readonly protected IState _neverSetUpDevice;
        readonly protected IState _settingUpDevice;
        readonly protected IState _deviceReady;
        readonly protected IState _neverSetUpCapture;
        readonly protected IState _settingUpCapture;
        readonly protected IState _captureSetUp;
        readonly protected IState _settingUpRockyBridge;
        readonly protected IState _rockyBridgeSetUp;
        readonly protected IState _settingUpSequenceContext;
        readonly protected IState _sequenceContextSetUp;
        readonly protected IState _settingUpPublish;
        readonly protected IState _publishSetUp;
        readonly protected IState _neverCleanedUp;
        readonly protected IState _cleaningUp;
        readonly protected IState _cleanedUp;
        readonly protected IState _setupCancelled;
        readonly protected IState _setupIsFaulted;
        readonly protected IState _setupTimedOut;
        readonly protected IState _setupCompleted;

        /// <summary>
        /// The properties follow a different order than the fields; each returns the field of the
        /// same name, so the order carries no meaning.
        /// </summary>
        public IStateInfo NeverSetUp { get { return _neverSetUp; } }
        public IStateInfo SettingUp { get { return _settingUp; } }
        public IStateInfo NeverFoundDevice { get { return _neverFoundDevice; } }
        public IStateInfo SearchingForDevice { get { return _searchingForDevice; } }
        public IStateInfo DeviceFound { get { return _deviceFound; } }
        public IStateInfo NeverSetUpDevice { get { return _neverSetUpDevice; } }
        public IStateInfo SettingUpDevice { get { return _settingUpDevice; } }
        public IStateInfo NeverSetUpCapture { get { return _neverSetUpCapture; } }
        public IStateInfo SettingUpCapture { get { return _settingUpCapture; } }
        public IStateInfo CaptureSetUp { get { return _captureSetUp; } }
        public IStateInfo DeviceReady { get { return _deviceReady; } }
        public IStateInfo NeverCleanedUp { get { return _neverCleanedUp; } }
        public IStateInfo CleaningUp { get { return _cleaningUp; } }
        public IStateInfo CleanedUp { get { return _cleanedUp; } }
        public IStateInfo SetupCancelled { get { return _setupCancelled; } }
        public IStateInfo SetupIsFaulted { get { return _setupIsFaulted; } }
        public IStateInfo SetupTimedOut { get { return _setupTimedOut; } }
        public IStateInfo SetupCompleted { get { return _setupCompleted; } }
        public IStateInfo SettingUpRockyBridge { get { return _settingUpRockyBridge; } }
        public IStateInfo RockyBridgeSetUp { get { return _rockyBridgeSetUp; } }
        public IStateInfo SettingUpSequenceContext { get { return _settingUpSequenceContext; } }
        public IStateInfo SequenceContextSetUp { get { return _sequenceContextSetUp; } }
        public IStateInfo SettingUpPublish { get { return _settingUpPublish; } }
        public IStateInfo PublishSetUp { get { return _publishSetUp; } }

        /// <summary>
        /// Each State gets its property's name as its text. A new instance of this class makes new
        /// State objects, so states from two instances are different objects even when their names
        /// match.
        /// </summary>
        public RockyContextInfoStates()
        {
            _neverSetUp = new State("NeverSetUp");
            _settingUp = new State("SettingUp");
            _neverFoundDevice = new State("NeverFoundDevice");
            _searchingForDevice = new State("SearchingForDevice");
            _deviceFound = new State("DeviceFound");
            _neverSetUpDevice = new State("NeverSetUpDevice");
            _settingUpDevice = new State("SettingUpDevice");
            _deviceReady = new State("DeviceReady");
            _neverSetUpCapture = new State("NeverSetUpCapture");
            _settingUpCapture = new State("SettingUpCapture");
            _captureSetUp = new State("CaptureSetUp");
            _settingUpRockyBridge = new State("SettingUpRockyBridge");
            _rockyBridgeSetUp = new State("RockyBridgeSetUp");
            _settingUpSequenceContext = new State("SettingUpSequenceContext");
            _sequenceContextSetUp = new State("SequenceContextSetUp");
            _settingUpPublish = new State("SettingUpPublish");
            _publishSetUp = new State("PublishSetUp");
            _neverCleanedUp = new State("NeverCleanedUp");
            _cleaningUp = new State("CleaningUp");
            _cleanedUp = new State("CleanedUp");
            _setupCancelled = new State("SetupCancelled");
            _setupIsFaulted = new State("SetupIsFaulted");
            _setupTimedOut = new State("SetupTimedOut");
            _setupCompleted = new State("SetupCompleted");
        }
    }
}
