/*
 * Product record adding name and number strings to the inherited Id.
 */
namespace ValmeTix
{
    public class Product : ProductIdentifier
    {
        public string ProductName { get; set; }
        
        public string ProductNumber { get; set; }
    }
}
