namespace XNA.Themes
{
	/// <summary>
	/// Byte-backed label styles numbered in declaration order from CompanyName=0 up to Text=22, so
	/// there is room for 255 styles. Text is the catch-all for any text without its own style and
	/// stays last. If a theme stores styles by number, inserting a member anywhere but the end
	/// remaps every later style. The member spellings also become the names Newtonsoft.Json emits
	/// when a string enum converter is used.
	/// </summary>
	public enum LabelPurpose : byte
	{
		/// <summary>
		/// Стиль для текста с названием компании - шапка экрана
		/// </summary>
		CompanyName,
		/// <summary>
		/// Стиль для адреса сайта - шапка экрана
		/// </summary>
		CompanyWebUlr,
		/// <summary>
		/// Стиль для текста с Id - шапка экрана
		/// </summary>
		PointId,
		/// <summary>
		/// Стиль для текста с текущим временем - шапка экрана
		/// </summary>
		RealTime,
		/// <summary>
		/// Стиль для текста с окончанием сессии пользователя - шапка экрана
		/// </summary>
		ExpiringTime,
		/// <summary>
		/// Стиль для текста с временем суппорта - секция контактов
		/// </summary>
		SupportWorkingTime,
		/// <summary>
		/// Стиль для текста с номерами суппорта - Секция контактов
		/// </summary>
		SupportPhoneNumbers,
		/// <summary>
		/// Стиль для текста с заголовком диалогового окна
		/// </summary>
		MessageBoxTitle,
		/// <summary>
		/// Стиль для текста диалогового окна
		/// </summary>
		MessageBoxBody,
		/// <summary>
		/// Стиль для текста со временем окончания бездействия пользователя - диалоговое окно banner_recovery
		/// </summary>
		MessageBoxTimeExpiring,
		/// <summary>
		/// Стиль для текста с остальной суммой при платеже
		/// </summary>
		CalcExactlyAmount,
		/// <summary>
		/// Стиль для текста предупредительных сообщений
		/// </summary>
		Warning,
		/// <summary>
		/// Стиль для текста информационных сообщений
		/// </summary>
		Information,
		/// <summary>
		/// Стиль для текста желтой панели с списком платежей
		/// </summary>
		List,
		/// <summary>
		/// Стиль для текста с выбранным провайдером
		/// </summary>
		SelectedProvider,
		/// <summary>
		/// Стиль текста для заголовка страницы или неглавной секции - для большой панели
		/// </summary>
		Title,
		/// <summary>
		/// Стиль текста для заголовка страницы или неглавной секции - для темной панели
		/// </summary>
		TitleDarkPanel,
		/// <summary>
		/// Стиль текста для заголовка страницы или неглавной секции - для светлой панели
		/// </summary>
		TitleLightPanel,
		/// <summary>
		/// Стиль текста для темной панели - шрифт темный
		/// </summary>
		TextDarkPanel,
		/// <summary>
		/// Стиль текста для светлой панели - шрифт темный
		/// </summary>
		TextLightPanel,
		/// <summary>
		/// Стиль текста для бело-зеленой панели - шрифт белый
		/// </summary>
		TextDiiaPanel,
		/// <summary>
		/// Стиль текста для названия услуг Дия бело-зелёной панели - шрифт белый
		/// </summary>
		TextTitleDiiaPanel,
		/// <summary>
		/// Стиль текста подсказки
		/// </summary>
		ToolTip,
		/// <summary>
		/// Другой текст, для которого не создано отдельного стиля - текст темный
		/// </summary>
		Text,
		// Другие написания тех же значений, которыми пользуются вызывающие
		Additional = Information,
		AppLoadingLabel = Information,
		BlackButtonInactive = Text,
		BluePurple = Title,
		CallCenter = SupportPhoneNumbers,
		CapForTable = TitleLightPanel,
		Caption = Title,
		CenterDarkGreen = Title,
		ChargeOrWarning = Warning,
		CommissionSign = Information,
		CounterBig = MessageBoxTimeExpiring,
		CounterTitle = MessageBoxTimeExpiring,
		Dark = TextLightPanel,
		DarkBlue = Title,
		Default = Text,
		DefaultTitle = Title,
		DefaultUsual = Text,
		Details = Information,
		Display = Text,
		Error = Warning,
		Error3Info = Warning,
		ErrorText = Warning,
		Existing = Text,
		FloristicOrnament = Text,
		Footer = Information,
		ForInformation = Information,
		Gold1 = Warning,
		GrayDark = Information,
		Header = Title,
		Help = Information,
		Hint = ToolTip,
		IconSeparator = List,
		ItemPropertyText = Text,
		Label = Text,
		LabelColorAuthLabelTitle = Title,
		LabelColorAuthPhone = Text,
		LabelColorDefault = Text,
		LabelDescription = Information,
		LabelTextboxNormalText = Text,
		LabelTitle = Title,
		LineLikeButton = List,
		Link = CompanyWebUlr,
		Main1 = Title,
		Main2 = Text,
		NoInternetInfo = Warning,
		NormalText = Text,
		NotificationText = MessageBoxBody,
		OfferingItemName = SelectedProvider,
		PanelTextDark = TextDarkPanel,
		PanelTextLight = TextLightPanel,
		PanelTitleDark = TitleDarkPanel,
		PanelTitleLight = TitleLightPanel,
		ParagraphOnAccept = Text,
		Primary3 = Title,
		PrimaryText = Text,
		Red = Warning,
		Residue = CalcExactlyAmount,
		Rules = Text,
		SelectedTitle = SelectedProvider,
		Simple = Text,
		SimpleBG = Text,
		Small = Information,
		TimeDateInfo = RealTime,
		TitleInWidget = TitleLightPanel,
		TitleMain = Title,
		WFormTitle = Title,
		WarningTitle = Warning,
		WidgetTitle = TitleLightPanel,
		Yellow = Warning
	}
}
