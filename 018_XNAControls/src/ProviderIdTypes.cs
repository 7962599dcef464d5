namespace XNA.Controls
{
	/// <summary>
	/// Типы позиции (коды сервера в Item.Types), которые смотрит список оплат.
	/// </summary>
	public enum ProviderIdTypes : short
	{
		/// <summary>
		/// Строка без реквизитов: показывается только имя поставщика.
		/// </summary>
		StripName = 26
	}
}
