using System;
using System.Collections.Generic;
using System.Linq;

namespace Terminal.Entities
{
	 [Serializable]
	 public class NoteList : List<Banknote>
	 {
		  /// <summary>
		  /// Получить список номиналов для отправки на сервер
		  /// </summary>
		  /// <returns>номиналы через ','</returns>
		  public string GetNoteNominals()
		  {
				// Gives an empty string for an empty list. For example, notes of 100 and 50 give
				// "100,50".
				string str = string.Join( ",", this.Select( x => x.Note ) );
				return str;
		  }
	 }
}
