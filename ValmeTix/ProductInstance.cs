/*
 * Adds model number and public key strings to the inherited serial number and product id.
 */
namespace ValmeTix
{
    public class ProductInstance : ProductInstanceIdentifier
    {
        public string ModelNumber { get; set; }
        
        public string PublicKey { get; set; }
    }
}
