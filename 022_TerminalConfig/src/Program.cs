/*
 * Starts the configurator. It logs the start, reads the screen scaling factors from app settings,
 * and decides from the command line whether Form1 requires authorization and whether the debug
 * button is hidden, then runs Form1. An exception escaping Application.Run is logged and stored as
 * an event, and Main returns ExitCode as the process exit code. Exceptions unhandled on any thread
 * are logged and stored the same way, and also notify the watchdog with this process's id.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Terminal.Entities;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;

namespace Terminal.Config
{
    internal static class Program
    {
        /// <summary>
        /// Returned from Main as the process exit code; it stays 0 unless assigned.
        /// </summary>
        internal static int ExitCode { get; set; }

        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Logs.Main.Info("СТАРТ КОНФІГУРАТОРА");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            try
            {
                //  масштабирование размера формы, зависемое от разрешения экрана
                Commons.HorizontalScaling = float.TryParse(ConfigurationManager.AppSettings["horizontScaling"], NumberStyles.Float, CultureInfo.InvariantCulture, out float val) ? val : 6.55f;
                // Parsing with the invariant culture reads a dot as the decimal point whatever the
                // system locale; a missing or unparsable setting falls back to 6.55 horizontally
                // and 14 vertically.
                Commons.VerticalScaling = float.TryParse(ConfigurationManager.AppSettings["verticalScaling"], NumberStyles.Float, CultureInfo.InvariantCulture, out val) ? val : 14f;
                //  разбор параметра 
                if (args.Length == 0) // без параметра при простом запуске
                    Form1.NeedAutorize = true;
                else
                {
                    Form1.NeedAutorize = args[0]!= "ok"; // "ok" код разблокировки при следующем запуске
                    // The second argument is checked only when a first is present, so nodebug
                    // given alone is read as the first argument: it still requires authorization
                    // and does not hide the button.
                    if (args.Length > 1 && args[1] == "nodebug")  // параметр "nodebug" скрывает кнопку 'Системные параметры'
                        Commons.WithoutDebugButton = true;
                }

                Application.Run(new Form1());
            }
            catch (Exception ex)
            {
                Logs.AppError.Error("Трассировка стека: " + ex.StackTrace + Environment.NewLine + "Сообщение: " + ex.Message);
                var ver = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                WriteReport($"Не перехваченое исключение в {ver}: {ex}");
            }
            return ExitCode;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logs.AppError.Error("Не перехваченое исключение: {0}", e.ExceptionObject.ToString());
            var ver = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            WriteReport($"Не перехваченое исключение в {ver}: {e.ExceptionObject}");
            TcpClientForWatchdog.Send("config " + System.Diagnostics.Process.GetCurrentProcess().Id);
        }

        private static void WriteReport(string report)
        {
            TotalStorage.Instance.EventsData.Store(new Event(0) { Creator = EventCreator.Config, Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Type = EventType.ConfigInformationMessage, Value = report });
        }
    }
}
