namespace Terminal.Engine
{
	/// <summary>
	/// On is 0 and Off is 1.
	/// </summary>
	public enum ConnectionStates : int
	{
		On,
		Off,
		// Другие написания «соединение есть», которыми пользуются вызывающие
		Connected = On,
		Success = On,
		Full = On,
		/// <summary>
		/// Идёт удалённое управление терминалом
		/// </summary>
		RemoteControl = 2
	}
}
