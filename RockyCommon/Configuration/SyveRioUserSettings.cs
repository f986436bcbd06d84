/*
 * User preferences serialized to JSON: data folders, file naming, capture mode, result display and
 * device name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ValviTra.Event;
using ValviTra.Utility;

namespace RockyCommon.Configuration
{
    [JsonObject]
    public class SyveRioUserSettings
    {
        // Serialized properties
        [JsonProperty]
        public string DataFolder { get; set; }

        [JsonProperty]
        public string DataFolder_FullData { get; set; }

        [JsonProperty]
        public bool UseStaticFileName { get; set; }

        [JsonProperty]
        public string FileName { get; set; }

        /// <summary>
        /// Written as the enum member name, for example "FULL", rather than as a number.
        /// </summary>
        [JsonProperty, JsonConverter(typeof(StringEnumConverter))]
        public CaptureMode CaptureMode { get; set; }

        [JsonProperty]
        public bool ShowResults { get; set; }

        [JsonProperty]
        public string DeviceName { get; set; }
    }
}
