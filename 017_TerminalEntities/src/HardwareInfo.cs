/*
 * The constructor empties the four compared strings and stamps Date with local time as yyyy-MM-dd
 * HH:mm:ss.
 */
using System;

namespace Terminal.Entities
{
	public class HardwareInfo
	{
		public HardwareType Type { get; set; }

		public string Model { get; set; }

		public string Manufacturer { get; set; }

		public string Serial { get; set; }

		public string Value { get; set; }

		public string Date { get; set; }

		public string VersionHW { get; set; }
		
		public HardwareInfo()
		{
			Value = "";
			Model = "";
			Manufacturer = "";
			Serial = "";
			Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		}

		/// <summary>
		/// Compares only Manufacturer, Model, Serial and Value, ordinally; Type, Date and VersionHW
		/// are ignored, so readings taken at different times still match.
		/// </summary>
		public bool Equals(HardwareInfo obj)
		{
			if (Manufacturer != obj.Manufacturer)
				return false;
			if (Model != obj.Model)
				return false;
			if (Serial != obj.Serial)
				return false;
			if (Value != obj.Value)
				return false;

			return true;
		}
	}
}
