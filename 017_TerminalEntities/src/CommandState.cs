namespace Terminal.Entities
{
	/// <summary>
	/// The numbers are spaced out (5, 10, 50, 90, 100), so the values are not consecutive. Values
	/// stored or sent as numbers must keep these exact codes.
	/// </summary>
	public enum CommandState
	{
		None = 0,

		/// <summary>
		/// Принята
		/// </summary>
		Accepted,

		/// <summary>
		/// В Обработке
		/// </summary>
		Processed,

		/// <summary>
		/// Не поддерживается
		/// </summary>
		NotSupported,

		/// <summary>
		/// Ошибка повторить
		/// </summary>
		ErrorAndTryAgain = 5,

		/// <summary>
		/// Ошибка не повторять
		/// </summary>
		ErrorAndFinish = 10,

		/// <summary>
		/// Ошибка таймаута
		/// </summary>
		TimeoutError = 50,
		/// <summary>
		/// Sits between the error codes and Success = 100.
		/// </summary>
		PartialSuccess = 90,

		/// <summary>
		/// Успешно
		/// </summary>
		Success = 100
	}
}
