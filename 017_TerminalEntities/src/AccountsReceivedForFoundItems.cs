namespace Terminal.Entities
{
	/// <summary>
	/// ItemId is a ushort, so item codes above 65535 cannot be stored here.
	/// </summary>
	public class AccountsReceivedForFoundItems
	{
		/// <summary> Код получателя </summary>
		public ushort ItemId { get; set; }

		/// <summary> Полученные реквизиты </summary>
		public string[][] Accounts { get; set; }

		/// <summary> Массив номеров пропускаемых реквизитов. Отсчет 
		/// производиться от нуля. Если в массиве пропусков присутствует -1 то не 
		/// выполнять никаких пропусков, вернуть весть массив реквизитов.</summary>
		public int[] Skip { get; set; }
	}
}
