/*
 * Carries a single integer commission value, ComValue, for a basket.
 */
namespace Terminal.Entities
{
  public class CommissionDiscountInBasket
  {
    public int ComValue { get; set; }
  }
}
