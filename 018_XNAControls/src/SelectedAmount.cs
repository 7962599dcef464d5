namespace XNA.Controls
{
	/// <summary>
	/// Показывает, какую сумму МЫ хотим показать в заголовке экрана выбора провайдера
	/// </summary>
	public enum SelectedAmount
	{
		/// <summary>
		/// Unlike the other enums here, this one is int-backed. Total is 0 and is the default.
		/// </summary>
		Total,
		/// <summary>
		/// Numeric value 1. Keep this order if the values are stored as numbers.
		/// </summary>
		Credited
	}
}
