/*
 * Base class holding only the string Id that Update inherits.
 */
namespace ValmeTix
{
    public class UpdateIdentifier
    {
        public string Id { get; set; }
    }
}
