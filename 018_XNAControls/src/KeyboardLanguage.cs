namespace XNA.Controls
{
	/// <summary>
	/// Keyboard language
	/// </summary>
	public enum KeyboardLanguage : byte
	{
		/// <summary>
		/// Backed by a byte, so members take 0, 1, 2 in declaration order; reordering changes
		/// stored values.
		/// </summary>
		Ukr,
		Ru,
		Eng
	}
}
