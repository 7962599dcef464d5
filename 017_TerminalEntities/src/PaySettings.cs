/*
 * An integer basket discount and an optional transfer commission.
 */
namespace Terminal.Entities
{
  public class PaySettings
  {
    public int DiscountForBasket { get; set; }

    public int? CommissionTransferMoney { get; set; }
  }
}
