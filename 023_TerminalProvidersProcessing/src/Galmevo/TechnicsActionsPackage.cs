using Terminal.Entities;
using Terminal.Service.Settings;

namespace Terminal.Providers.Processing.Galmevo
{
	/// <summary>
	/// Технологические действия
	/// </summary>
	[System.Serializable]
	public class TechnicsActionsPackage
	{
		/// <summary>
		/// Комманда
		/// </summary>
		public string Command { get; set; }
		/// <summary>
		/// Имя пользователя
		/// </summary>
		public string Login { get; set; }
		/// <summary>
		/// Пароль
		/// </summary>
		public string Password { get; set; }
		/// <summary>
		/// Ключ клиента
		/// </summary>
		public string ClientKey { get; set; }
		/// <summary>
		/// Guid карты оплаты. Определяется терминалом в момент использования карты при первом запросе (на внутреннюю карту для регулярных платежей) 
		/// или при наборе номера телефона клиента в начале платежа
		/// </summary>
		public uint Guid { get; set; }
		/// <summary>
		/// Результат оплаты
		/// </summary>
		public PaymentStatus Result { get; set; }
		/// <summary>
		/// May be null; the hash code tolerates that.
		/// </summary>
		public TechnicsAction[] TechnicianActions { get; set; }
		/// <summary>
		/// Идентификатор кассира
		/// </summary>
		public long CashierId { get; set; }
		/// <summary>
		/// Текущее время
		/// </summary>
		public string Time { get; set; }

		/// <summary>
		/// Each new package copies the point credentials from the configuration at construction, so
		/// later configuration changes do not affect an existing instance.
		/// </summary>
		public TechnicsActionsPackage()
		{
			Command = "TechnicianAction";
			Login = ApplicationConfig.Instance.Point.Login;
			Password = ApplicationConfig.Instance.Point.Password;
			ClientKey = ApplicationConfig.Instance.Point.ClientKey;
			// Local time, not UTC, formatted to the second, for example 2024-03-05 14:07:09.
			Time = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		}

		/// <summary>
		/// XOR of the cashier id and each action's hash; a null array contributes nothing, and the
		/// same action listed twice cancels out.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = this.CashierId.GetHashCode();
			if (this.TechnicianActions != null)
				foreach (var item in this.TechnicianActions)
					hash ^= item.GetHashCode();
			return hash;
		}
	}
}
