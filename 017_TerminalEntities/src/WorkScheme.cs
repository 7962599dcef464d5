/*
 * Holds a single Bank string setting.
 */
namespace Terminal.Entities
{
  public class WorkScheme
  {
    public string Bank { get; set; }
  }
}
