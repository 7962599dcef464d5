namespace Terminal.Entities
{
    /// <summary>
    /// Страницы интерфейса
    /// </summary>
    public enum InterfacePage : ushort
    {
        /// <summary>
        /// Первый, основной экран с категориями меню
        /// </summary>
        MainMenuScreen = 0,
        /// <summary>
        /// Экран ввода данных для ентернет-провайдеров
        /// </summary>
        EnterData = 1,
        /// <summary>
        /// Экран ввода денег
        /// </summary>
        EnterMoney = 2,
        /// <summary>
        /// Экран печати чека
        /// </summary>
        PrintCheque = 3,
        /// <summary>
        /// Экран попылки в работу
        /// </summary>
        Offline = 4,

        /// <summary>
        /// Shown when financial operations are blocked. The values skip 7, 13 and others, so a new
        /// page must not reuse a number another part of the program may already store or compare.
        /// </summary>
        FinanceBlocked = 5,
        /// <summary>
        /// Страница администрирования
        /// </summary>
        Administrator = 6,
        /// <summary>
        /// Поиск по операторам
        /// </summary>
        FindOperator = 8,
        /// <summary>
        /// Отправка инкасации
        /// </summary>
        SendIncass = 9,
        /// <summary>
        /// Загрузка и обновление меню
        /// </summary>
        AppLoading = 10,

        /// <summary>
        /// Waiting screen. What it waits for is described by WaitingType.
        /// </summary>
        Waiting = 11,
        /// <summary>
        /// Ошибка выбора оператора
        /// </summary>
        ErrorVerify = 12,
        /// <summary>
        /// Экран дополнительной информации о услуге
        /// </summary>
        ExtendedInfo = 14,
        /// <summary>
        /// Корзина
        /// </summary>
        Basket = 17,
        /// <summary>
        /// Экран ввода денег при изменении вводной суммы
        /// </summary>
        EnterMoneyForBasket = 18,
        /// <summary>
        /// Экран ввода денег для фиксированной суммы
        /// </summary>
        EnterMoneyForExactlyAmount = 22,
        /// <summary>
        /// Сисметное меню
        /// </summary>
        MenuSistema = 23,

        /// <summary>
        /// Группа операторов
        /// </summary>
        EnterDataExtended = 25,

        /// <summary>
        /// Page for printing a cheque later, kept apart from PrintCheque (3).
        /// </summary>
        PrintLaterCheque = 26,

        /// <summary>
        /// Страница с полями для ввода данных в зависимости от шаблона
        /// </summary>
        AdditionalData = 27,

        /// <summary>
        /// Страница детализации данных отдельного платежа в составленном платеже
        /// </summary>
        EnterDetailsUnited = 28,

        /// <summary>
        /// Страница выбора сдачи
        /// </summary>
        SelectResidue = 29,

        /// <summary>
        /// Страница с Questionnaire
        /// </summary>
        Questionnaire = 30,

        /// <summary>
        /// Authorization page. Its number follows Questionnaire (30) and must stay fixed because
        /// pages are identified by their ushort value.
        /// </summary>
        Authorization = 31,

        /// <summary>
        /// Страница отображения MasterPassPay
        /// </summary>
        MasterPassPay = 32,

        /// <summary>
        /// Страница с ошибкой MasterPassPay
        /// </summary>
        ErrorAuthMasterPass = 33,

        /// <summary>
        /// Screen saver page. Its value is not related to Offline (4).
        /// </summary>
        ScreenSaver = 34,

        /// <summary>
        /// Game page. The next free value after BankAuthorize is 37.
        /// </summary>
        GamePage = 35,

        /// <summary>
        /// Страница отображения шаблона ePay17 BankAuthorize
        /// </summary>
        BankAuthorize = 36,
    }
}
