/*
 * Drives a bill validator over a serial port using CCNet-style frames (SYNC, ADDR, LENGTH,
 * command, data, CRC16) and reports notes and faults to the terminal. Init opens the port at 9600
 * baud and falls back to 19200. PowerUpBillValidator resets the device and reads its bill table
 * and identification, then StartListening starts ListenerWorker, which polls about every 50 ms and
 * walks each note through identification, escrow, stacking or return. The application turns
 * acceptance on and off through StartReceiveBills and StopReceiveBills. Faults hand over to one of
 * three background loops kept in _threadError: reconnect, status check, or jam wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.ManagerApplication;
using Terminal.Service.Loging;
using Terminal.Providers;
using Terminal.Providers.Network;

namespace Terminal.Providers.Hardware.BillValidator.CCNet
{
    /// <summary>
    /// Fields such as serialPort, billPort, _lastState, BaudRate and _model are not declared in
    /// this class and come from BillValidator. They are shared between the caller's thread, the
    /// listener thread and whichever recovery loop is running.
    /// </summary>
    public sealed class CCNet : BillValidator
    {
        /// <summary>
        /// Serves two purposes: it is the stacking deadline checked in ListenerWorker, and it is
        /// the generic 5 s pause used by Init and by the recovery loops.
        /// </summary>
        private const int _MAX_TIME_FOR_STACKING = 5000;
        /// <summary>
        /// Read delay in ms passed to ReadData for listener polls. It is also the pause between the
        /// two closing polls of PowerUpBillValidator.
        /// </summary>
        private const int POLL_TIMEOUT = 150;

        /// <summary>
        /// Ключ - байт, значение - номинал в валюте купюроприемника
        /// </summary>
        private Dictionary<byte, int> _nominals;

        /// <summary>
        /// Ошибка, возникшая в одном из методов класса или полученная от устройства
        /// </summary>
        private uint _lastError;
        private bool _disposed;

        /// <summary>
        /// В последнем ответе на cmd_POLL были параметры ошибки
        /// </summary>
        private bool _isError;
        /// <summary>
        /// Set only when a post-reset POLL answers 0x13 or 0x19. PowerUpBillValidator returns early
        /// while it is true, so code that wants a fresh power-up clears it first, as
        /// StartTryesToGetStatus and the listener's error handlers do.
        /// </summary>
        private bool _isPowerUp;
        /// <summary>
        /// True while the application wants notes accepted. StopReceiveBills does nothing when it
        /// is false, and the listener checks it to decide whether to re-enable acceptance after the
        /// device powers up again.
        /// </summary>
        private bool _isStartedAccepting;

        /// <summary>
        /// Raised by the listener on any poll reply other than 0x14 and cleared on 0x14 or after an
        /// exception. StopReceiveBills waits on it, together with _isReturnWaiting, for up to 6 s.
        /// </summary>
        private bool _isNoteMoving;
        private bool _isReturnWaiting;
        /// <summary>
        /// True while PowerUpBillValidator or StartTryesToGetStatus is running. It makes
        /// SendCommand log POLL traffic, and it makes CheckPollOnError treat a 0x1C reply as a
        /// fault.
        /// </summary>
        private bool _isProcessPowerUp;
        /// <summary>
        /// Marks an ongoing run of empty or bad-CRC replies, so that _emptyAnswerCounter counts
        /// runs rather than single failed replies. The next good reply clears it.
        /// </summary>
        private bool _emptyBufferOrFailureCRC;
        /// <summary>
        /// Set in Init's finally block. Before that, failed replies do not advance
        /// _emptyAnswerCounter.
        /// </summary>
        private bool _isInitializationFinished; // Завершена ли инициализация
        /// <summary>
        /// Raised on a failed reply and cleared on the next good one. That good reply then
        /// announces recovery, but only when no _threadError loop is alive.
        /// </summary>
        private bool _isStartedValidatorDoesNotResponce;
        /// <summary>
        /// Static, so every instance shares it. The listener poll, EnableBillValidator,
        /// StopReceiveBills, TryReset and the jam loop's table read each hold it around their
        /// exchange, so command and reply pairs from different threads do not interleave on the
        /// port.
        /// </summary>
        private static object _locker = new object();
        private CCNetErroList _errorList;
        /// <summary>
        /// Byte counter of failure runs after initialization. When it reaches 10, SendCommand sends
        /// an extra SendValidatorFailed. Only Init resets it.
        /// </summary>
        private byte _emptyAnswerCounter;

        /// <summary>
        /// Data for ENABLE_BILL_TYPES when acceptance is turned on. StopReceiveBills sends the same
        /// command with six zero bytes instead.
        /// </summary>
        private byte[] ENABLE_BILL_TYPES_WITH_ESCROW = new byte[6] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        /// <summary>
        /// ACK and NAK are never sent as framed commands; SendCommand writes them through
        /// Utils.CreateResponse and returns null. Every other value becomes byte 3 of a request
        /// frame.
        /// </summary>
        public enum BillValidatorCommands : byte { ACK = 0x00, NAK = 0xFF, RESET = 0x30, GET_STATUS = 0x31, SET_SECURITY = 0x32, POLL = 0x33, ENABLE_BILL_TYPES = 0x34, STACK = 0x35, RETURN = 0x36, IDENTIFICATION = 0x37, HOLD = 0x38, GET_BILL_TABLE = 0x41, }

        public enum BillRecievedStatus { Accepted, Rejected, }

        /// <summary>
        /// Set by StartListening just before the listener thread starts. EnableBillValidator throws
        /// InvalidOperationException while it is false.
        /// </summary>
        public bool IsListening { get; private set; }

        /// <summary>
        /// Built anew in each Init because a Thread object can be started only once. StartListening
        /// is what starts it.
        /// </summary>
        private Thread _threadListener;
        /// <summary>
        /// Holds whichever recovery loop was started last. While it is alive, a note at escrow is
        /// returned rather than offered to the application, and SendCommand leaves recovery
        /// announcements to the loop.
        /// </summary>
        private Thread _threadError;

        /// <summary>
        /// Asked at escrow whether to take the note. It is also invoked with BillAccept.Coin(0) and
        /// a reason text to report rejects and returns. It is assigned only when StartReceiveBills
        /// succeeds.
        /// </summary>
        private Func<BillAccept, string, bool> BillValidating;     // validating asking the program
        /// <summary>
        /// Invoked once a note is reported stacked, with the value taken from the bill table.
        /// </summary>
        private BillReceivedEventHandler BillStacking;

        public override string GetValidatorName() => "CashCode (CCNet)";
        /// <summary>
        /// Fixed to UAH, which matches GetBillTable keeping only entries whose currency code reads
        /// ukr or uah.
        /// </summary>
        public override Currency GetCurr()
        {
            return Currency.UAH;
        }
        /// <summary>
        /// Инициализирует купюроприемник: подключается, включает, запускает прослушивание порта,
        /// пытается запустить прием купюр.
        /// В случае ошибки запускается Thread _threadError
        /// </summary>
        protected override EventType Init(bool forSearch)
        {
            // Restarts the failure-run count, so the alert for ten runs in SendCommand applies per
            // initialization.
            _emptyAnswerCounter = 0;
            try
            {
                _lastState = EventType.BillValidatorConnect;

                // billPort is checked as a file path, so a device node that does not exist fails
                // at once without opening anything.
                if (!File.Exists(billPort))
                {
                    Logs.BillValidator.Info("Порт " + billPort + " не найден");
                    return EventType.BillValidatorFailed;
                }

                _isReturnWaiting = false;
                _isProcessPowerUp = false;
                _isError = false;

                // Interrupts any recovery loop and listener left from an earlier Init before the
                // shared flags are reset. The 5 s sleep gives a listener that is part-way through
                // a stack time to finish.
                if ((_threadError != null) && _threadError.IsAlive)
                {
                    _threadError.Interrupt();
                }

                if ((_threadListener != null) && _threadListener.IsAlive)
                {
                    _threadListener.Interrupt();
                    Thread.Sleep(_MAX_TIME_FOR_STACKING);
                }

                _errorList = new CCNetErroList();
                _disposed = false;
                _isStartedAccepting = false;
                _isPowerUp = IsListening = false;
                // The fresh listener thread is created here but not started. StartListening starts
                // it once the device is powered up.
                _threadListener = new Thread(ListenerWorker) { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_161" };

                Logs.BillValidator.Debug("ConnectBillValidator 9600");
                _lastError = 0;
                // First attempt at 9600 baud. ConnectBillValidator reports only through _lastError
                // and leaves it unchanged on success, so callers compare against 100010 rather
                // than 0.
                ConnectBillValidator(9600);

                if (_lastError != 100010)
                {
                    try
                    {
                        Logs.BillValidator.Debug("PowerUpBillValidator 9600");
                        // Any exception here, such as the ArgumentException SendCommand throws on
                        // an empty or bad-CRC reply, becomes code 100000 with state Failed. That
                        // code is not in the accepted list below, so Init moves on to 19200.
                        PowerUpBillValidator();
                    }
                    catch (Exception e)
                    {
                        Logs.BillValidator.Debug(e.ToString());
                        _lastError = 100000;
                        _lastState = EventType.BillValidatorFailed;
                    }

                    Logs.BillValidator.Debug("Статус при BaudRate 9600: " + _lastError.ToString());
                    if (_lastError != 0)
                    {
                        Logs.BillValidator.Warning(_errorList.Errors[_lastError]);
                        _isError = true;
                    }
                    else
                        _isError = false;

                    // Codes accepted as connected at 9600. Besides 0, they are the codes
                    // CheckPollOnError sets for replies 0x41, 0x42, 0x43 and 0x44, the 0x47
                    // sub-codes 0x50, 0x52, 0x53, 0x55 and 0x56, and 100125 from a non-zero
                    // GET_STATUS. Any other code retries at 19200.
                    if ((_lastError == 0) || (_lastError == 100070) || (_lastError == 100080) ||
                        (_lastError == 100090) || (_lastError == 100100) || (_lastError == 100130) ||
                        (_lastError == 100150) || (_lastError == 100160) || (_lastError == 100180) ||
                        (_lastError == 100190) || (_lastError == 100125))
                    {
                        StartListening();
                        BaudRate = 9600;

                        // 100090 and 100100 are the codes for replies 0x43 and 0x44, the latter
                        // with state IsJammed. For these, the jam-wait loop keeps trying to enable
                        // acceptance in the background.
                        if ((_lastError == 100090) || (_lastError == 100100))
                            StartListenAnErrorEnd();

                        Logs.BillValidator.Debug("Инициализировали купюроприемник CCNet на порту {0}", billPort);
                        return _lastState;
                    }
                    else
                    {
                        // The 9600 port is closed before reopening at 19200. The 1 s pause below
                        // gives the device time before the power-up sequence starts.
                        CloseSerialPort();
                        Logs.BillValidator.Debug("ConnectBillValidator 19200");
                        ConnectBillValidator(19200);

                        if (_lastError != 100010)
                        {
                            Thread.Sleep(1000);

                            try
                            {
                                Logs.BillValidator.Debug("PowerUpBillValidator 19200");
                                PowerUpBillValidator();
                            }
                            catch (Exception ec)
                            {
                                Logs.BillValidator.Warning(ec.ToString());
                                _isError = true;

                                // The reconnect loop starts only when BaudRate is positive, and it
                                // reconnects at that stored rate. In this class, BaudRate is
                                // assigned only after a successful Init.
                                if (BaudRate > 0)
                                    StartTryesToConnect();

                                _lastError = 100000;
                                return EventType.BillValidatorFailed;
                            }


                            Logs.BillValidator.Debug("Статус при BaudRate 19200: " + _lastError.ToString());
                            if (_lastError != 0)
                            {
                                Logs.BillValidator.Warning(_errorList.Errors[_lastError]);
                                _isError = true;
                            }
                            else
                                _isError = false;

                            // The 19200 list is narrower than the 9600 one: 0x47 sub-codes are not
                            // accepted here, and 100125 takes its own branch below.
                            if ((_lastError == 0) || (_lastError == 100070) || (_lastError == 100080) ||
                                (_lastError == 100090) || (_lastError == 100100))
                            {
                                StartListening();
                                BaudRate = 19200;

                                if ((_lastError == 100090) || (_lastError == 100100))
                                    StartListenAnErrorEnd();

                                Logs.BillValidator.Debug("Инициализировали купюроприемник CCNet на порту {0}", billPort);
                                return _lastState;
                            }
                            else if (_lastError == 100125)
                            {
                                // A non-zero GET_STATUS at 19200 starts the status-check loop
                                // instead. That loop repeats power-up once GET_STATUS returns
                                // three zero bytes, while Init returns the current _lastState at
                                // once.
                                _isError = true;
                                StartTryesToGetStatus();
                                return _lastState;
                            }
                        }
                        else
                            _lastState = EventType.BillValidatorFailed;
                    }
                }
                else
                    _lastState = EventType.BillValidatorFailed;

                // Reached after a failed open at either rate, or after an unaccepted code at
                // 19200. The returned state is whatever the last step left.
                if (_lastError != 0)
                    Logs.BillValidator.Info("Инициализация: {0}", _errorList.Errors[_lastError]);
                else
                    _isError = false;

                return _lastState;
            }
            finally
            {
                // Set even when Init fails, so from this point on failed replies count toward
                // _emptyAnswerCounter.
                _isInitializationFinished = true;
            }
        }

        /// <summary>
        /// Starts the jam-wait loop in _threadError unless one is already alive, so repeated calls
        /// from CheckPollOnError, EnableBillValidator and the listener lead to a single loop. Each
        /// pass takes about 10 s. It tries to enable acceptance, disables it again outside the
        /// money and service pages, refetches a missing bill table and keeps BillValidator.log
        /// under 512000 bytes. The loop ends after the first successful enable.
        /// </summary>
        private void StartListenAnErrorEnd()
        {
            if ((_threadError != null) && _threadError.IsAlive)
                return;

            _threadError = new Thread(delegate ()
            {
                try
                {
                    _isError = true;
                    // Incremented twice per pass. Trace: pass 1 starts at 0 (0 % 6 == 0, full
                    // logging) and ends at 2. Pass 2 starts at 2, reaches 3 (TryReset) and 4 (jam
                    // status) and ends at 4. Pass 3 starts at 4, and pass 4 starts at 6, which
                    // logs fully again. So full logging happens on passes 1, 4, 7 and so on, and
                    // the reset and jam status fire once, in pass 2.
                    int notesJammedCounter = 0;

                    bool work = true;
                    while (work)
                    {
                        Thread.Sleep(_MAX_TIME_FOR_STACKING);

                        // On success the loop is marked to end and acceptance is marked started,
                        // but the rest of this pass still runs first, including the page check
                        // that may disable it again.
                        if (StartReceiveBills(notesJammedCounter % 6 == 0))
                        {
                            _lastError = 0;
                            // Recovery is announced 5 s after the enable, and only if no new error
                            // has appeared in the meantime.
                            new Thread(delegate ()
                            {
                                try
                                {
                                    Thread.Sleep(_MAX_TIME_FOR_STACKING);

                                    if (!_isError && (_lastError == 0))
                                        SendValidatorBecameNormal();
                                }
                                catch (Exception e)
                                {
                                    Logs.AppError.Warning(e.ToString());
                                }
                            })
                            { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_162" }.Start();

                            work = false;
                            _isStartedAccepting = true;
                        }

                        Thread.Sleep(_MAX_TIME_FOR_STACKING);

                        // Acceptance stays on only while the UI shows one of these four pages. On
                        // any other page the enable just made is undone, so the pass acts as a
                        // device check only.
                        if ((InterfaceSettings.CurentPage != InterfacePage.TakingMoney) && (InterfaceSettings.CurentPage != InterfacePage.Complaints) &&
                            (InterfaceSettings.CurentPage != InterfacePage.FixYourNumberUncalledWarning) && (InterfaceSettings.CurentPage != InterfacePage.TestPage))
                        {
                            StopReceiveBills();
                            Thread.Sleep(2000);
                        }

                        // получаем таблицу с номиналами купюр,
                        // если валидатор не инициализировался и таблица не была получена
                        if (_nominals == null)
                            lock (_locker)
                                GetBillTable();


                        // Log trimming: once the file grows past 512000 bytes, all lines are read
                        // and only the second half is written back. Example: 3001 lines keep
                        // indexes 1500 to 3000, i.e. the last 1501 lines.
                        var _logFile = new FileInfo(@"BillValidator.log");
                        if ((_logFile.Exists) && (_logFile.Length > 512000))
                        {
                            var _rows = new List<string>(3000);

                            // The true argument enables byte-order-mark detection of the file's
                            // encoding.
                            using (StreamReader _sr = new StreamReader("BillValidator.log", true))
                            {
                                while (true)
                                {
                                    var _row = _sr.ReadLine();

                                    if (_row == null)
                                        break;

                                    _rows.Add(_row);
                                }
                            }

                            using (StreamWriter _sw = new StreamWriter("BillValidator.log", false))
                            {
                                for (int i = (int)(_rows.Count / 2); i < _rows.Count; i++)
                                {
                                    _sw.WriteLine(_rows[i]);
                                }
                            }
                        }

                        // First increment of the pass. Following the trace above, it equals 3 only
                        // in pass 2, and the reset runs only when the UI is on the money,
                        // number-warning or test page.
                        if (++notesJammedCounter == 3)
                            if ((InterfaceSettings.CurentPage == InterfacePage.TakingMoney) || (InterfaceSettings.CurentPage == InterfacePage.FixYourNumberUncalledWarning) ||
                                (InterfaceSettings.CurentPage == InterfacePage.TestPage))
                                TryReset();

                        // Second increment of the pass. It equals 4 only in pass 2, when an
                        // _isError that is still set publishes the jammed-note status once.
                        if (++notesJammedCounter == 4)
                            if (_isError)
                            {
                                var status = new ValidatorStatus(ValidatorStatusErrorRank.Error, 0, "Купюра замята в приемном устройстве");
                                Status.ChangeStatus(status);
                            }
                    }

                    // Reached only after a successful enable; the log file is deleted on the way
                    // out.
                    Logs.BillValidator.Info("Виход из цикла ожидания устранения зажеваной купюры");
                    if (File.Exists(@"BillValidator.log"))
                        File.Delete(@"BillValidator.log");
                }
                catch (ThreadInterruptedException)
                {
                    // Init and Dispose interrupt this thread. The interrupt is raised at one of
                    // the sleeps and ends the loop here.
                    Logs.BillValidator.Info("Поток _threadError был прерван в методе StartListenAnErrorEnd");
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
            });

            _threadError.IsBackground = true;
            _threadError.Name = Thread.CurrentThread.Name + "/t_163";
            _threadError.Start();
            // Environment.StackTrace records which caller started the loop.
            Logs.BillValidator.Info("Запустили цикл ожидания устранения зажеваной купюры " + Environment.StackTrace);
        }

        /// <summary>
        /// Synchronized on the instance, as are StartTryesToGetStatus and PowerUpBillValidator, so
        /// their starts do not overlap. The loop body itself runs on its own thread, outside that
        /// lock. Returns at once unless _isError is set.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void StartTryesToConnect()
        {
            if (!_isError)
                return;

            Logs.BillValidator.Info("Запускаем цикл попыток подключиться к купюроприемнику");
            // Replaces the _threadError reference without checking for a live loop. The loop
            // retries every 5 s while _isError stays true. The local lastError keeps the previous
            // code, so a repeated failure is logged only once.
            _threadError = new Thread(() =>
            {
                Thread.Sleep(_MAX_TIME_FOR_STACKING);
                uint lastError = 0;

                while (_isError)
                {
                    try
                    {
                        Thread.Sleep(_MAX_TIME_FOR_STACKING);
                        _lastError = 0;
                        // Reopens the port on each pass at the rate stored by Init.
                        ConnectBillValidator(BaudRate);

                        if (_lastError != 100010)
                        {
                            // 1 is the value ConnectBillValidator stores when a
                            // ThreadAbortException reaches it.
                            if (_lastError == 1) // Поток _threadError был прерван в методе ConnectBillValidator - улетаем за пределы метода
                                return;

                            PowerUpBillValidator();
                            if (_lastError != 0)
                            {
                                if (lastError != _lastError)
                                {
                                    Logs.BillValidator.Info("{0} при попытке подключиться к купюроприемнику", _errorList.Errors[_lastError]);
                                    lastError = _lastError;
                                }

                                _isError = true;
                            }

                            // Same accepted codes as Init's 19200 path. The codes 100090 and
                            // 100100 hand over to the jam-wait loop, which ends this one.
                            if ((_lastError == 0) || (_lastError == 100070) || (_lastError == 100080) ||
                                (_lastError == 100090) || (_lastError == 100100))
                            {
                                StartListening();
                                if ((_lastError == 100090) || (_lastError == 100100))
                                {
                                    StartListenAnErrorEnd();
                                    return;
                                }

                                // Clearing _isError also makes the while condition fail, so the
                                // loop stops after a successful reconnect.
                                _isError = false;
                                _lastError = 0;
                                SendValidatorBecameNormal();
                            }
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        Logs.BillValidator.Info("Поток _threadError был прерван в методе StartTryesToConnect");
                        return;
                    }
                    catch (ThreadInterruptedException)
                    {
                        Logs.BillValidator.Info("Поток _threadError был прерван в методе StartTryesToConnect");
                        return;
                    }
                    catch (Exception e)
                    {
                        Logs.BillValidator.Warning(e.ToString());
                    }
                }
            });

            _threadError.IsBackground = true;
            _threadError.Name = Thread.CurrentThread.Name + "/t_189";
            _threadError.Priority = ThreadPriority.BelowNormal;
            _threadError.Start();
        }

        /// <summary>
        /// Status-check loop, started by Init when GET_STATUS returned non-zero bytes (code
        /// 100125). Every 5 s it sends GET_STATUS and ACKs the reply. Once bytes 3 to 5 are all
        /// zero, it clears _isPowerUp to force a full power-up, then applies the same accepted-code
        /// rules as the reconnect loop.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void StartTryesToGetStatus()
        {
            if (!_isError)
                return;

            Logs.BillValidator.Info("Запускаем цикл проверки статуса");
            _threadError = new Thread(() =>
            {
                Thread.Sleep(_MAX_TIME_FOR_STACKING);
                uint lastError = 0;

                while (_isError)
                {
                    try
                    {
                        // Set on each pass so GET_STATUS traffic is logged; the finally block
                        // clears it again. PowerUpBillValidator also sets and clears this flag.
                        _isProcessPowerUp = true;
                        Thread.Sleep(_MAX_TIME_FOR_STACKING);
                        byte[] _result = SendCommand(BillValidatorCommands.GET_STATUS);

                        Thread.Sleep(10);
                        SendCommand(BillValidatorCommands.ACK);
                        // An empty or bad-CRC reply makes SendCommand throw. The general catch
                        // logs it, and the loop tries again after the next pause.
                        if ((_result[3] == 0x00) && (_result[4] == 0x00) && (_result[5] == 0x00))
                        {
                            _isPowerUp = false;
                            PowerUpBillValidator();
                            if (_lastError != 0)
                            {
                                if (lastError != _lastError)
                                {
                                    Logs.BillValidator.Info("{0} при попытке подключиться к купюроприемнику", _errorList.Errors[_lastError]);
                                    lastError = _lastError;
                                }

                                _isError = true;
                            }

                            if ((_lastError == 0) || (_lastError == 100070) || (_lastError == 100080) ||
                                (_lastError == 100090) || (_lastError == 100100))
                            {
                                StartListening();
                                if ((_lastError == 100090) || (_lastError == 100100))
                                {
                                    StartListenAnErrorEnd();
                                    return;
                                }

                                _isError = false;
                                _lastError = 0;
                                SendValidatorBecameNormal();
                                // A successful power-up ends the loop here directly.
                                return;
                            }
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        Logs.BillValidator.Info("Поток _threadError был прерван в методе StartTryesToConnect");
                        return;
                    }
                    catch (ThreadInterruptedException)
                    {
                        Logs.BillValidator.Info("Поток _threadError был прерван в методе StartTryesToConnect");
                        return;
                    }
                    catch (Exception e)
                    {
                        Logs.BillValidator.Warning(e.ToString());
                    }
                    finally
                    {
                        _isProcessPowerUp = false;
                    }
                }
            });

            _threadError.IsBackground = true;
            _threadError.Name = Thread.CurrentThread.Name + "/t_190";
            _threadError.Priority = ThreadPriority.BelowNormal;
            _threadError.Start();
        }

        /// <summary>
        /// Opens billPort at the given rate with no parity and SerialPort's default framing. The
        /// outcome is reported only through _lastError: unchanged on success, 100010 on a failed
        /// open, and 1 when a ThreadAbortException arrives.
        /// </summary>
        private void ConnectBillValidator(int baudRate)
        {
            try
            {
                // An already open port is closed and dropped first, with 500 ms for it to be
                // released before reopening.
                if ((serialPort != null) && serialPort.IsOpen)
                {
                    serialPort.Close();
                    serialPort = null;
                    Thread.Sleep(500);
                }

                // Two-second timeouts bound each write and ReadByte. A read that times out raises
                // TimeoutException, which ListenerWorker handles in a separate catch.
                serialPort = new SerialPort(billPort, baudRate, Parity.None) { ReadTimeout = 2000, WriteTimeout = 2000 };

                serialPort.Open();
                Thread.Sleep(500);
                Logs.BillValidator.Info("Открыли порт {0} купюроприемника CCNet, baudRate {1}", billPort, baudRate);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logs.BillValidator.Error("Инициализация: Ошибка открытия порта купюроприемника {0}. {1}", billPort, ex);

                // Access denied on the port reboots the whole terminal, but only when the process
                // runs as root.
                if (Environment.UserName == "root")
                {
                    serialPort = null;
                    Logs.Main.Info("Перезагружаем терминал из-за проблем с открытием порта купюроприемника");
                    Manager.Reboot();
                }

                _lastError = 100010;
            }
            catch (ThreadAbortException)
            {
                serialPort = null;
                // StartTryesToConnect checks for this value and ends its loop.
                _lastError = 0x01; // Пришли улетаем за пределы метода
            }
            catch (Exception e)
            {
                Logs.BillValidator.Error("Инициализация: Ошибка открытия порта купюроприемника {0}. {1}", billPort, e);

                serialPort = null;
                _lastError = 100010;
            }
        }

        /// <summary>
        /// Запускает прием купюр
        /// </summary>
        public override bool StartReceiveBills(BillReceivedEventHandler aBillReceiveEventHandler,
            Func<BillAccept, string, bool> aBillValidatingEventHandler, BillErrorsEventHandler aBillErrorsEventHandler)
        {
            // Public entry that turns acceptance on, and nothing is sent while _isError is set. On
            // success the handlers are stored and _isStartedAccepting is raised. On any failure
            // acceptance is disabled again and ValidatorGiveError reports it. Returns true only
            // when _isError ends false.
            if (!_isError)
            {
                if (!StartReceiveBills(true))
                {
                    Logs.BillValidator.Debug("Купюроприемник не переключился в режим приема банкнот");
                    _isError = true;
                }
                else
                {
                    BillValidating = aBillValidatingEventHandler;
                    BillStacking = aBillReceiveEventHandler;
                    _isStartedAccepting = true;
                    // The flag is recomputed from _lastError because the retry path of
                    // StartReceiveBills(bool) can report true while _lastError is non-zero.
                    _isError = (_lastError != 0);
                }
            }
            else
                Logs.BillValidator.Debug("Не пытаемся переключить купюроприемник на прием денег из-за ранее полученой ошибки");

            if (_isError)
            {
                StopReceiveBills();
                ValidatorGiveError();
            }

            return !_isError;
        }

        /// <summary>
        /// Enables acceptance and turns exceptions into false. InvalidOperationException from
        /// EnableBillValidator means listening never started, so this starts it and tries once
        /// more; that retry returns true whenever it does not throw. ArgumentException carries
        /// device errors. writeLog chooses between full warnings and DebugRepeating, used for the
        /// quiet passes of the jam loop.
        /// </summary>
        private bool StartReceiveBills(bool writeLog)
        {
            try
            {
                EnableBillValidator(writeLog);
                // Success is judged by the code. Example: a POLL reply of 0x42 sets 100070 without
                // counting as a fault, so EnableBillValidator returns normally but this returns
                // false.
                return _lastError == 0;
            }
            catch (InvalidOperationException)
            {
                try
                {
                    StartListening();
                    EnableBillValidator(writeLog);
                    return true;
                }
                catch (Exception e)
                {
                    if (writeLog)
                        Logs.BillValidator.Warning(e + " при попытке переключения на прием");
                    else
                        Logs.BillValidator.DebugRepeating(null, e + " при попытке переключения на прием");
                    return false;
                }
            }
            catch (ArgumentException e)
            {
                if (writeLog)
                    Logs.BillValidator.Warning(e + " при попытке переключения на прием");
                else
                    Logs.BillValidator.DebugRepeating(null, e + " при попытке переключения на прием");
                return false;
            }
            catch (Exception e)
            {
                Logs.BillValidator.Warning(e + " при попытке переключения на прием");
                return false;
            }
        }

        /// <summary>
        /// Останавливает прием купюр
        /// </summary>
        public override bool StopReceiveBills()
        {
            // Disables acceptance by sending ENABLE_BILL_TYPES with six zero bytes. It always
            // returns true; failures show only in _lastError (100020 for a closed port or a failed
            // send, 100050 when reply byte 3 is not 0). Nothing is sent when acceptance was never
            // started.
            if (!_isStartedAccepting)
                return true;

            // Gives a note in motion or a pending return up to 6 s to finish, checked every 500
            // ms, so disabling does not cut into an escrow or stack.
            var t = DateTime.Now.AddSeconds(6);
            while ((_isNoteMoving || _isReturnWaiting) && DateTime.Now < t)
            {
                Thread.Sleep(500);
            }

            List<byte> _arr = null;

            // Cleared before _locker is taken, so the listener's resume branches, which test this
            // flag, no longer re-enable acceptance.
            _isStartedAccepting = false;
            Thread.Sleep(50);

            lock (_locker)
            {
                Thread.Sleep(50);

                if ((serialPort == null) || !serialPort.IsOpen)
                {
                    _lastError = 100020;
                    return true;
                }

                try
                {
                    _arr = SendCommand(BillValidatorCommands.ENABLE_BILL_TYPES, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }).ToList();
                }
                catch (Exception ex)
                {
                    Logs.BillValidator.Warning(ex.ToString());
                    _lastError = 100020;
                    return true;
                }
            }

            // Byte 3 of a reply is the first byte after SYNC, ADDR and LENGTH; a 0 there is the
            // device's acknowledgement.
            if (_arr[3] != 0) // 0x00 - подтверждение от устройства
            {
                Logs.BillValidator.Debug("Если не получили от купюроприемника сигнала ACK");
                _lastError = 100050;
                return true;
            }
            else
            {
                Logs.BillValidator.Info("Остановили прием купюр");
                return true;
            }
        }

        public override string Port
        {
            // Empty before the first successful open, or after a failed open dropped the port.
            get { return serialPort == null ? string.Empty : serialPort.PortName; }
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops acceptance, interrupts the listener and, in the same branch, any recovery loop,
        /// then lets the base class release its resources. Every error is swallowed. _disposed is
        /// set on any path through here, so a second call does nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    try
                    {
                        Thread.Sleep(500);

                        if (_isStartedAccepting)
                        {
                            Logs.BillValidator.Info("Остановили прием купюр");
                            StopReceiveBills();
                            _isStartedAccepting = false;
                        }

                        // The recovery loop is interrupted only inside this branch, that is, only
                        // after StartListening has run.
                        if (IsListening)
                        {
                            if (_threadListener.IsAlive)
                                _threadListener.Interrupt();

                            if ((_threadError != null) && _threadError.IsAlive)
                                _threadError.Interrupt();

                            IsListening = false;
                        }

                        base.Dispose(disposing);
                    }
                    catch { }
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Включает работу купюроприемника
        /// </summary>
        public void StartListening()
        {
            // Requires an open, non-null port; otherwise it throws IOException with the text for
            // 100020. StartReceiveBills(bool) catches that as a general failure.
            if (!serialPort.IsOpen)
            {
                _lastError = 100020;
                throw new IOException(_errorList.Errors[_lastError]);
            }

            // Powers the device up first if needed. A power-up error is only logged, and listening
            // starts anyway.
            if (!_isPowerUp)
            {
                Logs.BillValidator.Info("Поднимаем работу купюроприемника");
                PowerUpBillValidator();
                if (_lastError != 0)
                    Logs.BillValidator.Info(_errorList.Errors[_lastError]);
            }

            Logs.BillValidator.Info("Запускаем прослушивание порта");
            IsListening = true;
            // Thread.Start throws ThreadStateException when this thread object was already
            // started, so a second call needs a new Init in between.
            _threadListener.Start();
        }

        /// <summary>
        /// Включает купюроприемник на CCNet
        /// Включает питание купюроприемника
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void PowerUpBillValidator()
        {
            // Runs the start-up sequence POLL, RESET, POLL, GET_STATUS, bill table, SET_SECURITY,
            // IDENTIFICATION and two more POLLs, answering replies with ACK or NAK. Only a 0x13 or
            // 0x19 answer to a post-reset POLL sets _isPowerUp. Errors end the sequence early with
            // _lastError and _lastState set. When the device is already powered it returns at
            // once, leaving _lastState at BillValidatorFailed.
            if (_isPowerUp)
            {
                _lastState = EventType.BillValidatorFailed;
                return;
            }
            
            try
            {
                // Until the finally block clears it, SendCommand logs polls and CheckPollOnError
                // treats 0x1C as a fault.
                _isProcessPowerUp = true;
                _lastError = 0;
                byte[] ByteResult = null;

                if (!serialPort.IsOpen)
                {
                    _lastError = 100020; //Порт не открыт
                    _lastState = EventType.BillValidatorFailed;
                    return;
                }

                // Pre-reset poll: the device's start-up status is acknowledged. Anything outside
                // the listed codes goes to CheckPollOnError, and a fault there is NAKed and ends
                // the power-up.
                ByteResult = SendCommand(BillValidatorCommands.POLL);

                switch (ByteResult[3])
                {
                    case 0x10: // Power Up
                        SendCommand(BillValidatorCommands.ACK);
                        break;

                    case 0x11: // Power Up with Bill in Validator
                        break;

                    case 0x12: // Power Up with Bill in Stacker
                        if (ByteResult[4] == 0x00)
                            Logs.BillValidator.Info("В голове есть банкнота которая будет уложена после команды RESET");
                        else if (ByteResult[4] == 0x01)
                            Logs.BillValidator.Info("В голове есть банкнота которая будет возвращена после команды RESET");
                        break;

                    case 0x19: // Invalid command
                        SendCommand(BillValidatorCommands.ACK);
                        break;

                    default:
                        // обработка ответов на POLL как на ошибки
                        if (CheckPollOnError(ByteResult.ToArray()))
                        {
                            SendCommand(BillValidatorCommands.NAK);
                            return; // если есть ошибка - улетаем
                        }

                        SendCommand(BillValidatorCommands.ACK);
                        break;
                }

                Thread.Sleep(75);

                // RESET waits 2000 ms before ReadData looks for the reply. A non-zero byte 3 gives
                // 100050 and state Common.
                ByteResult = SendCommand(BillValidatorCommands.RESET, null, 2000);
                if (ByteResult[3] != 0)
                {
                    _lastError = 100050;
                    _lastState = EventType.BillValidatorCommon;
                    return;
                }

                Thread.Sleep(800); //Отлаживал вот это значение. Перед длинными циклами проверки POLL иногда падала ошибка

                // Post-reset poll: 0x13 always marks the device powered, while 0x19 does so only
                // when acceptance has not been started.
                ByteResult = SendCommand(BillValidatorCommands.POLL);

                switch (ByteResult[3])
                {
                    case 0x10: // Power Up
                        SendCommand(BillValidatorCommands.ACK);
                        break;

                    case 0x11: // Power Up with Bill in Validator
                        SendCommand(BillValidatorCommands.ACK);
                        break;

                    case 0x12: // Power Up with Bill in Stacker
                        SendCommand(BillValidatorCommands.ACK);
                        if (ByteResult[4] == 0x00)
                        {
                            Logs.BillValidator.Info("В голове есть банкнота которая будет уложена после команды RESET");
                        }
                        else if (ByteResult[4] == 0x01)
                        {
                            Logs.BillValidator.Info("В голове есть банкнота которая будет возвращена после команды RESET");
                        }
                        break;

                    case 0x19: // Invalid command
                        SendCommand(BillValidatorCommands.ACK);
                        if (!_isStartedAccepting)
                        {
                            _lastError = 0;
                            _lastState = EventType.BillValidatorConnect;
                            _isPowerUp = true;
                        }
                        break;

                    case 0x13: // Initialize
                        SendCommand(BillValidatorCommands.ACK);
                        _lastError = 0;
                        _lastState = EventType.BillValidatorConnect;
                        _isPowerUp = true;
                        break;

                    default:
                        // обработка ответов на POLL как на ошибки
                        if (CheckPollOnError(ByteResult.ToArray()))
                        {
                            SendCommand(BillValidatorCommands.NAK);
                            return; // если есть ошибка - улетаем
                        }

                        SendCommand(BillValidatorCommands.ACK);
                        break;
                }

                ByteResult = SendCommand(BillValidatorCommands.GET_STATUS);
                // All three bytes must be zero. Anything else records 100125 and state Error,
                // still fetches the bill table, and stops before security and identification. Init
                // treats 100125 as connected at 9600, but at 19200 it starts the status-check
                // loop.
                if ((ByteResult[3] != 0x00) || (ByteResult[4] != 0x00) || (ByteResult[5] != 0x00))
                {
                    Logs.BillValidator.Debug("-> {0}", ByteResult.ToHexString());
                    Logs.BillValidator.Debug("поточний _lastError: {0}, _lastState: {1}", _lastError, _lastState);
                    _lastError = 100125;
                    _lastState = EventType.BillValidatorError;
                    SendCommand(BillValidatorCommands.ACK);
                    Thread.Sleep(100);
                    GetBillTable();
                    return;
                }

                SendCommand(BillValidatorCommands.ACK);
                Status.ChangeCassetteStatus(CasseteStatus.InPosition);

                Thread.Sleep(100);
                GetBillTable();

                // SET_SECURITY is sent with three zero data bytes. A non-zero byte 3 in the reply
                // stops the sequence with 100050.
                ByteResult = SendCommand(BillValidatorCommands.SET_SECURITY, new byte[3] { 0, 0, 0 });
                if (ByteResult[3] != 0x00)
                {
                    _lastError = 100050;
                    _lastState = EventType.BillValidatorCommon;
                    return;
                }

                Thread.Sleep(100);
                // The model string is the 27 bytes after the 3-byte header, decoded as ASCII. It
                // is read only when the reply is longer than 29 bytes; 3 header bytes plus 27 data
                // bytes need 30.
                ByteResult = SendCommand(BillValidatorCommands.IDENTIFICATION, null, 200);
                if (ByteResult.Length > 29)
                {
                    var arr = new char[Encoding.ASCII.GetDecoder().GetCharCount(ByteResult, 3, 27)];
                    Encoding.ASCII.GetDecoder().GetChars(ByteResult, 3, 27, arr, 0, true);
                    _model = new string(arr);
                    Logs.BillValidator.Info("Найден " + _model + " на порту " + serialPort.PortName);
                }

                SendCommand(BillValidatorCommands.ACK);

                Thread.Sleep(100);
                // Two more polls, 150 ms apart. The first 0x13 or 0x19 marks the device powered
                // and ends the method. Otherwise the 0x10 to 0x12 codes are acknowledged, and the
                // loop finishes without changing _isPowerUp.
                for (ushort i = 0; i < 2; i++)
                {
                    ByteResult = SendCommand(BillValidatorCommands.POLL);
                    switch (ByteResult[3])
                    {
                        case 0x10: // Power Up
                            SendCommand(BillValidatorCommands.ACK);
                            break;

                        case 0x11: // Power Up with Bill in Validator
                            SendCommand(BillValidatorCommands.ACK);
                            break;

                        case 0x12: // Power Up with Bill in Stacker
                            SendCommand(BillValidatorCommands.ACK);
                            if (ByteResult[4] == 0x00)
                            {
                                Logs.BillValidator.Info("В голове есть банкнота которая будет уложена после команды RESET");
                            }
                            else if (ByteResult[4] == 0x01)
                            {
                                Logs.BillValidator.Info("В голове есть банкнота которая будет возвращена после команды RESET");
                            }
                            break;

                        case 0x19: // Invalid command
                            SendCommand(BillValidatorCommands.ACK);
                            _lastError = 0;
                            _lastState = EventType.BillValidatorConnect;
                            _isPowerUp = true;
                            return;

                        case 0x13: // Initialize
                            SendCommand(BillValidatorCommands.ACK);
                            _lastError = 0;
                            _lastState = EventType.BillValidatorConnect;
                            _isPowerUp = true;
                            return;

                        default:
                            // обработка ответов на POLL как на ошибки
                            if (CheckPollOnError(ByteResult.ToArray()))
                            {
                                SendCommand(BillValidatorCommands.NAK);
                                return; // если есть ошибка - улетаем
                            }

                            SendCommand(BillValidatorCommands.ACK);
                            break;
                    }

                    Thread.Sleep(POLL_TIMEOUT);
                }
            }
            finally
            {
                _isProcessPowerUp = false;
            }
        }

        /// <summary>
        /// Returns the denominations from the fixed list 1 to 1000 that the device's hryvnia table
        /// does not contain. Example: a table holding 10, 20, 50, 100, 200 and 500 leaves 1, 2, 5
        /// and 1000. The result is empty when no table was read or it had no hryvnia entries, and
        /// table values outside the list are ignored.
        /// </summary>
        public override decimal[] GetUndetectedNotes()
        {
            if ((_nominals == null) || (_nominals.Count == 0))
                return new decimal[] { };
            else
            {
                var noteNominals = new List<decimal>(10);

                noteNominals.Add(1);
                noteNominals.Add(2);
                noteNominals.Add(5);
                noteNominals.Add(10);
                noteNominals.Add(20);
                noteNominals.Add(50);
                noteNominals.Add(100);
                noteNominals.Add(200);
                noteNominals.Add(500);
                noteNominals.Add(1000);

                foreach (var billValue in _nominals.Values)
                {
                    noteNominals.Remove(billValue);
                }

                return noteNominals.ToArray();
            }
        }

        /// <summary>
        /// Запрос таблицы обозначений номиналов купюр
        /// Считает и сохраняет номиналы купюроприемника
        /// </summary>
        private void GetBillTable()
        {
            // Expects exactly 125 bytes: 3 header bytes, 24 entries of 5 bytes and 2 trailing CRC
            // bytes. Any other length is NAKed with code 100210. Each successful read replaces
            // _nominals.
            try
            {
                var ByteResult = SendCommand(BillValidatorCommands.GET_BILL_TABLE, null, 200);
                if (ByteResult.Length != 125)
                {
                    _lastError = 100210;
                    _lastState = EventType.BillValidatorChecksumFailed;
                    SendCommand(BillValidatorCommands.NAK);
                    return;
                }

                SendCommand(BillValidatorCommands.ACK);

                var row = new byte[120];
                Array.Copy(ByteResult, 3, row, 0, 120);

                _nominals = new Dictionary<byte, int>(10);
                var sb = new StringBuilder(100);
                sb.Append("\nТАБЛИЦА ПРИНИМАЕМЫХ НОМИНАЛОВ:\nБайт\tНоминал\tВалюта\n");
                // Entry layout as read here: byte 0 is multiplied by ten to the power of byte 4,
                // and bytes 1 to 3 are a currency code. Example: 5, 'U', 'A', 'H', 2 gives 500
                // under the current number. i steps 0, 5, ... 115, so number runs 0 to 23.
                for (byte i = 0, number = 0; i < 120; i += 5, number++)
                {
                    // An all-zero code appears as two quote marks in the log. Operator precedence
                    // evaluates the sum and its comparison with 0 before the conditional.
                    string nominal = row[i + 1] + row[i + 2] + row[i + 3] == 0 ? "\"\"" : Encoding.ASCII.GetString(new[] { row[i + 1], row[i + 2], row[i + 3] });
                    int bill = (int)(row[i] * Math.Pow(10, row[i + 4]));

                    // Only ukr and uah entries, compared in lower case, go into _nominals; every
                    // entry still appears in the logged table. number is unique per entry, so Add
                    // cannot collide.
                    if ((nominal.ToLower() == "ukr") || (nominal.ToLower() == "uah"))
                    {
                        _nominals.Add(number, bill);
                        Logs.BillValidator.Info("Добавлен номинал {0}, под байтом {1}", bill, number);
                    }

                    sb.Append(number).Append("\t\t").Append(bill);

                    // The extra tab for values under 1000 keeps the log columns aligned.
                    if (bill > 999)
                        sb.Append("\t").Append(nominal).Append('\n');
                    else
                        sb.Append("\t\t").Append(nominal).Append('\n');
                }

                Logs.BillValidator.Info(sb.ToString());
            }
            catch (Exception e)
            {
                Logs.BillValidator.Error(e.ToString());
            }
            // The 100 ms pause also runs after a failure.
            Thread.Sleep(100);
        }

        /// <summary>
        /// Включает прием купюр
        /// </summary>
        public void EnableBillValidator(bool writeLog)
        {
            // Turns acceptance on with ENABLE_BILL_TYPES, then uses a POLL to check the result. It
            // throws IOException on a closed port, InvalidOperationException before
            // StartListening, and ArgumentException for device errors; StartReceiveBills(bool)
            // relies on these exception types. Returning normally with a non-zero _lastError also
            // sets _isError.
            _lastError = 0;
            byte[] ByteResult = null;

            if (!serialPort.IsOpen)
            {
                _lastError = 100020;
                throw new IOException(_errorList.Errors[_lastError]);
            }

            if (!IsListening)
            {
                throw new InvalidOperationException("Ошибка метода включения приема купюр. Необходимо вызвать метод StartListening.");
            }

            // Waits 50 ms before and after taking _locker, giving the listener's current poll time
            // to finish.
            Thread.Sleep(50);

            lock (_locker)
            {
                Thread.Sleep(50);

                byte cnt = 0;

                // Up to six attempts. A failed send (ArgumentException from SendCommand) only
                // counts an attempt. A POLL reply of 0x19 means the enable did not take and is
                // retried after 100 ms. Any other reply ends the loop.
                while (cnt < 6)
                {
                    if (writeLog)
                        Logs.BillValidator.Info("Прием купюр: выставляем возможные типы купюр");
                    else
                        Logs.BillValidator.DebugRepeating(null, "Прием купюр: выставляем возможные типы купюр");

                    try
                    {
                        ByteResult = SendCommand(BillValidatorCommands.ENABLE_BILL_TYPES, ENABLE_BILL_TYPES_WITH_ESCROW);
                    }
                    catch (ArgumentException ex)
                    {
                        Logs.BillValidator.Warning(ex.ToString());
                        Thread.Sleep(100);
                        cnt++;
                        continue;
                    }

                    if (writeLog)
                    {
                        // Hex of the command bytes written for the log: 0x34 for ENABLE_BILL_TYPES
                        // here and 0x33 for POLL below.
                        Logs.BillValidator.Info("-> {0}", ((byte)0x34).ToString("X2"));
                        Logs.BillValidator.Info("<- {0}", ByteResult.ToHexString());
                    }
                    else
                    {
                        Logs.BillValidator.DebugRepeating(null, "-> {0}", ((byte)0x34).ToString("X2"));
                        Logs.BillValidator.DebugRepeating(null, "<- {0}", ByteResult.ToHexString());
                    }

                    if (ByteResult[3] != 0)
                    {
                        _lastError = 100050;
                        throw new ArgumentException(_errorList.Errors[_lastError]);
                    }

                    ByteResult = SendCommand(BillValidatorCommands.POLL);

                    if (writeLog)
                    {
                        Logs.BillValidator.Info("-> {0}", ((byte)0x33).ToString("X2"));
                        Logs.BillValidator.Info("<- {0}", ByteResult.ToHexString());
                    }

                    if (ByteResult[3] == 0x19) //POLL|ILLEGAL COMMAND
                    {
                        // cnt is 5 on the sixth attempt, so five 0x19 replies are tolerated. The
                        // sixth starts the jam-wait loop, publishes a status and throws with code
                        // 100090.
                        if (cnt >= 5)
                        {
                            _lastError = 100090;

                            if (writeLog)
                                Logs.BillValidator.Error("Скорее всего купюра находится в голове");
                            else
                                Logs.BillValidator.DebugRepeating(null, "Скорее всего купюра находится в голове");

                            StartListenAnErrorEnd();
                            var status = new ValidatorStatus(ValidatorStatusErrorRank.Error, 0, "Другая купюра находится в голове");
                            Status.ChangeStatus(status);
                            throw new ArgumentException(_errorList.Errors[_lastError]);
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                    else
                    {
                        break;
                    }

                    cnt++;
                }

                // After the loop, ByteResult holds the last POLL reply. A fault there is NAKed and
                // thrown with its error text; otherwise the reply is ACKed.
                if (CheckPollOnError(ByteResult.ToArray()))// обработка ответов на POLL как на ошибки
                {
                    SendCommand(BillValidatorCommands.NAK);

                    if (writeLog)
                        Logs.BillValidator.Info("-> {0}", ((byte)0xFF).ToString("X2"));
                    else
                        Logs.BillValidator.DebugRepeating(null, "-> {0}", ((byte)0xFF).ToString("X2"));

                    throw new ArgumentException(_errorList.Errors[_lastError]);
                }

                SendCommand(BillValidatorCommands.ACK);

                if (writeLog)
                    Logs.BillValidator.Info("-> {0}", ((byte)0x00).ToString("X2"));
                else
                    Logs.BillValidator.DebugRepeating(null, "-> {0}", ((byte)0x00).ToString("X2"));
            }

            // A non-fault code such as 100070 or 100120 from CheckPollOnError reaches this point
            // without a throw and is reported as not enabled.
            if (_lastError == 0)
                Logs.BillValidator.Info("Включили прием купюр");
            else
            {
                if (writeLog)
                    Logs.BillValidator.Info("Прием купюр не включен: {0}", _errorList.Errors[_lastError]);
                else
                    Logs.BillValidator.DebugRepeating(null, "Прием купюр не включен: {0}", _errorList.Errors[_lastError]);

                _isError = true;
            }
        }

        /// <summary>
        /// Некоторые этапы проверки ответа от купюроприемника (обработка ошибок и т.д.)
        /// </summary>
        private bool CheckPollOnError(byte[] ByteResult)
        {
            // Maps byte 3 of a poll reply to _lastError, _lastState and a fault flag, publishes a
            // status for a fault, and stores the flag in _isError before returning it. Replies
            // 0x42 and 0x46 set a code but do not count as faults. 0x47 always counts as a fault,
            // with byte 4 choosing the code.
            bool _isTroubleMessage = false;
            string troubleMesageForOperator = string.Empty;

            if (ByteResult[3] == 0x30)
            {
                _lastError = 100040;
                _lastState = EventType.BillValidatorChecksumFailed;
                _isTroubleMessage = true;
            }
            else if (ByteResult[3] == 0x41)
            {
                _lastError = 100080;
                _lastState = EventType.BillValidatorDispenserOff;
                _isTroubleMessage = true;
            }
            else if (ByteResult[3] == 0x42)
            {
                _lastError = 100070;
            }
            else if (ByteResult[3] == 0x43)
            {
                _lastError = 100090;
                _lastState = EventType.BillValidatorError;
                _isTroubleMessage = true;
            }
            else if (ByteResult[3] == 0x44)
            {
                _lastError = 100100;
                _lastState = EventType.BillValidatorIsJammed;
                _isTroubleMessage = true;
            }
            else if (ByteResult[3] == 0x45)
            {
                _lastError = 100110;
                _lastState = EventType.BillValidatorChecksumFailed;
                _isTroubleMessage = true;
            }
            else if (ByteResult[3] == 0x46)
            {
                _lastError = 100120;
            }
            else if (ByteResult[3] == 0x47)
            {
                // Sub-codes 0x50 to 0x56 and 0x5F map to 100130 through 100200. A sub-code not
                // listed leaves _lastError at its previous value, and then _lastState is not
                // changed either.
                if (ByteResult[4] == 0x50)
                {
                    _lastError = 100130;
                }
                else if (ByteResult[4] == 0x51)
                {
                    _lastError = 100140;
                }
                else if (ByteResult[4] == 0x52)
                {
                    _lastError = 100150;
                }

                else if (ByteResult[4] == 0x53)
                {
                    _lastError = 100160;
                }

                else if (ByteResult[4] == 0x54)
                {
                    _lastError = 100170;
                }

                else if (ByteResult[4] == 0x55)
                {
                    _lastError = 100180;
                }

                else if (ByteResult[4] == 0x56)
                {
                    _lastError = 100190;
                }
                else if (ByteResult[4] == 0x5F)
                {
                    _lastError = 100200;
                }

                _isTroubleMessage = true;
                troubleMesageForOperator = _errorList.Errors[_lastError];

                switch (_lastError)
                {
                    case 100130:
                    case 100140:
                    case 100150:
                    case 100160:
                        _lastState = EventType.BillValidatorStackerOpen;
                        break;

                    case 100170:
                    case 100200:
                        _lastState = EventType.ValidatorBlocked;
                        break;

                    case 100180:
                        _lastState = EventType.BillValidatorCassetteRemoved;
                        break;

                    case 100190:
                        _lastState = EventType.BillValidatorCassetteIsFull;
                        break;
                }
            }
            else if (ByteResult[3] == 0x1C)
            {
                // 0x1C counts as a fault only during power-up, where it also starts the jam-wait
                // loop. At other times it only selects the operator text from byte 4.
                if (_isProcessPowerUp)
                {
                    _lastState = EventType.BillValidatorError;
                    StartListenAnErrorEnd();
                    _isTroubleMessage = true;
                }

                // Byte 4 is used directly as a key into the same list used for _lastError codes.
                // Values not found there are logged in hex.
                if (_errorList.Errors.ContainsKey(ByteResult[4]))
                    troubleMesageForOperator = _errorList.Errors[ByteResult[4]];
                else
                    Logs.BillValidator.Info("4-й байт {0}", ByteResult[4].ToString("X2"));
            }

            // A fault is published only when _isError was false. Example: a first 0x44 reply logs
            // the text and publishes Error status with code 100100; the next 0x44 finds _isError
            // already true and publishes nothing.
            if (_isTroubleMessage && !_isError)
            {
                if (String.IsNullOrEmpty(troubleMesageForOperator) && (_lastError != 0))
                    troubleMesageForOperator = _errorList.Errors[_lastError];

                if (!String.IsNullOrEmpty(troubleMesageForOperator))
                    Logs.BillValidator.Warning("Получен статус: {0}", troubleMesageForOperator);

                if (_lastError != 0)
                {
                    var status = new ValidatorStatus(ValidatorStatusErrorRank.Error, _lastError, _errorList.Errors[_lastError]);
                    Status.ChangeStatus(status);
                }
            }
            else if (!_isTroubleMessage)
            {
                // A non-fault reply announces recovery only when the state has moved away from
                // Connect and the reply is neither 0x1C nor 0xFF.
                if ((uint)_lastState != (uint)EventType.BillValidatorConnect)
                {
                    Logs.BillValidator.Debug("Відповідь на команду POLL: " + ByteResult.ToHexString());

                    if (ByteResult[3] != 0x1C)
                    {
                        if (ByteResult[3] != 255)
                            SendValidatorBecameNormal();
                    }
                }
            }

            // Overwrites _isError in both directions, so one clean reply clears an earlier fault
            // flag.
            _isError = _isTroubleMessage;

            return _isTroubleMessage;
        }

        /// <summary>
        /// Общий метод для отправки комманд, возвращает ответ в виде байт-массива
        /// </summary>
        private byte[] SendCommand(BillValidatorCommands cmd, byte[] _data = null, int sleep = 100)
        {
            // Single path for all port traffic. ACK and NAK are written as bare responses and
            // return null. Other commands are framed, written, and answered by ReadData after the
            // given delay. An empty or bad-CRC answer raises ArgumentException, and ListenerWorker
            // matches substrings of its message, so that text must stay in step with the catch
            // there.
            if ((byte)cmd == 0x00 || cmd == BillValidatorCommands.NAK)
            {
                byte[] responseBytes = null;
                if (cmd == BillValidatorCommands.ACK)
                {
                    responseBytes = Utils.CreateResponse(ResponseType.ACK);
                }
                if (cmd == BillValidatorCommands.NAK)
                {
                    responseBytes = Utils.CreateResponse(ResponseType.NAK);
                }

                if (responseBytes != null)
                    serialPort.Write(responseBytes, 0, responseBytes.Length);

                return null;
            } 
            else
            {
                byte[] _command;

                // Frame length is 6 plus the data: four header bytes, the data from index 4, and
                // two trailing bytes left zero before the array goes to CalcCRC16. Example:
                // SET_SECURITY with 3 data bytes gives a 9-byte frame with LENGTH 9.
                if (_data == null)
                {
                    _command = new byte[0x06];
                }
                else
                {
                    _command = new byte[(6 + _data.Length)];
                    int j = 4;
                    foreach (var i in _data)
                    {
                        _command[j++] = i;
                    }
                }

                _command[0x00] = 0x02; //SYNC
                _command[0x01] = 0x03; // ADDR
                _command[0x02] = (byte)_command.Length; // LENGHT

                _command[0x03] = (byte)cmd; // теперь здесь код определяем

                Terminal.Providers.HexHelper.CalcCRC16(_command);

                // Routine listener polls are not logged. Polls during power-up and all other
                // commands are.
                if (_isProcessPowerUp || cmd != BillValidatorCommands.POLL)
                    Logs.BillValidator.Debug("-> {0}", _command.ToHexString());

                serialPort.Write(_command, 0, _command.Length);
                var ans = ReadData(sleep);

                if (_isProcessPowerUp || cmd != BillValidatorCommands.POLL)
                    Logs.BillValidator.Debug("<- {0}", ans.ToHexString());

                if ((ans.Length == 0) || !Utils.CheckCRC(ans)) // CRC reply - проверяет CRC
                {
                    // Each failed reply reports the validator failed. It counts toward
                    // _emptyAnswerCounter only when it starts a new run and Init has already
                    // finished.
                    _lastState = EventType.BillValidatorFailed;
                    SendValidatorFailed();
                    if (!_isStartedValidatorDoesNotResponce)
                        _isStartedValidatorDoesNotResponce = true;

                    if (!_emptyBufferOrFailureCRC && _isInitializationFinished)
                    {
                        _emptyBufferOrFailureCRC = true;

                        // Compared with 10 only at the increment, so the extra alert fires when
                        // the count of failure runs reaches 10.
                        if (++_emptyAnswerCounter == 10)
                            SendValidatorFailed();
                    }

                    Logs.BillValidator.Debug(ans.Length == 0 ? "Массив байтов пуст" : "Несоответствие контрольной суммы");
                    // ListenerWorker searches this message for its substrings to tell a checksum
                    // problem and a disconnected device apart from other errors.
                    throw new ArgumentException("Несоответствие контрольной суммы полученного сообщения. Возможно устройство не подключено к COM-порту. Проверьте настройки подключения.");
                }
                else
                {
                    // First good reply after a failure. Recovery is announced here only when no
                    // _threadError loop is alive, because a running loop announces it itself.
                    if (_isStartedValidatorDoesNotResponce)
                    {
                        _isStartedValidatorDoesNotResponce = false;

                        if ((_threadError == null) || !(_threadError.IsAlive))
                        {
                            _isError = false;
                            _lastError = 0;
                            SendValidatorBecameNormal();
                        }
                    }

                    if (_emptyBufferOrFailureCRC)
                    {
                        // A state still at its default after a failure run is set to Failed.
                        if (_lastState == default(EventType))
                            _lastState = EventType.BillValidatorFailed;

                        _emptyBufferOrFailureCRC = false;
                    }

                    return ans;
                }
            }
        }

        /// <summary>
        /// Поиск номинала купюры по коду
        /// </summary>
        private int CashCodeTable(byte code)
        {
            // Translates the bill code from byte 4 of escrow and stacked replies. It returns 0 for
            // an unknown code or before the table is read, and that 0 is still passed on to
            // BillValidating and BillStacking.
            if ((_nominals != null) && _nominals.ContainsKey(code))
                return _nominals[code];
            else
                return 0;
        }

        private byte[] ReadData(int sleep)
        {
            // Waits the fixed delay, then checks BytesToRead up to 99 times at 50 ms steps until
            // something arrives. It returns exactly the bytes buffered at that moment, possibly
            // none. Example: POLL_TIMEOUT 150 plus at most 99 × 50 ms gives a wait of up to about
            // 5.1 s.
            Thread.Sleep(sleep);
            byte cnt = 0;

            while (++cnt < 100)
            {
                if (serialPort.BytesToRead > 0)
                    break;

                Thread.Sleep(50);
            }

            // Bytes that arrive after this count is taken remain in the port buffer and are read
            // by the next ReadData.
            var ans = new byte[serialPort.BytesToRead];

            for (int i = 0; i < ans.Length; i++)
            {
                ans[i] = (byte)serialPort.ReadByte();
            }

            return ans;
        }

        private void ListenerWorker()
        {
            // Listener loop started by StartListening. Each pass sleeps 50 ms, then under _locker
            // polls, ACKs and acts on byte 3. sb records one note's stages as R (0x15
            // identifying), D (0x80 escrow), P (0x17 stacking) and F (0x81 stacked). Any record
            // other than R, RD, RDP or RDPF is logged and reported as suspicious.
            // escrowedBillValue keeps the escrowed value until the note is stacked or returned.
            StringBuilder sb = new StringBuilder();
            Stopwatch sw = new Stopwatch();
            bool IsNoteIdentification = false;
            bool IsNoteEscrowed = false;
            int escrowedBillValue = 0;

            while (true)
            {
                try
                {
                    Thread.Sleep(50);
                    lock (_locker)
                    {
                        List<byte> ByteResult = null;

                        // POLL uses the shorter 150 ms read delay. A failed reply throws and is
                        // handled by the catch blocks at the bottom of the loop.
                        ByteResult = SendCommand(BillValidatorCommands.POLL, null, POLL_TIMEOUT).ToList();

                        if (ByteResult != null)
                        {
                            SendCommand(BillValidatorCommands.ACK);
                        }

                        // Any reply other than 0x14 counts as activity and sets _isNoteMoving.
                        // 0x14 itself is handled in the else branch at the end.
                        if (ByteResult[3] != 0x14) //Начало приема купюры -> есть информация, тогда продолжаем и делам всякие триггеры
                        {
                            _isNoteMoving = true;
                            int billValue = 0;

                            // These two flags limit the identification and stacking log lines to
                            // one per phase. They reset whenever another status arrives.
                            if (ByteResult[3] != 0x15) //1 этап, определение купюры D5
                                IsNoteIdentification = false;

                            if (ByteResult[3] != 0x17) //укладка -> укладывается D5
                                IsNoteEscrowed = false;

                            if (ByteResult[3] == 0x15) //1 этап, определение купюры D5
                            {
                                if (!IsNoteIdentification)
                                {
                                    Logs.BillValidator.Info("Прием купюр: определяется купюра");
                                    IsNoteIdentification = true;
                                    IsNoteEscrowed = false;
                                }

                                // Example: a fresh note gives sb "R". If an earlier note left "RD"
                                // in sb, appending gives "RDR", and the operation is reported as
                                // suspicious with 0x02.
                                if (!sb.ToString().EndsWith("R"))
                                {
                                    sb.Append("R");
                                    if (sb.ToString() != "R")
                                    {
                                        Logs.BillValidator.Warning("Есть подозрение, что что-то пошло не так {0}. Дожно быть \"R\"", sb.ToString());
                                        SendSuspiciousOperation(0x02);
                                    }
                                }

                                var threadName = Thread.CurrentThread.Name;
                                // Status updates run on the thread pool, so Status.ChangeStatus
                                // does not delay the poll loop while _locker is held.
                                Task.Run(() =>
                                    {
                                        try
                                        {
                                            Thread.CurrentThread.SetName(threadName + "/t_14");
                                            ValidatorStatus status = new ValidatorStatus(ValidatorStatusErrorRank.Info, 0x15, "начато втягивание");
                                            Status.ChangeStatus(status);
                                        }
                                        catch (Exception e)
                                        {
                                            Logs.BillValidator.Error(e.ToString());
                                        }
                                    });
                            }
                            else if (ByteResult[3] == 0x1C)
                            {
                                // The reject reason comes from byte 4 via the error list. The
                                // application is told through BillAccept.Coin(0) with that text,
                                // and the stage record is cleared.
                                string Reject_msg;
                                if (_errorList.Errors.ContainsKey(ByteResult[4]))
                                {
                                    Reject_msg = _errorList.Errors[ByteResult[4]];
                                    Logs.BillValidator.Debug(Reject_msg);
                                }
                                else
                                {
                                    Reject_msg = "Причина неизвестная. " + ByteResult[4].ToString("X2");
                                    Logs.BillValidator.Debug("{0}", Reject_msg);
                                }

                                BillValidating?.Invoke(BillAccept.Coin(0), Reject_msg);
                                sb.Clear();
                            }
                            else if (ByteResult[3] == 0x80) //Купюра в положении депонирования
                            {
                                Logs.BillValidator.Payment("Прием купюр: купюра находится в положении депонирования");
                                // Escrow must follow a single R. Otherwise the note is returned at
                                // once, the application is told why, and the loop waits for the
                                // return before polling again.
                                if (!sb.ToString().EndsWith("D"))
                                {
                                    sb.Append("D");
                                    if (sb.ToString() != "RD") // HOLD
                                    {
                                        Logs.BillValidator.Warning("Есть подозрение что что-то пошло не так {0}. Дожно быть \"RD\". Возвращаем купюру", sb.ToString());
                                        Thread.Sleep(50);
                                        SendCommand(BillValidatorCommands.RETURN);
                                        BillValidating?.Invoke(BillAccept.Coin(0), "підозріла операція");
                                        sb.Clear();
                                        ReturningWaiting();
                                        SendSuspiciousOperation(0x02);
                                        continue;
                                    }
                                }
                                billValue = CashCodeTable(ByteResult[4]);
                                escrowedBillValue = billValue;
                                Logs.BillValidator.Payment("{0}\nПрием купюр: вставлена купюра номиналом {1}", ByteResult.ToArray().ToHexString(), billValue);

                                // The application decides at escrow. A missing BillValidating
                                // handler or a running _threadError loop also rejects the note,
                                // and each case sets its own RejectingCause text for the callback.
                                if (!(BillValidating != null && BillValidating(BillAccept.BankNote(billValue), string.Empty)) || ((_threadError != null) && _threadError.IsAlive))
                                {
                                    if ((_threadError != null) && _threadError.IsAlive)
                                    {
                                        Logs.BillValidator.Payment("Возврат купюры: нельзя принимать при ожидании устранения замятия");
                                        RejectingCause = "#протокол знаходиться в режимі очікування вилучення зажованої банкноти";
                                    }
                                    else
                                    {
                                        Logs.BillValidator.Payment("Возврат купюры: программа отклонила");
                                        RejectingCause = "#користувальницьке налаштування чи показ важливого сповіщення";
                                    }

                                    Thread.Sleep(50);
                                    // RETURN is followed by ReturningWaiting, which polls until
                                    // the note is back. escrowedBillValue is cleared because
                                    // nothing will be stacked.
                                    SendCommand(BillValidatorCommands.RETURN);
                                    BillValidating?.Invoke(BillAccept.Coin(0), RejectingCause);
                                    RejectingCause = null;
                                    sb.Clear();
                                    ReturningWaiting();
                                    escrowedBillValue = 0;
                                }
                                else
                                {
                                    Logs.BillValidator.Payment("Прием купюр: дана команда на укладку");
                                    Thread.Sleep(50);

                                    // STACK's own reply replaces ByteResult but is not examined.
                                    // The stopwatch starts the 5 s stacking deadline that is
                                    // checked on 0x17 replies.
                                    ByteResult = SendCommand(BillValidatorCommands.STACK).ToList();
                                    sw.Restart();
                                }
                            }
                            else if (ByteResult[3] == 0x17) //Укладывается купюра -> укладывается D5
                            {
                                if (!IsNoteEscrowed)
                                {
                                    Logs.BillValidator.Payment("Прием купюр: укладывается купюра");
                                    IsNoteEscrowed = true;
                                    IsNoteIdentification = false;
                                }
                                // Example: a note still reported as stacking 5.2 s after STACK is
                                // reported as suspicious with 0x01 on every such poll until
                                // stacking finishes.
                                if (sw.ElapsedMilliseconds > _MAX_TIME_FOR_STACKING)
                                    SendSuspiciousOperation(0x01);
                                if (!sb.ToString().EndsWith("P"))
                                {
                                    sb.Append("P");
                                    if (sb.ToString() != "RDP")
                                    {
                                        Logs.BillValidator.Warning("Есть подозрение что что-то пошло не так {0}. Дожно быть \"RDP\"", sb.ToString());
                                        SendSuspiciousOperation(0x02);
                                    }
                                }
                            }
                            else if (ByteResult[3] == 0x41) Status.ChangeCassetteStatus(CasseteStatus.Full);
                            else if (ByteResult[3] == 0x81) //Купюра в Cashbox-е
                            {
                                // Stacked note: the value comes from the table, the status goes to
                                // the pool, then BillStacking receives the value. The sequence
                                // check runs after the callback, so the money is credited even
                                // when the record is not RDPF.
                                billValue = CashCodeTable(ByteResult[4]);
                                Logs.BillValidator.Payment("{0}\nПрием купюр: уложена купюра номиналом {1}", ByteResult.ToArray().ToHexString(), billValue);
                                var threadName = Thread.CurrentThread.Name;
                                Task.Run(() =>
                                    {
                                        try
                                        {
                                            Thread.CurrentThread.SetName(threadName + "/t_15");
                                            ValidatorStatus status = new ValidatorStatus(ValidatorStatusErrorRank.Info, 0x16, "укладка завершена");
                                            Status.ChangeStatus(status);
                                        }
                                        catch (Exception e)
                                        {
                                            Logs.BillValidator.Error(e.ToString());
                                        }
                                    });
                                if (!sb.ToString().EndsWith("F")) sb.Append("F");
                                escrowedBillValue = 0;

                                BillStacking.Invoke(BillAccept.BankNote(billValue));
                                if (sb.ToString() != "RDPF")
                                {
                                    Logs.BillValidator.Warning("Есть подозрение что что-то пошло не так {0}. Должно быть \"RDPF\"", sb.ToString());
                                    SendSuspiciousOperation(0x02);
                                }
                                sb.Clear();
                            }
                            else if (ByteResult[3] == 0x18)
                            {
                                Logs.BillValidator.Payment("Возврат купюры: xxx");
                                sb.Clear();
                                // 0x18 while a note worth more than 50 was escrowed sends a
                                // shutdown command through ClientMQ naming that value. Example: an
                                // escrowed 100 sends the shutdown request, while an escrowed 20
                                // only clears the record.
                                billValue = escrowedBillValue;
                                escrowedBillValue = 0;
                                if (billValue > 50)
                                {
                                    ClientMQ.AddCommandShutdown("застревания купюры номиналом " + billValue);
                                }
                                continue;
                            }
                            else if (ByteResult[3] == 0x82)
                            {
                                Logs.BillValidator.Payment("Возврат купюры: возвращена");
                                sb.Clear();
                                IsNoteIdentification = IsNoteEscrowed = false;
                            }
                            else if (ByteResult[3] == 0x42)
                            {
                                sb.Clear();
                                Status.ChangeCassetteStatus(CasseteStatus.OutOfPosition);
                            }
                            else if (ByteResult[3] == 0x13)
                            {
                                sb.Clear();
                                _lastState = EventType.BillValidatorConnect;
                                Status.ChangeCassetteStatus(CasseteStatus.InPosition);
                            }
                            else if (ByteResult[3] == 0x10 || ByteResult[3] == 0x11)
                            {
                                // The device reports power-up again. This re-runs power-up; on
                                // success it clears the error state and interrupts any recovery
                                // loop, and it re-enables acceptance if the application wanted it.
                                if (!_isPowerUp)
                                {
                                    sb.Clear();

                                    PowerUpBillValidator();
                                    if (_lastError != 0)
                                        Logs.BillValidator.Info(_errorList.Errors[_lastError]);
                                    else if (_isError)
                                    {
                                        _isError = false;
                                        _lastError = 0;

                                        if ((_threadError != null) && _threadError.IsAlive)
                                            _threadError.Interrupt();

                                        var threadName = Thread.CurrentThread.Name;
                                        // Recovery is announced 5 s later, and only if no new
                                        // error appeared in between.
                                        Task.Run(() =>
                                            {
                                                try
                                                {
                                                    Thread.CurrentThread.SetName(threadName + "/t_16");
                                                    Thread.Sleep(_MAX_TIME_FOR_STACKING);

                                                    if (!_isError && (_lastError == 0))
                                                        SendValidatorBecameNormal();
                                                }
                                                catch (Exception e)
                                                {
                                                    Logs.AppError.Warning(e.ToString());
                                                }
                                            });
                                    }

                                    if (_isStartedAccepting)
                                    {
                                        if (!StartReceiveBills(true))
                                        {
                                            Logs.BillValidator.Warning("Не удалось возобновить прием. {0}", _errorList.Errors[_lastError]);
                                            _isError = true;
                                        }
                                        else
                                        {
                                            _lastError = 0;
                                            Logs.BillValidator.Info("Возобновили прием купюр");
                                        }
                                    }
                                }
                            }
                            else if (ByteResult[3] == 0x19 && ByteResult[4] == 0x82 && ByteResult[5] == 0x0F && _isError)
                            {
                                // A 0x19 reply with bytes 0x82 and 0x0F while in error is the
                                // recovery point. With acceptance wanted, it powers up if needed
                                // and re-enables acceptance; on the FindingServices page it only
                                // powers up. _isError is cleared at the end unless that
                                // FindingServices power-up failed, even after a failed re-enable.
                                if (_isStartedAccepting)
                                {
                                    sb.Clear();

                                    if (!_isPowerUp)
                                    {
                                        PowerUpBillValidator();
                                        if (_lastError != 0)
                                            Logs.BillValidator.Info(_errorList.Errors[_lastError]);
                                    }

                                    if (!StartReceiveBills(true))
                                    {
                                        Logs.BillValidator.Warning("Не удалось возобновить прием. {0}", _errorList.Errors[_lastError]);
                                        _isError = true;
                                    }
                                    else
                                    {
                                        _lastError = 0;
                                        _isError = false;
                                        SendValidatorBecameNormal();
                                        Logs.BillValidator.Info("Возобновили прием купюр");
                                    }
                                }
                                else if (InterfaceSettings.CurentPage == InterfacePage.FindingServices)
                                {
                                    if (!_isPowerUp)
                                    {
                                        PowerUpBillValidator();
                                        if (_lastError != 0)
                                        {
                                            Logs.BillValidator.Info(_errorList.Errors[_lastError]);
                                            continue;
                                        }
                                    }
                                }

                                _isError = false;
                            }

                            else
                            {
                                // Every other reply goes through CheckPollOnError. A non-fault may
                                // trigger the resume path below. Faults 100110, 100090 and 100100
                                // get special handling, while other faults only set the state.
                                if (!CheckPollOnError(ByteResult.ToArray()))
                                {
                                    if (!_isPowerUp && _isStartedAccepting)
                                    {
                                        PowerUpBillValidator();

                                        if (_lastError != 0)
                                            Logs.BillValidator.Info(_errorList.Errors[_lastError]);

                                        if (!StartReceiveBills(true))
                                        {
                                            Logs.BillValidator.Warning("Не удалось возобновить прием. {0}", _errorList.Errors[_lastError]);
                                            _isError = true;
                                        }
                                        else
                                        {
                                            Logs.BillValidator.Info("Возобновили прием купюр");
                                            sb.Clear();
                                            _lastError = 0;
                                        }
                                    }
                                }
                                else
                                {
                                    switch (_lastError)
                                    {
                                        #region Застревания в устройстве
                                        case 100110: // Застревания в устройстве
                                            // 100110 returns the note unless the record already
                                            // ends in F, reports suspicious operation 0x04 and
                                            // waits for the return.
                                            if (!sb.ToString().EndsWith("F"))
                                            {
                                                Logs.BillValidator.Payment("Возврат купюры: Ошибка укладки");
                                                Thread.Sleep(50);
                                                SendCommand(BillValidatorCommands.RETURN);
                                                BillValidating?.Invoke(BillAccept.Coin(0), "#Помилка укладки чи спроба шахрайства");
                                                SendSuspiciousOperation(0x04);
                                                sb.Clear();
                                                ReturningWaiting();
                                                Thread.Sleep(100);
                                            }
                                            break;
                                        #endregion

                                        #region Купюра в голове
                                        case 100090: // Купюра в голове
                                        case 100100: // Купюра в голове
                                            // Waits 7 s while still holding _locker, so enabling,
                                            // disabling and resets wait too. It then starts the
                                            // jam-wait loop if none is running.
                                            Thread.Sleep(7000);
                                            StartListenAnErrorEnd();
                                            break;
                                            #endregion
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Back at 0x14 after activity: one "ready" status is published on the
                            // pool, then the flag is cleared.
                            if (_isNoteMoving)
                            {
                                var threadName = Thread.CurrentThread.Name;
                                Task.Run(() =>
                                    {
                                        try
                                        {
                                            Thread.CurrentThread.SetName(threadName + "/t_17");
                                            ValidatorStatus status = new ValidatorStatus(ValidatorStatusErrorRank.Info, 0x16, "готов к приему купюр");
                                            Status.ChangeStatus(status);
                                        }
                                        catch (Exception e)
                                        {
                                            Logs.BillValidator.Error(e.ToString());
                                        }
                                    });
                            }

                            _isNoteMoving = false;
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // An interrupt from Init or Dispose ends the listener.
                    Logs.BillValidator.Info("Поток _threadListener был прерван в методе ListenerWorker");
                    break;
                }
                catch (TimeoutException e)
                {
                    Logs.BillValidator.Error(e.ToString());
                    // A timeout from the port, or the one thrown by ReturningWaiting, marks the
                    // device as not powered, so a later 0x10 or 0x11 reply or the resume path runs
                    // a full power-up.
                    _isPowerUp = false;

                    try
                    {
                        _isNoteMoving = false;
                        Thread.Sleep(3000);
                    }
                    catch (ThreadInterruptedException)
                    {
                        Logs.BillValidator.Info("Поток _threadListener был прерван в методе ListenerWorker");
                        break;
                    }
                    sb.Clear();
                }
                catch (Exception e)
                {
                    try
                    {
                        // Checksum failures log only the message, while other errors log the full
                        // exception. The 3 s pause holds a failing loop to about one attempt every
                        // 3 s.
                        Logs.BillValidator.Error(e.Message.Contains("Несоответствие контрольной суммы") ? e.Message : e.ToString());
                        _isNoteMoving = false;
                        Thread.Sleep(3000);

                        // The "not connected" substring comes from SendCommand's exception and
                        // forces a later power-up. A null port ends the listener.
                        if (e.Message.Contains("Возможно устройство не подключено к COM-порту") || serialPort == null)
                        {
                            _isPowerUp = false;
                            if (serialPort == null)
                            {
                                Logs.BillValidator.Info("Порт = NULL");
                                break;
                            }
                        }
                    }
                    catch (ThreadInterruptedException)
                    {
                        Logs.BillValidator.Info("Поток _threadListener был прерван в методе ListenerWorker");
                        break;
                    }

                    sb.Clear();
                }
            }
        }

        /// <summary>
        /// Up to five RESET attempts 500 ms apart, each sent under _locker with a 2000 ms read
        /// delay. The first reply with byte 3 equal to 0 ends the loop. A thrown error is logged
        /// and counts as an attempt.
        /// </summary>
        private void TryReset()
        {
            byte cnt = 0;
            cnt = 0;

            while (cnt < 5)
            {
                try
                {
                    Thread.Sleep(500);
                    byte[] ByteResult;
                    lock (_locker)
                        ByteResult = SendCommand(BillValidatorCommands.RESET, null, 2000);

                    if (ByteResult[3] != 0x00)
                        Logs.BillValidator.Info("Не удалось сбросить купюроприемник");
                    else
                        break;
                }
                catch (Exception e)
                {
                    Logs.BillValidator.Warning(e.ToString());
                }
                cnt++;
            }
        }

        /// <summary>
        /// Waits for a returned note to clear: it polls about every 100 ms, ACKs each reply, and
        /// continues while the device reports 0x18 or 0x17. It ends on 0x82 or any other status and
        /// publishes "pulled back"; on 0x41 it marks the cassette full and returns without that
        /// status. After 20 s it throws TimeoutException for the listener's timeout catch.
        /// _isReturnWaiting, cleared in finally, makes StopReceiveBills wait.
        /// </summary>
        private void ReturningWaiting(bool writeLog = true)
        {
            _isReturnWaiting = true;
            byte[] result;
            double startwait = DateTime.Now.TimeOfDay.TotalSeconds;

            try
            {
                do
                {
                    Thread.Sleep(100);

                    result = SendCommand(BillValidatorCommands.POLL);
                    Logs.BillValidator.Payment("<- " + result.ToHexString());

                    if (result == null)
                        break;

                    Thread.Sleep(10);
                    SendCommand(BillValidatorCommands.ACK);

                    if (result[3] == 0x82)
                        break;
                    else if (result[3] == 0x41)
                    {
                        Status.ChangeCassetteStatus(CasseteStatus.Full);
                        return;
                    }
                    else if (result[3] == 0x81)
                    {
                        // A note stacked during the return is reported to BillValidating as a zero
                        // note, not to BillStacking.
                        _ = BillValidating(BillAccept.BankNote(0), string.Empty);
                        Logs.BillValidator.Payment("Прием купюр: Во время возврата уложили купюру");
                    }

                    // Elapsed time is measured in time-of-day seconds from the start of the call.
                    if (DateTime.Now.TimeOfDay.TotalSeconds - startwait > 20)
                        throw new TimeoutException("Превышено время ожидания возврата купюры");
                } while ((result[3] == 0x18) || (result[3] == 0x17)); //пока не в возратной позиции или не пришел другой ответ об ошибке - ждем
                
                ValidatorStatus status = new ValidatorStatus(ValidatorStatusErrorRank.Info, 0x16, "купюра вытянута обратно");
                Status.ChangeStatus(status);

                if (writeLog)
                    Logs.BillValidator.Payment("Возвращена купюра");
            }
            finally
            {
                _isReturnWaiting = false;
            }
        }
    }
}
