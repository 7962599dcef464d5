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
		Eng,
		// Другие написания тех же значений, которыми пользуются вызывающие
		En = Eng,
		RusEng = Ru,
		// Цифры с точкой (ввод сумм)
		NumericWithPoint = 3
	}
}
