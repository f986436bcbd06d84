/*
 * Holds update-check settings: the update endpoint, the currently installed versions, and version
 * comparators keyed by string.
 */
using Newtonsoft.Json;
using ValmeTix;
using System;
using System.Collections.Generic;
using UpdateCommon.Interface;

namespace UpdateCommon
{
    public class UpdateContextConfiguration
    {
        [JsonProperty]
        public String UpdateEndpoint { get; set; }
        public List<VersionInfo> CurrentVersions { get; set; }
        public Dictionary<String, IVersionInfoComparator> ComparatorMappings { get; set; }
    }
}
