/*
 * Base class holding only the string Id that Product inherits.
 */
namespace ValmeTix
{
    public class ProductIdentifier
    {
        public string Id { get; set; }
    }
}
