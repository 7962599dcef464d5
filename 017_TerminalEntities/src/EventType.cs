namespace Terminal.Entities
{
	 /// <summary>
	 /// Codes are grouped in hundreds by source: 100 common, 200 validator, 260 coin acceptor, 300
	 /// printer, 400 server, 500 command, 600 UI, 700 POS, 720 NFC, 800 washing, 830 coffee, 900
	 /// hardware. They are stored and sent as numbers, so existing values must never change.
	 /// </summary>
	 public enum EventType
	 {
		  // ######### 100 - COMMON EVENTS ##########
		  // ###################################################
		  // Codes below 90 that callers carry in their names.
		  E007ValidatorIncorrectVersion = 7,
		  E008ValidatorNoAnswer = 8,
		  PHASE_09 = 9,
		  ShowError18 = 18,
		  E019ValidatorNotFound = 19,
		  MessageWrongChannel32 = 32,
		  TASKS_54 = 54,

		  HardwareCpu = 90,

		  /// <summary> Терминал присоединился к MQ серверу </summary>
		  ConnectedToMQ = 97,

		  /// <summary> Приостановка отрисовки логотипа </summary>
		  StopedDrawing = 98,

		  /// <summary> ClientMQ resets its ping counter after every event with a code above this one, so almost every event counts as a sign of life. </summary>
		  AddMoney = 99,

		  // ###################################################
		  /// <summary> Получение ОС терминала </summary>
		  OS = 100,

		  /// <summary> Получение версии ПО терминала </summary>
		  SoftwareVersion = 101,

		  /// <summary> Сигнал о активности терминала </summary>
		  Ping = 102,

		  /// <summary> Печать отрисована и все данные отправлены на принтер </summary>
		  PrintSuccess = 103,

		  /// <summary> Терминал присоединился к серверу невидимому для пользователей </summary>
		  Connected = 104,
		  /// <summary>
		  /// 105 is unused.
		  /// </summary>
		  FatalError = 106,

		  /// <summary> Сбросить статус об замятии бумаги </summary>
		  ResetPaper = 107,

		  /// <summary> Сбросить статус о накоплении купюр </summary>
		  ResetBanknoteStat = 108,

		  /// <summary> Приложение было перезапущено </summary>
		  TerminalRestarted = 109,

		  /// <summary> Выклюдили питание терминала корректной командой shutdown </summary>
		  TerminalShutdowned = 110,
		  /// <summary>
		  /// Sits between 110 and 112, so its code is fixed at 111.
		  /// </summary>
		  LogosMissing = 111,

		  /// <summary> Сигнал об написке VGA </summary>
		  VGA = 112,
		  /// <summary>
		  /// 113 and the codes after it run in order up to 121. A new code has to go into an unused
		  /// number.
		  /// </summary>
		  Processes = 113,
		  TasksCount = 114,
		  SendEmail = 115,

		  /// <summary> Синхронизация времени </summary>
		  TimeSync = 116,
		  UserDeclinedUpdate = 117,
		  HdError = 118,
		  ServerNotAllowed = 119,
		  ValidatorGetBanknote = 120,
		  ValidatorReturnBanknote = 121,

		  /// <summary> Начало загрузки картинки </summary>
		  StartImageLoading = 130,

		  /// <summary> Загрузка картинки закончена </summary>
		  FinishImageLoading = 131,

		  /// <summary> Сигнал о прошедшей калибровки тачпанели </summary>
		  TouchScreenInfo = 132,

		  /// <summary> Сигнал об сетевых интерфейсах одно из типов состояний, актуально для eth/wifi </summary>
		  NetworkInterface = 133,
		  /// <summary>
		  /// Common events with no later members follow at 140, 150 and 160.
		  /// </summary>
		  NotCriticalError = 140,
		  CleaningLogs = 150,
		  ImportantInfo = 160,

		  // Other names callers use for the common events above; each keeps that event's code.
		  A_111 = LogosMissing,
		  A_117 = UserDeclinedUpdate,
		  A_130 = StartImageLoading,
		  A_132 = TouchScreenInfo,
		  A_140 = NotCriticalError,
		  A_150 = CleaningLogs,
		  A_160 = ImportantInfo,
		  H_103 = PrintSuccess,
		  PrintReceipt = PrintSuccess,
		  OsName = OS,
		  VersionApp = SoftwareVersion,
		  ConnectedAfterDisconnect = Connected,
		  RefreshPrintStatistics = ResetPaper,
		  RefreshBanknoteStatistics = ResetBanknoteStat,
		  ShutdowunWithCorrectTime = TerminalShutdowned,
		  ResolutionAndFPS = VGA,
		  REQUEST_SENDED = SendEmail,
		  TImeChangedPartialShutdown = TimeSync,
		  NotWriteToHD = HdError,
		  Banknote = ValidatorGetBanknote,
		  BanknoteBuggy = ValidatorReturnBanknote,
		  BillValidatorRejecting = ValidatorReturnBanknote,
		  ACTIVE_INTERFACE = NetworkInterface,
		  Frezze = StopedDrawing,
		  Error = NotCriticalError,
		  UnknownError = NotCriticalError,
		  SystemErrors = NotCriticalError,
		  Info = ImportantInfo,
		  AttentionNotification = ImportantInfo,

		  // New common events, in numbers of this group that were unused. Log and LogTrasactions bound
		  // the log range that ClientMQ sends at once (Log <= code <= LogTrasactions), so nothing else
		  // may take a number between them.
		  Log = 122,
		  LogTrasactions = 123,
		  StartTransaction = 124,
		  MoneyCollection = 125,
		  Debug = 126,
		  ConfigInformationMessage = 127,
		  FilesDownloaded = 128,
		  LoadProcess = 129,
		  NodeStateChanged = 134,

		  // ################################################
		  // ########## 200 - VALIDATOR EVENTS ##############
		  // ################################################

		  /// <summary> Состояние оборудования: Норма </summary>
		  ValidatorNormal = 201,

		  /// <summary> Состояние оборудования: Нет кассеты </summary>
		  ValidatorStackerUnpluged = 202,

		  /// <summary> Состояние оборудование: Замятие купюры </summary>
		  ValidatorJam = 203,

		  /// <summary> Состояние оборудования: Замятие кассеты, состояние одно из последствий ValidatorStackerUnpluged </summary>
		  ValidatorJamStacker = 204,

		  /// <summary> Состояние оборудование: Кассета полная,состояние одно из последствий ValidatorStackerUnpluged </summary>
		  ValidatorFull = 205,

		  /// <summary> Состояние оборудования: Валидатор отключен </summary>
		  ValidatorHeadUnpluged = 206,

		  /// <summary> Состояние оборудования: Валидатор недоступен </summary>
		  ValidatorUnavailable = 207,

		  /// <summary> Состояние оборудования: Нет сигнала на валидаторе </summary>
		  ValidatorNosignal = 208,

		  /// <summary> Состояние оборудования: Кассета не на месте </summary>
		  CasseteOutOfPosition = 209,
		  /// <summary>
		  /// 210..218 run in order from this value. Inserting an entry would renumber
		  /// ValidatorMotorError and everything after it.
		  /// </summary>
		  StackerInPosiion = 210,
		  StackerOutOfPosition = 211,
		  CasseteInPosition = 212,
		  ValidatorMotorError = 213,
		  ValidatorMagnitDetectorError = 214,
		  ValidatorVolumeDetectorError = 215,
		  ValidatorOpticDetectorError = 216,
		  ValidatorInPosition = 217,
		  ValidatorStackerError = 218,

		  /// <summary> Состояние оборудования: Ошибка оборудования </summary>
		  ValidatorHardwareError = 219,

		  /// <summary> Валидатор готов принимать купюры </summary>
		  ValidatorStartReceiveMoney = 222,

		  /// <summary> Валидатор не принимает купюры </summary>
		  ValidatorDoesNotAcceptMoney = 223,

		  // Other names the validator drivers and callers use for the states above; each keeps that state's
		  // code. A driver's connected state must equal ValidatorNormal, because BillValidator.Init treats
		  // only that code as a working device.
		  V_201 = ValidatorNormal,
		  V_203 = ValidatorJam,
		  V_204 = ValidatorJamStacker,
		  V_205 = ValidatorFull,
		  V_207 = ValidatorUnavailable,
		  V_213 = ValidatorMotorError,
		  V_214 = ValidatorMagnitDetectorError,
		  V_216 = ValidatorOpticDetectorError,
		  V_219 = ValidatorHardwareError,
		  V_223 = ValidatorDoesNotAcceptMoney,
		  ValidatorWasNormal = ValidatorNormal,
		  WorkingBillValidator = ValidatorNormal,
		  BillValidatorConnect = ValidatorNormal,
		  Initializing = ValidatorNormal,
		  HW_BRK_VALIDATOR = ValidatorNormal,
		  ValidatorCasseteDetached = ValidatorStackerUnpluged,
		  BillValidatorCassetteRemoved = ValidatorStackerUnpluged,
		  ValidatorBanknoteIsJammed = ValidatorJam,
		  BillValidatorIsJammed = ValidatorJam,
		  Jammed = ValidatorJam,
		  HW_JAMMED_VALIDATOR = ValidatorJam,
		  ValidatorBanknoteIsJammedInCassette = ValidatorJamStacker,
		  ValidatorCasseteFull = ValidatorFull,
		  BillValidatorCassetteIsFull = ValidatorFull,
		  HW_FULL_VALIDATOR = ValidatorFull,
		  CoinNearlyFull = ValidatorFull,
		  ValidatorHeadDetached = ValidatorHeadUnpluged,
		  BillValidatorDispenserOff = ValidatorHeadUnpluged,
		  ValidatorCouldNotBeFound = ValidatorUnavailable,
		  BillValidatorFailed = ValidatorUnavailable,
		  Failure = ValidatorUnavailable,
		  HW_CONNECT_TYPE = ValidatorUnavailable,
		  InitBillValidatorPortError = ValidatorUnavailable,
		  InitBillValidatorPortNotOpen = ValidatorUnavailable,
		  NotConnected = ValidatorUnavailable,
		  BillValidatorStackerOpen = CasseteOutOfPosition,
		  CasseteIsOpen = CasseteOutOfPosition,
		  CoinJammed = CasseteOutOfPosition,
		  MalFunction = ValidatorMotorError,
		  ValidatorMagneticChannelError = ValidatorMagnitDetectorError,
		  ValidatorOpticError = ValidatorOpticDetectorError,
		  ValidatorCasseteError = ValidatorStackerError,
		  BillValidatorError = ValidatorHardwareError,
		  BillValidatorChecksumFailed = ValidatorHardwareError,
		  BillValidatorCommon = ValidatorHardwareError,
		  BillValidatorInitializeError = ValidatorHardwareError,
		  InitBillValidatorUnexpectedAnswer = ValidatorHardwareError,
		  NonRecoverable = ValidatorHardwareError,
		  HW_ERROR_TYPE = ValidatorHardwareError,
		  ValidatorBlocked = ValidatorDoesNotAcceptMoney,

		  // New validator event in an unused number of this group.
		  BanknoteAcceptorState = 220,

		  // ####################################################
		  // ########## 260 - COIN ACCEPTOR EVENTS ##############
		  // ####################################################

		  /// <summary> Купюроприемник был инициализирован </summary>
		  CoinAcceptorInitialized = 260,

		  /// <summary> Монета принята </summary>
		  CoinAccepted,

		  /// <summary> Монета отклонена </summary>
		  CoinRejected,

		  /// <summary> Аппаратная ошибка монетоприемника </summary>
		  CoinAcceptorHardwareError,

		  /// <summary> Монетоприемник генерирует ошибку </summary>
		  CoinAcceptorError,

		  /// <summary> Монетоприемник не запущен </summary>
		  CoinAcceptorNoStart = 265,

		  // Other names for the coin acceptor events above; each keeps that event's code.
		  CoinAcceptorFound = CoinAcceptorInitialized,
		  Coin = CoinAccepted,
		  CoinBuggy = CoinRejected,
		  CoinAcceptorRejecting = CoinRejected,
		  CoinAcceptorBuggy = CoinAcceptorError,
		  CoinAcceptorNotAccept = CoinAcceptorError,
		  CoinAcceptorNotFound = CoinAcceptorNoStart,

		  // QR payment events, with the codes carried in their names (they follow the coin acceptor run).
		  Qr266 = 266,
		  Qr267 = 267,
		  Qr275 = 275,
		  Qr276 = 276,
		  Qr277 = 277,
		  Qr278 = 278,
		  Qr280 = 280,
		  Qr283 = 283,

		  // ####################################################
		  // ########## 300 - PRINTER EVENTS ##############
		  // ####################################################

		  /// <summary> Состояние принтера: Нормально </summary>
		  PrinterSuccess = 301,

		  /// <summary> Состояние принтера: Нет бумаги </summary>
		  PrinterNoPaper,

		  /// <summary> Состояние принтера: Одного из последствий передачи чека на печать </summary>
		  PrinterSeizingPaper,

		  /// <summary> Состояние принтера: Бумага на исходе </summary>
		  PrinterPaperNearEnd,

		  /// <summary> Состояние принтера: Принтер не инициализировался при старте </summary>
		  PrinterInitError,

		  /// <summary> Состояние принтера: Внутренняя ошибка принтера </summary>
		  PrinterUnexpectedError,

		  /// <summary> Состояние принтера: Во время печати произошла ошибка связи </summary>
		  PrintError,

		  /// <summary> Состояние принтера: Ошибка резчика </summary>
		  PrinterErrorCutter,

		  /// <summary> Состояние принтера: Отсутствует печатающая головка </summary>
		  PrinterErrorPrintingHeads,

		  /// <summary> Состояние принтера: Крышка отсека с бумагой не закрыта </summary>
		  PrinterOpenedCover,

		  /// <summary> Состояние принтера: Занят печатью </summary>
		  IsBusy,
		  /// <summary>
		  /// Implicitly 312, following IsBusy = 311 in the 301 run.
		  /// </summary>
		  PrinterPaperJamed,

		  // Other names for the printer events above; each keeps that event's code.
		  Pr_302 = PrinterNoPaper,
		  Pr_304 = PrinterPaperNearEnd,
		  Pr_306 = PrinterUnexpectedError,
		  Printer_ReadyToPrint = PrinterSuccess,
		  Printer_NoPaper = PrinterNoPaper,
		  PrinterStatusOutOfPaper = PrinterNoPaper,
		  Printer_NoSerial = PrinterInitError,
		  PrinterStatusUnknown = PrinterUnexpectedError,
		  EMPLOYEE_PRINTING_CANCELLED = PrintError,

		  // New printer events, after PrinterPaperJamed = 312.
		  Printer_ChequeToEmail = 313,
		  SetIncorectSettings = 314,

		  // ####################################################
		  // ########## 400 - SERVER COMMAND EVENTS ##############
		  // ####################################################

		  /// <summary> Рез. проверки контрактного типа </summary>
		  ResultCheckContract = 400,

		  /// <summary> Рез. проверки счетного типа </summary>
		  ResultCheckAccount,

		  /// <summary> Оставление реквизитов </summary>
		  LeaveAccount,

		  /// <summary> Добавление платежа в выбранные </summary>
		  AddingPayment,

		  /// <summary> Удаление платежа из выбранных </summary>
		  RemovingPayments,

		  /// <summary> Провал проверки контрактного типа </summary>
		  CheckContractFailure,

		  /// <summary> Проведен пустой платеж </summary>
		  EmptyPayments = 410,

		  // Other name for a server event above.
		  FailedCheckContract = CheckContractFailure,

		  // New payment events, in unused numbers of this group.
		  AskForReverseCheque = 406,
		  ClosePersonalPayment = 407,
		  DeletePersonalPayment = 408,
		  PersonalCabinet_ConnectedPayment = 409,
		  PersonalCabinet_PaymentsList = 411,
		  MaxAmountCheckContract = 412,
		  RegulMaxWaitLimitCheck = 413,
		  PayerFirstInit = 414,
		  PaymentProcessingError = 415,

		  //####################################################
		  // ########## 500 - TERMINAL COMMAND EVENTS ##############
		  // ####################################################
		  CommandNew = 501,
		  /// <summary>
		  /// Implicit codes 502..509 follow CommandNew = 501, then LowerBalance through
		  /// AdvertisingUpdateStatus take 510..513. Adding a member inside this run shifts every
		  /// code after it.
		  /// </summary>
		  CommandInWork,
		  CommandComplete,
		  CommandNonCriticErrorRetry,
		  CommandCriticError,
		  CommandNotSupported,
		  CommandUnknownError,
		  CommandCanceledByTime,
		  Answer,

		  /// <summary> Сигнал об потребности в инкасации валидатора (забрать купюры) </summary>
		  LowerBalance,

		  /// <summary> comm.rollback </summary>
		  Rollback,

		  /// <summary> comm.update_status </summary>
		  UpdateStatus,

		  /// <summary> comm.update_status </summary>
		  AdvertisingUpdateStatus,

		  // Other names for the command events above; each keeps that event's code.
		  SendAnswerCommand = TerminalCommandAnswerReceived3509,
		  UpdateAdvState = AdvertisingUpdateStatus,

		  // New command event after the run that ends at 513.
		  UpdateAdvStateError = 514,

		  //####################################################
		  // ########## 600 - USER INTERFACE COMMAND EVENTS ##############
		  // ####################################################

		  /// <summary> Состояние интерфейса: Контрактный платеж </summary>
		  InterfaceMain = 601,

		  /// <summary> Состояние интерфейса: Вбивание номера </summary>
		  InterfaceInputNumber,

		  /// <summary> Состояние интерфейса: Принятие денег </summary>
		  InterfaceInputCash,

		  /// <summary> Состояние интерфейса: Печатание квитанции </summary>
		  InterfacePrint,

		  /// <summary> Состояние интерфейса: Экран заблокирован </summary>
		  InterfaceBlocked,

		  /// <summary> Состояние интерфейса: Экран финансовой блокировки </summary>
		  InterfaceFinanceBlocked,

		  /// <summary> Состояние интерфейса: Экран администратора </summary>
		  InterfaceAdmin,

		  /// <summary> Состояние интерфейса: Информация </summary>
		  InterfaceInformation,

		  /// <summary> Состояние интерфейса: Поиск поставщиков </summary>
		  InterfaceSearch,

		  /// <summary> Состояние интерфейса: Отправка инкасации </summary>
		  InterfaceSendIncass,

		  /// <summary> Состояние интерфейса: Загрузка приложения Touchmart </summary>
		  InterfaceAppLoading,

		  /// <summary> Состояние интерфейса: Ожидание действий от сервера </summary>
		  InterfaceWaiting,

		  /// <summary> Состояние интерфейса: Экран проверки правильности введенных данных </summary>
		  InterfaceErrorVerify,

		  /// <summary> Состояние интерфейса: Экран расширенная информация по платежу </summary>
		  InterfaceExtendedInfo = 615,

		  /// <summary> Состояние интерфейса: Экран платежей в корзине </summary>
		  InterfaceBasket = 618,

		  /// <summary> Состояние интерфейса: Экран приема платежей в корзину </summary>
		  InterfaceEnterMoneyForBasket,

		  /// <summary> Состояние интерфейса: Экран приема без сдачи </summary>
		  InterfaceEnterMoneyForExactlyAmount = 623,

		  /// <summary> Состояние интерфейса: Состояние интерфейса: Экран системного меню (терм. программы) </summary>
		  InterfaceMenuSistema,

		  /// <summary> Состояние интерфейса: Экран ввода состояния стоянки автомобиля </summary>
		  InterfaceEnterDataParking,

		  /// <summary> Состояние интерфейса: Экран дополнительных ввод параметров </summary>
		  InterfaceEnterExtended,

		  /// <summary> Состояние интерфейса: Экран отложенной печати </summary>
		  InterfacePrintLaterCheque,

		  /// <summary> Состояние интерфейса: Добавление данных о плательщике для сбора статистики по банкнотам </summary>
		  InterfaceAdditionalData,

		  /// <summary> Состояние интерфейса: Заполнение данных охватывающих все провайдеры провайдеры </summary>
		  InterfaceEnterDetailsUnited,

		  /// <summary> Состояние интерфейса: Вывести сдачу для заблокированного терминала </summary>
		  InterfaceMcResidue,

		  /// <summary> Состояние интерфейса: Ankets </summary>
		  InterfaceQuestionnaire = 631,

		  /// <summary> Состояние интерфейса: Authorization </summary>
		  InterfaceAuthorization = 632,

		  /// <summary> Состояние интерфейса: Платеж через MasterPass </summary>
		  InterfaceMasterPassPay,

		  /// <summary> Состояние интерфейса: Не удалось провести платеж </summary>
		  InterfaceOperationFailure,

		  /// <summary> Состояние интерфейса: Экран сохранения от выгорания </summary>
		  ScreenSaver,
		  /// <summary>
		  /// 697..699 run in order, so TouchScreenError is 699. One more entry would collide with
		  /// PosNotUsed = 700.
		  /// </summary>
		  ScreenGeometryError = 697,
		  ScreenDirectionError,

		  /// <summary> Состояние интерфейса: Сбой Тачскрина </summary>
		  TouchScreenError,

		  // Other name for TouchScreenError (699).
		  TouchError = TouchScreenError,

		  //####################################################
		  // ########## 700 - POS EVENTS ##############
		  // ####################################################

		  /// <summary> Состояние POS-терминала: Не используется </summary>
		  PosNotUsed = 700,

		  /// <summary> Состояние POS-терминала: Инициализирован </summary>
		  PosInitialized,

		  /// <summary> Состояние POS-терминала: Не инициализирован </summary>
		  PosNotInitialized,

		  /// <summary> Состояние POS-терминала: Нет доступа к удалённому хосту </summary>
		  PosNotConnectToHost,
		  /// <summary>
		  /// 704 and 705 are unused. 706 and 707 follow.
		  /// </summary>
		  PosPaymentTimeoutException = 706,
		  PosPaymentHardwareError,

		  /// <summary> Сигнал об открытии смены </summary>
		  PosOpenSession = 710,

		  /// <summary> Сигнал о закрытии смены </summary>
		  PosCloseSession,

		  /// <summary> Сигнал о транзакционной квитанции POSa </summary>
		  PosTransReceipt,

		  // Other names for the POS events above; each keeps that event's code.
		  P_701 = PosInitialized,
		  P_702 = PosNotInitialized,
		  P_703 = PosNotConnectToHost,
		  P_712 = PosTransReceipt,

		  // New POS events, in unused numbers of this group (704 and 705 stay unused).
		  StartPosPayment = 708,
		  StopPosPayment = 709,
		  PosPaymentError = 713,
		  PosPaymentFailed = 714,
		  NoChequeData = 715,

		  //####################################################
		  // ########## 720 - NfcReader ##############
		  // ####################################################
		  NfcReaderConnected = 720,
		  /// <summary>
		  /// 721..723 are implicit and 724 is unused.
		  /// </summary>
		  NfcReaderDisconnected,
		  NfcCardDetected,
		  NfcEmulatorDetected,
		  NfcReaderUnableToOpen = 725,

		  // Other names for the NFC reader events above; each keeps that event's code.
		  NFCInitBeingPerformed = NfcReaderConnected,
		  NFCInitNotBeingPerformed = NfcReaderUnableToOpen,
		  EmvScanCardOk = NfcCardDetected,

		  //####################################################
		  // ########## 800 - WASHING MACHINE EVENTS ##############
		  // ####################################################

		  /// <summary> Состояние Washinga: инициализирован </summary>
		  WashingInitialized = 801,

		  /// <summary> Состояние Washinga: не инициализирован </summary>
		  WashingNotInitialized,

		  /// <summary> Состояние Washinga: генерирует ошибку </summary>
		  WashingUnexpectedError,

		  // Other names for the washing events above; each keeps that event's code. CarWashing reports
		  // its device with the Coffee_found/Coffee_Not_connected/Coffee_fatal_error names.
		  C_801 = WashingInitialized,
		  C_802 = WashingNotInitialized,
		  Coffee_found = WashingInitialized,
		  Coffee_Not_connected = WashingNotInitialized,
		  Coffee_fatal_error = WashingUnexpectedError,

		  // ##################### 830 - Coffee Cooker #####################
		  CoffeeCookerInitialized = 830,
		  /// <summary>
		  /// These run from 831 to 840 in order.
		  /// </summary>
		  CoffeeCookerDoesNotResponce,
		  CoffeeCookerCupsError,
		  CoffeeCookerBucketError,
		  CoffeeCookerMissingWater,
		  CoffeeCookerOtherError,
		  CoffeeCookerAlarm,
		  CoffeeCookerTemperatureError,
		  CoffeeCookerInfo,
		  CoffeeCookerBusy,

		  // Other names for the coffee cooker events above; each keeps that event's code. CoffeeCooker adds
		  // (answer - 0x43) to Coffee_Status_CUPS_ERROR, so the error names follow 832..837 in the device order.
		  // A cooker that answers "loading" is found as the old variant and reported as busy.
		  Coff_830 = CoffeeCookerInitialized,
		  Coff_831 = CoffeeCookerDoesNotResponce,
		  Coff_832 = CoffeeCookerCupsError,
		  Coff_833 = CoffeeCookerBucketError,
		  Coff_834 = CoffeeCookerMissingWater,
		  Coff_835 = CoffeeCookerOtherError,
		  Coff_836 = CoffeeCookerAlarm,
		  Coff_837 = CoffeeCookerTemperatureError,
		  Coff_838 = CoffeeCookerInfo,
		  Coff_839 = CoffeeCookerBusy,
		  Coffee_Status_Ready = CoffeeCookerInitialized,
		  CoffeeCookerDetected = CoffeeCookerInitialized,
		  CoffeeDetectedSuccessfully = CoffeeCookerInitialized,
		  CoffeeOk = CoffeeCookerInitialized,
		  StatusOk = CoffeeCookerInitialized,
		  CoffeeNotDetected = CoffeeCookerDoesNotResponce,
		  Coffee_Status_CUPS_ERROR = CoffeeCookerCupsError,
		  CoffeeStatus_ErrCups = CoffeeCookerCupsError,
		  CoffeeStatus_FullCap = CoffeeCookerBucketError,
		  CoffeeStatus_NoWater = CoffeeCookerMissingWater,
		  Coffee_Status_OTHER_ERROR = CoffeeCookerOtherError,
		  CoffeeStatus_Alarm = CoffeeCookerAlarm,
		  CoffeeStatus_TempErr = CoffeeCookerTemperatureError,
		  Coffee_Status_Lodading = CoffeeCookerBusy,
		  CoffeeCookerDetectedOld = CoffeeCookerBusy,
		  CoffeeIsBusy = CoffeeCookerBusy,
		  CoffeeMachineIsBusy = CoffeeCookerBusy,

		  // ####################################################
		  // ########## 900 - HARDWARE EVENTS ##############
		  // ####################################################

		  /// <summary> Аппаратное состояние модема </summary>
		  HardwareModemState = 901,

		  /// <summary> Сигнал об активации срабатывания вачдога, подробности в types </summary>
		  WatchdogActivation,

		  // Other names for the hardware events above; each keeps that event's code.
		  InformationAboutModem = HardwareModemState,
		  ACT_WATCHDOG = WatchdogActivation,

		  // New hardware and network events after WatchdogActivation = 902.
		  BPSSDIsNotSupportTrim = 903,
		  CON_SUCCESS = 904,
		  ERROR_CONNECTION = 905,
		  INTERNET_PROBLEM = 906,
		  NETWORK_PROBLEM = INTERNET_PROBLEM,

		  /// <summary> Ответ на "getEvent":["product/state"]) действие ответа </summary>
		  DoorIsOpen = 1405,

		  /// <summary> Ответ на "getEvent":["product/state"]) действие ответа </summary>
		  TerminalIsShaken,

		  /// <summary> Список оборудования </summary>
		  HardwareList = 1501,

		  /// <summary> Ресурсы монитора </summary>
		  HardwareResource,

		  // Other names for the hardware list and resources; each keeps that event's code.
		  S_1501 = HardwareList,
		  Hardware = HardwareList,
		  Resource = HardwareResource,
		  ComputerBriefGeneralResources = HardwareResource,

		  // Codes carried in the names. 600 is free: the UI events start at 601.
		  HardwareParametrs600 = 600,
		  Bug1001 = 1001,
		  Bug = Bug1001,
		  ReportBugIsCreated = Bug1001,
		  CommandReceive2002 = 2002,
		  ValidateCheck2003 = 2003,
		  ValidateBanknote2004 = 2004,
		  PayQrExpired2008 = 2008,
		  IncassInceptionFailed2011 = 2011,
		  IncassShouldStart2012 = 2012,
		  FailCheckContract2056 = 2056,
		  ModemState2501 = 2501,
		  PrinterIsNotPrinting2505 = 2505,
		  CardreaderKomplektIsOut2601 = 2601,
		  CardreaderWasteboxIsFull2602 = 2602,
		  SoftwareTerminalChanged3102 = 3102,
		  SoftwareAgentChanged3103 = 3103,
		  SoftwareApplicationChanged3109 = 3109,
		  HardwareChanged3501 = 3501,
		  HardwareReportSent3502 = 3502,
		  TerminalCommandAnswerReceived3509 = 3509,
		  DEPOSITING_7015 = 7015
	 }
}
