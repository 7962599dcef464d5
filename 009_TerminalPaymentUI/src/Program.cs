/*
 * Starts the payment program: it registers code-page encodings for logging, tunes the thread pool,
 * reads command-line arguments and, when run as root, rewrites the resolver files before running
 * the Monogame instance until it exits. Exceptions that escape the run loop and unhandled
 * exceptions from any thread are sorted by their message text in much the same way. Database open
 * or corruption errors lead to a copy-and-replace of the matching SQLite file and then a process
 * kill. Graphics driver errors lead to a terminal reboot, and other errors are stored as a
 * bug-report event through WriteReport. Restoring holds a reflected method, its target and its
 * arguments so the call can be made later.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Terminal.Entities;
using Terminal.ManagerApplication;
using static Terminal.Providers.Helper;
using Terminal.Providers.Network;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using Path = System.IO.Path;


namespace Terminal.Payment.UI
{
    static class Program
    {
        /// <summary>
        /// Holds the running instance so the unhandled-exception handler can call Exit on it; it
        /// stays null until Main constructs it.
        /// </summary>
        private static Monogame _game;
        /// <summary>
        /// Set only after Run returns inside the using block; both handlers read it to tell
        /// shutdown-time exceptions from real failures.
        /// </summary>
        private static bool _exit;
        /// <summary>
        /// Main returns this value; it stays 0 unless it is assigned through the internal setter.
        /// </summary>
        internal static int ExitCode { get; set; }


        /// <summary>
        /// Returns 0 for --version and after a restart request, and ExitCode otherwise; a database
        /// recovery or a reboot may instead end the process without returning.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Логи пишутся в cp1251: на .NET 10 кодовую страницу регистрируем до первой записи.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            Logs.Main.Info("СТАРТ ПЛАТЕЖНОЙ ПРОГРАММЫ");

            Thread.CurrentThread.SetName("Main");
            // The maximum is set before the minimum because SetMinThreads fails when the new
            // minimum exceeds the current maximum; 200 is within 500.
            ThreadPool.SetMaxThreads(500, 500);
            ThreadPool.SetMinThreads(200, 200);
            bool isTest = false;

            int id = Process.GetCurrentProcess().Id;
            // Apart from --version, the first argument is joined with this process id, so args[0]
            // "1234" and id 5678 give "1234 5678"; "--test" also goes on to this path.
            if (args.Length > 0)
            {
                if (args[0] == "--version")
                {
                    Console.WriteLine(Assembly.GetExecutingAssembly().GetName().Version);
                    return 0;
                }

                if (args[0] == "--test")
                    isTest = true;

                Logs.Main.Info("Received WatchDog process - {0}", args[0]);
                CommandProcessor.IdMainProcesses = args[0] + " " + id;
            }
            else
                CommandProcessor.IdMainProcesses = id.ToString();

            try
            {
                // This runs only as root and only when a file named DNS exists in the current
                // directory; any failure is logged as a warning and startup continues.
                if (System.Environment.UserName == "root" && File.Exists("DNS"))
                {
                    string Text = File.ReadAllText("DNS");
                    File.WriteAllText("/etc/resolv.conf", Text);

                    File.WriteAllText("/etc/hosts", "127.0.0.1 localhost");
                }
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
            }

            // The handler is registered before the game is created, so exceptions on other threads
            // while the game runs reach CurrentDomain_UnhandledException.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;          

            try
            {
                // _exit is set before the using block disposes the game, so an exception thrown
                // during disposal reaches the catch with _exit already true.
                using (_game = new Monogame(isTest))
                {
                    _game.Run();

                    _exit = true;
                }

                Logs.Main.Info("Выход из программы");
            }
            catch (Exception ex)
            {
                // Such exceptions return at once and skip both the error handling and
                // Commons.OwnDispose.
                if (_exit)
                    return ExitCode;

                string error = ex.ToString();
                Logs.AppError.Error("Критическая ошибка: {0}", error);

                // No error window is shown for runtime-shutdown messages or for stack traces
                // passing through DeleteGLTexture.
                if (!ex.Message.Contains("Runtime is shutting down") && !ex.StackTrace.Contains("DeleteGLTexture"))
                    Manager.ShowError(error, false);

                // Backslashes become slashes and quotes become hyphens; the round trip through '$'
                // leaves newlines as they were, but any '$' already in the text also becomes a
                // newline.
                string newErr = ex.ToString().Replace('\n', '$');
                newErr = newErr.Replace('\\', '/');
                newErr = newErr.Replace('$', '\n');
                newErr = newErr.Replace('\'', '-');
                newErr = newErr.Replace('"', '-');

                // Graphics-mode errors are cut to their first 200 characters.
                if (newErr.Contains("OpenTK.Graphics.GraphicsModeException") || newErr.Contains("OpenTK.Platform.X11.X11GraphicsMode.SelectGraphicsMode"))
                    newErr = newErr.Substring(0, 200);

                if (newErr.Contains("Не удалось открыть подключение к базе") || newErr.Contains("The database disk image is malformed"))
                {
                    // The database files are replaced only when no payment, payment loading or
                    // bad-print page is current; otherwise a bug is sent and a reboot is queued
                    // instead.
                    if ((InterfaceSettings.CurentPage != InterfacePage.LoadingPay) && (InterfaceSettings.CurentPage != InterfacePage.Payment) && (InterfaceSettings.CurentPage != InterfacePage.BadPrint))
                    {
                        // Dictionaries is the default; Payments is checked first, so text that
                        // names both Payments.sqlite and Settings.sqlite picks Payments.
                        string name = "Dictionaries";

                        if (newErr.Contains("Payments.sqlite"))
                            name = "Payments";
                        else if (newErr.Contains("Settings.sqlite"))
                            name = "Settings";

                        Logs.AppError.Info("Восстанавливаем базу данных");
                        // A leftover temp file is removed because File.Copy without overwrite
                        // throws when the destination exists.
                        if (File.Exists(Environment.CurrentDirectory + "/_temp.sqlite"))
                            File.Delete(Environment.CurrentDirectory + "/_temp.sqlite");

                        File.Copy(Environment.CurrentDirectory + "/" + name + ".sqlite", Environment.CurrentDirectory + "/_temp.sqlite");

                        Thread.Sleep(1000);
                        // File.Replace moves the temp copy over ../Data/<name>.sqlite and keeps
                        // the previous file in ../Data/BackUp under a name with a two-digit year,
                        // month and day suffix.
                        File.Replace(Environment.CurrentDirectory + "/_temp.sqlite", Environment.CurrentDirectory + "/../Data/" + name + ".sqlite", Environment.CurrentDirectory + "/../Data/BackUp/" + name + "_" + DateTime.Now.ToString("yy-MM-dd") + ".sqlite");

                        // Kill ends the process at once, so nothing after this point in Main runs.
                        Process.GetCurrentProcess().Kill();
                    }
                    else
                    {
                        string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                        NetworkCommons.SendBug(ex, true, string.Format("Не перехваченое исключение в {0}", version));
                        ClientMQ.AddCommandReboot("проблем с базой данных");
                    }
                }
                else
                {
                    string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    uint pointId = 0;

                    try
                    {
                        pointId = ApplicationConfig.Instance.Point.Id;
                    }
                    catch (Exception) { }

                    // The report is stored as an event; WriteReport reads the version and the
                    // point itself.
                    WriteReport(ex.Message, ex.StackTrace);
                }


                // For these messages a restart is queued and Main returns 0 without calling Exit
                // or Commons.OwnDispose.
                if (newErr.Contains("Non-negative number required") || newErr.Contains("JsonSerializationException"))
                {
                    ClientMQ.AddCommandRestart("возникновения ошибки");
                    return 0;
                }

                // The reboot runs on a pool thread named after the current thread plus "/t_9". The
                // 11-second sleep outlasts Reboot's 10-second wait, so Manager.Reboot is called
                // before Main goes on to Exit and disposal.
                if (newErr.Contains("OpenTK.Graphics.GraphicsModeException") || newErr.Contains("OpenTK.Platform.X11.X11GraphicsMode.SelectGraphicsMode") || newErr.Contains("Microsoft.Xna.Framework.Graphics.NoSuitableGraphicsDeviceException"))
                {
                    string name = Thread.CurrentThread.Name;
                    Task.Run(() =>
                             {
                                 try
                                 {
                                     Thread.CurrentThread.SetName(name + "/t_9");
                                     Reboot("проблем с графическим драйвером");
                                 }
                                 catch (Exception e)
                                 {
                                     Logs.AppError.Warning(e.ToString());
                                 }
                             });
                    Thread.Sleep(11000);
                }

                // Loading TerminalUI.exe here only reads its assembly version; the helper runs
                // only when that version starts with "7.1".
                if (newErr.Contains("Shader Compilation Failed") && Assembly.LoadFile(Path.GetFullPath("TerminalUI.exe")).GetName().Version.ToString().StartsWith("7.1", StringComparison.InvariantCulture))
                {
                    SystemCommand("mono", "7.1to7.0.exe", null, false, false, null, out string _, true);
                }

                // The null check covers a constructor that threw before _game was assigned.
                _game?.Exit();
            }

            Commons.OwnDispose();
            return ExitCode;
        } 


        /// <summary>
        /// Logs the cause, waits 10 seconds, then calls Manager.Reboot; the cause is only formatted
        /// into the log line.
        /// </summary>
        private static void Reboot(object cause)
        {
            Logs.Main.Info("Перезагружаем терминал по причине {0}", cause);
            Thread.Sleep(10000);
            Manager.Reboot();
        }


        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The handler unsubscribes first, so it runs at most once per process even if handling
            // throws again.
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            string error = e.ExceptionObject.ToString();
     
            if (!_exit)
                Logs.AppError.Error("Не перехваченое исключение: {0}", error); 

            // Returning here does nothing more; in .NET the runtime still ends the process after
            // the handlers return.
            if (error.Contains("Handle is not initialized."))
                return;


            // Errors that mention the printer port only queue a restart and skip the error window
            // and the report.
            if (error.Contains("/dev/usb/lp"))
            {
                ClientMQ.AddCommandRestart("зникнення порта /dev/usb/lp* принтера");
                return;
            }

            if (!_exit)
                Manager.ShowError(error, false);

            string newErr = e.ExceptionObject.ToString().Replace('\n', '$');
            newErr = newErr.Replace('\\', '/');
            newErr = newErr.Replace('$', '\n');
            newErr = newErr.Replace('\'', '-');
            newErr = newErr.Replace('"', '-');

            if (newErr.Contains("OpenTK.Graphics.GraphicsModeException") || newErr.Contains("OpenTK.Platform.X11.X11GraphicsMode.SelectGraphicsMode"))
                newErr = newErr.Substring(0, 200);

            if (newErr.Contains("Не удалось открыть подключение к базе") || newErr.Contains("The database disk image is malformed"))
            {
                if ((InterfaceSettings.CurentPage != InterfacePage.LoadingPay) && (InterfaceSettings.CurentPage != InterfacePage.Payment) && (InterfaceSettings.CurentPage != InterfacePage.BadPrint))
                {
                    Logs.AppError.Info("Обновляем базу данных");
                    string name = "Dictionaries";

                    if (newErr.Contains("Payments.sqlite"))
                        name = "Payments";
                    else if (newErr.Contains("Settings.sqlite"))
                        name = "Settings";

                    Logs.AppError.Info("Восстанавливаем базу данных");

                    // The copy is made under TotalStorage.Instance.WorkDir, while File.Replace
                    // below reads _temp.sqlite from the current directory, so it finds the copy
                    // only when the two paths name the same directory.
                    if (File.Exists(TotalStorage.Instance.WorkDir + "/_temp.sqlite"))
                        File.Delete(TotalStorage.Instance.WorkDir + "/_temp.sqlite");

                    File.Copy(TotalStorage.Instance.WorkDir + "/" + name + ".sqlite", TotalStorage.Instance.WorkDir + "/_temp.sqlite");

                    Thread.Sleep(1000);
                    File.Replace(Environment.CurrentDirectory + "/_temp.sqlite", Environment.CurrentDirectory + "/../Data/" + name + ".sqlite", Environment.CurrentDirectory + "/../Data/BackUp/" + name + "_" + DateTime.Now.ToString("yy-MM-dd") + ".sqlite");
                    Process.GetCurrentProcess().Kill();
                }
                else
                {
                    // During payment pages the bug is sent and the process is killed, without the
                    // reboot request that Main queues.
                    NetworkCommons.SendBug(e.ExceptionObject as Exception, true, "Не перехваченое исключение");
                    Process.GetCurrentProcess().Kill();
                }
            }
            else
            {
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                uint pointId = 0;
                try
                {
                    pointId = ApplicationConfig.Instance.Point.Id;
                }
                catch (Exception) { }

                // ExceptionObject need not be an Exception; in that case its ToString text is
                // reported with an empty stack trace.
                Exception exception = e.ExceptionObject as Exception;
                if (exception != null)
                    WriteReport(exception.Message, exception.StackTrace);
                else
                    WriteReport(e.ExceptionObject.ToString(), "");

            }

            if (newErr.Contains("OpenTK.Graphics.GraphicsModeException") || newErr.Contains("OpenTK.Platform.X11.X11GraphicsMode.SelectGraphicsMode") || newErr.Contains("Microsoft.Xna.Framework.Graphics.NoSuitableGraphicsDeviceException"))
            {
                // Here Reboot runs on this thread, so its 10-second wait comes before the further
                // 11-second sleep.
                Reboot("проблем с графическим драйвером");
                Thread.Sleep(11000);
            }
            else if (newErr.Contains("wrapper managed-to-native"))
            {
                Reboot("проблем с mono");
                Thread.Sleep(11000);
            }

            _game.Exit();
        }


        /// <summary>
        /// Fills a Bug from the configured point when Point is set, else takes the version from
        /// TerminalUI.exe. If reading either throws, the warning is logged and "unknown", 0 and 0
        /// are kept; the bug is then stored as a ReportBugIsCreated event from the software.
        /// </summary>
        static void WriteReport(string message, string stackTrace)
        {
            string version = "unknown";
            uint memberId = 0;
            uint pointId = 0;

            try
            {
                if (ApplicationConfig.Instance.Point != null)
                {
                    version = ApplicationConfig.Instance.Point.Version;
                    memberId = ApplicationConfig.Instance.Point.MemberId;
                    pointId = ApplicationConfig.Instance.Point.Id;
                }
                else
                {
                    version = Assembly.LoadFile(Path.GetFullPath("TerminalUI.exe")).GetName().Version.ToString();
                }
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
            }

            // The bug date has minute precision, while the event date below keeps seconds.
            Bug bug = new Bug
                      {
                          Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                          Report = "Не перехоплений вийняток в платіжній програмі",
                          Message = message,
                          StackTrace = stackTrace,
                          SoftwareVersion = version,
                          PointId = pointId,
                          MemberId = memberId
                      };

            TotalStorage.Instance.EventsData.Store(new Event(0) {Creator = EventCreator.Software, Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Type = EventType.ReportBugIsCreated, Value = bug});
        }
    }

    /// <summary>
    /// Holds a method found by name on T together with its target object and arguments, so the call
    /// can be invoked later by whoever holds the instance.
    /// </summary>
    public class Restoring
    {
        public int Id { get; set; }
        public System.Reflection.MethodInfo _MethodInfo { get; set; }
        public object _object { get; set; }
        public object[] _params { get; set; }

        public static Restoring CreateObject<T>(object classObject, string nameFunction, object[] param)
        {
            Restoring restoring = new Restoring();
            // GetMethod looks up public methods only; it returns null for an unknown name and
            // throws when the name is overloaded.
            restoring._MethodInfo = typeof(T).GetMethod(nameFunction);
            restoring._object = classObject;

            restoring._params = param;
            // The Id is the first four bytes of a new Guid read as an Int32.
            restoring.Id = BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0);

            return restoring;
        }

        /// <summary>
        /// Any exception, including a null method or wrong arguments, is logged and not rethrown,
        /// and the method's return value is discarded.
        /// </summary>
        public void Invoke()
        {
            try
            {
                _MethodInfo.Invoke(_object, _params);
            }
            catch (Exception e)
            {
                Logs.AppError.Error("Ошибка рефлексивного вызова метода {0}", e.Message + Environment.NewLine + e.StackTrace);
            }
        }
    }
}
