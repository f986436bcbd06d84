/*
 * Base class holding only the string Id that ProductPart inherits.
 */
namespace ValmeTix
{
    public class ProductPartIdentifier
    {
        public string Id { get; set; }
    }
}
