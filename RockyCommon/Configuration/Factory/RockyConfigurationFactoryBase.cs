/*
 * Holds the five contexts that a configuration builds, for subclasses to fill. Each Give method
 * hands its object over once and clears the field, so a second call returns null.
 */
using ConnectCommon.Capture.Interface;

namespace RockyCommon.Configuration.Factory
{
    /// <summary>
    /// Subclasses are expected to set the protected fields, typically in their constructor.
    /// </summary>
    public class RockyConfigurationFactoryBase : IRockyConfigurationFactory
    {
        protected ICaptureContext _captureContext;
        protected Control.IRockyControlContext _rockyControlContext;
        protected Data.Publish.IRockySequenceContext _rockySequenceContext;
        protected Data.Bridge.IRockyBridge _rockyBridge;
        protected Data.Publish.IRockyPublish _rockyPublish;

        /// <summary>
        /// Hands over ownership: the first call returns the context, and later calls return null.
        /// </summary>
        public ICaptureContext GiveCaptureContext()
        {
            var ret = _captureContext;
            _captureContext = null;
            return ret;
        }

        /// <summary>
        /// Same one-time hand-over as GiveCaptureContext.
        /// </summary>
        public Control.IRockyControlContext GiveControlContext()
        {
            var ret = _rockyControlContext;
            _rockyControlContext = null;
            return ret;
        }

        /// <summary>
        /// Same one-time hand-over as GiveCaptureContext.
        /// </summary>
        public Data.Bridge.IRockyBridge GiveRockyBridge()
        {
            var ret = _rockyBridge;
            _rockyBridge = null;
            return ret;
        }

        public Data.Publish.IRockyPublish GiveRockyPublish()
        {
            var ret = _rockyPublish;
            _rockyPublish = null;
            return ret;
        }

        public Data.Publish.IRockySequenceContext GiveRockySequenceContext()
        {
            var ret = _rockySequenceContext;
            _rockySequenceContext = null;
            return ret;
        }
    }
}
