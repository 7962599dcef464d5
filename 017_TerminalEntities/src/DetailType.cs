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

		Sportlife = 7,

		// Names the callers use: another spelling gets the value of that member, a new meaning a new number.
		Phone = Mobile,
		PhoneNumber = Mobile,
		Int = Mobile,
		Card = BankingCard,
		CardNumber = BankingCard,
		Number = 8,
		Ident = 9,
		InternalCard = 10,
		IMEI = 11,
		MasterPass = 12,
		Ticket = 13,
		Regex = 14,
		Secret = 15,
		Entering_if_change_is_not_sufficient = 16,
		Payment = 17,
	}
}
