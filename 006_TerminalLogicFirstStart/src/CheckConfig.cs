/*
 * Reports which first-start setup is missing by checking the configured point's login and password
 * and whether private.key exists in the key folder of the selected server.
 */
using Terminal.Service.Settings;
using System.IO;
using Terminal.Entities;

namespace Terminal.Logic.FirstStart
{
    public static class CheckConfig
    {
        public static ErrorStart FirstStart()
        {
            Point point = ApplicationConfig.Instance.Point;
            // Non-default servers use the Test/ subfolder, appended as plain text to Keys.Path.
            string path = ApplicationConfig.Instance.NetworkSettings.UsedServer == ServerInterface.Default ? ApplicationConfig.Instance.Keys.Path : ApplicationConfig.Instance.Keys.Path + "Test/";
            // A null point or an empty login or password counts as missing credentials.
            if (point == null || string.IsNullOrEmpty(point.Login) || string.IsNullOrEmpty(point.Password))
            {
                if (!File.Exists(path + "private.key"))
                {
                    return ErrorStart.All;
                }
                return ErrorStart.Point;
            }
            else
            {
                if (!File.Exists(path + "private.key"))
                {
                    return ErrorStart.Keys;
                }
                return ErrorStart.NoFirst;
            }
        }
    }
}
