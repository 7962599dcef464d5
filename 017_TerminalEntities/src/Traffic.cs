/*
 * Record with a uint Id, two ulong values Input and Output, and a date.
 */
using System;

namespace Terminal.Entities
{
	 public class Traffic
	 {
		  public uint Id { get; set; }
		  public ulong Input { get; set; }
		  public ulong Output { get; set; }
		  public System.DateTime Date { get; set; }
	 }
}
