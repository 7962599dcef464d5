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

		  NfcReader
	 }
}
