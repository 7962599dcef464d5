using System.Collections.Generic;
using Newtonsoft.Json;

namespace Terminal.Entities
{
	/// <summary>
	/// One payment of a server answer with its display values, print data and commissions.
	/// </summary>
	public class PartialPayment
	{
		public ushort ItemId { get; set; }
		public string ChequeId { get; set; }
		public Dictionary<string, string> Display { get; set; }
		public DataForPrint[] Print { get; set; }
		public AdditionalAccount[] AdditionalAccounts { get; set; } //не сериализуется в на Box, потом будет возвращение назад на терминал. 
		public uint PaymentSystemId { get; set; }
		public Commission[] Commissions { get; set; }
		public Commission[] AcquiringCommissions { get; set; }
		public bool Auth { get; set; }                                  //Если true - необходимо запросить авторизацию клиента. Это присылается бекендом и пока не используется, сделано на будушее.
	}
}
