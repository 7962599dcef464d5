namespace XNA.Themes
{
	/// <summary>
	/// Byte-backed panel purposes with values Fee=0 to SelectedService=4. Fee is the value of an
	/// unassigned field.
	/// </summary>
	public enum PanelPurpose : byte
	{
		/// <summary>
		/// Панель с суммой квитанции
		/// </summary>
		Fee,
		/// <summary>
		/// Панель с информацией о сдаче
		/// </summary>
		Change,
		/// <summary>
		/// Панель с суммой, который вводит пользователь
		/// </summary>
		Amount,
		/// <summary>
		/// Панель информативного окна
		/// </summary>
		Info,
		/// <summary>
		/// Панель отображения провайдера устройства
		/// </summary>
		SelectedService
	}
}
