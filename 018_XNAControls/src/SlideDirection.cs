namespace XNA.Controls
{
	/// <summary>
	/// Enum holds the display transition directions between the pages.
	/// </summary>
	public enum SlideDirection : byte
	{
		/// <summary>
		/// Byte-backed values Left=0, Right=1, Down=2, Up=3. Left is the default transition.
		/// </summary>
		Left,
		Right,
		Down,
		Up
	}
}
