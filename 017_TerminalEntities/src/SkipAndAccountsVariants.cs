namespace Terminal.Entities
{
	/// <summary>
	/// Same Accounts and Skip pair as in AccountsReceivedForFoundItems, without ItemId.
	/// </summary>
	public class SkipAndAccountsVariants
	{
		/// <summary> Полученные реквизиты </summary>
		public string[][] Accounts { get; set; }

		/// <summary> Массив номеров пропускаемых реквизитов. Отсчет 
		/// производиться от нуля. Если в массиве пропусков присутствует -1 то не 
		/// выполнять никаких пропусков, вернуть весть массив реквизитов.</summary>
		public int[] Skip { get; set; }
	}
}
