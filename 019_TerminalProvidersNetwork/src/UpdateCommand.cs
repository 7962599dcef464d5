/*
 * Command that downloads an update archive into a Data/Updates folder beside the work directory
 * and unpacks it. If the archive contains Updater.exe, it shows the updating page, reports success
 * to the server and starts the updater under mono with the main process id and the current
 * version. Each Execute tries the download up to five times, and a partial download leaves the
 * state Running. Unsuccessful runs that fall through to the end raise a per-instance counter; once
 * it reaches Tryes, the state is forced to Error and the counter resets. Subscribers to
 * UpdatingProcess get a "del" notice whenever Execute finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Terminal.Entities;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Providers.Network
{
    [Serializable]
    public class UpdateCommand : ICommand
    {
        /// <summary>
        /// Counts Execute calls that ended unsuccessfully. It lives on the instance, so it carries
        /// over between calls.
        /// </summary>
        private int _count = 0;

        /// <summary>
        /// Static, so subscribers hear every instance. This class raises it only with "del" and
        /// zeros.
        /// </summary>
        public static event Action<string, int, int, int> UpdatingProcess;
        
        public void Execute()
        {
            bool isBetta = false;
            try
            {
                // Error is the starting state, so an early return that sets no state of its own,
                // such as the one after the fifth download exception, ends as an error.
                Tryes = 5;
                State = CommandState.Error;

                // Flags are matched by exact string: only "true" and "beta" switch them on, and
                // any other value means false and stable.
                bool ignoreMd5 = Params != null && Params.ContainsKey("ignoreMD5") && Params["ignoreMD5"] == "true";
                if (Params != null && Params.ContainsKey("repo") && !string.IsNullOrEmpty(Params["repo"]) &&
                    Params["repo"] == "beta")
                    isBetta = true;

               
                // Replaced after the flags are read, so the base64 lookup in the download call
                // never meets a null dictionary.
                if (Params == null)
                    Params = new Dictionary<string, string>();

                // With WorkDir "/a/Work" the destination becomes "/a/Data/Updates". If GetParent
                // returns null, the ?. yields null and the path is just "/Data/Updates".
                string destPath = Directory
                                      .GetParent(ApplicationConfig.Instance.WorkDir)
                                      ?.ToString() + "/Data/Updates";

                if (!Directory.Exists(destPath))
                    Directory.CreateDirectory(destPath);
                
                string fileName = null;
                long persent = 0;

                byte tryes = 0;
                while (tryes < 5)
                {
                    try
                    {
                        // Returns the archive name and a percentage. -1 means the name field holds
                        // an error text, 100 a complete file, and any other value a partial
                        // download that this loop tries again.
                        var reslut = ServiceServer.Instance.DownloadUpdating(destPath,
                            isBetta ? "beta" : "stable",
                            ApplicationConfig.Instance.Point.Version,
                            Params.ContainsKey("base64") && Params["base64"] == "true");
                        fileName = reslut.Item1;
                        persent = reslut.Item2;
                        
                        if (persent == -1)
                        {
                            RuntimeMessage = fileName;
                            State = CommandState.Error;
                            return;
                        }

                        if (persent == 100)
                            break;
                    }
                    catch (Exception e)
                    {
                        Logs.Updater.Error("Ошибка получения версии ПО. {0}", e);
                        // Only the fifth consecutive exception ends Execute; earlier ones fall
                        // through to tryes++ and retry at once.
                        if (tryes == 4)
                        {
                            RuntimeMessage = "Помилка отримання версії ПЗ";
                            return;
                        }
                    }

                    tryes++;
                }

                // Five partial results leave the state Running, with a message such as "name.
                // Завантажено 40 %".
                if (persent < 100)
                {
                    RuntimeMessage = fileName + $". Завантажено {persent} %";
                    State = CommandState.Running;
                    return;
                }
                

                // Everything in the updates folder except the fresh archive is removed,
                // subdirectories included, so the unpacked files come only from this archive.
                foreach (var fileInfo in new DirectoryInfo(destPath).GetFiles())
                {
                    if (fileInfo.Name != fileName)
                        File.Delete(fileInfo.FullName);
                }

                foreach (var dir in Directory.GetDirectories(destPath))
                {
                    Directory.Delete(dir, true);
                }


                Logs.Updater.Info("Cкачали файл");
                if (Helper.DecompressFromTarLzma(destPath + Path.DirectorySeparatorChar + fileName,
                        destPath))
                {
                    // The archive is deleted once unpacked, and there is a three-second pause
                    // before checking for Updater.exe.
                    File.Delete(destPath + Path.DirectorySeparatorChar + fileName);
                    Logs.Updater.Info("Разархивировали файл");
                    Thread.Sleep(3000);

                    if (File.Exists(destPath + Path.DirectorySeparatorChar + "Updater.exe"))
                    {
                        LockerWaiting.Wait();
                        var valuesDisplay = new Dictionary<string, object>(2)
                        {
                            { "privateDescription", "Виконується оновлення" }
                        };
                        // When a display message exists for the Update type, its type byte is
                        // added to the page values and the page is held for five seconds.
                        if (DisplayMessages.IsExistDisplayMessage(Terminal.Providers.Network.CommandType.Update))
                        {
                            valuesDisplay.Add("publicDescription", (byte)Terminal.Providers.Network.CommandType.Update);
                            InterfaceSettings.SetCurentPage(InterfacePage.CheckingUpdating, valuesDisplay);
                            Thread.Sleep(5000);
                        }
                        else
                        {
                            InterfaceSettings.SetCurentPage(InterfacePage.CheckingUpdating, valuesDisplay);
                        }
                        
                        TotalStorage.Instance.SettingsData.Remove("DictionariesHash");
                        Logs.Updater.Info("Есть программа обновления. Запускаем программу обновления {0}",
                            destPath
                            + Path.DirectorySeparatorChar
                            + "Updater.exe "
                            + CommandProcessor.IdMainProcesses
                            + " "
                            + ApplicationConfig.Instance.Point.Version);

                       
                        // Success is reported to the server before the updater process is started,
                        // followed by a two-second pause.
                        ClientMQ.Instance.SendCommandAnswer(new CommandAnswer
                        {
                            CommandId = CommandId,
                            Message = RuntimeMessage ?? "",
                            State = CommandState.DoneSuccessful,
                            Type = ((CommandType)CommandType).ToString()
                        });
                        Thread.Sleep(2000);
                        Helper.SystemCommand("mono",
                            destPath
                            + Path.DirectorySeparatorChar
                            + "Updater.exe "
                            + CommandProcessor.IdMainProcesses
                            + " "
                            + ApplicationConfig.Instance.Point.Version,
                            destPath, false, false, null, out var startLog, true);
                        State = CommandState.DoneSuccessful;

                        NeedRestart = true;
                        
                        return;
                    }

                    try
                    {
                        Logs.Updater.Error("Нет установочного файла. Удаляем архив");
                        File.Delete(destPath + Path.DirectorySeparatorChar + fileName);
                    }
                    catch (Exception e)
                    {
                        Logs.Updater.Error("Ошибка удаления архива {0} \n\r {1}", e.Message, e.StackTrace);
                    }

                    // State is still Error from the start of Execute, so this path counts as
                    // unsuccessful.
                    RuntimeMessage = "Нема в архіві файлу Updater.exe";
                }
                else
                {
                    try
                    {
                        Logs.Updater.Error("Не вдалоcя розархівувати. Видаляемо архів " + fileName);
                        File.Delete(destPath + Path.DirectorySeparatorChar + fileName);
                    }
                    catch (Exception)
                    {
                        Logs.Updater.Error("Не вдалоcя видалити архів " + fileName);
                    }

                    RuntimeMessage = "Не вдалося розархівувати файл";
                    State = CommandState.Error;
                }
            }
            catch (Exception e)
            {
                // On an exception, "del" is raised here and again in finally, so subscribers see
                // it twice.
                UpdatingProcess?.Invoke("del", 0,0,0);
                Logs.Updater.Info("Ошибка " + e.Message + "\n\r" + e.StackTrace);
                RuntimeMessage = "Виникла вийняткова ситуація в Execute()";                
            }
            finally
            {
                UpdatingProcess?.Invoke("del", 0,0,0);
            }
            
            // Returns inside the try skip this counting, so only paths that fall through the try
            // and catch reach it.
            if(State != CommandState.DoneSuccessful)
                _count++;
            // Tryes is 5, so the fifth counted unsuccessful run forces Error and resets the count,
            // and the sixth starts counting from zero.
            if (Tryes <= _count)
            {
                State = CommandState.Error;
                _count = 0;
            }
        }

        private void Helper_LoadProcessOnChanged(string text, string fileName, string error)
        {
            ClientMQ.Instance.Send(EventCreator.Monitor, EventType.Debug, string.Format(text, fileName, error));
        }

        public uint CommandId { get; set; }
        public TimeSpan Timeout
        {
            get
            {
                // For hours 8 to 19 (08:00–19:59) the timeout is 30 minutes. At any other hour,
                // for example 07:30 or 20:00, it is 120 minutes.
                int currentTime = DateTime.Now.TimeOfDay.Hours;
                if (currentTime > 7 && currentTime < 20)
                    return TimeSpan.FromMinutes(30);
                return TimeSpan.FromMinutes(120);
            }
        }

        public string RuntimeMessage { get; set; }
        public Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public CommandState State { get; set; }
        public bool NeedLockScreen { get; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
        public byte CommandType => (byte)Providers.Network.CommandType.Update;
    }
}
