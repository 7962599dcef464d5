namespace Terminal.Engine
{
	/// <summary>
	/// Коды полей LocalizationBug, которые Loader шлёт на сервер (те же числа, что у LoadOperatorsCommand)
	/// </summary>
	public enum ClassType : byte { Section = 1, Operator = 2, Service = 3, Item = 4 }

	public enum ErrorType : byte { Name = 1 }

	public enum LangType : byte { UA = 1, RU = 2, EN = 3 }
}
