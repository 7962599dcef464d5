/*
 * Carries three string values, Url, Key and Algo, with no logic.
 */
namespace Terminal.Entities
{
	 public class QrCodeData
	 {
		  public string Url { get; set; }
		  public string Key { get; set; }
		  public string Algo { get; set; }
	 }
}
