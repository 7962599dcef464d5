using System;

namespace Terminal.Entities
{
	 /// <summary>
	 /// Настройки для очистки логов
	 /// </summary>
	 public class LogsCleaning
	 {
		  /// <summary>
		  /// Разрешена ли очистка пользователем (кнопка Очистить)
		  /// </summary>
		  public bool UserCleaning { get; set; }

		  /// <summary>
		  /// Таймаут (в минутах) на сохранение логов в случае выполнения какого либо действия
		  /// </summary>
		  public byte Timeout { get; set; }

		  /// <summary>
		  /// Минимальный период (в днях) между очисткой логов 
		  /// </summary>
		  public byte Period { get; set; }

		  /// <summary>
		  /// The defaults are 20 minutes and 10 days. Both are byte values, so they stay within
		  /// 0..255.
		  /// </summary>
		  public LogsCleaning()
		  {
				Timeout = 20;
				Period = 10;
		  }

		  /// <summary>
		  /// Returns a <see cref="System.String"/> that represents the current <see
		  /// cref="Terminal.Entities.LogsCleaning"/>.
		  /// </summary>
		  /// <returns> A <see cref="System.String"/> that represents the current <see
		  /// cref="Terminal.Entities.LogsCleaning"/>. </returns>
		  public override string ToString()
		  {
				return string.Format( "[LogsCleaning: UserCleaning={0}, Timeout={1}, Period={2}]", UserCleaning, Timeout, Period );
		  }
	 }
}
