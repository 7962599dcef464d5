/*
 * One screensaver slide with id, display order and image.
 */
using System;

namespace Terminal.Entities
{
  public class ScreenSaverSlide
  {
    public uint Id { get; set; }

    public ushort Order { get; set; }

    public string Image { get; set; }

    public ScreenSaverSlide(uint id, ushort order, string image)
    {
      this.Id = id;
      this.Order = order;
      this.Image = image;
    }

    public string ToValue()
    {
      // Doubling single quotes keeps the image inside the quoted literal: id 3, order 1, image
      // it's gives (3, 1, 'it''s'); a null image gives ''.
      string image = this.Image == null ? null : this.Image.Replace("'", "''");
      return string.Format("({0}, {1}, '{2}')", this.Id, this.Order, image);
    }
  }
}
