using System;
using Newtonsoft.Json;

namespace Terminal.Entities
{
	/// <summary>
	/// Starts at 1, so a default value of 0 matches no named type.
	/// </summary>
	public enum AdditionalAcountType : byte
	{
		Counter = 1,

		Bonus,

		FullName,

		// Names the callers use: another spelling gets the value of that member, a new meaning a new number.
		Finance = Bonus,
	}

	/// <summary> Класс с описанием дополнительных аккаунтов </summary>
	public class AdditionalAccountSend
	{
		/// <summary> Доп. реквизиты для оплаты </summary>
		public string[] Accounts { get; set; }

		/// <summary> Определяет как использовать реквизиты Accounts </summary>
		public AdditionalAcountType Type { get; set; }

		/// <summary> Настройка для отправки на сервер </summary>
		public int Id { get; set; }

		/// <summary> Для локальной работы (сбора) </summary>
		[JsonIgnore]
		public int ID { get; set; }

		/// <summary> Настрока для локальной работы (приема) </summary>
		[JsonIgnore]
		public uint[] Cheques { get; set; }
	}
}
