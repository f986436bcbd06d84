/*
 * Names a version by two strings, product id and version number, which VersionInfo inherits.
 */
namespace ValmeTix
{
    public class VersionInfoIdentifier
    {
        public string ProductId { get; set; }

        public string VersionNumber { get; set; }
    }
    
}
