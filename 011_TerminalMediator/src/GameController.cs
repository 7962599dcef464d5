/*
 * Runs the game as a separate mono process and hosts a local WCF endpoint through which the game
 * reports loading and its result. A single shared instance builds the host in its constructor, and
 * StartWcfHost must open it before the game can reach it. StartGame stores the cheque ids, starts
 * the game, logs its output and blocks until it exits, keeping the process in a field meanwhile.
 * When statistics arrive, the handler sends the result to billing up to three times and queues a
 * deferred sending task if no attempt returns Done. In both cases it starts a thread that, 13
 * seconds later, leaves the game page and stops the game if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Threading;
using GameWcfService;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.Providers;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Mediator
{
    /// <summary>
    /// Управляет запуском игры и WCF-хостом для получения ее результатов
    /// </summary>
    public class GameController
    {
        private ServiceHost _host;
        /// <summary>
        /// Set by StartGame and read by the statistics handler, so a result is sent with the
        /// cheques of the latest start.
        /// </summary>
        private UInt32[] _chequesId;
        /// <summary>
        /// Holds the running game process, and is null when no game runs. The finishing thread
        /// reads it to stop the game.
        /// </summary>
        private Process _process;

        /// <summary>
        /// Raised when the WCF service reports that the game has loaded.
        /// </summary>
        public event Action OnGameLoaded;

        static public GameController Instance { get; private set; }

        static GameController()
        {
            GameController.Instance = new GameController();
        }

        private GameController()
        {
            #region Настойки транспорта WCF для связи с Игрой
            BasicHttpBinding binding = new BasicHttpBinding();
            binding.TransferMode = TransferMode.Buffered;
            binding.MaxBufferPoolSize = 200;
            // Each message may be at most 2,000,000 bytes. The timeouts below are given in
            // seconds: 10000 s for open and close, and 60000 s for send and receive.
            binding.MaxBufferSize = 2000000;
            binding.CloseTimeout = TimeSpan.FromSeconds(10000);
            binding.MaxReceivedMessageSize = 2000000;
            binding.MessageEncoding = WSMessageEncoding.Text;
            binding.OpenTimeout = TimeSpan.FromSeconds(10000);
            binding.ReceiveTimeout = TimeSpan.FromSeconds(60000);
            binding.SendTimeout = TimeSpan.FromSeconds(60000);
            binding.TextEncoding = Encoding.UTF8;
            // A loopback address on port 10135, so the endpoint is reachable only from the same
            // machine.
            Uri baseAddress = new Uri("http://127.0.0.1:10135");
            #endregion

            // No base addresses are given; the full address is supplied with the endpoint below.
            _host = new ServiceHost(typeof(WcfService), new Uri[0]);

            #region Корневой узел пакета данных
            _host.AddServiceEndpoint(typeof(IWcfService),// указываем класс, который содержит сигнатуру контракта
                binding,//настройки транспорта             
                baseAddress// базовый  URI-адрес сервера.
                    );
            #endregion

            #region Настройки сервера             
            // добавляем обработчик исключения
            _host.Faulted += Host_Faulted;
            #endregion

            // Handlers are attached to static events of WcfService. The statistics event expects a
            // GameResultResponce from its handler.
            WcfService.OnStatisticGotten += WcfService_OnStatisticGotten;
            WcfService.OnGameLoaded += ()=> OnGameLoaded?.Invoke();
        }

        /// <summary>
        /// The finalizer closes the host when the instance is collected; it is the only caller of
        /// StopWcfHost here.
        /// </summary>
        ~GameController()
        {
            StopWcfHost();
        }

        private GameResultResponce WcfService_OnStatisticGotten(int status, int score, int gameTime, GameCurrency[] currencies)
        {
            try
            {
                BillingProtocol bills = new BillingProtocol();
                GameResultResponce result;
                // ↓↓↓  3 Попытки  ↓↓↓
                for (byte attempts = 0; attempts < 3; attempts++)
                {
                    // All three attempts run back to back with no pause. A result other than Done
                    // leads to the next attempt.
                    result = bills.SendGameResult(_chequesId, status, score, gameTime, currencies);
                    if ((PaymentStatus)result.Result == PaymentStatus.Done)
                        return result;
                }
                // Не легло - тогда начинается приседание.

                var task = Entities.DepositionTask.CreateObject<DepositedSending>(DepositedSending.Instance, "DepositedSendingGameResult", new object[]
                {
                    _chequesId,
                    status,
                    score,
                    gameTime,
                    currencies,

                }, TaskType.Normal, string.Empty);
                // The task is stored in TotalStorage and then handed to the execution queue.
                TotalStorage.Instance.TaskData.Store(task);
                ExecuteDepositionTask.Instance.Enqueue(task);

                // Null tells the event's caller that billing did not confirm the result and
                // sending was deferred.
                return null;
            }
            finally
            {
                // The finally block runs after a confirmed send, after deferral and after an
                // exception alike. The background thread does not keep the application alive.
                new Thread(new ThreadStart(()=> {
                    try
                    {
                        Thread.Sleep(13000);
                        if (InterfaceSettings.CurentPage == InterfacePage.GameRun)
                            InterfaceSettings.SetCurentPage();

                        if (_process != null && !_process.HasExited)
                        {
                            // Sends SIGQUIT through the kill command and gives the game 2 seconds
                            // to exit before Kill stops it.
                            Process.Start("kill", "-SIGQUIT " + _process.Id);
                            Thread.Sleep(2000);
                            // The null-conditional call covers the case where StartGame's finally
                            // block cleared the field during the 2-second wait.
                            _process?.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Warning(ex.ToString());
                    }
                })){ IsBackground = true, Name = Thread.CurrentThread.Name + "/t_156" }.Start();
            }
        }

        public void StartGame(string touch, UInt32[] chequesId, UInt32 pointMaxScore, UInt32 pointMinTime, UInt32 networkMaxScore, UInt32 networkMinTime)
        {
            _chequesId = chequesId;
            // Screen size is derived from a 1280x1024 base. With ResolutionScale [1.5, 0.75], the
            // last two arguments are 1920 and 768.
            string args = touch + " " + pointMaxScore + " " + pointMinTime + " " + networkMaxScore + " " + networkMinTime
                + " " + Common.Instance.ResolutionScale[0] * 1280f
                + " " + Common.Instance.ResolutionScale[1] * 1024f;

            Logs.Game.Debug("Запускаем игру с аргументам: " + args);
            try
            {
                using (Process arcProcess = new Process())
                {
                    arcProcess.StartInfo.FileName = "mono";
                    arcProcess.StartInfo.Arguments = "--debug SisGame.exe " + args; //--debug — для скачивания дебажных символов с gdb
                    // The game folder is "Game" beside the work directory. For example, a work
                    // directory of /opt/term/app gives /opt/term/Game.
                    arcProcess.StartInfo.WorkingDirectory = Directory.GetParent(ApplicationConfig.Instance.WorkDir).FullName + "/Game";
                    arcProcess.StartInfo.UseShellExecute = false;
                    arcProcess.StartInfo.CreateNoWindow = true;
                    // Both streams are redirected so BeginErrorReadLine and BeginOutputReadLine
                    // can log them. Stderr lines are logged as errors and stdout lines as info,
                    // and empty lines are skipped.
                    arcProcess.StartInfo.RedirectStandardError = true;
                    arcProcess.StartInfo.RedirectStandardOutput = true;

                    arcProcess.ErrorDataReceived += (object sender, DataReceivedEventArgs e) =>
                    {
                        if (!string.IsNullOrEmpty(e.Data))
                            Logs.Game.Error("Game: " + e.Data);
                    };
                    arcProcess.OutputDataReceived += (object sender, DataReceivedEventArgs e) =>
                    {
                        if (!string.IsNullOrEmpty(e.Data))
                            Logs.Game.Info("Game: " + e.Data);
                    };
                    arcProcess.Start();
                    arcProcess.BeginErrorReadLine();
                    arcProcess.BeginOutputReadLine();

                    // The field is set only after Start succeeds. WaitForExit then blocks the
                    // caller until the game ends.
                    _process = arcProcess;
                    arcProcess.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
            }
            finally
            {
                // The field is cleared whether the game exited or failed to start, so the
                // finishing thread does not act on an ended process.
                _process = null;
            }

            Logs.Game.Debug("Выход с игры");
        }

        public void StartWcfHost()
        {
            // Open is called only when the host is not already open, so repeated calls do nothing.
            if (_host.State != CommunicationState.Opened)
            {
                _host.Open();
                Logs.Game.Info("PaymentSoft: Запустили WCF...");
            }
        }

        void StopWcfHost()
        {
            _host?.Close();
            Logs.Game.Info("PaymentSoft: ...Зупинили WCF");
        }

        /// <summary>
        /// Действие, выполняемое при сбое хоста.
        /// </summary>
        /// <param name="sender">Экземпляр класса ServiceHost</param>
        /// <param name="e">Дополнительные параметры обработчика сбоя.</param>
        private void Host_Faulted(object sender, EventArgs e)
        {
            // A fault is only logged; the host is not reopened here.
            Logs.Game.Warning("PaymentSoft: " + sender.ToString());
        }
    }
}
