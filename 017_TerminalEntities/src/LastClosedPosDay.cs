/*
 * Wraps a single integer Day value, with no logic.
 */
namespace Terminal.Entities
{
	public class LastClosedPosDay
	{
		public int Day { get; set; }
	}
}
