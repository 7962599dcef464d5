/*
 * Holds client statistics: requisites text, visit count, last visit as text, and an integer total
 * amount.
 */
namespace Terminal.Entities {

	public class Client {

	

		public string   Requisites { get; set; }
		public int      Count { get; set; }
		public string   LastVisit { get; set; }
		public int      TotalAmount { get; set; }

		public Client() {

		}

	}

}
