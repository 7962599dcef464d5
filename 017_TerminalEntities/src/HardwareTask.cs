namespace Terminal.Entities
{
	/// <summary>
	/// CheckId is a string, while DiiaStatus keeps cheque ids as uint.
	/// </summary>
	public class HardwareTask
	{
		/// <summary>
		/// Payment ID
		/// </summary>
		public int ItemId { get; set; }

		/// <summary>
		/// Cheque ID
		/// </summary>
		public string CheckId { get; set; }

		/// <summary>
		/// Коммандный массив
		/// </summary>
		public string[] Commands { get; set; }
	}
}
