/*
 * Pairs one VersionInfo with one Update in a single object.
 */
namespace ValmeTix
{
    public class UpdateConfiguration
    {
        public VersionInfo VersionInfo { get; set; }

        public Update Update { get; set; }
    }
}
