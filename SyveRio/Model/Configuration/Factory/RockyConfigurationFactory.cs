/*
 * Builds the factory's capture, control, sequence, bridge and publish contexts from one
 * configuration object. The capture context is created first because the control context takes its
 * characteristic repository and the bridge takes the context itself. Publishing goes to two
 * folders: records to DataFolder and full copies to DataFolder_FullData.
 */
using RockyCommon.Capture;
using RockyCommon.Capture.Impl;
using RockyCommon.Configuration;
using RockyCommon.Configuration.Factory;
using RockyCommon.Control;
using RockyCommon.Data.Publish;
using System.Configuration;
using SyveRio.Model.Data.Publish;
using RockyCommon.Data.Bridge;

namespace SyveRio.Model.Configuration.Factory
{
    public class RockyConfigurationFactory : RockyConfigurationFactoryBase
    {
        public RockyConfigurationFactory(SyveRioContextConfiguration configuration)
        {
            _captureContext = new CaptureContextDefault(configuration.UserSettings.CaptureMode);
            _rockyControlContext = new RockyControlContextDefault(_captureContext.CharacteristicRepo, configuration);
            _rockySequenceContext = new RockySequenceContextDefault();
            _rockyBridge = new RockyBridgeDefault(_captureContext, configuration);
            _rockyPublish = new Data.Publish.Publish(configuration.UserSettings.DataFolder, configuration.UserSettings.DataFolder_FullData, "TonoVera");

            // With a static name the timestamp is switched off and the configured name used; these
            // setters on Publish forward both values to its inner record writer.
            if (configuration.UserSettings.UseStaticFileName)
            {
                _rockyPublish.AppendTimestampToFilename = false;
                _rockyPublish.FileName = configuration.UserSettings.FileName;
            }
        }
    }
}
