namespace Terminal.Entities
{
	 /// <summary>
	 /// Настройки монетоприемника
	 /// </summary>
	 public class CoinSettings
	 {
		  /// <summary> Использовать монетоприемник </summary>
		  public bool UseCoinAcceptor { get; set; }

		  /// <summary> Компьютерный Port </summary>
		  public string Port { get; set; }

		  /// <summary> Используемый монетоприемником протокол </summary>
		  public string Protocol { get; set; }

		  /// <summary> Серийник </summary>
		  public string Serial { get; set; }

		  /// <summary> Имя монетоприемника </summary>
		  public string CodeProduct { get; set; }

		  /// <summary> Версия программы монетоприемника </summary>
		  public string SoftwareVersion { get; set; }

		  /// <summary> Скорость порта </summary>
		  public int BaudRate { get; set; }

		  /// <summary> Конструктор </summary>
		  public CoinSettings()
		  {
				// CodeProduct and SoftwareVersion remain null, and BaudRate stays 0 until it is
				// set.
				Protocol = Serial = Port = string.Empty;
		  }

		  /// <summary> Для отладки </summary>
		  /// <returns> Конфигурация монетоприемника </returns>
		  public override string ToString()
		  {
				// The label reads "MonetoSettings", not the class name, so log searches should use
				// that text.
				return string.Format( "[MonetoSettings: UseCoinAcceptor={0}, Port={1}, Protocol={2}, Serial={3}, CodeProduct={4}, SoftwareVersion={5}, BaudRate={6}]", UseCoinAcceptor.ToString(), Port, Protocol, Serial, CodeProduct, SoftwareVersion, BaudRate.ToString() );
		  }
	 }
}
