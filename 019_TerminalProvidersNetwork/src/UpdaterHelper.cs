/*
 * Asks an update server whether a newer version is needed: VerifyUpdating wraps the given version
 * in a VerifyUpdate request, gets a socket from Connect, sends the request as JSON in code page
 * 1251, reads the reply until the server closes the connection, and maps the reply type to a
 * Version, null or an exception. Connect takes its host and port from the "Updater1" entry of
 * ApplicationConfig.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

using Newtonsoft.Json;

using Terminal.Service.Loging;
using Terminal.Service.Settings;
using Terminal.Entities;

namespace Terminal.Providers.Network 
{
    public static class UpdaterHelper
    {
        /// <summary>
        /// Tries each address returned for the configured domain in turn and stops at the first
        /// successful connect; failures are only logged, so the caller must check Connected on the
        /// returned client.
        /// </summary>
        public static TcpClient Connect()
        {
            TcpClient updaterClient = null;

            try
            {
                updaterClient = new TcpClient();
                updaterClient.ReceiveTimeout = 50000;
                updaterClient.SendTimeout = 50000;

                var ips = Helper.ResolveDomain(ApplicationConfig.Instance.IP["Updater1"].Domain);

                foreach (var ip in ips)
                {
                    try
                    {
                        updaterClient.Connect(ip, ApplicationConfig.Instance.IP["Updater1"].Port);

                        // Leaves the loop once connected so later addresses are not tried.
                        break;
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Warning("Не возможно подключиться к серверу обновления. Ошибка {0}", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning("Не возможно подключиться к серверу обновления. Ошибка {0}", ex.Message);
            }

            return updaterClient;
        }
        public static Terminal.Entities.Version VerifyUpdating(NeccessaryVersion version)
        {
            Request request = new Request();
            request.Type = RequestType.VerifyUpdate;
            request.Value = version;

            TcpClient updaterClient = Connect();
            if (updaterClient == null)
                return null;

            // Connect returns an unconnected client when every address failed.
            if (!updaterClient.Connected)
            {
                updaterClient.Close();
                return null;
            }

            NetworkStream networkStream = updaterClient.GetStream();
            networkStream.ReadTimeout = 20000;
            networkStream.WriteTimeout = 20000;

            byte[] requestBytes = Encoding.GetEncoding(1251).GetBytes(JsonConvert.SerializeObject(request));
            networkStream.Write(requestBytes, 0, requestBytes.Length);

            byte[] receiveBuffer = new byte[4096];
            MemoryStream memoryStream = new MemoryStream();
            int call = 0;
            // Reads in 4096-byte chunks until Read returns 0, so the reply ends only when the
            // server closes the socket; a 5000-byte reply arrives as 4096 and 904 bytes, then 0.
            do
            {
                call = networkStream.Read(receiveBuffer, 0, 4096);
                memoryStream.Write(receiveBuffer, 0, call);
            } while (call > 0);

            networkStream.Close();
            updaterClient.Close();

            byte[] resultBytes = memoryStream.ToArray();
            string result = Encoding.GetEncoding(1251).GetString(resultBytes);
            Response response = Newtonsoft.Json.JsonConvert.DeserializeObject<Response>(result);

            // Any response type other than these three also yields null.
            switch (response.Type)
            {
                case ResponseType.Success:
                    // The payload is turned back into text and parsed again as a Version.
                    return JsonConvert.DeserializeObject<Terminal.Entities.Version>(response.Value.ToString());
                case ResponseType.Error:
                    throw new Exception("Не удалось получить данные");
                case ResponseType.NotNecessaryUpdate:
                    return null;
            }

            return null;
        }

        /// <summary>
        /// Returns only the first address the DNS lookup reports, as text.
        /// </summary>
        public static string ResolveDomain(string domain)
        {
            return System.Net.Dns.GetHostEntry(domain).AddressList[0].ToString();
        }
    }
}
