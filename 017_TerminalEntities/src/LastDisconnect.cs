/*
 * Holds a single long Time value set by callers.
 */
namespace Terminal.Entities
{
	public class LastDisconnect
	{
		public long Time { get; set; }
	}
}
