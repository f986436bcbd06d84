/*
 * Adds a payload id string and a release DateTime to the inherited product id and version number.
 */
using System;

namespace ValmeTix
{
    public class VersionInfo : VersionInfoIdentifier
    {        
        public string UpdatePayloadId { get; set; }

        public DateTime ReleaseDate { get; set; }
    }
    
}
