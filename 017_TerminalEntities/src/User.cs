/*
 * Cashier record with name, login, password, time and two status results.
 */
namespace Terminal.Entities
{
  public class User
  {
    public long CashierId { get; set; }

    public PaymentStatus Result { get; set; }

    public string FullName { get; set; }

    public string Login { get; set; }

    public string Password { get; set; }

    public PaymentStatus ResultAuth { get; set; }

    public string Time { get; set; }

    /// <summary>
    /// The hash uses only CashierId, so users with equal ids hash alike whatever their other fields
    /// hold.
    /// </summary>
    public override int GetHashCode()
    {
      return this.CashierId.GetHashCode();
    }
  }
}
