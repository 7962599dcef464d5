using Terminal.Entities;

namespace Terminal.Providers.Processing.Galmevo
{
	/// <summary>
	/// Информация о показе скринсейвера
	/// </summary>
	public class ScreenSaverInfoPackage
	{
		/// <summary>
		/// Результат
		/// </summary>
		public PaymentStatus Result { get; set; }

		/// <summary>
		/// Информация о слайдах
		/// </summary>
		public ScreenSaverSlide[] Screensavers { get; set; }


	}
}
