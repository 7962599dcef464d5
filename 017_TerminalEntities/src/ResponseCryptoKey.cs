/*
 * Pairs a status result with private and public key strings.
 */
namespace Terminal.Entities
{
  public class ResponseCryptoKey
  {
    public PaymentStatus Result { get; set; }

    public string PrivateKey { get; set; }

    public string PublicKey { get; set; }
  }
}
