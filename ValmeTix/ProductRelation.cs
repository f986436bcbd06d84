/*
 * Links two string keys, First and Second, under one relation type.
 */
namespace ValmeTix
{
    public enum ProductRelationType
    {
        /// <summary>
        /// HasPart is the only member, so it is also the enum's default value.
        /// </summary>
        HasPart
    }

    public class ProductRelation
    {
        public string First { get; set; }
        
        public string Second { get; set; }

        public ProductRelationType RelationType { get; set; }
    }
}
