/*
 * Carries cheque settings: an integer result, a title, advertisement text and a transaction-id
 * flag.
 */
namespace Terminal.Entities {

	public class ChequeSettings {

	

		public int     Result { get; set; }
		public string  Title { get; set; }
		public bool    NeedIdTransaction { get; set; }
		public string  Advertisement { get; set; }

		public ChequeSettings() {

		}

	}

}
