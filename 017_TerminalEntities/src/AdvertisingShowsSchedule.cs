/*
 * One schedule window with from and to strings and an id; ToString returns the object serialized
 * to JSON by Json.NET.
 */
using Newtonsoft.Json;

namespace Terminal.Entities
{
  public class AdvertisingShowsSchedule
  {
    public string From { get; set; }

    public string To { get; set; }

    public uint Id { get; set; }

    public AdvertisingShowsSchedule(string from, string to, uint id)
    {
      this.From = from;
      this.To = to;
      this.Id = id;
    }

    public override string ToString()
    {
      return JsonConvert.SerializeObject(this);
    }
  }
}
