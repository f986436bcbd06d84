/*
 * Exposes the context's stateful flags as read-only IStateInfo properties, grouped by phase:
 * overall setup, device discovery, device setup, capture setup, cleanup, setup outcome, and the
 * bridge, publish and sequence-context sub-setups.
 */
using ValviTra.Stateful.Interface;

namespace RockyCommon
{

    /// <summary>
    /// Provides current and ready stateful information for the Rocky Context.
    /// </summary>
    public interface IRockyContextInfoStates
    {

        /*
            * Current/Ready
            */

        IStateInfo NeverSetUp { get; }
        IStateInfo SettingUp { get; }

        IStateInfo NeverFoundDevice { get; }
        IStateInfo SearchingForDevice { get; }
        IStateInfo DeviceFound { get; }

        IStateInfo NeverSetUpDevice { get; }
        IStateInfo SettingUpDevice { get; }
        IStateInfo DeviceReady { get; }

        IStateInfo NeverSetUpCapture { get; }
        IStateInfo SettingUpCapture { get; }
        IStateInfo CaptureSetUp { get; }

        IStateInfo NeverCleanedUp { get; }
        IStateInfo CleaningUp { get; }
        IStateInfo CleanedUp { get; }

        /// <summary>
        /// These four record how a setup ended, not a phase in progress.
        /// </summary>
        IStateInfo SetupCancelled { get; }
        IStateInfo SetupIsFaulted { get; }
        IStateInfo SetupTimedOut { get; }
        IStateInfo SetupCompleted { get; }

        /// <summary>
        /// The bridge, publish and sequence-context groups have only an in-progress state and a
        /// done state, with no Never state.
        /// </summary>
        IStateInfo SettingUpRockyBridge { get; }
        IStateInfo RockyBridgeSetUp { get; }

        IStateInfo SettingUpPublish { get; }
        IStateInfo PublishSetUp { get; }

        IStateInfo SettingUpSequenceContext { get; }
        IStateInfo SequenceContextSetUp { get; }

    }

}
