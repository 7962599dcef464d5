using System;
using System.Linq;
using System.Threading;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.ManagerApplication;
using Terminal.Providers.Hardware.BillValidator;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Engine
{
    /// <summary>
    /// Класс конфигурации купюроприёмника.
    /// </summary>
    public class BillValidatorConfig
    {
        /// <summary>
        /// Объект купюроприёмника.
        /// </summary>
        private static BillValidator _billValidator;

        /// <summary>
        /// Флаг состояния купюроприёмника.
        /// </summary>
        private static bool _stateValidator;

        /// <summary>
        /// флаг состояния валидатора
        /// </summary>
        private bool _isGoodStatus;

        /// <summary>
        /// переменная для хранения данных об оборудовании
        /// </summary>
        private HardwareEventStorage _hardwareEventStorage;

        /// <summary>
        /// пременная для хранения объекта класса работы с хранилищем статистики
        /// </summary>
        private StatisticsDataStorage _statisticsStorage;

        /// <summary>
        /// объект для хранения данных об ошибка
        /// </summary>
        private HardwareEvent _hardwareEvent;

        /// <summary>
        /// объект класса измерения времени
        /// </summary>
        private System.Diagnostics.Stopwatch _stopwatch;

        /// <summary>
        /// Событие, сигнализирующее о приеме купюры.
        /// </summary>
        public static event Action<decimal, MoneyType> ReceiveBanknote;

        /// <summary>
        /// Событие, сигнализирующее о распознавании купюры.
        /// </summary>
        public static event Func<decimal, MoneyType, bool> DefinedBanknote;

        /// <summary>
        /// Событие, сигнализирующее о браковании купюры.
        /// </summary>
        public static event Action<string, MoneyType> RejectBanknote;

        /// <summary>
        /// Событие, сигнализирующее о не определенной ошибке купюроприемника.
        /// </summary>
        public static event Action GottenValidatorError;

        /// <summary>
        /// Конструктор
        /// </summary>
        public BillValidatorConfig()
        {
            _hardwareEventStorage = TotalStorage.Instance.HardwareEvent;
            _statisticsStorage = TotalStorage.Instance.StatisticsData;
            _hardwareEvent = new HardwareEvent();
            _stopwatch = new System.Diagnostics.Stopwatch();
            try
            {
                ValidatorLastState validatorState = TotalStorage.Instance.SettingsData
                    .Load<ValidatorLastState>();
                // The status is good only if the last stored state was WorkingBillValidator.
                _isGoodStatus = validatorState.LastState == EventType.WorkingBillValidator;
            }
            catch (ObjectNotFoundException)
            {
                // With no stored state the validator is treated as working.
                _isGoodStatus = true;
            }
        }

        /// <summary>
        /// Сбросить состояние
        /// </summary>
        public static void ResetStateValidator()
        {
            // The flag is static and shared by all instances. After a reset, the next
            // StartValidator calls the device again.
            _stateValidator = false;
        }

        /// <summary>
        /// Получить настройки валидатора из БД.
        /// </summary>
        /// <returns>Объект настроек валидатора</returns>
        public ValidatorSettings GetValidatorSettings()
        {
            try
            {
                return TotalStorage.Instance.SettingsData.Load<ValidatorSettings>();
            }
            catch (ObjectNotFoundException)
            {
                // Null means no settings have been stored yet.
                return null;
            }
        }

        /// <summary>
        /// Метод поиска купюроприемника.
        /// </summary>
        /// <returns></returns>
        public BillValidator FindBillValidator()
        {
            _billValidator = FindValidator(BussyPort);
            return _billValidator;
        }

        /// <summary>
        /// Свойство исключаемых номеров портов.
        /// </summary>
        public string[] BussyPort { get; set; }

        /// <summary>
        /// Свойство объекта купюроприёмника.
        /// </summary>
        public BillValidator Validator
        {
            get
            {
                return _billValidator;
            }

            set
            {
                _billValidator = value;
            }
        }

        /// <summary>
        /// Метод запуска купюроприёмника.
        /// </summary>
        /// <returns>При удачном запуске возвращает true, при неудачном запуске возвращает false.</returns>
        public bool StartValidator()
        {
            // With no bill acceptor, a POS terminal alone is enough to report success. Without
            // either, the application is restarted.
            if (_billValidator == null)
            {
                if (Equipment.Instance.PosTerminal != null)
                {
                    return true;
                }

                Logs.Main.Debug("BillValidatorConfig._billValidator = NULL. Программа будет перезапущенна");
                Manager.Restart();
                return false;
            }

            // On the broken-terminal and service pages intake is not started, but success is still
            // reported so the page flow goes on.
            if (InterfaceSettings.CurentPage == InterfacePage.TerminalBroken
                || InterfaceSettings.CurentPage == InterfacePage.ServiceEntrance)
            {
                return true;
            }

            // The static flag means intake is already running, so the device is not started twice.
            if (_stateValidator)
            {
                return _stateValidator;
            }

            // The device call runs on a separate thread so a hung start can be cut off.
            var thread = new Thread(() =>
            {
                try
                {
                    if (_billValidator.StartReceiveBills(BillHandler, BillValid, BillError))
                    {
                        Logs.Main.Info("Запуск приема купюр");
                        _stateValidator = true;
                    }
                    else
                    {
                        _stateValidator = false;
                    }
                }
                catch (Exception ex)
                {
                    _stateValidator = false;
                    Logs.AppError.Warning(ex.ToString());
                }
            })
            {
                IsBackground = true,
                Name = Thread.CurrentThread.Name + "/t_174"
            };

            thread.Start();
            // This waits at most 6 seconds. On timeout the thread is interrupted and false is
            // returned.
            thread.Join(6000);

            if (thread.IsAlive)
            {
                Logs.BillValidator.Warning("Превышено время ожидания переключения купюроприемника");
                thread.Interrupt();
                return false;
            }
            else
            {
                // This holds the result set by the worker thread after it finished.
                return _stateValidator;
            }
        }

        /// <summary>
        /// Метод остановки купюроприёмника.
        /// </summary>
        /// <returns>При удачной остановке купюроприёмника возвращается значение false, если же не удалось остановить купюроприёмник — true.</returns>
        public bool StopValidator()
        {
            // The device is stopped only if intake was started. The return is true while intake is
            // still running and false after a successful stop or when it was never started.
            if (_billValidator != null && _stateValidator)
            {
                if (_billValidator.StopReceiveBills())
                {
                    _stateValidator = false;
                    Logs.Main.Info("Остановка приема купюр");
                }
            }

            // Stopping the stopwatch means the first rejection after a restart of intake is always
            // reported.
            _stopwatch.Stop();
            return _stateValidator;
        }

        /// <summary>
        /// Метод сохранения настроек кюпюроприёмника.
        /// </summary>
        /// <param name="validatorSettings">Модель настроек купюроприемника.</param>
        public void SaveValidatorSettings(ValidatorSettings validatorSettings)
        {
            TotalStorage.Instance.SettingsData.Store(validatorSettings);
        }

        /// <summary>
        /// Метод поиска купюроприёмника.
        /// </summary>
        /// <param name="deniedPorts">Порты, которые нежелательно проверять.</param>
        private BillValidator FindValidator(string[] deniedPorts)
        {
            try
            {
                if (_billValidator != null)
                {
                    // The previous device object is disposed before a new search, so its port can
                    // be probed again.
                    _billValidator.Dispose();
                }

                // Ports in deniedPorts are left out of the search.
                _billValidator = BillValidator.Find(deniedPorts);
                return _billValidator;
            }
            catch (System.IO.DriveNotFoundException)
            {
                // A DriveNotFoundException means no device was found, and null is returned.
                return null;
            }
        }

        /// <summary>
        /// Метод, вызываемый при возникновении ошибок.
        /// </summary>
        /// <param name="isCriticalerror">Флаг критичности ошибки.</param>
        private void BillError(bool isCriticalerror)
        {
            Logs.Main.Error("Ошибка в принятии купюры!!! {0}", isCriticalerror);
            // One HardwareEvent object is reused and overwritten for every error before it is
            // stored.
            _hardwareEvent.Type = HardwareType.Validator;
            _hardwareEvent.Value = $"Неизвестная ошибка: {isCriticalerror}";
            _hardwareEvent.Date = DateTime.Now.ToLocalTime().ToString();
            _hardwareEventStorage.Store(_hardwareEvent);
            // Every error is stored, but only critical ones raise GottenValidatorError.
            if (isCriticalerror)
            {
                GottenValidatorError?.Invoke();
            }
        }

        /// <summary>
        /// Метод для обрабатки принятых купюр.
        /// </summary>
        /// <param name="abillacceptbase">Модель информации об установлении купюры.</param>
        /// <param name="rejectingCause">Причина браковки, если длина строки содержит значение null или Empty, то это распознованная купюра иначе нерпаспознанная купюра</param>
        /// <returns>Значение, указывающее указана ли была купюра.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private bool BillValid(BillAccept abillacceptbase, string rejectingCause)
        {
            // Calls on one instance run one at a time because of the Synchronized attribute.
            // Rejection handling runs on its own thread, so it works outside that lock and the
            // device gets its answer at once.
            if (abillacceptbase.IsBankNote)
            {
                Logs.Payments.Info("Распознана купюра " + abillacceptbase.FaceValue);
                if (abillacceptbase.FaceValue > 0)
                {
                    // The subscriber's answer is returned to the device. With no subscriber the
                    // result is false. A zero face value skips the event and also returns false.
                    return DefinedBanknote?.Invoke(abillacceptbase.FaceValue, MoneyType.Cash) ?? false;
                }
            }
            else
            {
                new Thread(() =>
                {
                    try
                    {
                        // This starts above the 1500 ms limit, so the first rejection is always
                        // reported.
                        long lastMs = 3000;

                        // если купюры бракуются часто, то соблюдаем таймаут 1.5сек
                        if (_stopwatch.IsRunning)
                        {
                            _stopwatch.Stop();
                            lastMs = _stopwatch.ElapsedMilliseconds;
                        }

                        // A rejection 1500 ms or less after the previous one raises no event and
                        // adds no statistic.
                        if (lastMs <= 1500)
                        {
                            _stopwatch.Restart();
                            // вызов отказа купюр, только если прошло более 1,5 секунд с последней
                            return;
                        }

                        _stopwatch.Restart();
                        RejectBanknote?.Invoke(rejectingCause, MoneyType.Cash);

                        // если начало строки с '#' перед ней - это системное сообщение об ошибке, а не об отбраковке
                        if (!rejectingCause.StartsWith("#", StringComparison.Ordinal))
                        {
                            // Each reported rejection adds one to the day's rejected note count
                            // (ValueOutside).
                            _statisticsStorage.Store(new Statistic()
                            {
                                Date = DateTime.Now.ToString("yyyy-MM-dd"),
                                Type = TypeStatistics.Bill,
                                ValueInside = 0,
                                ValueOutside = 1
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Warning(ex.ToString());
                    }
                })
                {
                    IsBackground = true,
                    Name = Thread.CurrentThread.Name + "/t_48"
                }.Start();
            }

            return false;
        }

        /// <summary>
        /// Метод обработки сообщений купюроприёмника.
        /// </summary>
        /// <param name="aBillReceivingMessage">Модель сообщения.</param>
        private void BillHandler(BillReceivingMessage aBillReceivingMessage)
        {
            new Thread(() =>
            {
                try
                {
                    // The message is expected to be a BillAccept. Any exception here is caught
                    // below and only logged.
                    int faceValue = (aBillReceivingMessage as BillAccept).FaceValue;
                    // An accepted note is reported and counted only when it is stacked, has a
                    // positive face value and someone subscribes to ReceiveBanknote. Otherwise
                    // only the reason is logged.
                    if (faceValue > 0 &&
                        aBillReceivingMessage.MessageType == BillReceivingMessageType.BillStacked &&
                        ReceiveBanknote != null)
                    {
                        ReceiveBanknote.Invoke(faceValue, MoneyType.Cash);
                        // Each reported stacked note adds one to the day's accepted note count
                        // (ValueInside).
                        _statisticsStorage.Store(new Statistic()
                        {
                            Date = DateTime.Now.ToString("yyyy-MM-dd"),
                            Type = TypeStatistics.Bill,
                            ValueInside = 1,
                            ValueOutside = 0
                        });
                    }
                    else
                    {
                        if (faceValue == 0)
                        {
                            Logs.Payments.Debug("Уложена купюра неопределенного номинала");
                        }

                        if (aBillReceivingMessage.MessageType != BillReceivingMessageType.BillStacked)
                        {
                            Logs.Payments.Debug("Тип сообщения об уложеной купюре - {0}", aBillReceivingMessage.MessageType);
                        }

                        if (ReceiveBanknote == null)
                        {
                            Logs.Payments.Debug("Обработчик события купюра уложена не указан");
                        }
                    }

                    // The first handled note after a non-working state records the working state,
                    // so the next constructor starts with a good status. It is written only once
                    // per change.
                    if (!_isGoodStatus)
                    {
                        _isGoodStatus = true;
                        var state = new ValidatorLastState
                        {
                            LastState = EventType.WorkingBillValidator,
                            TimeLastStatus = DateTime.Now
                        };
                        TotalStorage.Instance.SettingsData.Store(state);
                    }
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            })
            {
                IsBackground = true,
                Name = Thread.CurrentThread.Name + "/t_49"
            }.Start();
        }

        public static bool IsGottenValidatorErrorRegistered(Action prospectiveHandler)
        {
            if (GottenValidatorError != null)
            {
                // Delegate equality compares both target and method, so this finds the same
                // handler on the same object.
                foreach (Delegate existingHandler in GottenValidatorError.GetInvocationList())
                {
                    if (existingHandler.Equals(prospectiveHandler))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
