namespace Terminal.Entities
{
    /// <summary>
    /// Status codes shared with the server. Negative values are errors or pending states, and
    /// positive ones are successes. The numbers are part of the protocol, so they must not be
    /// changed.
    /// </summary>
    public enum PaymentStatus
    {
        #region Спец
        /// <summary>
        /// Сеть недостижимая
        /// </summary>
        NetworkUnreachable = -10010,

        /// <summary>
        /// Ошибка при получении данных
        /// </summary>
        ErrorRecieveData = PaymentStatus.NetworkUnreachable - 1,

        /// <summary>
        /// Ошибка при отправке данных
        /// </summary>
        ErrorSendData = PaymentStatus.ErrorRecieveData - 1,

        /// <summary>
        /// Время ожидания истекло
        /// </summary>
        TimeoutException = PaymentStatus.ErrorSendData - 1,
        #endregion

        // Создана и доступна для оплаты транзакция (<PayType>None)
        TransactionCreateGranted = -350,
        // Создана и доступна для оплаты транзакция (<PayType>Bill)
        TransactionHaveMoney = TransactionCreateGranted + 1,
        // Создана транзакция с ненулевой суммой (<PayType>All)
        TransactionReadyToPay = -340,
        // Создана транзакция с нулевой суммой (<PayType>None), и попытка провести платеж
        TransactionWithoutBanknotesTryToPay = TransactionReadyToPay - 1,
        // Транзакция должна быть ограничена
        TransactionLimited = -20,

        #region Ошибки снятия платежа
        /// <summary>
        /// Errors when cancelling a payment, in the range -85 to -82.
        /// </summary>
        CancelPayDataError = -85,
        CancelPayUnavalible = -84,
        CancelPayDateExpired = -83,
        CancelPayTempStatus = -82,
        #endregion

        // Создана отложенная транзакция
        CreatedOptionalTransaction = 40,

        #region Ошибки сервера
        /// <summary>
        /// InternalError (-101) sits next to UnknownCommand (-100). Server errors are not in one
        /// contiguous range.
        /// </summary>
        InternalError = -101,
        UnknownError = -200,
        ServiceTemporaryUnavailable = -99,
        OperatorNotFound = -98,
        WrongSignature = -97,
        CommissionNotFound = -70,
        WrongTemplateCliche = -72,

        DataBaseError = -120,
        #endregion

        #region Запросы Mono

        /// <summary>
        /// Mono push results. Success and failure share the magnitude 121 with opposite signs.
        /// </summary>
        MonoPushCheckAgain = 120,

        MonoPushSuccess = 121,

        /// <summary>
        /// Negative mirror of MonoPushSuccess.
        /// </summary>
        MonoPushFailed = -121,

        WrongFormat = -110,

        AllowPushAuth = -109,

        #endregion

        UnknownCommand = -100,

        #region Auth статусы
        AuthError = -95,
        UserAuthError = -96,
        LowBallance = -94,
        PointAlreadyRegistered = -91,

        MissingArgument = -90,
        /// <summary>
        /// InvalidArgument is -93, out of order with its neighbours. The order in the code does not
        /// follow the numbers.
        /// </summary>
        InvalidArgument = -93,
        AccessDeniedForCashierAuth = -92,
        OperatorTemporaryUnavailable = -40,
        ItemNotFound = -88,
        SessionBlocked = -86,
        SendingAuthCodeError = -87,
        #endregion

        DataAlreadyDelivered = -43,

        #region Платеж отклонен
        TransactionForbidden = -36,
        ContractNotFound = -35,
        ContractDenyPay = -34,
        TransactionNotFound = -29,
        TransactionAlreadyExist = -27,
        AmountIsMismatched = -26,
        BadSumm = -25,
        #endregion

        TransactionCanceled = -19,

        #region Транзакция создана, но оплата невозможна
        TransactionCreate  = -10,
        #endregion

        TransactionWaiting = -9,

        /// <summary>
        /// ActionOk is 10 and TransactionCreate is -10. They differ only in sign, so a sign mistake
        /// swaps them.
        /// </summary>
        ActionOk = 10,

        ExistingDataIsActual = 11,

        OnlyNewItemsAfterSearch = 12,

        OnlyOneChoice = 13,

        TransactionAvailable = 21,

        CadrAvalible = 22,

        TransactionAccepted = 25,

        /// <summary>
        /// Completed transaction. Some other success codes have a failure with the same magnitude.
        /// </summary>
        TransactionComplite = 27,

        AuthGranted = 30,

        #region Ошибки xml-запроса
        ErrorXmlFormat = -201,

        ErrorXmlMissingArgument = -202,

        ErrorXmlWrongArgument = -203,
        #endregion

        // Коллекторы данных не найдены
        DataNotFound = -50,

        WrongEGRPOU = -53,

        /// <summary>
        /// Positive marker, 100, for a status that comes from the basket.
        /// </summary>
        FromBasket = 100,

        // Инкассация не найдена
        EncashmentMissing = -51,

        // Инкассация закрыта
        EncashmentClosed = 50,

        // Запрос не реализован полностью
        RequestNotImplemented = -41,

        MasterPassWalletIsNotLinked = -130,

        MasterPassFailedWallet = -133,

        MasterPassConfirmationCodeIsFailed = -132,

        // Шаблон не привязан
        TemplateIsNotBound = -71,

        // Неизвестный статус транзакции
        UnknownTransactionStatus = -140,

        // Критическая ошибка
        CriticalError = -141,

        // Транзакция была не успешна в связи с техническими неисправностями, корректность исполнения проверяете в Monostream.
        UnsuccessfulTransaction = -142,

        // Неудачная транзакция и инкассация для EMoney
        UnknownStatusEMonye = -339,

        // Нет подтвержденных документов для перевода
        NoConfirmTransferDocuments = -153,

        // Нет подтвержденных непроверенных документов для перевода
        NoConfirmYetTransferDocuments = -150,

        #region Другие имена
        /// <summary>
        /// Other names the callers and the server protocol use for the statuses above. Each keeps
        /// that status's code, so one meaning has one number in the Payments tables and in the protocol.
        /// </summary>
        Ok = ActionOk,
        OkStatus = ActionOk,
        Success = ActionOk,
        Successful = ActionOk,
        Successfull = ActionOk,
        Successfully = ActionOk,
        Done = ActionOk,
        Complete = ActionOk,
        Executed = ActionOk,
        ExecutedSuccessfully = ActionOk,
        OperationIsSuccess = ActionOk,
        PaymentIsSuccess = ActionOk,
        NoErrorComplite = ActionOk,
        StatusApproved = ActionOk,
        PaymentAccepted = ActionOk,
        Welcome = ActionOk,
        ErrorRedirect = ActionOk,
        galmeVoCompleted = ActionOk,
        Paid = ActionOk,
        Delivered = ActionOk,
        Fiscalized = ActionOk,
        Start = requestSend,   // a payment holding notes not yet sent (PaymentLogic.AddMoneyCash): RepairIncass sends it on exit
        NoChanges = ExistingDataIsActual,
        Accepted = TransactionAccepted,
        Waiting = TransactionAccepted,
        Posted = TransactionComplite,
        PaymentInBasket = FromBasket,
        BadSign = WrongSignature,
        BadSignature = WrongSignature,
        InvalidPassword = AuthError,
        InvalidAuth = UserAuthError,
        NotAuthorised = AccessDeniedForCashierAuth,
        WrongParams = InvalidArgument,
        InvalidData = InvalidArgument,
        ItemNotFoundByRecipientInfo = ItemNotFound,
        UnknownProvider = OperatorNotFound,
        Unavailable = ServiceTemporaryUnavailable,
        ServiceUnavailable = ServiceTemporaryUnavailable,
        ServerError = InternalError,
        SystemError = InternalError,
        MessageFormatError = WrongFormat,
        Error = UnknownError,
        Fail = UnknownError,
        Failure = UnknownError,
        Fatal = CriticalError,
        Unknown = UnknownTransactionStatus,
        OperationHasNoStatus = UnknownTransactionStatus,
        ErrorIncassNotFound = EncashmentMissing,
        RecipientNotFound = ContractNotFound,
        DetailRejected = ContractDenyPay,
        DetailNotAllowed = TransactionForbidden,
        AlreadyExist = TransactionAlreadyExist,
        DublicatedOrder = TransactionAlreadyExist,
        Cancel = TransactionCanceled,
        Timeout = TimeoutException,
        NoConnection = NetworkUnreachable,
        #endregion

        #region Ожидание
        /// <summary>
        /// Pending states, negative like the other unfinished ones. Payments and baskets in Wait,
        /// UnprocessedTaxError or UnprocessedTechError are loaded again for deposit (PaymentStorage.Load),
        /// so every state that means "still to be deposited" takes one of these three values:
        /// GalmeVoStarted (a payment to complete later), Processing (a basket to send again) and
        /// PackageReadyToSendToServer (a basket queued for the server) are Wait.
        /// </summary>
        Wait = -1,
        Depositing = Wait,
        GalmeVoStarted = Wait,
        UnprocessedTaxError = -2,
        UnprocessedTechError = -3,
        Redepositing = UnprocessedTechError,
        AcceptingMoney = -4,
        Processing = Wait,
        Paying = -6,
        Fiscalization = -7,
        requestSend = -8,
        RegulHalf = -11,
        regulCompletedRegStarted = -12,
        regulCompletedRegNotAccepted = -13,
        ReadyToPayCash = -14,
        NotStatus = -16,
        Empty = -17,
        NotPayment = -18,
        DataHasNotYetBeenEntered = -21,
        NoConfirmed = -22,
        NoFed = -23,
        IgnoreRequest = -24,
        NotActual = -28,
        NotFullMoney = -31,
        UnacceptedState = -32,
        Remote = -33,
        PackageReadyToSendToServer = Wait,
        PaymentByEMoney = -38,
        #endregion

        #region Ошибки
        /// <summary>
        /// Errors without a code above. They take unused negative numbers from -400 down.
        /// </summary>
        BadBasket = -400,
        BadRequest = -401,
        Cheat = -402,
        ClosedForOperationalReasonsTerminal = -403,
        ConnectionCanceled = -404,
        ConnectionRefused = -405,
        ERR_REMOTE = -406,
        ERR_TRANSPORT = -407,
        ErroneusResponse = -408,
        ErrorCheck = -409,
        ErrorCheckIdentifierChoice = -410,
        ErrorCheckIdentifierMultiCurrency = -411,
        ErrorCheckIdentifierNotFound = -412,
        ErrorCheckIdentifierUnknown = -413,
        ErrorListeningEMoneyServer = -414,
        FailureRequest = -415,
        GatewayTimeout = -416,
        GeneralError = -417,
        InsufficiantPayment = -418,
        LackOfConnetionWithESPB = -419,
        LargeAmount = -420,
        LimitInputOfConfirmCodeInvalid = -421,
        LoadOperatorError = -422,
        LongProviderWork = -423,
        MoneyToEmoneyError = -424,
        NoComplite = -425,
        NoConnectionToService = -426,
        NoDealerResponce = -427,
        NoProviderResponce = -428,
        OperatorError = -429,
        PersonalCabinetServiceIsNotSupported = -430,
        ProcessingFailureSupport = -431,
        ProtocolObsolete = -432,
        RangeOfLoadBalance = -433,
        Rejected = -434,
        RegulNotResponding = -435,
        RepeatedlyPayment = -436,
        RSA_key_NoFound = -437,
        SecondAttempt = -438,
        ServiceError = -439,
        ServiceTimeout = -440,
        SessionInvalid = -441,
        SocketTimeout = -442,
        TechnicalBreaks = -443,
        TokenErrorUpdate = -444,
        UnableLoadData = -445,
        UnknownTicket = -446,
        chequeFormattingError = -447,
        #endregion

        #region Успех
        /// <summary>
        /// Successful or informational results without a code above, in unused positive numbers.
        /// </summary>
        ProviderChanged = 14,
        ProvidersChanged = 15,
        AcceptedForConfirmation = 26,
        PackageIsReceived = 31,
        PackageIsReceivedFromPos = 32,
        PayPackageDuplicateSuccessStatus = 33,
        TransactionCreated = 41,
        Confirmed = 52,
        EnoughMoney = 53,
        EnoughMoneyForEmoneyPayment = 54,
        EMoneyPay = 55,
        PersonalSuccess = 56,
        Payment = 57,
        NoAnswerErroneusResponseButPaymentSuccess = 58,
        SpecialInquiryStatus = 59,
        #endregion
    }
}
