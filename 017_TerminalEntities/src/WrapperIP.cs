/*
 * Holds a single string Body and no other members.
 */
namespace Terminal.Entities
{
	public class WrapperIP
	{
		public string Body { get; set; }
	}
}
