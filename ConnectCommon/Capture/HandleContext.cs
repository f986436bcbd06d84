/*
 * Handle type plus attribute handle; in JSON the handle is read and written through
 * HexStringToUShortConverter.
 */
using Newtonsoft.Json;
using ValviTra.Conversion;


namespace ConnectCommon.Capture
{
    [JsonObject]
    public class HandleContext
    {
        [JsonProperty]
        public string HandleType { get; set; }

        [JsonProperty]
        [JsonConverter(typeof(HexStringToUShortConverter))]
        public ushort Handle { get; set; }

    }
}
