namespace Terminal.Entities
{
	 /// <summary>
	 /// Расширение для Entities.Event, определяет источник создания события. Значения могут быть <see cref= "Logic.classes.db.Event.Types" />, но не наоборот
	 /// </summary>
	 public enum EventCreator
	 {
		  /// <summary> unknown </summary>
		  None = 0,

		  /// <summary> app </summary>
		  Application,

		  /// <summary> validator </summary>
		  Validator,

		  /// <summary> printer </summary>
		  Printer,

		  /// <summary> log_server </summary>
		  LogServer,

		  /// <summary> protocol </summary>
		  CommandProcessor,

		  /// <summary> ui </summary>
		  UI,

		  /// <summary> pos </summary>
		  Pos,

		  /// <summary> Стирка </summary>
		  Washing,

		  /// <summary> modem </summary>
		  Modem,

		  /// <summary> start_terminal_app </summary>
		  StartTerminalApp,

		  /// <summary> protocol </summary>
		  Protocol,

		  /// <summary> monitoring_server </summary>
		  MonitoringServer,

		  /// <summary> billing_server </summary>
		  BillingServer,

		  /// <summary> Стекер </summary>
		  Stacker,

		  /// <summary> Оборудование </summary>
		  Hardware,

		  /// <summary> sms </summary>
		  SMS,

		  /// <summary> scheduler </summary>
		  Scheduler,

		  /// <summary>
		  /// Takes the next value after Scheduler, so inserting above it would shift this code and
		  /// all the ones after it.
		  /// </summary>
		  CoinAcceptor,

		  CoffeeCooker,

		  NfcReader,

		  // Other names callers use for the sources above; each keeps that source's code.
		  Terminal = Application,
		  Client = Application,
		  ClientTerminal = Application,
		  Main = Application,
		  Self = Application,
		  SELF = Application,
		  Этот = Application,
		  Dealer = UI,
		  Dealer2 = UI,
		  POS_Terminal = Pos,
		  CarWashing = Washing,
		  HandlerModem = Modem,
		  ModemWatchDog_Zte = Modem,
		  Monitor = MonitoringServer,
		  Monitoring = MonitoringServer,
		  Processing = BillingServer,
		  HardwareMonitor = Hardware,
		  Reader = NfcReader,

		  /// <summary>
		  /// Sources added after NfcReader, with explicit codes so that nothing above moves.
		  /// </summary>
		  Assistant = 21,
		  BP = 22,
		  Central_Server = 23,
		  ClientMonitoring = 24,
		  Config = 25,
		  ContractCheckNoRespond = 26,
		  ControlPanel = 27,
		  Controller = 28,
		  DeviceAPI = 29,
		  Engine = 30,
		  Hal = 31,
		  INSTANCE_KEY_00 = 32,
		  INSTANCE_TASKS = 33,
		  IPSCashTerminals = 34,
		  Info = 35,
		  LoadProcess = 36,
		  Operator = 37,
		  POINT = 38,
		  Payment = 39,
		  PriveNex = 40,
		  Receipt = 41,
		  Server = 42,
		  Software = 43,
		  System = 44,
		  TerminalDriver = 45,
		  TerminalNtz = 46,
		  User = 47,
		  Watchdog = 48,
	 }
}
