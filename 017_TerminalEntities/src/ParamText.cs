/*
 * Text drawn at X, Y with a font name and RGBA color bytes.
 */
namespace Terminal.Entities
{
	public class ParamText
	{
		public string Text { get; set; }
		public int X { get; set; }
		public int Y { get; set; }
		public string Font { get; set; }
		public byte R { get; set; }
		public byte G { get; set; }
		public byte B { get; set; }
		public byte A { get; set; }
	}
}
