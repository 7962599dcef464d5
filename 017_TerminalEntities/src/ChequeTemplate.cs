/*
 * Template lines, language, enabled flag, print targets and defaults; Targets is a field.
 */
namespace Terminal.Entities
{
	 public class ChequeTemplate
	 {
		  public DataForPrint[] Targets;

		  public string Language { get; set; }

		  public bool IsEnabled { get; set; }

		  public string[] Template { get; set; }

		  public ChequeDefaultsForTarget[] Default { get; set; }
	 }
}
