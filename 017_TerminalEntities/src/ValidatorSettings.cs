/*
 * Validator connection and banknote acceptance settings, with a ToString that prints null arrays
 * as "null" and others comma-separated, so {100, 500} becomes "100, 500".
 */
namespace Terminal.Entities {
	public class ValidatorSettings {
		public string Port { get; set; }
		public string Protocol { get; set; }
		public string Serial { get; set; }
		public int BaudRate { get; set; }

		public bool ReturnBanknotes { get; set; }
		public bool ReturnBanknotesAfterLimit { get; set; }
		public bool CheckAccepting { get; set; }
		public decimal[] BlockedBanknote { get; set; }
		public decimal[] BlockedBanknoteAfterLimit { get; set; }
		public int Limit { get; set; }

		/// <summary>
		/// BaudRate and CheckAccepting are left out of this text.
		/// </summary>
		public override string ToString() {
			string blocked = "null";
			if (BlockedBanknote != null)
				blocked = string.Join(", ", BlockedBanknote);
			string blockedAfterLimit = "null";
			if (BlockedBanknoteAfterLimit != null)
				blockedAfterLimit = string.Join(", ", BlockedBanknoteAfterLimit);
			return string.Format("[ValidatorSettings: Port={0}, Protocol={1}, Serial={2}, ReturnBanknotes={3}, BlockedBanknote={4}, ReturnBanknotesAfterLimit={5}, BlockedBanknoteAfterLimit={6}, Limit={7}]", Port, Protocol, Serial, ReturnBanknotes, blocked, ReturnBanknotesAfterLimit, blockedAfterLimit, Limit);
		}
	}
}
