using System.Drawing;

namespace Terminal.Entities
{
	 /// <summary>
	 /// Описывает отправляемые квитанции
	 /// </summary>
	 public class Cheque
	 {
		  /// <summary>
		  /// Текст квитанции для отправки на сервер, оплату и печать
		  /// </summary>
		  public string Text { get; set; }

		  /// <summary>
		  /// Изображение квитанции
		  /// </summary>
		  public Bitmap Image { get; set; }
	 }
}
