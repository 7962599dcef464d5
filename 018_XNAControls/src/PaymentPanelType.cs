namespace XNA.Controls
{
	/// <summary>
	/// Тип панели платежа
	/// </summary>
	public enum PaymentPanelType : byte
	{
		/// <summary>
		/// Платеж отображается один
		/// </summary>
		Alone,
		/// <summary>
		/// Этот платеж не первый и не последний
		/// </summary>
		Middle,
		/// <summary>
		/// Last of the sequence. Alone is 0, so an unset value means a single payment.
		/// </summary>
		End,
		// Другие написания тех же значений, которыми пользуются вызывающие
		Usual = Alone,
		Bundle = Middle,
		LastBundle = End
	}
}
