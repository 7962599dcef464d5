/*
 * Request body for key download: the constructor fixes Command to DownloadKeys and stores the
 * credentials, and ToString serializes all four fields, password included, to JSON.
 */
using Newtonsoft.Json;

namespace Terminal.Entities
{
  public class RequestCryptoKey
  {
    public string Command { get; set; }

    public string Login { get; set; }

    public string Password { get; set; }

    public string ClientKey { get; set; }

    public RequestCryptoKey(string login, string password, string clientKey)
    {
      this.Command = "DownloadKeys";
      this.Login = login;
      this.Password = password;
      this.ClientKey = clientKey;
    }

    public override string ToString()
    {
      return JsonConvert.SerializeObject(this);
    }
  }
}
