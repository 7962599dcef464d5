/*
 * Pairs a uint Interval with an array of image strings.
 */
namespace Terminal.Entities
{
	 public class LogoAnimation
	 {
		  public uint Interval { get; set; }

		  public string[] Images { get; set; }
	 }
}
