namespace Terminal.Entities
{
	public class DiiaLink
	{
		/// <summary>
		/// The same status enum that payments use.
		/// </summary>
		public PaymentStatus Result { get; set; }

		/// <summary>
		/// Also appears in DiiaStatus and Identification.
		/// </summary>
		public ulong DiiaId { get; set; }

		/// <summary> Ссылка </summary>
		public string Deeplink { get; set; }

		/// <summary> Описание ссылки </summary>
		public string Description { get; set; }

		/// <summary> Таймаут </summary>
		public int SessionLifetime {get; set;}
	}
}
