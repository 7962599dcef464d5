/*
 * Downloads a patch archive, named by the last path segment of the "file" parameter, into
 * Data/Patch beside WorkDir. It unpacks it as tar.lzma and runs the first extracted file whose
 * name starts with "setup". The last extension picks the launcher: mono with WorkDir for exe, sh
 * with the current process id for sh, and direct start with the process id for bin. Before launch
 * the interface moves to the Screen page with an update description. The exit code then chooses
 * retry, restart or reboot, and for exe and sh a line is appended to Data/Patches.log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Providers.Network
{
    [System.Serializable]
    public class SetupPatchCommand : ICommand
    {
        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        public bool NeedLockScreen { get; }
        public byte CommandType => (byte)Providers.Network.CommandType.SetupPatch;

        public void Execute()
        {
            Tryes = 3;

            // State starts as NeedTryAgayn, so every path that ends without setting it stays
            // retriable, such as a failed unpack or a missing setup file.
            State = CommandState.NeedTryAgayn;

            bool ignoreMD5 = (Params != null) && Params.ContainsKey("ignoreMD5") && Params["ignoreMD5"] == "true";

            // Only the part after the last '/' is kept, e.g. "patches/p1.tar.lzma" gives nameArh
            // "p1.tar.lzma".
            string nameArh = Params["file"].Split('/').Last();

            // patchDir is a sibling of WorkDir: for WorkDir /opt/app/work it is
            // /opt/app/Data/Patch.
            string patchDir = Directory.GetParent(ApplicationConfig.Instance.WorkDir).FullName + "/Data/Patch";

            if (!Directory.Exists(patchDir))
                Directory.CreateDirectory(patchDir);
            else
            {
                // Files left over from earlier runs are deleted, except any file whose name ends
                // with the archive name, so an existing copy of the same archive is kept.
                foreach (var file in Directory.GetFiles(patchDir))
                {
                    if (!file.EndsWith(nameArh, StringComparison.Ordinal))
                        File.Delete(file);
                }
            }

            try
            {
                // The result is treated as a percentage. Values from 0 to 99 mean incomplete, and
                // the command returns for a retry with that figure in the message. 100 and above,
                // or a negative value, fall through to the file check. Base64 is requested only
                // when the "base64" parameter is exactly "true".
                var bytesLoaded = ServiceServer.Instance.DownloadFile(patchDir, nameArh, (Params.ContainsKey("base64") && Params["base64"] == "true"), DownloadFileType.Patch);
                if(bytesLoaded < 100 && bytesLoaded >= 0)
                {
                    RuntimeMessage = "Команда виконана на " + bytesLoaded.ToString() + " %";
                    State = CommandState.NeedTryAgayn;
                    return;
                }
            }
            catch (Exception ex)
            {
                RuntimeMessage = ex.Message;
                State = CommandState.NeedTryAgayn;
                return;
            }

            Logs.Updater.Info("Скачали файл {0}", nameArh);

            // Whether unpacking is attempted depends on the archive being present on disk, not on
            // the download result.
            if (File.Exists(patchDir + "/" + nameArh))
            {
                if (Helper.DecompressFromTarLzma(patchDir + "/" + nameArh, patchDir))
                {
                    // The archive is removed once unpacked, so a later run has to download it
                    // again.
                    File.Delete(patchDir + "/" + nameArh);
                    Logs.Updater.Info("Разархивировали файл");

                    Thread.Sleep(5000);

                    // The Patch path is rebuilt here with a trailing slash, and names are compared
                    // after the last '/'. When several "setup" files exist, the order returned by
                    // Directory.GetFiles decides which one runs.
                    string execFile = Directory.GetFiles(Directory.GetParent(ApplicationConfig.Instance.WorkDir).FullName + "/Data/Patch/")
                        .FirstOrDefault(x => x.Split('/').Last().StartsWith("setup", StringComparison.Ordinal));

                    if (execFile != null)
                    {
                        // The text after the last dot of the full path is the type, e.g.
                        // ".../setup.sh" gives "sh"; a path with no dot gives one element and is
                        // rejected below.
                        string[] typesExecFiles = execFile.Split('.');

                        if (typesExecFiles.Length > 1)
                        {
                            // The interface is switched only after LockerWaiting.Wait returns.
                            LockerWaiting.Wait();

                            Dictionary<string, object> parameters = new Dictionary<string, object>(2);
                            parameters.Add("privateDescription", "Виконується оновлення");

                            // The public description is added only when a display message exists
                            // for CommandType.Update, and it is passed as that type's byte value.
                            if (DisplayMessages.IsExistDisplayMessage(Providers.Network.CommandType.Update))
                                parameters.Add("publicDescription", (byte)Providers.Network.CommandType.Update);

                            // The restart and reboot branches of the exe case test whether the
                            // page is still Screen after the patch ends.
                            InterfaceSettings.SetCurentPage(InterfacePage.Screen, parameters);

                            Logs.Updater.Info("Есть программа обновления. Запускаем ее");

                            switch (typesExecFiles[typesExecFiles.Length - 1])
                            {
                                case "exe":
                                    try
                                    {
                                        using (Process process = new Process())
                                        {
                                            // The exe patch runs under mono with UseShellExecute
                                            // true, receives WorkDir as its argument and starts in
                                            // patchDir.
                                            process.StartInfo.FileName = "mono";
                                            process.StartInfo.Arguments = execFile + " " + ApplicationConfig.Instance.WorkDir;
                                            process.StartInfo.UseShellExecute = true;
                                            process.StartInfo.CreateNoWindow = false;
                                            process.StartInfo.WorkingDirectory = patchDir;
                                            process.Start();

                                            StringBuilder logText = new StringBuilder(100);

                                            // The wait lasts up to 100 s (100000 ms); on timeout
                                            // the exit code is not read and only a failure entry
                                            // is logged.
                                            if (process.WaitForExit(100000))
                                            {
                                                Logs.Updater.Info("Статус патча {0}", process.ExitCode);

                                                // Exit code 0 means retry, 2 restart, 3 reboot, and
                                                // anything else is executed with no follow-up. If
                                                // the page is still Screen, the flag is set on this
                                                // command; otherwise a separate restart or reboot
                                                // command is queued through ClientMQ.
                                                switch (process.ExitCode)
                                                {
                                                    case 0:
                                                        State = CommandState.NeedTryAgayn;
                                                        break;
                                                    case 2:
                                                        State = CommandState.Executed;
                                                        if (InterfaceSettings.CurentPage == InterfacePage.Screen)
                                                            NeedRestart = true;
                                                        else
                                                            ClientMQ.AddCommandRestart("закачки патча");
                                                        break;
                                                    case 3:
                                                        State = CommandState.Executed;
                                                        if (InterfaceSettings.CurentPage == InterfacePage.Screen)
                                                            NeedReboot = true;
                                                        else
                                                            ClientMQ.AddCommandReboot("закачки патча");
                                                        break;
                                                    default:
                                                        State = CommandState.Executed;
                                                        break;
                                                }

                                                logText.Append(DateTime.Now.ToString("f"));
                                                logText.Append('\t');
                                                logText.Append(nameArh);

                                                // Any non-zero exit code is logged as successfully
                                                // and 0 as failed, e.g. "<date>\tp1.tar.lzma
                                                // successfully".
                                                if (process.ExitCode != 0)
                                                    logText.Append(" successfully");
                                                else
                                                    logText.Append(" failed");
                                            }
                                            else
                                            {
                                                // On timeout the log line carries no date or archive
                                                // name, only " failed" and a newline, and State
                                                // stays NeedTryAgayn.
                                                logText.Append(" failed");
                                                RuntimeMessage = "Виконання патчу перервано за таймаутом";
                                            }

                                            logText.Append(Environment.NewLine);

                                            // The line is appended (second argument true) to
                                            // Data/Patches.log under the same parent directory as
                                            // patchDir.
                                            using (StreamWriter writer = new StreamWriter(Directory.GetParent(ApplicationConfig.Instance.WorkDir)?.ToString() + "/Data/Patches.log", true))
                                            {
                                                writer.Write(logText);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {                                        
                                        // A launch error leaves State at NeedTryAgayn and is
                                        // logged as a warning.
                                        RuntimeMessage = "Помилка запуску Mono: " + ex.Message;
                                        Logs.AppError.Warning("Ошибка запуска патча на mono {0}",ex.ToString());
                                    }
                                    break;
                                case "sh":
                                    try
                                    {
                                        using (Process process = new Process())
                                        {
                                            process.StartInfo.FileName = "sh";
                                            // The sh script gets the current process id rather
                                            // than WorkDir and runs without a shell or window.
                                            process.StartInfo.Arguments = execFile + " " + Process.GetCurrentProcess().Id.ToString();
                                            process.StartInfo.UseShellExecute = false;
                                            process.StartInfo.CreateNoWindow = true;
                                            process.StartInfo.WorkingDirectory = patchDir;
                                            process.Start();

                                            // The wait lasts only 10 s; a script still running
                                            // afterwards is treated as exit code 0, so the command
                                            // is retried.
                                            process.WaitForExit(10000);

                                            int exitCode = process.HasExited ? process.ExitCode : 0;

                                            Logs.AMQ.Info("Статус патча {0}", exitCode);

                                            // The mapping is the same as in the exe case, but
                                            // restart and reboot flags are set directly, whatever
                                            // the current page.
                                            switch (exitCode)
                                            {
                                                case 0:
                                                    State = CommandState.NeedTryAgayn;
                                                    break;
                                                case 2:
                                                    State = CommandState.Executed;
                                                    NeedRestart = true;
                                                    break;
                                                case 3:
                                                    State = CommandState.Executed;
                                                    NeedReboot = true;
                                                    break;
                                                default:
                                                    State = CommandState.Executed;
                                                    break;
                                            }
                                            StringBuilder logText = new StringBuilder(100);

                                            logText.Append(DateTime.Now.ToString("f"));
                                            logText.Append('\t');
                                            logText.Append(nameArh);

                                            if (exitCode != 0)
                                                logText.Append(" successfully");
                                            else
                                                logText.Append(" failed");

                                            logText.Append(Environment.NewLine);

                                            using (StreamWriter writer = new StreamWriter(Directory.GetParent(ApplicationConfig.Instance.WorkDir)?.ToString() + "/Data/Patches.log", true))
                                            {
                                                writer.Write(logText.ToString());
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        RuntimeMessage = "Помилка запуску bash скрипта: " + ex.Message;
                                        Logs.AppError.Warning("Ошибка запуска патча на bin/sh {0}", ex.ToString());
                                    }
                                    break;
                                case "bin":
                                    try
                                    {
                                        using (Process process = new Process())
                                        {
                                            process.StartInfo.FileName = execFile;
                                            // The binary is started directly, with the current
                                            // process id as its only argument.
                                            process.StartInfo.Arguments = Process.GetCurrentProcess().Id.ToString();
                                            process.StartInfo.UseShellExecute = true;
                                            process.StartInfo.CreateNoWindow = false;
                                            process.StartInfo.WorkingDirectory = patchDir;
                                            process.Start();

                                            process.WaitForExit(10000);

                                            // Only exit code 1 marks the binary patch Executed.
                                            // Any other code, or a binary still running after 10
                                            // s, leaves NeedTryAgayn. This case writes nothing to
                                            // Patches.log.
                                            if(process.HasExited && process.ExitCode == 1)
                                                State = CommandState.Executed;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        RuntimeMessage = "Помилка запуску бінарного виконавчого файлу: " + ex.Message;
                                        Logs.AppError.Warning("Ошибка запуска бинарного патча {0}", ex.ToString());
                                    }
                                    break;
                                default:
                                    // Any other final extension is refused and left for a retry.
                                    RuntimeMessage = "Виконавчий файл без потрібного розширення";
                                    State = CommandState.NeedTryAgayn;
                                    break;
                            }
                        }
                        else
                        {
                            RuntimeMessage = "Виконавчий файл без розширення";
                            State = CommandState.NeedTryAgayn;
                        }
                    }
                    else
                    {
                        Logs.Updater.Error("Нет исполняемого файла. Удаляем архив");
                        // State stays NeedTryAgayn, and the extracted top-level files are deleted
                        // by the next run's cleanup.
                        RuntimeMessage = "Нема в архіві файлу setup.*";
                    }
                }
                else
                {
                    try
                    {
                        // After a failed unpack the archive is deleted, so the next attempt
                        // downloads it afresh; a delete error is only logged.
                        Logs.Updater.Error("Не удалоcь разархивировать. Удаляем архив {0}", nameArh);
                        File.Delete(patchDir + "/" + nameArh);
                    }
                    catch (Exception ex)
                    {
                        Logs.Updater.Error("Не удалоcь удалить архив {0}", patchDir + "/" + nameArh);
                    }

                    RuntimeMessage = "Не вдалось розархівувати файл";
                }
            }
            else
            {
                RuntimeMessage = "Не вдалося завантажити файл";
                State = CommandState.NeedTryAgayn;
            }
        }

        /// <summary>
        /// The timeout is 3600 s, against 60 s for PrintChequeCommand and 0 for the other commands
        /// shown.
        /// </summary>
        public System.TimeSpan Timeout => System.TimeSpan.FromSeconds(3600);
        public string RuntimeMessage { get; set; }
        public System.Collections.Generic.Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
    }
}
