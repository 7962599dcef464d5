using System;

namespace Terminal.Entities
{
	 public class NfcReaderSettings
	 {
		  /// <summary>
		  /// Включить nfc считыватель
		  /// </summary>
		  public bool UseNfcReader { get; set; }

		  /// <summary>
		  /// Имя nfc-считывателя
		  /// </summary>
		  public string Name { get; set; }


		  /// <summary>
		  /// Returns a <see cref="System.String"/> that represents the current <see
		  /// cref="Terminal.Entities.NfcReaderSettings"/>.
		  /// </summary>
		  /// <returns> A <see cref="System.String"/> that represents the current <see
		  /// cref="Terminal.Entities.NfcReaderSettings"/>. </returns>
		  public override string ToString()
		  {
				// Used for logging the settings.
				return string.Format( "[NfcReaderSettings: UseNfcReader={0}, Name={1}]", UseNfcReader, Name );
		  }
	 }
}
