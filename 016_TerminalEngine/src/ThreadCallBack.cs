/*
 * Codes naming which hardware or settings operation a ThreadCallBack reports, with its results
 * passed as a variable list of objects.
 */
namespace Terminal.Engine
{
	public enum TypeLoading : int
	{
		Modem = 1,
		BalanceModem,
		Error,
		ValidatorSet,
		Validator,
		StartReceiveBills,
		StopReceiveBills,
		Printer,
		PrinterSet,
		Print,
		Other,
		InitValidator,
		InitPrinter,
		SaveNetworkSet,
		SavePointSet,
		SaveValidatorSet,
		SavePrinterSet,
		SaveAll,
		StartUp,
		Config,
		CoinStart,
		CoinStop,
		// Имена, под которыми конфигуратор (022) и киоск (009) читают ответы Equipment
		Settings,
		Balance,
		Validate,
		AttributeBill,
		BillBox,
		Inits,
		/// <summary>
		/// These aliases share values with the coin codes, so CoinAcceptor and CoinOpen equal
		/// CoinStart.
		/// </summary>
		CoinAcceptor = CoinStart,
		CoinOpen = CoinStart,
		CoinClose = CoinStop
	}

	public delegate void ThreadCallBack(TypeLoading typeLoading, params object[] value);
}
