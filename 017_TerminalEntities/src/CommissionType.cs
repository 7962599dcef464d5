namespace Terminal.Entities
{
	/// <summary>
	/// Numbered from 1, so 0 matches no commission type.
	/// </summary>
	public enum CommissionType
	{
		/// <summary>
		/// Расчет комиссии для неавторизированного пользователя
		/// </summary>
		Standard = 1,

		/// <summary>
		/// Расчет комиссии для авторизированного пользователя
		/// </summary>
		Authorized = 2,

		/// <summary>
		/// Расчет комиссии для электронных денег
		/// </summary>
		Emoney = 3,

		/// <summary>
		/// Расчет комиссии для внесения остатка на заблокированном терминале
		/// </summary>
		Residue = 4,

		// Names the callers use: another spelling gets the value of that member, a new meaning a new number.
		Standart = Standard,
		StandardFee = Standard,
		Personal = Authorized,
		PersonalCommission = Authorized,
		PesonalFee = Authorized,
		EmoneyFee = Emoney,
		ResidueFee = Residue,
		CashReceipt = Residue,
		WholeSumm = 6,
	}
}
