namespace XNA.Themes
{
	/// <summary>
	/// Byte-backed theme identifier. It has a single member, so every theme resolves to Standard.
	/// </summary>
	public enum ThemeName : byte
	{
		/// <summary>
		/// Value 0, which is also the default for any ThemeName field.
		/// </summary>
		Standard,
		// Светлая тема (тёмный логотип)
		White = 1,
		Modern = White
	}
}
