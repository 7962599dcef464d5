/*
 * Bundles a status result with time, email and session, plus arrays of personal payments, cart
 * packages, and MoneyPlus changes and bonuses.
 */
namespace Terminal.Entities
{
  public class PersonalPaymentPackage
  {
    public PaymentStatus Result { get; set; }

    public string Time { get; set; }

    public string Email { get; set; }

    public ulong Session { get; set; }

    public PersonalPayment[] PersonalPayment { get; set; }

    public ShopingCart[] Packages { get; set; }

    public MoneyPlus[] Changes { get; set; }

    public MoneyPlus[] Bonuses { get; set; }
  }
}
