/*
 * Holds the one shared set of kiosk devices and the calls that find and start them: bill
 * validator, printer, modems, coin acceptor, POS terminal, NFC reader, car wash controller and
 * coffee cooker. Validator, printer, modem, balance and settings jobs each start a background
 * thread on Run with a TypeLoading value. Run holds one static lock, so these jobs run one at a
 * time and report through HandlerMessage instead of returning. The POS terminal, NFC reader, car
 * wash, coffee cooker and coin acceptor are set up on the caller's thread and return their result
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Providers.Hardware;
using Terminal.Providers.Hardware.BillValidator;
using Terminal.Providers.Hardware.CoinAcceptor;
using Terminal.Providers.Hardware.Coffee;
using Terminal.Providers.Hardware.Modem;
using Terminal.Providers.Hardware.PosTerminal;
using Terminal.Providers.Hardware.PosTerminal.Ingenico_iUC160B;
using Terminal.Providers.Hardware.PosTerminal.VeriFone;
using Terminal.Providers.Hardware.Printer;
using Terminal.Providers.Network;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;

namespace Terminal.Engine
{
    /// <summary>
    /// The constructor is private, so the only instance is the one the static constructor creates
    /// and Instance exposes.
    /// </summary>
    public class Equipment
    {
        private PrinterSettings _printerSettings;
        private ValidatorSettings _validatorSettings;
        private readonly BillValidatorConfig _validatorConfig;
        private readonly PrinterConfig _printerConfig;
        /// <summary>
        /// Static lock that Run holds for a whole job, so device jobs never overlap. It is created
        /// in the instance constructor, which runs only once.
        /// </summary>
        private static object _locking;
        /// <summary>
        /// Holds only the most recently started job thread. Each new job overwrites it, so
        /// StopThread can reach just that one.
        /// </summary>
        private Thread _thread;
        private BillValidator _validator;
        private Printer _printer;
        /// <summary>
        /// Set by FindModems and read by the Modem job in Run, which passes it to FindModem.
        /// </summary>
        private bool _is2modems;
        public CoffeeCooker CoffeeCooker { get; set; }
        public static Equipment Instance { get; }

        static Equipment()
        {
            Instance = new Equipment();
        }
        private Equipment()
        {
            _validatorConfig = new BillValidatorConfig();
            _printerConfig = new PrinterConfig();
            _locking = new object();
        }

        /// <summary>
        /// Returns true only when the last started job thread was still alive and Abort was called.
        /// It returns false if no job was started or the last one has finished.
        /// </summary>
        public bool StopThread()
        {
            if (_thread != null && _thread.IsAlive)
            {
                _thread.Abort();
                return true;
            }
            return false;
        }

        public BillValidator Validator
        {
            get => _validator;
            // Keeps _validatorConfig pointing at the same validator, because the start, stop and
            // settings jobs work through the config, not this field.
            set
            {
                _validator = value;
                _validatorConfig.Validator = value;
            }
        }
        public CoinAcceptor CoinAcceptor { get; set; }
        public Printer Printer
        {
            get => _printer;
            // Keeps _printerConfig in step with the printer the caller assigns.
            set
            {
                _printer = value;
                _printerConfig.Printer = value;
            }
        }
        public Modem[] Modems { get; set; }
        /// <summary>
        /// Raised on the job thread that did the work, not on the thread that called the starting
        /// method.
        /// </summary>
        public event ThreadCallBack HandlerMessage;
        public IPos PosTerminal { get; private set; }
        public Acs122u NfcReader { get; set; }


        /// <summary>
        /// Asynchronous: the result arrives through HandlerMessage with TypeLoading.Validate, not
        /// as a return value.
        /// </summary>
        public void FindValidator(string[] bussyPort)
        {
            _validatorConfig.BussyPort = bussyPort;
            // Each job thread is named after the calling thread plus a fixed suffix, so its log
            // lines can be traced back to the call that started it.
            _thread = new Thread(Run) { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_176" };
            _thread.Start(TypeLoading.Validator);
        }
        public void StartValidator()
        {
            // The caller's stack is logged only when no server is in use or for the one point id
            // compared here. The start job runs in every case.
            if (ApplicationConfig.Instance.NetworkSettings.UsedServer == ServerInterface.NotWork || ApplicationConfig.Instance.Point.Id == 8556)
                Logs.Debug.Debug("Старт прийому банкнот з " + LogsUtils.CleanStackTrace(Environment.StackTrace));

            _thread = new Thread(Run) { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_177" };
            // The StartReceiveBills job reports its bool result under TypeLoading.Validator, and
            // it starts the coin acceptor only when that result is true.
            _thread.Start(TypeLoading.StartReceiveBills);

        }
        public void StopValidator()
        {
            if (ApplicationConfig.Instance.NetworkSettings.UsedServer == ServerInterface.NotWork || ApplicationConfig.Instance.Point.Id == 8556)
                Logs.Debug.Debug("Зупинка прийому банкнот з " + LogsUtils.CleanStackTrace(Environment.StackTrace));

            _thread = new Thread(Run) { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_178" };
            // In the stop job, the coin acceptor is stopped whatever the bill stop result was.
            _thread.Start(TypeLoading.StopReceiveBills);

        }
        public void FindPrinter(string[] deniedPorts)
        {
            // The excluded list is the caller's ports plus every modem port and the validator port
            // known now. Example: deniedPorts {COM1}, one modem on COM3 and a validator on COM2
            // give {COM1, COM3, COM2}.
            var ports = new List<string>();
            if (deniedPorts != null && deniedPorts.Length > 0)
                ports.AddRange(deniedPorts);
            if (Modems != null)
                for (byte i = 0; i < Modems.Length; i++)
                    ports.Add(Modems[i].Port);
            if (_validator != null)
                ports.Add(_validator.Port);
            _printerConfig.DeniedPorts = ports.ToArray();
            _thread = new Thread(Run) { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_179" };
            _thread.Start(TypeLoading.Printer);
        }
        public void Print()
        {
            // The print result comes back through HandlerMessage tagged TypeLoading.Other.
            _thread = new Thread(Run) { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_180" };
            _thread.Start(TypeLoading.Print);
        }
        public void FindModems(bool is2modems)
        {
            // Stored before the thread starts because Run takes only the job type, so this flag
            // must already be in the field.
            _is2modems = is2modems;
            _thread = new Thread(Run) { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_181" };
            _thread.Start(TypeLoading.Modem);
        }
        public void GetModemBalance()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_182" };
            // The balance data is reported under TypeLoading.Balance.
            _thread.Start(TypeLoading.BalanceModem);
        }

        /// <summary>
        /// Picks the POS class by matching the configured protocol name against type names in the
        /// assembly that declares IPos. An empty protocol or no match returns false with the
        /// undefined-protocol message, and SingleOrDefault throws if two types share that name.
        /// </summary>
        public bool InitPosTeminal(out string msg, string profile)
        {
            Type posType = null;
            if (!string.IsNullOrEmpty(ApplicationConfig.Instance.PosSettings.Protocol))
                posType = Assembly.GetAssembly(typeof(IPos)).GetTypes().SingleOrDefault(x => x.Name == ApplicationConfig.Instance.PosSettings.Protocol);

            if (posType != null)
            {
                var pos = (IPos)Activator.CreateInstance(posType);
                // This model needs the ppp1 interface. If ppp1 is missing, a script is started to
                // bring it up through the active internet interface.
                if (pos is Ingenico_UC160B)
                {
                    string pppConnection = "ppp1";
                    var iface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name == pppConnection);
                    if (iface == default)
                    {
                        var connected = false;
                        // The three tries only look for an active internet interface. The first
                        // try that finds one starts the script once and then leaves the loop,
                        // whether or not ppp1 appeared.
                        for (byte i = 0; i < 3; i++)
                        {
                            Logs.PosTerminal.Info("Попытка установить соединение: " + (i + 1));
                            var (type, gateway, name) = SupportConnection.GetActiveInternetInterface();
                            if (name != null)
                            {
                                // The script runs on its own background thread, so this method can
                                // poll for ppp1 while the script keeps running and logging its
                                // output.
                                new Thread(() =>
                                {
                                    Logs.PosTerminal.Info($"Запускаем скрипт Виктора для проброса сети через {name}");
                                    Helper.SystemCommand(
                                    "sh",
                                    "ingenico_nfc.sh " + name,
                                    "/home/scripts",
                                    true,
                                    false,
                                    (sender, args) =>
                                    {
                                        if (!string.IsNullOrEmpty(args.Data))
                                            Logs.PosTerminal.Info("Виктора скрипт: " + args.Data);
                                    }, 
                                    out _,
                                    true);
                                }) { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_50" }.Start();
                                // Polls every 5 seconds, at most five times, so ppp1 has about 25
                                // seconds to appear.
                                for (byte j = 0; j < 5; j++)
                                {
                                    Thread.Sleep(5000);
                                    var iface2 = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name == pppConnection);
                                    if (iface2 != null)
                                    {
                                        connected = true;
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                        if (!connected)
                        {
                            msg = "не вдалося встановити з'єднання";
                            return false;
                        }
                        // Once ppp1 exists, this waits a further 5 seconds before Init is called.
                        Thread.Sleep(5000);
                    }
                }
                // Init gets a 60000 ms timeout and the POS folder under the work directory. On
                // success the same instance becomes PosTerminal and is also shared with the
                // cancel-payment command.
                if (pos.Init(out msg, profile, 60000, ApplicationConfig.Instance.WorkDir + "/POS"))
                {
                    CancelPaymentViaPosTerminalCommand.Pos = PosTerminal = pos;
                    return true;
                }
                else if (pos is VeriFone)
                {
                    // When a VeriFone terminal fails to init, a task waits 180 seconds and then
                    // queues a LoadCliche command with an empty parameter set. The method still
                    // returns false at once.
                    var threadName = Thread.CurrentThread.Name;
                    Task.Run(() =>
                    {
                        try
                        {
                            Thread.CurrentThread.SetName($"{threadName}/t_51");
                            Thread.Sleep(180000);
                            var parameters = new Dictionary<string, string>();
                            ClientMQ.AddAnyCommand(CommandType.LoadCliche, parameters);
                        }
                        catch (Exception ex)
                        {
                            Logs.AppError.Warning(ex.ToString());
                        }
                    });
                }
                pos = null;
            }
            else
            {
                Logs.PosTerminal.Warning("Тип устройства не определен");
                msg = "Невизначений протокол";
            }
            return false;
        }
        public bool InitNfcReader()
        {
            // Success needs both a true Init and a non-empty name. A true Init with an empty name
            // is logged and counts as failure, which leaves NfcReader unchanged.
            if (Acs122u.Instance.Init(out string name))
            {
                if (!string.IsNullOrEmpty(name))
                {
                    NfcReader = Acs122u.Instance;
                    NfcReader.Name = name;
                    Logs.CardReader.Info("Имя " + name);
                    return true;
                }
                Logs.CardReader.Info("Имя пустое");
            }
            return false;
        }
        public bool InitCarWashing(out string msg, string[] forbiddenPorts)
        {
            var washing = new CarWashing();
            // Washing is replaced only on success; a failed Init keeps any earlier controller.
            if (washing.Init(out msg, forbiddenPorts))
            {
                Washing = washing;
                return true;
            }
            return false;
        }
        public CarWashing Washing { get; private set; }

        public EventType InitCoffeeCooker(string[] forbiddenPorts)
        {
            // The returned event is passed to the caller either way. The CoffeeCooker property is
            // set only for the current or the old detected event.
            var eventType = CoffeeCooker.Instance.Find(forbiddenPorts);
            if (eventType == EventType.CoffeeCookerDetected || eventType == EventType.CoffeeCookerDetectedOld)
                CoffeeCooker = CoffeeCooker.Instance;
            return eventType;
        }


        /// <summary>
        /// Unlike the other searches, this runs on the caller's thread and returns directly. It
        /// excludes modem and validator ports but not a caller list, and it leaves CoinAcceptor
        /// null when nothing is found.
        /// </summary>
        public bool FindMicroCoin()
        {
            var ports = new List<string>();
            if (Modems != null)
                for (byte i = 0; i < Modems.Length; i++)
                    ports.Add(Modems[i].Port);
            if (_validator != null)
                ports.Add(_validator.Port);
            CoinAcceptor = MicroCoinConfig.FindMicroCoin(ports.ToArray());
            return CoinAcceptor != null;
        }

        public void GetSettings(TypeLoading type)
        {
            // Job types other than Validator and Printer pass through unchanged, so
            // SaveValidatorSet or SavePrinterSet run their own cases in Run.
            _thread = new Thread(Run) { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_175" };
            // The configurator asks for stored settings as Validator/Printer
            _thread.Start(type == TypeLoading.Validator ? TypeLoading.ValidatorSet : type == TypeLoading.Printer ? TypeLoading.PrinterSet : type);
        }
        /// <summary>
        /// Runs one job under the static lock. Any exception is logged as a warning, and no
        /// HandlerMessage is raised for that job, so a caller waiting for the event receives
        /// nothing.
        /// </summary>
        private void Run(object type)
        {
            lock (_locking)
            {
                try
                {
                    switch ((TypeLoading)type)
                    {
                        case TypeLoading.ValidatorSet:
                            // The loaded settings are kept in the field, and a later
                            // SaveValidatorSet job writes back this same object. If no load ran
                            // first, that field is null when saved.
                            _validatorSettings = _validatorConfig.GetValidatorSettings();
                            HandlerMessage?.Invoke(TypeLoading.Validator, _validatorSettings);
                            break;
                        case TypeLoading.PrinterSet:
                            // Kept for a later SavePrinterSet job, which saves whatever this field
                            // holds at that time.
                            _printerSettings = _printerConfig.GetPrinterSettings();
                            HandlerMessage?.Invoke(TypeLoading.Printer, _printerSettings);
                            break;
                        case TypeLoading.Modem:
                            // Two modems are reported as two arguments and one modem as a single
                            // argument. A null result is reported as a null argument.
                            Modems = NetworkConfig.Instance.FindModem(_is2modems);
                            if (HandlerMessage != null)
                            {
                                if (Modems != null)
                                {
                                    if (Modems.Length > 1)
                                        HandlerMessage(TypeLoading.Modem, Modems[0], Modems[1]);
                                    else
                                        HandlerMessage(TypeLoading.Modem, Modems[0]);
                                }
                                else HandlerMessage(TypeLoading.Modem, null);
                            }
                            break;
                        case TypeLoading.BalanceModem:
                            var data = NetworkConfig.Instance.GetBalance();
                            HandlerMessage?.Invoke(TypeLoading.Balance, data);
                            break;
                        case TypeLoading.Validator:
                            _validator = _validatorConfig.FindBillValidator();
                            // The search result is reported under Validate, while the settings and
                            // start jobs use Validator.
                            HandlerMessage?.Invoke(TypeLoading.Validate, _validator);
                            break;
                        case TypeLoading.StartReceiveBills:
                            var start = _validatorConfig.StartValidator();
                            // The kiosk (009 Monogame.HandlerMessage) reads the start result as Validator
                            HandlerMessage?.Invoke(TypeLoading.Validator, start);
                            // A coin acceptor counts only when it exists and is initialized, and
                            // it starts only after bill intake started successfully.
                            if (CoinAcceptor != null && CoinAcceptor.IsInitialized && start)
                            {
                                var startCoin = MicroCoinConfig.StartCoin();
                                HandlerMessage?.Invoke(TypeLoading.CoinStart, startCoin);
                            }
                            break;
                        case TypeLoading.StopReceiveBills:
                            var stop = _validatorConfig.StopValidator();
                            HandlerMessage?.Invoke(TypeLoading.StopReceiveBills, stop);
                            if (CoinAcceptor != null && CoinAcceptor.IsInitialized)
                            {
                                var stopCoin = MicroCoinConfig.StopCoin();
                                HandlerMessage?.Invoke(TypeLoading.CoinStop, stopCoin);
                            }
                            break;
                        case TypeLoading.Printer:
                            // Rebuilt when the job runs from DeniedPorts plus the current modem
                            // and validator ports. Devices found after FindPrinter are therefore
                            // also skipped, though the list can hold the same port twice.
                            var ports = new List<string>();
                            if (_printerConfig.DeniedPorts != null && _printerConfig.DeniedPorts.Length > 0)
                                ports.AddRange(_printerConfig.DeniedPorts);
                            if (Modems != null)
                                for (byte i = 0; i < Modems.Length; i++)
                                    ports.Add(Modems[i].Port);
                            if (_validator != null)
                                ports.Add(_validator.Port);
                            _printer = PrinterConfig.FindPrinter(ports.ToArray());
                            // The printer search result is reported under Print, not Printer.
                            HandlerMessage?.Invoke(TypeLoading.Print, _printer);
                            break;
                        case TypeLoading.Print:
                            var printResult = PrinterConfig.Print();
                            HandlerMessage?.Invoke(TypeLoading.Other, printResult);
                            break;
                        // The two save jobs raise no event, so callers get no confirmation through
                        // HandlerMessage.
                        case TypeLoading.SaveValidatorSet:
                            _validatorConfig.SaveValidatorSettings(_validatorSettings);
                            break;
                        case TypeLoading.SavePrinterSet:
                            PrinterConfig.SavePrinterSettings(_printerSettings);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            }
        }
    }
}
