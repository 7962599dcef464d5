/*
 * Holds a balance reply: a payment status, decimal totals, overdraft, minimum and hourly figure,
 * with the time kept as text.
 */
namespace Terminal.Entities {

	public class Balance {

	

		public PaymentStatus   Result { get; set; }
		public decimal         TotalBalance { get; set; }
		public decimal         CurrentBalance { get; set; }
		public decimal         Overdraft { get; set; }
		public decimal         MinBalance { get; set; }
		public decimal         BalancePerHour { get; set; }
		public string          Time { get; set; }

		public Balance() {

		}

	}

}
