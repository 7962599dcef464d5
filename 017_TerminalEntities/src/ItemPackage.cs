/*
 * Pairs an Item with a PaymentStatus result.
 */
namespace Terminal.Entities
{
    public class ItemPackage
    {
        public PaymentStatus Result { get; set; }
        public Item Item { get; set; }
	}
}
