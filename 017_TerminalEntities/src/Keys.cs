/*
 * A result status paired with a public and a private key string.
 */
namespace Terminal.Entities
{
	public class Keys
	{
        public PaymentStatus Result { get; set; }
        public string PublicKey { get; set; }
		public string PrivateKey { get; set; }
	}
}
