/*
 * Downloads each slide named in the stored advertising data that is not yet in the slides
 * directory. While any download in a pass ends with a non-negative percentage below 100, it waits
 * 60 seconds and repeats the whole pass. Run blocks the calling thread until a pass needs no
 * retry. The command id is kept in a static field so the static progress handler can tag its
 * monitor messages. A progress text starting with "Не вдалося" also removes that file name from
 * the advertising data.
 */
using Terminal.Entities;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Linq;
using System;

namespace Terminal.Providers.Network
{
    public static class DownloadSlides
    {
        /// <summary>
        /// Set by Run because the static progress handler receives no id of its own.
        /// </summary>
        private static ulong _commandId;
        public static void Run(ulong commandId = 0)
        {
            _commandId = commandId;
            bool retry = true;
            while (retry)
            {

                retry = false;
                string[] filesSS = TotalStorage.Instance.ShowAdvertisingData.GetSlides().ToArray(); // получили файлы для загрузки

                List<string> files = Directory.GetFiles(ApplicationConfig.Instance.SsDir).ToList(); // уже имеющиеся файлы

                char separator = '/';
                for (int i = 0; i < files.Count; i++)
                {
                    // Reduces full paths to bare names by splitting on '/', so the Contains check
                    // below compares them with the names from the advertising data.
                    files[i] = files[i].Split(separator).Last();
                }
                foreach (var file in filesSS)
                {
                    if (!files.Contains(file))
                    {
                        Helper helper = new Helper(ApplicationConfig.Instance.IP, ApplicationConfig.Instance.NetworkSettings.UsedServer);
                        helper.LoadProcessOnChanged += Helper_LoadProcessOnChanged;
                        int percent = helper.GetFile(file, ApplicationConfig.Instance.SsDir, true, false);

                        ClientMQ.Instance.Send(EventCreator.Monitor, EventType.Debug, $"CommandId: {commandId}, файл {file}, виконано на {percent} %");

                        // Adding the name after a complete download means a duplicate name later
                        // in filesSS is not fetched again. A negative result is not retried; any
                        // other partial result schedules another pass.
                        if (percent == 100)
                            files.Add(file);
                        else if (percent >= 0)
                            retry = true;
                    }
                }

                if (retry == true)
                    Thread.Sleep(60000);
            }
        }

        private static void Helper_LoadProcessOnChanged(string text, string fileName, string error)
        {
            if (text.StartsWith("Не вдалося"))
            {
                TotalStorage.Instance.ShowAdvertisingData.Remove(fileName);
                ClientMQ.Instance.Send(EventCreator.Monitor, EventType.Error, $"CommandId: {_commandId.ToString()} " + string.Format(text, fileName, error));
            }

            else
                ClientMQ.Instance.Send(EventCreator.Monitor, EventType.Debug, $"CommandId: {_commandId.ToString()} " + string.Format(text, fileName, error));
        }
    }
}
