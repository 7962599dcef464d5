/*
 * A path plus private and public key names.
 */
namespace Terminal.Entities
{
	public class KeysSettings
	{
		public string Path { get; set; }
		public string PrivateName { get; set; }
		public string PublicName { get; set; }
	}
}
