/*
 * Serializable pair of a domain name and a port number.
 */
using System;

namespace Terminal.Entities
{
	[Serializable]
	public class IP_address
	{
		public string Domain { get; set; }
		public int Port { get; set; }
	}
}
