namespace Terminal.Entities
{
	 /// <summary>
	 /// Статусы отправки Event
	 /// </summary>
	 public enum EventStatus
	 {
		  /// <summary>
		  /// Только созданное событие
		  /// </summary>
		  Created = 0,

		  /// <summary>
		  /// Событие было отправлено
		  /// </summary>
		  Sended,

		  /// <summary>
		  ///  события начиная с Finished, а не Error, так как в любом случае событие переходит на обработку и поэтому должна быть цельность начиная с Created=0 и вплоть до Finished=3
		  /// </summary>
		  Finished = 3
	 }
}
