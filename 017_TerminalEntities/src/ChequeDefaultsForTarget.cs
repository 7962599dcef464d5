/*
 * Plain key, type and value string triple with no logic.
 */
using System;

namespace Terminal.Entities
{
	 public class ChequeDefaultsForTarget
	 {
		  public string Key { get; set; }

		  public string Type { get; set; }

		  public string Value { get; set; }
	 }
}
