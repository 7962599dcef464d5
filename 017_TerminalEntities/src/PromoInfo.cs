/*
 * Describes a promo image placement: item ids, page or after-page position, an X, Y, Width, Height
 * rectangle and a duration.
 */
namespace Terminal.Entities
{
  public class PromoInfo
  {
    public long[] ItemId { get; set; }

    public string Image { get; set; }

    public int Page { get; set; }

    public int AfterPage { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public int Duration { get; set; }
  }
}
