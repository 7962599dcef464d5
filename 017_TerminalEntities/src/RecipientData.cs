/*
 * Recipient details for one item id: company name and code, bank name and code, checking account.
 */
namespace Terminal.Entities
{
  public class RecipientData
  {
    public long ItemId { get; set; }

    public string CompanyName { get; set; }

    public string RecipientCode { get; set; }

    public string BankName { get; set; }

    public string BankCode { get; set; }

    public string CheckingAccount { get; set; }
  }
}
