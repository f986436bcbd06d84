/*
 * Creates ten named state objects when constructed and exposes each one through a read-only
 * property typed as IStateInfo. The fields keep the full IState type and are protected, so
 * subclasses can work with the states themselves while outside callers get only the info view. No
 * transitions are defined here; the class only supplies the state instances.
 */
using ConnectCommon.BLE.Interface.Device.Context;
using ValviTra.Stateful.Impl;
using ValviTra.Stateful.Interface;
using ValviTra.Utility;

namespace ConnectCommon.BLE.Impl.Cross.Platform.Default {
    public class BLEDeviceContextStates : IBLEDeviceContextInfoStates {
        // State instances.
        protected readonly IState _neverConnected;
        /// <summary>
        /// Every field is readonly, so the state objects cannot be replaced after construction.
        /// </summary>
        protected readonly IState _neverPaired;
        protected readonly IState _connecting;
        protected readonly IState _connected;
        protected readonly IState _connectingTimedOut;
        protected readonly IState _pairing;
        protected readonly IState _paired;
        protected readonly IState _pairedTimedOut;
        protected readonly IState _retrying;
        protected readonly IState _cancelled;
        /// <summary>
        /// Each instance builds its own State objects, so two BLEDeviceContextStates instances
        /// never share a state. The strings passed in become the state names.
        /// </summary>
        public BLEDeviceContextStates() {
            _neverConnected = new State("NeverConnected");
            _neverPaired = new State("NeverPaired");
            _connecting = new State("Connecting");
            _connected = new State("Connected");
            _connectingTimedOut = new State("ConnectingTimedOut");
            _pairing = new State("Pairing");
            _paired = new State("Paired");
            _pairedTimedOut = new State("PairedTimedOut");
            _retrying = new State("Retrying");
            _cancelled = new State("Cancelled");
            // End initialize states.
        }

        public IStateInfo NeverConnected {
            get { return _neverConnected; }
        }
        public IStateInfo NeverPaired {
            get { return _neverPaired; }
        }

        public IStateInfo Connecting {
            get { return _connecting; }
        }

        public IStateInfo Connected {
            get { return _connected; }
        }

        public IStateInfo ConnectingTimedOut {
            get { return _connectingTimedOut; }
        }

        public IStateInfo Pairing {
            get { return _pairing; }
        }

        public IStateInfo Paired {
            get { return _paired; }
        }

        public IStateInfo PairedTimedOut {
            get { return _pairedTimedOut; }
        }

        public IStateInfo Retrying {
            get { return _retrying; }
        }

        public IStateInfo Cancelled {
            get { return _cancelled; }
        }

        // End state interface implementation.
    }
}
