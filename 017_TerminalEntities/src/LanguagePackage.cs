using System.Collections.Generic;

namespace Terminal.Entities
{
	 /// <summary>
	 /// Order sets the relative position of the language packages.
	 /// </summary>
	 public class LanguagePackage
	 {
		  /// <summary>
		  /// Язык
		  /// </summary>
		  public string Language { get; set; }

		  /// <summary>
		  /// Порядок
		  /// </summary>
		  public int Order { get; set; }

		  /// <summary>
		  /// Данные
		  /// </summary>
		  public Dictionary<string, string> Data { get; set; }
	 }
}
