/*
 * Identifies an instance by two strings, serial number and product id, which ProductInstance
 * inherits.
 */
namespace ValmeTix
{
    public class ProductInstanceIdentifier
    {
        public string SerialNumber { get; set; }

        public string ProductId { get; set; }

    }
}
