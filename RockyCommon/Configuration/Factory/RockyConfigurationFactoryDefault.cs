/*
 * Fills every context of the base factory from one loaded configuration. The control context and
 * the bridge both share the single capture context, and the publisher writes XML into the user's
 * data folder.
 */
using RockyCommon.Capture.Impl;
using ConnectCommon.Capture.Interface;
using RockyCommon.Control;
using RockyCommon.Data.Bridge;
using RockyCommon.Data.Publish;

namespace RockyCommon.Configuration.Factory
{
    public class RockyConfigurationFactoryDefault : RockyConfigurationFactoryBase
    {
        public RockyConfigurationFactoryDefault(
            SyveRioContextConfiguration configuration)
        {
            // The capture context is created first because the control context uses its
            // characteristic repo and the bridge uses the context itself.
            _captureContext = new CaptureContextDefault(configuration.UserSettings.CaptureMode);
            _rockyControlContext = new RockyControlContextDefault(
                _captureContext.CharacteristicRepo,
                configuration);
            _rockySequenceContext = new RockySequenceContextDefault();
            _rockyBridge = new RockyBridgeDefault(
                _captureContext,
                configuration);
            // Output goes under UserSettings.DataFolder, with "Rocky" passed as the second
            // argument.
            _rockyPublish = new RockyPublishXML(
                configuration.UserSettings.DataFolder,
                "Rocky");
        }
    }
}
