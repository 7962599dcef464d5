namespace Terminal.Entities
{
	 /// <summary>
	 /// Описывает группу (компанию)
	 /// </summary>
	 public class PaymentsGroup
	 {
		  /// <summary>
		  /// Заголовок группы (компании)
		  /// </summary>
		  public string Name { get; set; }

		  /// <summary>
		  /// Для объединения слипа
		  /// </summary>
		  public string NameBasket { get; set; }

		  /// <summary>
		  /// Для объединения слипа
		  /// </summary>
		  public string Account { get; set; }

		  /// <summary>
		  /// Описание группы (компании)
		  /// </summary>
		  public string Description { get; set; }

		  /// <summary>
		  /// Входящие в группу идентификаторы чеков
		  /// </summary>
		  public ulong[] Cheques { get; set; }

		  /// <summary>
		  /// Возможно ли изменить сумму
		  /// </summary>
		  public bool IsModifyPayAmount { get; set; }

		  /// <summary>
		  /// Cheques stays null until it is set, and CreateFromPackage reads Cheques.Length, which
		  /// would throw on a null.
		  /// </summary>
		  public PaymentsGroup()
		  {

		  }
	 }
}
