namespace XNA.Controls
{
	/// <summary>
	/// Byte-backed shapes numbered 0 to 4 in declaration order. Top is 0 and is therefore the
	/// default for an unassigned field. Insert new shapes at the end so the existing numbers stay
	/// the same.
	/// </summary>
	public enum PanelType : byte
	{
		/// <summary>
		/// Панель с закругленными верхними  углами - для использования в верхней части экрана пользователя
		/// </summary>
		Top,

		/// <summary>
		/// Панель с закругленными нижними углами - для использования в нижней части экрана пользователя
		/// </summary>
		Bottom,

		/// <summary>
		/// Панель со всеми закругленными краями. Без теней - используется в банере
		/// </summary>
		FullRounded,

		/// <summary>
		/// Панель с квадратными краями
		/// </summary>
		Rectangle,

		/// <summary>
		/// Панель используется для отображения списка оплаты
		/// </summary>
		ForPaymentList,
		// Другие написания тех же значений, которыми пользуются вызывающие
		Alert = FullRounded,
		AlfaColor = FullRounded,
		BackColor = FullRounded,
		BackgroundCorner15 = FullRounded,
		Base = FullRounded,
		Bordered = FullRounded,
		Dialog = FullRounded,
		Flat = Rectangle,
		Fon = Rectangle,
		Full = FullRounded,
		Left = FullRounded,
		Margin = FullRounded,
		New = FullRounded,
		NoSimple = FullRounded,
		On = FullRounded,
		Panel3 = FullRounded,
		Panel313R15 = FullRounded,
		PanelTexture = FullRounded,
		Right = FullRounded,
		Rounded = FullRounded,
		RoundedRect15 = FullRounded,
		RoundedRect313 = FullRounded,
		RoundedRect80Radius15 = FullRounded,
		RoundedRectangle = FullRounded,
		SemitransparentRounded = FullRounded,
		Shadow = FullRounded,
		Simple = FullRounded,
		Solid = FullRounded,
		SolidRounded = FullRounded,
		Standard = FullRounded,
		TopRounded10 = Top,
		Transparent = FullRounded,
		Two = FullRounded,
		Window = FullRounded,
		WithBackgroundColor = FullRounded,
		ZoomableRadius = FullRounded
	}
}
