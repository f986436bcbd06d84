/*
 * Pairs user settings with device settings, which hold the per-handle configurations that the
 * control context searches by handle type name.
 */
using ConnectCommon.Capture;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RockyCommon.Configuration
{
    [JsonObject]
    public class SyveRioContextConfiguration
    {
        [JsonProperty]
        public SyveRioUserSettings UserSettings { get; set; }

        [JsonProperty]
        public SyveRioDeviceSettings DeviceSettings { get; set; }
    }

    public class SyveRioDeviceSettings
    {
        /// <summary>
        /// Each entry's HandleType is matched against enum names, for example the name returned by
        /// RockyHandleType.MeasurementControlPoint.GetName().
        /// </summary>
        public List<HandleContext> HandleConfigurations { get; set; }
    }
}
