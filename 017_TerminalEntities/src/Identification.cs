namespace Terminal.Entities
{
	public class Identification
	{
		/// <summary> Данные по банковской карте </summary>
		public Nfc NFC {get;set;}

		/// <summary> ФИО </summary>
		public string FIO { get;set;}

		/// <summary> Налоговый номер </summary>
		public string TaxId {get;set;}

		/// <summary> Дата рождения </summary>
		public string Birthday { get;set;}

		/// <summary> Место рождения </summary>
		public string BirthAddress {get;set;}

		/// <summary> ID дии </summary>
		public ulong DiiaId {get;set;}

		/// <summary>
		/// Each call replaces NFC with a new object, so any ExpDate set before is lost.
		/// </summary>
		public void AddPan( string pan )
		{
			NFC = new Nfc();
			NFC.Card = pan;
		}
	}

	public class Nfc
	{
		/// <summary> ПАН </summary>
		public string Card {get;set;}

		/// <summary> Доп. инфо о карте </summary>
		public string ExpDate {get;set;}
	}

	public class Document
	{
		/// <summary> Наименование документа </summary>
		public string Name {get;set;}

		/// <summary> Серия </summary>
		public string Series {get;set;}

		/// <summary> Номер </summary>
		public string Number {get;set;}

		/// <summary> Выдавший орган </summary>
		public string Issuer {get;set;}

		/// <summary> Дата выдачи </summary>
		public string IssuerDate {get;set;}
	}
}
