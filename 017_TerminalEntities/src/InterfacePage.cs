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
        /// Game page. The values added after BankAuthorize start at 37.
        /// </summary>
        GamePage = 35,

        /// <summary>
        /// Страница отображения шаблона ePay17 BankAuthorize
        /// </summary>
        BankAuthorize = 36,

        // Other names the callers use for the pages above. Each one opens the same screen, so it
        // takes that page's number: a page must have one value, because it is registered and
        // reported (EventType 601 + page) by its number.
        MainMenu = MainMenuScreen,
        MenuWindow = MainMenuScreen,
        Main = MainMenuScreen,
        Menu = MainMenuScreen,
        MainScreen = MainMenuScreen,
        Start = MainMenuScreen,
        Home = MainMenuScreen,
        HomePage = MainMenuScreen,
        HomeScreen = MainMenuScreen,
        Advertisement = MainMenuScreen,
        Advertising = MainMenuScreen,
        Greetings = MainMenuScreen,
        Wellcome = MainMenuScreen,
        List = MainMenuScreen,
        Operators = MainMenuScreen,
        Services = MainMenuScreen,
        Smile = MainMenuScreen,
        SplashScreen = MainMenuScreen,
        Splash = MainMenuScreen,
        Await = MainMenuScreen,
        NoOperation = MainMenuScreen,
        LockScreen = MainMenuScreen,
        SportLife = MainMenuScreen,
        PaySpecialBill = MainMenuScreen,
        ActionPage = MainMenuScreen,
        PreProc = EnterData,
        PayMoney = EnterData,
        Contacts = EnterData,
        EnterDataForPay = EnterData,
        PaymentMainFields = EnterData,
        FaqPayment = EnterData,
        SelectType2 = EnterData,
        SelectedService = EnterData,
        MobileOperators = EnterData,
        MobilePayment = EnterData,
        SubscriberDataPayment = EnterData,
        PhoneTopUpSelectAmt = EnterData,
        CardRead = EnterData,
        Coupons = EnterData,
        InsertMoney = EnterMoney,
        TakingMoney = EnterMoney,
        FillFunds = EnterMoney,
        EnterMoneyTypeTwo = EnterMoney,
        TerminalZenromexSuccess = EnterMoney,
        PayResult = PrintCheque,
        NotCash = PrintCheque,
        BadPrint = PrintCheque,
        EMail = PrintCheque,
        PrintPaymentStatement = PrintCheque,
        OutOfService = Offline,
        Emoney = Offline,
        NetworkProblem = Offline,
        Message = Offline,
        CheckingUpdating = Offline,
        ReloadTerminal = Offline,
        Screen = Offline,
        ProcessingOrder = Offline,
        CrashLogizPage = Offline,
        TerminalBroken = Offline,
        MerchLoad = Offline,
        SetValueCoinAcceptor = Offline,
        PreScreen = Offline,
        Restart_Pay = Offline,
        ChoicePaymentMethodPersonServices = FinanceBlocked,
        CommunicationOffline = FinanceBlocked,
        BlackOut = FinanceBlocked,
        NoPayment = FinanceBlocked,
        SettingItemPrice = FinanceBlocked,
        ControlMenu = Administrator,
        Encashment = Administrator,
        Service = Administrator,
        SettingsWellcome = Administrator,
        EnterPassword2 = Administrator,
        StartMaintenanceCassette = Administrator,
        LoadingFinis = Administrator,
        MessageIncass = Administrator,
        Repair = Administrator,
        TestPage = Administrator,
        Programming = Administrator,
        ProcessSettings = Administrator,
        RegisterCard = Administrator,
        ChoicePerson = FindOperator,
        Search = FindOperator,
        SearchOrder = FindOperator,
        FindingServices = FindOperator,
        CashCollection = SendIncass,
        WelcomeToEncashment = SendIncass,
        IncasseteValidator = SendIncass,
        IdentificationFunds = SendIncass,
        Loading = AppLoading,
        ServiceMenu = AppLoading,
        Wait = Waiting,
        ProcessingOFun = Waiting,
        PaymentWaiting = Waiting,
        FinishPartOfPayment = Authorization,
        LoadingPay = Waiting,
        WaitingPayment = Waiting,
        Error = ErrorVerify,
        ReportPage = ErrorVerify,
        PaymentTreatyPage = ErrorVerify,
        Failed = ErrorVerify,
        PrintChequeExtended = ExtendedInfo,
        Detail = ExtendedInfo,
        Description = ExtendedInfo,
        Basket_6 = Basket,
        BasketData = Basket,
        BasketManager = SelectResidue,
        AuthNotAllowed = Basket,
        AcceptedPayment = SelectResidue,
        PopUpPayBasket = SelectResidue,
        QuestionPaymentDetailsBasket = Basket,
        MoneyIsReady = SelectResidue,
        CheckInBasket = Basket,
        Edit = Basket,
        AnyDesignOfPaymentScreen = EnterMoneyForBasket,
        BasketInsertMoney = EnterMoneyForBasket,
        CardForWriting = EnterMoneyForExactlyAmount,
        WaitForBillStacking = EnterMoney,
        TemporaryPayment = EnterMoneyForBasket,
        RequestingPayerIdentification = EnterMoneyForBasket,
        Complaints = EnterMoneyForBasket,
        ChoiceAmount = EnterMoneyForExactlyAmount,
        PartialPayment = EnterMoneyForExactlyAmount,
        Calculator = EnterMoneyForExactlyAmount,
        CalcPayment = EnterMoneyForExactlyAmount,
        PaymentMethodChange = EnterMoneyForExactlyAmount,
        NotedPay = EnterMoneyForExactlyAmount,
        CheckResponse = EnterMoneyForExactlyAmount,
        GetNotifyPartOfPaymentFromCash = EnterMoneyForExactlyAmount,
        TerminalZenromexError = EnterMoneyForExactlyAmount,
        FixYourNumberUncalledWarning = EnterMoneyForExactlyAmount,
        EnterMoneySimple = EnterMoneyForExactlyAmount,
        Enter = EnterDataExtended,
        InputPersonalData = EnterDataExtended,
        AlterIdentification = EnterDataExtended,
        GasScreen = EnterDataExtended,
        EnterDataForCash = EnterDataExtended,
        EnterAccountNumber = EnterDataExtended,
        FiscServices = EnterDataExtended,
        PayChoice = EnterDataExtended,
        OrderByDocument = EnterDataExtended,
        Print = PrintLaterCheque,
        Cheque = PrintLaterCheque,
        PaymentAdditionalData = AdditionalData,
        CheckAdditionalInfo = AdditionalData,
        Payment = EnterDetailsUnited,
        InputEInvoiceData = EnterDetailsUnited,
        Monobank = EnterDetailsUnited,
        MonoOfferScreen = EnterDetailsUnited,
        EnterEmailForGetCheque = EnterDetailsUnited,
        PaymentNumericKeyboard = EnterDetailsUnited,
        AskForContact = EnterDetailsUnited,
        Restovers = SelectResidue,
        NoPayService = SelectResidue,
        QuestionnaireAccept = Questionnaire,
        QuestionnaireKeyboardAccept = Questionnaire,
        PayerLogin = Authorization,
        AuntificationMenu = Authorization,
        ConfirmationBySMS = Authorization,
        PayCardMasterPass = MasterPassPay,
        BankCard_Mastercard = MasterPassPay,
        IdleTimeout = ScreenSaver,
        Restart_MCash = ScreenSaver,
        Game = GamePage,
        StartGame = GamePage,
        GameRun = GamePage,
        BankAuthorization = BankAuthorize,
        MBPushNotification = BankAuthorize,
        MonobankAuthorization = BankAuthorize,
        ConfirmationByPaymentCard = BankAuthorize,

        /// <summary>
        /// Pages callers name that none of the screens above shows. They continue from 37 and stay
        /// at or below 95, because 601 + 95 = 696 is the last UI event code before ScreenGeometryError.
        /// </summary>
        MainPage = 37,
        WaitNominal = 38,
        Active = 39,
        WaitPrintCheque = 41,
        SpecialNotification = 43,
        WaitPrintReceipt = 44,
        CorrectionPhone = 45,
        FailPayment = 46,
        WaitEnd = 47,
        Paybox_QiwiWallet = 48,
        Exit = 49,
        Shutdown = 50,
        SelectResidueMenu = 51,
        MoneyBackBill = 52,
        QrPayment = 53,
        MobileRefill = 54,
        ServiceEntrance = 55,   // not Administrator: BillValidatorConfig starts no intake here, and RepairIncass (an Administrator screen) takes notes
    }
}
