/*
 * A wish text string identified by an integer id.
 */
namespace Terminal.Entities
{
  public class Wish
  {
    public int Id { get; set; }

    public string Text { get; set; }
  }
}
