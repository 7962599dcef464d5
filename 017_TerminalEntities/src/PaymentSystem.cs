/*
 * Identifies a payment system by id and name, with localized headers.
 */
namespace Terminal.Entities
{
  public class PaymentSystem
  {
    public uint Id { get; set; }

    public string Name { get; set; }

    public Localization[] Headers { get; set; }
  }
}
