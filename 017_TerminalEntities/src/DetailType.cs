namespace Terminal.Entities
{
	/// <summary>
	/// Stored as a byte. The codes skip numbers, so they must not be renumbered.
	/// </summary>
	public enum DetailType : byte
	{
		None = 0,

		Mobile = 1,

		/// <summary> Банковские карты </summary>
		BankingCard = 2,

		ForSearch = 5,

		Sportlife = 7
	}
}
