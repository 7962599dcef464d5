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
		  HardwareCpu = 90,

		  /// <summary> Терминал присоединился к MQ серверу </summary>
		  ConnectedToMQ = 97,

		  /// <summary> Приостановка отрисовки логотипа </summary>
		  StopedDrawing = 98,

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

		  //####################################################
		  // ########## 800 - WASHING MACHINE EVENTS ##############
		  // ####################################################

		  /// <summary> Состояние Washinga: инициализирован </summary>
		  WashingInitialized = 801,

		  /// <summary> Состояние Washinga: не инициализирован </summary>
		  WashingNotInitialized,

		  /// <summary> Состояние Washinga: генерирует ошибку </summary>
		  WashingUnexpectedError,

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

		  // ####################################################
		  // ########## 900 - HARDWARE EVENTS ##############
		  // ####################################################

		  /// <summary> Аппаратное состояние модема </summary>
		  HardwareModemState = 901,

		  /// <summary> Сигнал об активации срабатывания вачдога, подробности в types </summary>
		  WatchdogActivation,

		  /// <summary> Ответ на "getEvent":["product/state"]) действие ответа </summary>
		  DoorIsOpen = 1405,

		  /// <summary> Ответ на "getEvent":["product/state"]) действие ответа </summary>
		  TerminalIsShaken,

		  /// <summary> Список оборудования </summary>
		  HardwareList = 1501,

		  /// <summary> Ресурсы монитора </summary>
		  HardwareResource
	 }
}
