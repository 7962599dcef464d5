/*
 * Builds a screensaver log request. The constructor fixes the command name and stores the
 * credentials, Add and ClearEntires manage the list of AdvertisingEntires, and ToString serializes
 * everything, password included, to JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Terminal.Entities
{
  public class AdvertisingStatistics
  {
    public string Command { get; private set; }

    public string Login { get; private set; }

    public string Password { get; private set; }

    public string ClientKey { get; private set; }

    public string Time { get; set; }

    public List<AdvertisingEntires> ScreensaversLog { get; private set; }

    public AdvertisingStatistics(string login, string password, string clientKey)
    {
      this.ScreensaversLog = new List<AdvertisingEntires>();
      this.Command = "ScreensaversLog";
      this.Login = login;
      this.Password = password;
      this.ClientKey = clientKey;
    }

    public void Add(AdvertisingEntires entires)
    {
      this.ScreensaversLog.Add(entires);
    }

    public void ClearEntires()
    {
      this.ScreensaversLog.Clear();
    }

    public override string ToString()
    {
      // Private setters do not hide values here, since Json.NET reads the public getters.
      return JsonConvert.SerializeObject(this);
    }
  }
}
