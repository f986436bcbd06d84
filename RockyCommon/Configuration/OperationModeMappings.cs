/*
 * Json-serialized sets of legacy handle types named Final, OD and OS. An extension method gives
 * the enum member name of a legacy handle type.
 */
using ConnectCommon;
using ConnectCommon.BLE;
using ConnectCommon.BLE.Interface;
using ConnectCommon.Capture;
using ConnectCommon.Capture.Interface;
using log4net;
using Newtonsoft.Json;
using ValviTra.Event;
using ValviTra.Utility;
using RockyCommon.Capture;
using System;
using System.Collections.Generic;

namespace RockyCommon.Configuration
{
    public class OperationModeMappings
    {
        [JsonProperty]
        public HashSet<RockyHandleTypeLegacy> Final { get; set; }

        [JsonProperty]
        public HashSet<RockyHandleTypeLegacy> OD { get; set; }

        [JsonProperty]
        public HashSet<RockyHandleTypeLegacy> OS { get; set; }
    }

    public static class RockyHandleTypeLegacyMethods
    {
        /// <summary>
        /// Returns null for a value that is not a defined member of the enum.
        /// </summary>
        public static string GetName(this RockyHandleTypeLegacy rockyHandleType)
        {
            return Enum.GetName(typeof(RockyHandleTypeLegacy), rockyHandleType);
        }
    }
}
