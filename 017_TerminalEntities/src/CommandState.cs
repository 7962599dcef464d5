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
		Success = 100,

		// Names the callers use: another spelling gets the value of that member, a new meaning a new number.
		Unknown = None,
		Processing = Processed,
		Working = Processed,
		Running = Processed,
		NeedTryAgayn = ErrorAndTryAgain,
		Error = ErrorAndFinish,
		Failed = ErrorAndFinish,
		Faulted = ErrorAndFinish,
		Remove = ErrorAndFinish,
		Abort = TimeoutError,
		DoneButNotEverything = PartialSuccess,
		SuccessfullWithErrors = PartialSuccess,
		Complete = Success,
		Complite = Success,
		Done = Success,
		DoneSuccessful = Success,
		Executed = Success,
		Finished = Success,
		Performed = Success,
		Successfull = Success,
	}
}
