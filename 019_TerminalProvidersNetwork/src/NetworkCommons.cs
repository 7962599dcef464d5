/*
 * Cleans up a terminal's disk and reports what it did. CleanLogs goes through every log category
 * folder next to the cleaner log directory. It deletes files that are undated or too old, and
 * LZMA-compresses older plain logs. It then trims advertising logs, database backups and version
 * backup folders, prunes stored click and payment data, and returns counts plus free space from
 * CalcFree. A static flag, set on entry and cleared in finally, makes calls that arrive while it
 * is set return a busy message. GetDate turns a file name's leading yyyyMMdd into the date behind
 * every age check, and SendBug sends an exception as a Bug event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Terminal.Entities;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Providers.Network
{
    public static class NetworkCommons
    {
        /// <summary>
        /// Set while CleanLogs runs and reset in its finally block, so an exception cannot leave it
        /// stuck on.
        /// </summary>
        private static bool _isProcess;

        public static string CleanLogs()
        {
            if (_isProcess)
                return "Вже виконується один процес очищення логів";
            _isProcess = true;
            // The parent of the cleaner log folder holds one subfolder per log category, and each
            // subfolder is handled below by its Name.
            DirectoryInfo dir = Directory.GetParent(LogTypeDirectory.GetFullDirectory(LogType.Cleaner));
            int numberBackup = 0;
            int numberVersion = 0;
            int deleteLogs = 0;
            int savedArchiveLogs = 0;
            // A file whose stem equals this stamp is the log still being written today, so it is
            // never archived.
            string today = DateTime.Now.ToString("yyyyMMdd");
            try
            {
                foreach (var logDir in dir.GetDirectories())
                {
                    // Папку с логами сканнера удаляем всегда
                    if (logDir.Name == "BarCodeScanners")
                    {
                        deleteLogs += logDir.GetFiles().Length;
                        logDir.Delete(true);
                        Thread.Sleep(100);
                        continue;
                    }

                    foreach (var fileInfo in logDir.GetFiles())
                    {
                        // A file whose name does not start with a parsable date cannot be aged, so
                        // it is removed outright.
                        if (!GetDate(fileInfo.Name, out var date))
                        {
                            File.Delete(fileInfo.FullName);
                            Logs.AMQ.Debug("Файл {0} удален", fileInfo.Name);
                            deleteLogs++;
                            continue;
                        }

                        // Payments logs are exempt from this 180-day removal, so they are kept
                        // however old.
                        if (logDir.Name != "Payments" && date.AddDays(180) < DateTime.Now)
                        {
                            File.Delete(fileInfo.FullName);
                            deleteLogs++;
                            Thread.Sleep(100);
                        }

                        // Older plain logs get archived. A file ten days old in Printer is past
                        // the 7-day window but under 20 days, so it is compressed rather than
                        // deleted.
                        if (fileInfo.Extension != ".lzma" && today != fileInfo.Name.Split('.')[0])
                        {
                            // Logs from the last seven days stay uncompressed.
                            if (date > DateTime.Now.AddDays(-7)) continue;

                            // These categories keep at most 20 days of history, and PosTerminal
                            // below keeps 14.
                            if ((logDir.Name == "Printer" ||
                                 logDir.Name == "Watchdog" ||
                                 logDir.Name == "Error" ||
                                 logDir.Name == "Updater") && date < DateTime.Now.AddDays(-20))
                            {
                                File.Delete(fileInfo.FullName);
                                deleteLogs++;
                            }

                            if (logDir.Name == "PosTerminal" && date < DateTime.Now.AddDays(-14))
                            {
                                File.Delete(fileInfo.FullName);
                                deleteLogs++;
                            }

                            // An archive with the same stem is removed first, so the compression
                            // below writes a fresh one.
                            if (File.Exists(fileInfo.DirectoryName + "/" + fileInfo.Name.Split('.')[0] + ".lzma"))
                            {
                                File.Delete(fileInfo.DirectoryName + "/" + fileInfo.Name.Split('.')[0] + ".lzma");
                                deleteLogs++;
                            }

                            // If compression fails, the source file is kept and only a warning is
                            // logged.
                            try
                            {
                                Helper.CompressToLzma(fileInfo.FullName,
                                    fileInfo.DirectoryName + "/" + fileInfo.Name.Split('.')[0] + ".lzma");

                                File.Delete(fileInfo.FullName);
                                savedArchiveLogs++;
                            }
                            catch (Exception e)
                            {
                                Logs.AppError.Warning("Ошибка удаления логов: {0}", e.Message);
                            }
                        }
                    }
                }

                // Delete AD logs
                if (Directory.Exists("Advertising/Logs/Trace"))
                {
                    // This relative path resolves against the process working directory. Here
                    // every file not stamped today and at least five days old is removed.
                    Logs.AMQ.Info("Чистка логов рекламной программы");
                    dir = new DirectoryInfo("Advertising/Logs");
                    foreach (var logDir in dir.GetDirectories())
                    {
                        foreach (var fileInfo in logDir.GetFiles())
                        {
                            if (!GetDate(fileInfo.Name, out var date))
                            {
                                File.Delete(fileInfo.FullName);

                                Logs.AMQ.Debug("Файл {0} удален", fileInfo.FullName);
                                deleteLogs++;
                                continue;
                            }

                            if (today != fileInfo.Name.Split('.')[0] && date <= DateTime.Now.AddDays(-5))
                            {
                                File.Delete(fileInfo.FullName);
                                deleteLogs++;
                            }
                        }
                    }
                }

                // Loose files in the backup folder are all deleted. Version subfolders are handled
                // afterwards.
                if (Directory.Exists("../Data/BackUp"))
                {
                    foreach (var file in Directory.GetFiles("../Data/BackUp"))
                    {
                        Thread.Sleep(100);
                        File.Delete(file);
                        numberBackup++;
                    }

                    var currentVersion = ApplicationConfig.Instance.Point.Version;
                    var mainVersion = currentVersion.Split('.');

                    // The prefix is built from the first two version parts, so "3.7.12" gives
                    // "3.7.". Folders outside this major.minor line, or named exactly as the
                    // running version, are deleted.
                    var startWith = string.Join(".", mainVersion, 0, 2) + ".";
                    var directoryInfo = new DirectoryInfo("../Data/BackUp");

                    var del = directoryInfo.GetDirectories().Where(x =>
                        !x.Name.StartsWith(startWith, StringComparison.InvariantCultureIgnoreCase) || x.Name == currentVersion);
                    foreach (var versionDir in del)
                    {
                        Thread.Sleep(100);
                        versionDir.Delete(true);
                        numberVersion++;
                    }

                    // Among the remaining same-line folders, only the two newest by creation time
                    // survive.
                    del = directoryInfo.GetDirectories().Where(x => x.Name.StartsWith(startWith, StringComparison.InvariantCultureIgnoreCase))
                    .OrderByDescending(x => x.CreationTime).Skip(2);

                    foreach (var versionDir in del)
                    {
                        Thread.Sleep(100);
                        versionDir.Delete(true);
                        numberVersion++;
                    }

                }

                // Stored click records older than 100 days are pruned, then payment data is pruned
                // using the current time.
                TotalStorage.Instance.ClickScreen.RemoveClickButton(DateTime.Now.AddDays(-100));
                TotalStorage.Instance.PaymentsData.Remove(DateTime.Now);
                Thread.Sleep(5000);

                var volumeData = CalcFree();

                return
                    $"Видалено {deleteLogs}, архівовано {savedArchiveLogs} файлів логів; видалено {numberVersion} бекапів версій ПЗ; видалено {numberBackup} бекапів БД; вільно {volumeData}";
            }
            catch (ThreadAbortException)
            {
                // A thread abort, such as one raised by an external timeout, still reports the
                // counts gathered so far.
                var volumeData = CalcFree();

                return $"Чистка логов была прервана по таймауту. " +
                       $"Видалено {deleteLogs}, архівовано {savedArchiveLogs} файлів логів; видалено {numberVersion} бекапів версій ПЗ; видалено {numberBackup} бекапів БД; вільно {volumeData}";
            }
            catch (Exception e)
            {
                // Any other failure is logged in full, and only its message goes back to the
                // caller.
                Logs.AMQ.Error(e.ToString());
                return e.Message;
            }
            finally
            {
                _isProcess = false;
            }
        }

        /// <summary>
        /// The message is sent as Report. With a null exception, Message and StackTrace become
        /// empty strings.
        /// </summary>
        public static void SendBug(Exception exception, bool duplicateInLog = false, string message = null)
        {
            var bug = new Bug
            {
                Report = message,
                Message = exception != null ? exception.Message : string.Empty,
                StackTrace = exception != null ? exception.StackTrace : string.Empty,
                PointId = ApplicationConfig.Instance.Point.Id,
                MemberId = ApplicationConfig.Instance.Point.MemberId,
                Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
            };
            // Reading the entry assembly version and sending are wrapped, so a failure here only
            // produces a warning. The optional log copy below still happens.
            try
            {
                bug.SoftwareVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
                ClientMQ.Instance?.Send(EventCreator.Terminal, EventType.Bug, bug);
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
            }

            // With no exception, the caller's message is what gets logged.
            if (duplicateInLog)
                Logs.AppError.Warning(exception != null ? exception.ToString() : message);
        }

        /// <summary>
        /// Runs df through bash and keeps the last whitespace-separated field of the line for the
        /// volume, which is the avail column. For "/dev/sda2  12G" that gives "12G". The result is
        /// empty if no line matches, or the exception text if the command fails.
        /// </summary>
        private static string CalcFree()
        {
            var free = string.Empty;
            const string volume = "/dev/sda2";
            try
            {
                Helper.SystemCommand("/bin/bash", "-c \"df -h --output=source,avail | grep " + volume + " | grep -v grep\"",
                    null, true, false, (sender, e) =>
                    {
                        if (!string.IsNullOrEmpty(e.Data) && e.Data.Contains(volume))
                            free = e.Data.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Last();
                    }, out _, true);
            }
            catch (Exception ex)
            {
                free = ex.Message;
            }

            return free;
        }

        /// <summary>
        /// Takes the part of the name before the first dot, "yyyyMMdd", and inserts dashes to get
        /// "yyyy-MM-dd" for parsing. A stem shorter than six characters is treated as having no
        /// date.
        /// </summary>
        private static bool GetDate(string name, out DateTime date)
        {
            var stem = name.Split(new[] { '.' })[0];
            // Insert(6, ...) needs at least six characters, so shorter stems are rejected before
            // parsing.
            if (stem.Length < 6)
            {
                date = default(DateTime);
                return false;
            }
            // TryParse follows the current culture. A stem with non-digits, or an impossible month
            // or day, returns false, and CleanLogs then deletes that file.
            return DateTime.TryParse(stem.Insert(6, "-").Insert(4, "-"), out date);
        }
    }
}
