/*
 * Base class of the update steps: a subclass implements ApplyUpdate and assigns Progress as it
 * goes. Each assignment stores the value and raises OnProgressUpdated synchronously on the
 * assigning thread, even when the value has not changed. Load is a plain settable property that
 * this class never reads.
 */
using System.Threading;
using System.Threading.Tasks;
using ValviTra.Event;
using UpdateCommon.Interface;

namespace UpdateCommon.Impl
{
    /// <summary>
    /// Base of the update steps: setting Progress tells the OnProgressUpdated listeners.
    /// </summary>
    public abstract class ApplyUpdateBase : IApplyUpdate
    {
        private float _progress;

        public event UpdateContextDelegates.UpdateProgressDelegate OnProgressUpdated;

        public float Progress
        {
            get => _progress;
            // Only subclasses can move the progress; other code can read it and subscribe to it.
            protected set
            {
                _progress = value;
                OnProgressUpdated?.Invoke(this, new EventArgsWrapper<float>(value));
            }
        }

        public float Load { get; set; }

        public abstract Task<AccessResult> ApplyUpdate(CancellationToken token);
    }
}
