/*
 * Part record adding product name and installer product strings to the inherited Id.
 */
namespace ValmeTix
{
    public class ProductPart : ProductPartIdentifier
    {
        public string ProductName { get; set; }

        public string InstallerProduct { get; set; }
    }
}
