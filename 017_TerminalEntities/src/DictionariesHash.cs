/*
 * Holds nine string hashes, one per named dictionary (providers, fees, recipients and others), as
 * plain properties with no logic of their own.
 */
namespace Terminal.Entities
{
	 public class DictionariesHash
	 {
		  public string ProvidersHash { get; set; }
		  public string WishesHash { get; set; }
		  public string StandardFeeHash { get; set; }
		  public string AuthorizedFeeHash { get; set; }
		  public string EmoneyFeeHash { get; set; }
		  public string ResidueFeeHash { get; set; }
		  public string RecipientsHash { get; set; }
		  public string PaymentPurposeHash { get; set; }
		  public string ItemsTagsHash { get; set; }
	 }
}
