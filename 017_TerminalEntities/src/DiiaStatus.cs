namespace Terminal.Entities
{
	public class DiiaStatus
	{
		/// <summary> Результат выполнения запроса </summary>
		public PaymentStatus Result { get; set; }

		/// <summary> ID идентификации </summary>
		public ulong DiiaId {get; set;}

		/// <summary> Описание статуса </summary>
		public string Description {get; set;}

		/// <summary> Платежи для оплаты (ID и суммы) </summary>
		public PaymentProperties[] Cheques { get; set; }

		/// <summary> Дополнительные данные счета </summary>
		public AdditionalAccount[] AdditionalAccounts { get; set; }

		/// <summary>
		/// ChequeId is a uint here, while PaymentsBundle works with ulong and string cheque ids.
		/// Each cheque carries its own min, max and daily max.
		/// </summary>
		public class PaymentProperties
		{
			public uint ChequeId { get; set; }
			public decimal MinPayAmount { get; set; }
			public decimal MaxPayAmount { get; set; }
			public decimal DayMaxPayAmount { get; set; }
		}
	}
}
