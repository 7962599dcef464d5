using Terminal.Entities;

namespace Terminal.Providers.Processing.Galmevo
{
	/// <summary>
	/// Unlike the technician package, this carries no credentials, and Time is not filled in
	/// automatically.
	/// </summary>
	public class SupportMessagePackage
	{
		/// <summary>
		/// Результат оплаты
		/// </summary>
		public PaymentStatus Result { get; set; }

		/// <summary>
		/// Сообщения клиента
		/// </summary>
		public SupportMessage[] Messages { get; set; }

		/// <summary>
		/// Текущее время
		/// </summary>
		public string Time { get; set; }
	}
}
