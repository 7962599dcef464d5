/*
 * Records one button click, with its unit, identifier and time, and renders it as a tuple of
 * literals.
 */
using System;

namespace Terminal.Entities {

	public class ClickButton {

		public string Ident { get; set; }

		public string Unit { get; set; }

		public DateTime Date { get; set; }

		public ClickButton(DateTime date, string ident, string unit) {
			this.Date = date;
			this.Ident = ident;
			this.Unit = unit;
		}

		/// <summary>
		/// Gives ('unit', 'ident', 'yyyy-MM-dd HH:mm:ss', ms), where ms is the 0–999 millisecond
		/// part. Escape doubles quotes, so o'k becomes 'o''k'.
		/// </summary>
		public string ToValue() {
			return string.Format("('{0}', '{1}', '{2}', {3})", Escape(this.Unit), Escape(this.Ident), this.Date.ToString("yyyy-MM-dd HH:mm:ss"), this.Date.TimeOfDay.Milliseconds);
		}

		private static string Escape(string value) {
			return value == null ? null : value.Replace("'", "''");
		}

	}

}
