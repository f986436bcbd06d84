using GalaSoft.MvvmLight;
using log4net;
using ValviTra.Control;
using ValviTra.Debug;
using ValviTra.Event;
using ValviTra.Stateful.Condition;
using ValviTra.Stateful.Interface;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;


namespace ValviTra.Stateful
{
    /// <summary>
    /// SignalCoordinator coordinates when several threads can run code that is gated by a set of states being managed by a StateCoordinator.
    /// This class coordinates all the code around the event wrangling of properly turning off and turning on each time StateCoordinator's
    /// state transitions.
    ///
    /// Writing pseudocode, the object instance of this class enables the following gating statement to be used:
    ///
    /// if (mySignalCoordinatorInstance.IsSignaled)
    /// {
    ///     .....
    /// }
    ///
    /// </summary>
    [DebuggerDisplay("{Name}")]
    public class SignalCoordinator : ObservableObject, IDisposable
    {
        private bool _signaled = false;

        /// <summary>
        /// Originally used to simulate an Activation property with testing of whether signaling should be on or off in a ViewModel.
        /// </summary>
        public bool Activated { get; set; }

        public string Name { get; set; }

        public event EventHandler<EventArgsWrapper<bool>> OnReadinessChanged;

        private static readonly ILog log = LogManager.GetLogger(typeof(SignalCoordinator));
        /// <summary>
        /// Serialises evaluations so two concurrent state changes cannot compare and update the
        /// signaled flag out of order.
        /// </summary>
        private readonly AsyncLocker _locker = new AsyncLocker();
        private readonly HashSet<IStateInfo> _monitoredStates = new HashSet<IStateInfo>();

        private ICondition _signaledCondition;

        private bool _enabled;

        /// <summary>
        /// No condition is set here and nothing is subscribed; call Setup before InvalidateAsync,
        /// which otherwise dereferences a null condition.
        /// </summary>
        public SignalCoordinator(bool signaled = false)
        {
            _monitoredStates = new HashSet<IStateInfo>();
            _signaledCondition = null;
            _signaled = signaled;
        }

        public SignalCoordinator(ICondition signaledCondition, bool signaled = false)
        {
            // Copies the monitored states so Enable can subscribe to them immediately.
            _monitoredStates = new HashSet<IStateInfo>(signaledCondition.MonitoredStates);
            _signaledCondition = signaledCondition;
            // The initial value is not evaluated; it stands until the first state change or
            // explicit InvalidateAsync.
            _signaled = signaled;
            Enable();
        }

        public bool Signaled
        {
            get => _signaled;

            // Set raises PropertyChanged only when the value differs.
            set => Set(ref _signaled, value);
        }

        /// <summary>
        /// Called when any monitored state has its CurStatus changed in any way
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private async void OnStateChanged(IStateInfo sender, EventArgsWrapper<IStatusChangeInfo> args)
        {
            await InvalidateAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Update this instance's standing of signaled status.  Will raise the OnReadinessChanged event if signaled status state
        /// gets changed.
        /// </summary>
        /// <returns></returns>
        public async Task InvalidateAsync()
        {
            using (await _locker.LockAsync().ConfigureAwait(false))
            {
                // Read under the lock so the comparison uses the value left by the previous
                // evaluation.
                var lastIsReady = _signaled;
                var curIsReady = await _signaledCondition.IsSatisfiedAsync().ConfigureAwait(false);

                NotifyIfSignaledChanged(lastIsReady, curIsReady);
            }
        }

        private void NotifyIfSignaledChanged(bool lastIsSignaled, bool curIsSignaled)
        {
            log.Debug(Name + ": " + _signaledCondition.PrettyEval);

            // Only a real transition updates the property and raises the event; repeated identical
            // results stay silent.
            if (lastIsSignaled != curIsSignaled)
            {
                Signaled = curIsSignaled;
                var message = Signaled ? "is signaled" : "is not signaled";
                log.Debug(Name + " " + message);
                OnReadinessChanged?.Invoke(this, new EventArgsWrapper<bool>(curIsSignaled));
            }
        }

        /// <summary>
        /// Convenience method to enable the changing of the Signaling Parameters which disables current signaling, resets them, and then enables signaling.
        /// </summary>
        /// <param name="setupSignaledCondition"></param>
        /// <param name="signaled"></param>
        public void Setup(ICondition setupSignaledCondition, bool signaled = false)
        {
            // Must unsubscribe before clearing the set, or handlers on the old states could never
            // be removed.
            Disable();
            _monitoredStates.Clear();
            _monitoredStates.UnionWith(setupSignaledCondition.MonitoredStates);
            _signaledCondition = setupSignaledCondition;
            _signaled = signaled;
            // Subscribes to the new states but does not evaluate; call InvalidateAsync to sync
            // with current states.
            Enable();
        }

        public void Enable()
        {
            LogUtility.LogDebug(log, "Enabling " + Name);
            // The flag keeps repeated calls from attaching the same handler twice.
            if (_enabled == false)
            {
                foreach (var state in _monitoredStates)
                {
                    state.OnStatusChanged += OnStateChanged;
                }

                _enabled = true;
            }
        }

        public void Disable()
        {
            // Only detaches when enabled, so Disable and Dispose may be called any number of
            // times.
            if (_enabled == true)
            {
                foreach (var state in _monitoredStates)
                {
                    state.OnStatusChanged -= OnStateChanged;
                }

                _enabled = false;
            }
        }

        public void Dispose()
        {
            LogUtility.LogDebug(log, "Disposing " + Name);
            Disable();
        }
    }
}
