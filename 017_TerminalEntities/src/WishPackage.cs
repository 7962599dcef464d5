/*
 * Bundles wishes with a status result and a hash string.
 */
namespace Terminal.Entities
{
  public class WishPackage
  {
    public Wish[] Wishes { get; set; }

    public PaymentStatus Result { get; set; }

    public string Hash { get; set; }
  }
}
