/*
 * Holds connection settings as strings: the credentials, init string, connection name, number to
 * call and device id.
 */
namespace Terminal.Entities {

	public class Connection {

	

		public string   Username { get; set; }
		public string   Password { get; set; }
		public string   InitString { get; set; }
		public string   NameConnection { get; set; }
		public string   NumberCalling { get; set; }
		public string   IdDevice { get; set; }

		/// <summary>
		/// Prints all six fields in one bracketed line, in the same order as the properties.
		/// </summary>
		public override string ToString() {
			return string.Format("[Connection: Username={0}, Password={1}, InitString={2}, NameConnection={3}, NumberCalling={4}, IdDevice={5}]", Username, Password, InitString, NameConnection, NumberCalling, IdDevice);
		}

		public Connection() {

		}

	}

}
