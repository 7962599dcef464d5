/*
 * Carries one nullable integer value for transfer commission.
 */
namespace Terminal.Entities
{
  public class CommissionTransferMoney
  {
    public int? Value { get; set; }
  }
}
