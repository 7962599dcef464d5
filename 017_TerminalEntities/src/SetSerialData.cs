/*
 * Holds one property, PortsCount, kept as a string, not a number.
 */
namespace Terminal.Entities
{
	public class SetSerialData
	{
		public string PortsCount { get; set; }
	}
}
