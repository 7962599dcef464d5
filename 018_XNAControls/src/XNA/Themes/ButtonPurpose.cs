namespace XNA.Themes
{
	/// <summary>
	/// Byte-backed, with values taken from the declaration order starting at Popular=0.
	/// Newtonsoft.Json writes enums as their numbers unless a string converter is used. If these
	/// values are stored or exchanged as numbers, reordering or inserting members shifts every
	/// later value. Add new purposes only after FoundDictionaryElement.
	/// </summary>
	public enum ButtonPurpose : byte
	{
		/// <summary>
		/// Кнопка для выбора провайдеров из списка популярных
		/// </summary>
		Popular,

		/// <summary>
		/// Кнопка для выбора секции
		/// </summary>
		Section,

		/// <summary>
		/// Кнопка для вызова дополнительных действий
		/// </summary>
		Additional,

		/// <summary>
		/// Forward, Backward and Menu carry no description; their numbers are 3, 4 and 5.
		/// </summary>
		Forward,

		/// <summary>
		/// Numeric value 4. Sits between Forward and Menu.
		/// </summary>
		Backward,

		/// <summary>
		/// Numeric value 5. SearchProvider follows as 6.
		/// </summary>
		Menu,

		/// <summary>
		/// Выбор параметра для поиска провайдера
		/// </summary>
		SearchProvider,

		/// <summary>
		/// Выбор параметра для поиска платежа
		/// </summary>
		SearchPayment,

		/// <summary>
		/// Выбор точного значения на панели MobileTopUp
		/// </summary>
		ExactlyAmount,

		/// <summary>
		/// Кнопка для отображения экрана PosScreen
		/// </summary>
		PayViaPos,

		/// <summary>
		/// Кнопка для отображения экрана MasterPassScreen
		/// </summary>
		PayViaMasterPass,

		/// <summary>
		/// Кнопка для подтверждения для провидения платежа и проведения различных проверок
		/// </summary>
		ConfirmPay,

		/// <summary>
		/// Кнопка  окна для печати чека
		/// </summary>
		PrintCheque,

		/// <summary>
		/// Кнопка для окна для ввода email адреса
		/// </summary>
		SendEmail,

		/// <summary>
		/// Кнопка с цифрой
		/// </summary>
		NumpadDigit,

		/// <summary>
		/// Кнопка со значком функции
		/// </summary>
		NumpadFunctional,

		/// <summary>
		/// Кнопки для различных диалоговых окон
		/// </summary>
		MessageBox,

		/// <summary>
		/// Кнопка подтверждения для различных диалоговых окон
		/// </summary>
		Confirm,

		/// <summary>
		/// Кнопка отмены для различных диалоговых окон
		/// </summary>
		Cancel,

		/// <summary>
		/// Кнопка для перехода в главное меню
		/// </summary>
		Login,

		/// <summary>
		/// Кнопка с информацией о выводе наличных.
		/// </summary>
		Info,

		/// <summary>
		/// Кнопка для удаления сохраненного платежа.
		/// </summary>
		Delete,

		/// <summary>
		/// Кнопка для открытия и закрытия окна с предзаполненным номером
		/// </summary>
		IsYourPhoneNumber,

		/// <summary>
		/// Кнопка для добавления провайдера в мою корзину
		/// </summary>
		AddToBasket,

		/// <summary>
		/// Кнопка для выбора провайдеров при поиске
		/// </summary>
		FoundDictionaryElement,
		// Другие написания тех же значений, которыми пользуются вызывающие
		AddPayment = AddToBasket,
		Apply = Confirm,
		BackButton = Backward,
		BgRed = Delete,
		Blue = Forward,
		ButtonGreenOpenSansBold22 = ConfirmPay,
		ButtonLeft2 = Backward,
		CallToAction = Forward,
		CancelWithHistory = Cancel,
		Cashier = Login,
		Common = Additional,
		DefaultEdit = Additional,
		EmailSending = SendEmail,
		Exit = Cancel,
		FastChoice = Popular,
		ForNextWindow = Forward,
		FoundItemsButton = FoundDictionaryElement,
		GSButton = Section,
		General = Additional,
		Gradient2Pink = Additional,
		Green = Confirm,
		GreenBig = ConfirmPay,
		Grey = Additional,
		HomeTransparent = Menu,
		Information = Info,
		InformationalMouse = Info,
		LightColor = Additional,
		Main = Menu,
		MetalSmall = NumpadFunctional,
		NotImportant = Additional,
		Ok = Confirm,
		Orange = ExactlyAmount,
		OrderSelected = Popular,
		Primary2 = Forward,
		PrimaryBlue = Forward,
		PrimaryText = Additional,
		Print = PrintCheque,
		Printa = PrintCheque,
		Quaternary = Additional,
		Red = Delete,
		RedBig = Cancel,
		RedDialog = Cancel,
		SearchPanelControl = SearchProvider,
		Second = Additional,
		Secondary = Additional,
		Show = Info,
		Small = NumpadFunctional,
		SmallAccent = NumpadDigit,
		Start = Forward,
		Success = Confirm,
		SuccessGreen = Confirm,
		Support = Info,
		TextButton = Additional,
		Third = Additional,
		ToPay = ConfirmPay,
		Transparent = Additional,
		Yellow = ExactlyAmount
	}
}
