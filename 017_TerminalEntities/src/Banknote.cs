using System;

namespace Terminal.Entities
{
	 /// <summary>
	 /// There is no parameterless constructor, so serializers that need one cannot create this
	 /// type.
	 /// </summary>
	 [Serializable]
	 public class Banknote
	 {
		  /// <summary>
		  /// Номинал
		  /// </summary>
		  public int Note { get; set; }

		  /// <summary>
		  /// Время внесения купюры (формат 2019-03-26 02:41:38)
		  /// </summary>
		  public string Time { get; set; }

		  /// <summary>
		  /// Конструктор
		  /// </summary>
		  /// <param name="nominal"> Номинал купюры </param>
		  public Banknote( int nominal, string registerTime )
		  {
				Time = registerTime;
				Note = nominal;
		  }
	 }
}
