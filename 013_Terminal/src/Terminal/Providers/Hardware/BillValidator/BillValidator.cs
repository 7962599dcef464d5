/*
 * Drives a family of serial bill validators. Protocol subclasses supply Init, the currency and
 * bill receiving. This base class keeps the serial port, the worker-thread flags, the last device
 * state and the cached cassette status in static fields, so every instance in the process sees the
 * same values. Find gathers candidate ports from the OS, from dmesg and from an optional script,
 * then runs each protocol subclass through the public Init and returns the first instance whose
 * state is not a failure. Cassette and status changes flow from subclasses into ValidatorState,
 * which calls back here to update the cache and raise events.
 */
using SOLVEREX.Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Providers.Hardware.BillValidator;
using Terminal.Service.Loging;
using EventType = Terminal.Entities.EventType;

namespace Terminal.Providers.Hardware.BillValidator
{
    public abstract class BillValidator : IDisposable
    {
        #region Fields

        protected string RejectingCause { get; set; }

        public static bool EnableAllPorts { get; set; }

        #endregion

        #region Events

        public event CasseteStatusChangedEventHandler CasseteStatusChangedEvent;
        public event Action ValidatorBecameNormal;
        public event Action<int> SuspiciousOperation;
        public event Action<ValidatorStatus> ValidatorStatusChanged;
        public event Action ValidatorFailed;
        /// <summary>
        /// This event is static, so progress from every Find call goes to the same subscribers; it
        /// is raised with a TypeAction and either a string array, an index or a message string.
        /// </summary>
        public static event DeliveFindAction OnChangeIteration;
        public event Action ValidatorDidNotTurnOn;

        /// <summary>
        /// Sets Status.CurrentStatus directly instead of calling ChangeStatus, so
        /// ValidatorStatusChanged is not raised here and only ValidatorBecameNormal fires;
        /// _lastState is static, so this clears the state seen by all instances.
        /// </summary>
        protected void SendValidatorBecameNormal()
        {
            Logs.BillValidator.Debug("Купюроприемник был восстановлен с " + Environment.StackTrace);

            _lastState = EventType.ValidatorWasNormal;
            this.Status.CurrentStatus = ValidatorStatus.Info(0, "good");

            this.ValidatorBecameNormal?.Invoke();
        }

        protected void SendValidatorFailed()
        {
            if (this.ValidatorFailed != null)
            {
                this.ValidatorFailed();
            }
        }

        protected void SendSuspiciousOperation(int type)
        {
            if (this.SuspiciousOperation != null)
            {
                this.SuspiciousOperation(type);
            }
        }
        #endregion

        protected string _model = string.Empty;
        /// <summary>
        /// Seeds the new ValidatorState with the static cached cassette status, so a new instance
        /// starts from whatever an earlier instance last reported, or Undefined if none has.
        /// </summary>
        protected BillValidator()
        {
            Status = new ValidatorState(OnCassetteStatusChanged, OnValidatorStatusChanged, _cachedCassetteStatus);
        }

        #region ValidatorAbstractOperation

        public abstract Currency GetCurr();
        public string GetModel() { return _model; }
        /// <summary>
        /// Получение Имени валидатора(номинала)
        /// </summary>
        public abstract string GetValidatorName();
        public abstract string Port { get; }
        public int BaudRate { get; set; }

        /// <summary>
        /// Начальная инициализация
        /// </summary>
        protected abstract EventType Init(bool forSearch);

        /// <summary>
        /// Старт приема купюр
        /// </summary>
        public abstract bool StartReceiveBills(BillReceivedEventHandler aBillReceiveEventHandler, Func<BillAccept, string, bool> aBillValidatingEventHandler, BillErrorsEventHandler aBillErrorsEventHandler);

        /// <summary>
        /// Прекратить прием купюр
        /// </summary>
        public abstract bool StopReceiveBills();

        /// <summary>
        /// закрываем сом порт.
        /// </summary>
        protected static void CloseSerialPort()
        {
            // Works on the static port shared by all instances. It closes an open port, then
            // disposes it, nulls the field and waits two seconds; any exception is only logged, so
            // callers carry on even if the port was not released.
            try
            {
                if (serialPort != null)
                {
                    string port = serialPort.PortName;
                    if (serialPort.IsOpen)
                    {
                        Logs.BillValidator.Info("Закрываем порт {0} из {1}", port, Environment.StackTrace);
                        serialPort.Close();
                    }

                    Logs.BillValidator.Info("Освобождаем порт {0}", port);
                    serialPort.Dispose();
                    serialPort = null;

                    Thread.Sleep(2000);
                }
            }
            catch (Exception ex)
            {
                Logs.BillValidator.Warning("При закрытии ком порта произошла ошибка. {0}", ex);
            }
        }

        /// <summary>
        /// Subclasses call or override this to raise ValidatorDidNotTurnOn; nothing is raised when
        /// there are no subscribers.
        /// </summary>
        protected virtual void ValidatorGiveError()
        {
            if (this.ValidatorDidNotTurnOn != null)
            {
                this.ValidatorDidNotTurnOn();
            }
        }

        #endregion

        public virtual void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed = false;
        /// <summary>
        /// Face values handed to Init; both Find overloads always pass 1, 2, 5, 20, 50, 100, 200,
        /// 500.
        /// </summary>
        protected int[] allowedBills;
        protected string billPort;
        /// <summary>
        /// One port for the whole process, released by CloseSerialPort, StopWorkAtAll and Dispose.
        /// </summary>
        protected static SerialPort serialPort;
        protected ActionType validatorActionType;
        protected static Thread validatorThread;
        /// <summary>
        /// Set by StopWorkAtAll and read by RefreshCasseteStatus to end its polling loop; being
        /// static, it affects the loop of every instance.
        /// </summary>
        protected static bool validatorThreadStop;
        /// <summary>
        /// Written by Init, the Find probes and SendValidatorBecameNormal; read by TranslateStatus,
        /// LastState and IsConnectedWithError.
        /// </summary>
        protected static EventType _lastState;
        /// <summary>
        /// Cassette status shared by all instances; OnCassetteStatusChanged updates it only when it
        /// sees a different value.
        /// </summary>
        private static CasseteStatus _cachedCassetteStatus = CasseteStatus.Undefined;

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // An open port is closed, and only a port that is not open is disposed. In both
                // cases the static field is cleared, so the port is gone for every instance and a
                // later CloseSerialPort does nothing. _disposed is per instance while serialPort
                // is shared.
                if (disposing && serialPort != null)
                {
                    string port = serialPort.PortName;
                    if (serialPort.IsOpen)
                    {
                        Logs.BillValidator.Info("Закрываем порт {0} из {1}", port, Environment.StackTrace);
                        serialPort.Close();
                    }
                    else
                    {
                        Logs.BillValidator.Info("Освобождаем порт {0} из {1}", port, Environment.StackTrace);
                        serialPort.Dispose();
                    }

                    serialPort = null;
                    Thread.Sleep(2000);
                }

                _disposed = true;
            }
        }

        #region Abstract Operation
        /// <summary>
        /// The base version returns the cache, so RefreshCasseteStatus reports no change unless a
        /// subclass overrides this to query the device.
        /// </summary>
        public virtual CasseteStatus GetCassetteStatus()
        {
            return _cachedCassetteStatus;
        }

        public virtual void Pause() { }
        public virtual void Resume() { }
        #endregion

        public ValidatorState Status { get; private set; }

        public EventType Init(string aBillPort, int[] anAllowedBills, bool forSearch = false)
        {
            // A port missing from the OS list fails at once, without touching the device or the
            // shared port.
            if (!SerialPort.GetPortNames().Contains(aBillPort))
            {
                _lastState = EventType.ValidatorCouldNotBeFound;
                return _lastState;
            }

            _lastState = EventType.ValidatorWasNormal;
            try
            {
                billPort = aBillPort;
                allowedBills = anAllowedBills;

                // The protocol-specific Init does the device work; its result is then checked
                // against the application currency.
                _lastState = Init(forSearch);

                // A device that initialised but reports a currency other than
                // CurrencyInfo.CurrentCurrencyInfo.Currency (UAH by default) is treated as a
                // hardware error.
                if (_lastState == EventType.ValidatorWasNormal && !(GetCurr() == CurrencyInfo.CurrentCurrencyInfo.Currency))
                {
                    Logs.BillValidator.Warning("Ошибка: программа работает с {0}, купюроприемник может принимать только {1}.",
                        CurrencyInfo.CurrentCurrencyInfo.Currency, GetCurr());
                    _lastState = EventType.ValidatorHardwareError;
                }

                // Any of the three failure states releases the shared port so that the next probe
                // or protocol can open it.
                if (_lastState == EventType.ValidatorUnavailable || _lastState == EventType.ValidatorCouldNotBeFound ||
                    _lastState == EventType.ValidatorHardwareError)
                {
                    CloseSerialPort();
                }
            }
            catch (Exception ex)
            {
                // An exception from the subclass becomes CouldNotBeFound, which Find treats as a
                // failed probe; the port is not closed on this path.
                Logs.BillValidator.Warning(ex.ToString());
                _lastState = EventType.ValidatorCouldNotBeFound;
            }
            return _lastState;
        }

        public static string[] TranslateStatus()
        {
            // Each array holds the same message in Ukrainian, Russian and English, in that order;
            // a state with no case here is logged and mapped to the unknown-error triple.
            switch (_lastState)
            {
                case EventType.ValidatorBanknoteIsJammed:
                    return new[] { "банкнота затиснена в приймачі", "купюра замята в приемном устройстве", "jammed note in validator" };
                case EventType.ValidatorBanknoteIsJammedInCassette:
                    return new[] { "банкнота затиснена в касеті", "Купюра замята в кассете", "jammed note in stacker" };
                case EventType.ValidatorCasseteFull:
                    return new[] { "касета переповнена", "Кассета переполнена", "stacker is full" };
                case EventType.ValidatorWasNormal:
                    return new[] { "банкнотоприймач ініційований", "Купюроприемник инициализирован", "validator is initialized" };
                case EventType.ValidatorMotorError:
                    return new[] { "помилка мотора", "ошибка мотора", "motor error" };
                case EventType.ValidatorCouldNotBeFound:
                    return new[] { "банкнотоприймач недоступний", "купюроприемник недоступен", "validator is unavailable" };
                case EventType.ValidatorHeadDetached:
                    return new[] { "снята голова", "снята голова", "head is unpluged" };
                case EventType.ValidatorCasseteError:
                    return new[] { "помилка касети", "ошибка кассеты", "stacker error" };
                case EventType.ValidatorHardwareError:
                    return new[] { "помилка заліза", "ошибка железа", "hardware error" };
                case EventType.ValidatorCasseteDetached:
                    return new[] { "знята касета", "снята кассета", "stacker is unpluged" };
                case EventType.ValidatorOpticError:
                    return new[] { "помилка оптики", "ошибка оптики", "optical error" };
                case EventType.ValidatorMagneticChannelError:
                    return new[] { "помилка каналу індуктивності", "ошибка канала индуктивности", "magnetic error" };
                default:
                    Logs.BillValidator.Warning("Статус купюроприемника {0}", _lastState);
                    return new[] { "невідома помилка", "неизвестная ошибка", "unknown error" };
            }
        }

        public virtual decimal[] GetUndetectedNotes()
        {
            return new decimal[] { };
        }

        public virtual bool IsEmulator()
        {
            return false;
        }


        private void OnCassetteStatusChanged(CasseteStatus current, CasseteStatus previous)
        {
            // ValidatorState calls this on every poll, so this comparison with the cache is what
            // filters out repeated values; the previous value is passed on but plays no part in
            // the filter.
            if (_cachedCassetteStatus != current)
            {
                _cachedCassetteStatus = current;

                // Seeing InPosition while the shared state is CasseteFull resets it to normal, so
                // IsConnectedWithError and TranslateStatus stop reporting a full cassette.
                if (_lastState == EventType.ValidatorCasseteFull && current == CasseteStatus.InPosition)
                    _lastState = EventType.ValidatorWasNormal;


                // The handler list is captured before the thread starts, so subscribers added or
                // removed afterwards do not affect this notification.
                var evnt = CasseteStatusChangedEvent;
                // Subscribers run on a new background thread, so a slow handler does not block the
                // polling loop and the thread does not keep the process alive; exceptions are only
                // logged.
                System.Threading.Thread thread = new Thread(() =>
                {
                    try
                    {
                        // The log line is skipped when ValidatorState's current and previous
                        // values match, but the event is still raised.
                        if (current != previous)
                            Logs.BillValidator.Info("Изменился статус кассеты купюроприемника. Текущий статус: {0}. Предыдущий статус: {1}.", current, previous);

                        evnt?.Invoke(current, previous);
                    }
                    catch (Exception ex)
                    {
                        Logs.BillValidator.Warning(ex.ToString());
                    }
                })
                {
                    IsBackground = true,
                    Name = Thread.CurrentThread.Name + "/t_222"
                };
                thread.Start();
            }
        }

        private void OnValidatorStatusChanged(ValidatorStatus status)
        {
            if (this.ValidatorStatusChanged != null)
            {
                this.ValidatorStatusChanged(status);
            }
        }

        protected void RefreshCasseteStatus()
        {
            // Do-while, so one poll always happens; it then repeats every 10 ms until
            // validatorThreadStop is set or validatorActionType leaves RefreshingStatus, blocking
            // the calling thread all the while.
            do
            {
                CasseteStatus status = GetCassetteStatus();
                Status.ChangeCassetteStatus(status);
                Thread.Sleep(10);
            } while (validatorThreadStop == false && validatorActionType == ActionType.RefreshingStatus);
        }

        #region Find
        /// <summary>
        /// Candidate port list built by Find; it is static because GetPorts, a process output
        /// callback, appends to it.
        /// </summary>
        private static List<string> ports;

        private static void GetPorts(object sender, DataReceivedEventArgs e)
        {
            // Takes the token that starts at ttyS and runs up to the next space. For example, a
            // line containing "ttyS1 enabled" yields /dev/ttyS1. A trailing period is stripped,
            // tokens with a colon are ignored, lines with no space after the token are dropped and
            // duplicates are skipped.
            if (!string.IsNullOrEmpty(e.Data) && e.Data.Contains("ttyS"))
            {
                int start = e.Data.IndexOf("ttyS", StringComparison.Ordinal);
                string portName = e.Data.Substring(start);
                start = portName.IndexOf(' ');
                if (start == -1)
                    return;
                portName = portName.Substring(0, start);
                if (portName.EndsWith(".", StringComparison.Ordinal))
                    portName = portName.Substring(0, portName.Length - 1);
                if (!ports.Contains("/dev/" + portName) && !portName.Contains(":"))
                    ports.Add("/dev/" + portName);
            }
            else if (!string.IsNullOrEmpty(e.Data) && e.Data.Contains("ttyD"))
            {
                // ttyD names use the same token rule but keep any trailing period; a line
                // containing both names only takes the ttyS branch.
                int start = e.Data.IndexOf("ttyD", StringComparison.Ordinal);
                string portName = e.Data.Substring(start);
                start = portName.IndexOf(' ');
                if (start == -1)
                    return;
                portName = portName.Substring(0, start);

                if (!ports.Contains("/dev/" + portName) && !portName.Contains(":"))
                    ports.Add("/dev/" + portName);
            }
        }

        /// <summary>
        /// Пытается найти валидатор, иициализирован, и определить полключенный протокол
        /// </summary>
        /// <param name="deniedPorts">Запрещенные порты</param>
        /// <returns></returns>
        public static BillValidator Find(string[] deniedPorts)
        {
            Logs.BillValidator.Info("Поиск купюроприемника");

            // The OS list is filtered first; both loops below decrement i after RemoveAt, so the
            // element shifted into position i is checked too.
            ports = SerialPort.GetPortNames().ToList();
            string output = default;

            //Добовляем порты для купюроприемника (RS232 adapter(on-board))
            for (int i = 0; i < ports.Count; i++)
            {
                //Проверка на стандартные названия СОМ портов в Linux-е (/dev/ttyN | /dev/ttyUSBN).
                if (ports[i].Length <= 10 || (!ports[i].Contains("/ttyD") && !ports[i].Contains("/ttyACM") && !ports[i].Contains("/ttyS")))
                    continue;
                // Only names longer than ten characters that contain ttyD, /ttyACM or ttyS reach
                // this removal.
                ports.RemoveAt(i);
                i--;
            }
            // This second pass removes any remaining name containing those markers, whatever its
            // length, so no OS-reported ttyD, /ttyACM or ttyS name survives; ttyS and ttyD ports
            // come back only through the dmesg parsing below.
            for (int i = 0; i < ports.Count; i++)
            {
                if (ports[i].Contains("ttyD") || ports[i].Contains("/ttyACM") || ports[i].Contains("ttyS"))
                {
                    ports.RemoveAt(i);
                    i--;
                }
            }

            // GetPorts parses each line of dmesg output filtered for tty and appends /dev names to
            // ports.
            Helper.SystemCommand("/bin/bash", "-c \"dmesg | grep tty\"", null, true, false, new DataReceivedEventHandler(GetPorts), out output, true);


            // When the script exists, GetGT stores each non-empty output line as the port to skip,
            // so the last such line wins.
            if (File.Exists("/home/scripts/get_gts_port.sh"))
            {
                Helper.SystemCommand("sh", "get_gts_port.sh", "/home/scripts/", true, false, new DataReceivedEventHandler(GetGT), out output, true);
            }

            // Fixed one-second pause before the lists filled by the output callbacks are used.
            Thread.Sleep(1000);

            // Denied ports are removed by exact string match; null or empty entries are ignored.
            if (deniedPorts != null)
                for (int i = 0; i < deniedPorts.Length; i++)
                    if (!string.IsNullOrEmpty(deniedPorts[i]))
                        ports.Remove(deniedPorts[i]);

            // Only types whose direct base class is BillValidator are considered; a deeper
            // subclass is not found.
            Type[] protocols = Assembly.GetAssembly(typeof(BillValidator)).GetTypes()
                .Where(x => x.BaseType == typeof(BillValidator))
                .ToArray();
            // SingleOrDefault yields null when no type has that name.
            Type ccnet = protocols.SingleOrDefault(x => x.Name.ToLower() == "ccnet");
            Type id003 = protocols.SingleOrDefault(x => x.Name.ToLower() == "id003");
            Type mei = protocols.SingleOrDefault(x => x.Name.ToLower() == "mei");
            Type solverex = protocols.SingleOrDefault(x => x.Name.ToLower() == "solverex2ve");
            Type virtualValidator = protocols.SingleOrDefault(x => x.Name.ToLower() == "virtualvalidator");
            // The virtualvalidator type is probed only when the process is not running as root.
            if (Environment.UserName == "root")
                protocols = new[] { ccnet, id003, mei, solverex };
            else
                protocols = new[] { ccnet, id003, mei, solverex, virtualValidator };

            // Fallback when filtering and dmesg left nothing: take SerialPortsHelper's list and
            // drop usb/lp entries and names longer than ten characters that begin with /dev/ttyD
            // or /dev/ttyS; for example /dev/ttyS10 is dropped while /dev/ttyS1 stays.
            if (ports.Count == 0)
            {
                ports.AddRange(SerialPortsHelper.GetAllPorts());

                for (int i = 0; i < ports.Count; i++)
                {
                    if (ports[i].Contains("usb/lp") || (ports[i].Length > 10 && (ports[i].Substring(0, 9) == "/dev/ttyD" || ports[i].Substring(0, 9) == "/dev/ttyS")))
                    {
                        ports.RemoveAt(i);
                        i--;
                    }
                }
            }

            ports.Sort();

            // Reports the final port list and then the protocol names, so a progress view can size
            // itself before the iterations start.
            OnChangeIteration?.Invoke(TypeAction.GetPorts, ports.ToArray());
            string[] pr = new string[protocols.Count()];
            for (byte i = 0; i < protocols.Length; i++)
            {
                pr[i] = protocols.ElementAt(i).Name;
            }

            OnChangeIteration?.Invoke(TypeAction.GetProtocols, pr);

            if (deniedPorts == null)
                Logs.BillValidator.Info("Порты для сканирования купюрника {0}. Порт gts {1}", string.Join("  ", ports.ToArray()), _general_touch_port);
            else
                Logs.BillValidator.Info("Порты для сканирования купюрника {0}. Порт gts {1}, порт модема {2}", string.Join("  ", ports.ToArray()),
                    _general_touch_port, string.Join(", ", deniedPorts));

            // The outer loop runs over ports and the inner one over protocols, so every protocol
            // is tried on one port before the next port; the first success ends the whole search.
            for (byte i = 0; i < ports.Count; i++)
            {
                OnChangeIteration?.Invoke(TypeAction.Iteration, i);
                //Skip the port that is used for general_touch.
                if (ports[i] == _general_touch_port)
                    continue;

                for (byte j = 0; j < protocols.Length; j++)
                {
                    // Ports whose name contains ACM are skipped entirely by leaving the protocol
                    // loop.
                    if (ports[i].Contains("ACM"))
                        break;

                    OnChangeIteration?.Invoke(TypeAction.GetValidator, string.Format("Протокол валидатора - {0}, Порт - {1}", protocols[j].Name, ports[i]));
                    OnChangeIteration?.Invoke(TypeAction.IterationProtocol, j);

                    Logs.BillValidator.Info("Попытка использовать протокол {0} на порту {1}", protocols[j].Name, ports[i]);
                    BillValidator validator = (BillValidator)Activator.CreateInstance(protocols[j]);

                    // Probes use forSearch true and the fixed UAH face-value set; the result goes
                    // into the shared _lastState.
                    _lastState = validator.Init(ports[i], new int[] { 1, 2, 5, 20, 50, 100, 200, 500 }, true);

                    // Any state other than the three failure states, including cassette or jam
                    // errors, counts as found.
                    if (_lastState != EventType.ValidatorUnavailable && _lastState != EventType.ValidatorCouldNotBeFound &&
                        _lastState != EventType.ValidatorHardwareError)
                    {
                        Logs.BillValidator.Info("Купюроприемник с протоколом {0} найден на порту {1}", protocols[j].Name, ports[i]);

                        OnChangeIteration?.Invoke(TypeAction.GetValidator, string.Format("Валидатор с протоколом {0} найден на порту {1}", protocols[j].Name, ports[i]));
                        return validator;
                    }
                    // A failed probe sets the shared stop flag, waits two seconds and closes the
                    // port before disposing, so each failed attempt costs at least two seconds, or
                    // four when the shared port was still assigned.
                    validator.StopWorkAtAll();
                    validator.Dispose();
                }
            }

            Logs.BillValidator.Error("Валидатор не найден ни на одном порту");
            OnChangeIteration?.Invoke(TypeAction.GetValidator, "Валидатор не найден ни на одном порту");
            // When no port matches, Find throws DriveNotFoundException, so callers must catch it.
            throw new DriveNotFoundException("Устройство валидатора не найдено");
        }

        /// <summary>
        /// Starts as a single space, which matches no port name; GetGT replaces it with the script
        /// output.
        /// </summary>
        private static string _general_touch_port = " ";
        private static void GetGT(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
                _general_touch_port = e.Data;
        }

        /// <summary>
        /// Пытается найти валидатор
        /// </summary>
        /// <param name="enabledPorts">Список разрешенных портов</param>
        /// <param name="protocol">Протокол подключения</param>
        public static BillValidator Find(string[] enabledPorts, Type protocol)
        {
            Logs.BillValidator.Info("Поиск купюроприемника по заданому протоколу");

            Logs.BillValidator.Info("Порты для сканирования купюрника {0}",
                string.Join("  ", enabledPorts));

            // Same probe and success rule as the other overload, but with caller-given ports and a
            // single protocol. Names containing ACM are skipped, and no dmesg, script or
            // denied-port filtering happens. enabledPorts must not be null.
            for (int i = 0; i < enabledPorts.Length; i++)
            {
                if (enabledPorts[i].Contains("ACM"))
                    continue;

                Logs.BillValidator.Info("Попытка использовать протокол {0} на порту {1}", protocol.Name, enabledPorts[i]);
                BillValidator validator = (BillValidator)Activator.CreateInstance(protocol);

                _lastState = validator.Init(enabledPorts[i], new[] { 1, 2, 5, 20, 50, 100, 200, 500 }, true);

                if (_lastState != EventType.ValidatorUnavailable && _lastState != EventType.ValidatorCouldNotBeFound &&
                    _lastState != EventType.ValidatorHardwareError)
                {
                    Logs.BillValidator.Info("Купюроприемник с протоколом {0} найден на порту {1}", protocol.Name, enabledPorts[i]);
                    return validator;
                }
                validator.StopWorkAtAll();
                validator.Dispose();
            }

            Logs.BillValidator.Error("Валидатор не найден ни на одном порту");
            throw new DriveNotFoundException("Устройство валидатора не найдено");
        }
        #endregion

        public void StopWorkAtAll()
        {
            // Setting the static flag ends the polling loop of every instance; the two-second wait
            // comes before the shared port is closed.
            validatorThreadStop = true;
            Thread.Sleep(2000);
            CloseSerialPort();
        }

        /// <summary>
        /// Only a CCNet instance exposes the shared state; every other protocol always reports
        /// ValidatorWasNormal.
        /// </summary>
        public EventType LastState => this is CCNet.CCNet ? _lastState : EventType.ValidatorWasNormal;

        /// <summary>
        /// True when a device answered but reported a problem, such as CasseteFull or a jam; false
        /// for the normal state and for the three not-found or hardware-failure states.
        /// </summary>
        public bool IsConnectedWithError()
        {
            return _lastState != EventType.ValidatorUnavailable && _lastState != EventType.ValidatorCouldNotBeFound &&
                _lastState != EventType.ValidatorHardwareError && _lastState != EventType.ValidatorWasNormal;
        }
    }
}
