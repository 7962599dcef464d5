/*
 * Collects from/to time pairs for one advertising id. Add wraps each pair in a nested FromTo and
 * appends it to Times, which the constructor starts empty and only this class can replace.
 */
using System.Collections.Generic;

namespace Terminal.Entities
{
  public class AdvertisingEntires
  {
    public uint Id { get; private set; }

    public List<AdvertisingEntires.FromTo> Times { get; private set; }

    public AdvertisingEntires(uint id)
    {
      this.Id = id;
      this.Times = new List<AdvertisingEntires.FromTo>();
    }

    public void Add(string from, string to)
    {
      this.Times.Add(new AdvertisingEntires.FromTo(from, to));
    }

    public class FromTo
    {
      public string From { get; set; }

      public string To { get; set; }

      public FromTo(string from, string to)
      {
        this.From = from;
        this.To = to;
      }
    }
  }
}
