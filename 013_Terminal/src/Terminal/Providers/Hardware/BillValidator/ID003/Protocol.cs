namespace Terminal.Providers.Hardware.BillValidator.ID003
{
	/// <summary>
	/// Набор ответов по протоколу ID 003
	/// </summary>
	public class Protocol
	{
		/// <summary>
		/// Команда сброса устройства
		/// </summary>
		public const int Reset = 0x40;
		
		/// <summary>
		/// Статут купюроприемника после включения
		/// </summary>
		public const int PowerUpWithBillInAcceptor = 0x41;
		
		/// <summary>
		/// Статут купюроприемника после включения
		/// </summary>
		public const int PowerUpWithBillInStacker = 0x42;

		/// <summary>
		/// Запрос состояния
		/// </summary>
		public const int StatusRequest = 0x11;

		/// <summary>
		/// Команда проверки на идентификацию
		/// </summary>
		public const int Identification = 0x88;
		
		/// <summary>
		/// Команда на включение определенных номиналов
		/// </summary>
		public const int EnableDenomination = 0xC0;
		
		/// <summary>
		/// Команда на установку защиты номиналов
		/// </summary>
		public const int SecurityDenomination = 0xC1;
		
		/// <summary>
		/// Команда на выключение приема тех или иных валют
		/// </summary>
		public const int SetInhibit = 0xC3;

		/// <summary>
		/// Команда на установку параметров
		/// </summary>
		public const int SetOptions = 0xC5;

		/// <summary>
		/// Номинал 10
		/// </summary>
		public const int Nominal10 = 0x63;
		
		/// <summary>
		/// Номинал 50
		/// </summary>
		public const int Nominal50 = 0x64;
		
		/// <summary>
		/// Номинал 100
		/// </summary>
		public const int Nominal100 = 0x65;
		
		/// <summary>
		/// Номинал 500
		/// </summary>
		public const int Nominal500 = 0x66;
		
		/// <summary>
		/// Номинал 1000
		/// </summary>
		public const int Nominal1000 = 0x67;
		
		/// <summary>
		/// Номинал 5000
		/// </summary>
		public const int Nominal5000 = 0x68;
		
		/// <summary>
		/// Купюра вставлена в режиме удержания
		/// </summary>
		public const int Escrow = 0x13;

		/// <summary>
		/// Купюра укладывается
		/// </summary>
		public const int Stacking = 0x14;

		/// <summary>
		/// Купюра отклоняется
		/// </summary>
		public const int Rejecting = 0x17;

		/// <summary>
		/// Купюра возвращается
		/// </summary>
		public const int Returning = 0x18;

		/// <summary>
		/// Купюра принята
		/// </summary>
		public const int BillValid = 0x15;

		/// <summary>
		/// Купюра уложена - завершение
		/// </summary>
		public const int BillAccepted = 0x16;

		/// <summary>
		/// Купюроприемник принимает купюру
		/// </summary>
		public const int Accepting = 0x12;

		/// <summary>
		/// Выключен прием купюр
		/// </summary>
		public const int BillReceiveDisabled = 0x1A;

		/// <summary>
		/// Кассета переполнена
		/// </summary>
		public const int StackerFull = 0x43;

		/// <summary>
		/// Кассета съета
		/// </summary>
		public const int StackerRemove = 0x44;

		/// <summary>
		/// Замятие купюры
		/// </summary>
		public const int BillJam = 0x45;

		/// <summary>
		/// Пауза
		/// </summary>
		public const int Pause = 0x47;

		/// <summary>
		/// Мошенничество
		/// </summary>
		public const int Cheated = 0x48;

		/// <summary>
		/// Отказ
		/// </summary>
		public const int Failure = 0x49;

		/// <summary>
		/// Замятие купюры в кассете
		/// </summary>
		public const int BillJabInStacker = 0x46;

		/// <summary>
		/// Команда удачна
		/// </summary>
		public const int CommandSuccess = 0x50;

		/// <summary>
		/// Команда отклонена
		/// </summary>
		public const int CommandDeny = 0x4B;

		/// <summary>
		/// Отсутствует связь
		/// </summary>
		public const int CommunicationError = 0x4A;

		/// <summary>
		/// Команда инициализации
		/// </summary>
		public const int InitializeState = 0x1B;

		/// <summary>
		/// Ведется захват в режиме удержания (25)
		/// </summary>
		public const int BillAcceptanceHold = 0x19;

		/// <summary>
		/// Не скармливается
		/// </summary>
		public const int ConveyerError = 0x75;

		/// <summary>
		/// Ошибка идентификации
		/// </summary>
		public const int IdentifyError = 0x76;

		/// <summary>
		/// Ошибка оптического сигнала.
		/// </summary>
		public const int OpticalError = 0x78;

		/// <summary>
		/// Ошибка проверки оптического шаблона
		/// </summary>
		public const int OpticalTemplateVerifyError = 0x77;

		/// <summary>
		/// Ошибка магнитной проверки
		/// </summary>
		public const int MagneticTestError = 0x72;

		/// <summary>
		/// Добавлены несколько купюр
		/// </summary>
		public const int SeveralBillInput = 0x74;

		/// <summary>
		/// Добавлены другие купюры
		/// </summary>
		public const int OtherBillPresent = 0x73;

		/// <summary>
		/// Ошибка ввода
		/// </summary>
		public const int InputInvalid = 0x71;

		/// <summary>
		/// Ошибка длины купюры
		/// </summary>
		public const int BillLengthError = 0x7D;

		/// <summary>
		/// Ошибка проверки оптического шаблона
		/// </summary>
		public const int OpticalTemplateVerifyError2 = 0x7E;

		/// <summary>
		/// Таймаут проверки купюры
		/// </summary>
		public const int BillVerifyTimeout = 0x79;

		/// <summary>
		/// Ошибка операции
		/// </summary>
		public const int OperationError = 0x7B;

		/// <summary>
		/// Неисправности привода упаковщика (162)
		/// </summary>
		public const int DrivePackerError = 0xA2;

		/// <summary>
		/// Неисправности привода скорости (165)
		/// </summary>
		public const int DriveSpeedError = 0xA5;

		/// <summary>
		/// Неисправности привода (166)
		/// </summary>
		public const int DriveStretchError = 0xA6;
		
		/// <summary>
		/// Неисправности внешней памяти (177)
		/// </summary>
		public const int ExternalMemoryError = 0xB1;

		/// <summary>
		/// Неисправности загрузки памяти (176)
		/// </summary>
		public const int DownloadMemoryError = 0xB0;

		/// <summary>
		/// Головка сброса удалена (175)
		/// </summary>
		public const int HeadRemoved = 0xAF;

		/// <summary>
		/// Неисправности памяти (178)
		/// </summary>
		public const int MemoryFailure = 0xB2;

		/// <summary>
		/// Ошибка записи во второстепенную память
		/// </summary>
		public const int ExternalMemoryWriteError = 0xB3;

		/// <summary>
		/// Кассета не готова (171)
		/// </summary>
		public const int StackerNotReady = 0xAB;
	}
}
