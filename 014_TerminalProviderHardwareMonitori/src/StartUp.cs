/*
 * Runs a terminal's startup: it checks the network settings, starts connection support, and waits
 * for an internet connection. Then, on a background thread, it downloads keys, reference data and
 * settings, and reports step numbers and failure causes through the two constructor callbacks.
 * Only the first thread that reaches the _isLoaded check under the lock continues. That thread
 * blocks on the reset event until AllowCheckDictionary is called. IsValidDictionary then refetches
 * any local data that is missing or smaller than the recorded counts, and returns true only when
 * nothing had to be fetched. After the later loads, a run that fetched data traces "restart" and
 * stops; otherwise it starts the loader timer and raises Success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Terminal;
using Terminal.Entities;
using Terminal.Engine;
using Terminal.ManagerApplication;
using Terminal.Logic.LifeCycle;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using Terminal.Logic.FirstStart;

namespace Terminal.Provider.Hardware.Monitoring
{
    /// <summary>
    /// One instance drives one startup. The constructor already calls both callbacks and may start
    /// the background run, so the callbacks must be usable before construction.
    /// AllowCheckDictionary may be called at any time afterwards.
    /// </summary>
    public class StartUp
    {
        /// <summary>
        /// Флаг состояния.
        /// </summary>
        private bool _isLoaded;

        /// <summary>
        /// Has two roles. It is the gate that StartRun waits on before the dictionary check, and it
        /// is the lock object guarding _isLoaded. An AutoResetEvent stays signalled until one
        /// waiter consumes it, so AllowCheckDictionary works whether it is called before or after
        /// StartRun reaches WaitOne.
        /// </summary>
        private AutoResetEvent _resetEvent;
        /// <summary>
        /// Raised only at the end of a StartRun that passed every step without an early return or
        /// an exception. A run that traces "restart" does not raise it, and handlers run on the
        /// background startup thread.
        /// </summary>
        public event Action Success;

        /// <summary>
        /// Receives step numbers: 1 and 2 from the constructor, 3, 4 and 12 to 18 from StartRun,
        /// and 5 to 11 from IsValidDictionary. All values except the constructor's arrive on the
        /// background thread.
        /// </summary>
        private Action<int> _callBackProgress;
        /// <summary>
        /// Receives a short readable cause for a failed step. It can be called several times in one
        /// run, and most failures reported here do not stop the run.
        /// </summary>
        private Action<string> _callbackErrorCause;

        public StartUp(Action<Int32> callBackProgress, Action<string> callbackErrorCause)
        {

            // Created unsignalled, so StartRun blocks at WaitOne until AllowCheckDictionary
            // signals it.
            _resetEvent = new AutoResetEvent(false);
            _callBackProgress = callBackProgress;
            _callbackErrorCause = callbackErrorCause;
            // Only ThreadAbortException is caught here; any other exception from reading settings
            // or setting up the connection goes to whoever constructs the object.
            try
            {
                TraceEvent.SendProcess("Перевірка налаштувань інтернету");
                NetworkSettings network = ApplicationConfig.Instance.NetworkSettings;
                if (network != null)
                {
                    // Ethernet and WiFi need a saved connection in UsedConnection; without one the
                    // network is reported as not configured and connection support is not started.
                    // Other interface types continue, passing the literal "missing" for name,
                    // login and password when UsedConnection is null.
                    if (((network.Type == NetworkInterface.Ethernet) || (network.Type == NetworkInterface.WiFi)) && (network.UsedConnection == null))
                    {
                        TraceEvent.SendProcess("В налаштуваннях не задано актуальне підключення. Зверніться до конфігуратора");
                        _callbackErrorCause("Не налаштована мережа");
                    }
                    else
                    {
                        TraceEvent.SendProcess("Запуск підтримки інтернету в з'єднаному стані");
                        // The handler is attached to the static event before SupportConnection is
                        // constructed, so a Connected notification raised from then on reaches it.
                        // StartRun detaches it again.
                        SupportConnection.OnInternetConnection += SupportConnection_OnInternetConnection;
                        // The new instance is not kept; afterwards only the static State and
                        // OnInternetConnection members of SupportConnection are used.
                        new SupportConnection(
                            hostNames: network.IPAdressForPing,
                            nameConnnect: network.UsedConnection == null ? "missing" : network.UsedConnection.NameConnection,
                            loginConnect: network.UsedConnection == null ? "missing" : network.UsedConnection.Username,
                            passwordConnect: network.UsedConnection == null ? "missing" : network.UsedConnection.Password);

                        // Step 1 is reported only when connection support was started.
                        _callBackProgress(1);
                    }
                }
                else
                {
                    TraceEvent.SendProcess("Відсутні налаштування мережі. Зверніться до конфігуратора");
                    _callbackErrorCause("Відсутні налаштування мережі");
                }

                // Handles a connection that is already up, for which the handler may not have been
                // called. This check also runs after a network settings error. If the event fires
                // as well, the second StartRun thread returns at the _isLoaded check.
                if(SupportConnection.State == Terminal.Engine.ConnectionStates.Connected)
                    SupportConnection_OnInternetConnection(SupportConnection.State);

            }
            catch (ThreadAbortException)
            {
                Logs.Main.Info("Поток принудительно остановился");
            }

            // _isLoaded is set on the StartRun thread, so whether step 2 and the waiting message
            // are sent depends on how far that thread has got by this point.
            if (!_isLoaded)
            {
                _callBackProgress(2);
                TraceEvent.SendProcess("Очікуємо з'єднання з мережею інтернет");
            }
        }

        /// <summary>
        /// Every call with Connected starts a new background thread running StartRun, and other
        /// states are ignored. A background thread does not keep the process alive. The thread name
        /// adds "/t_226" to the caller's name, but StartRun renames its thread to "t_213" straight
        /// away.
        /// </summary>
        void SupportConnection_OnInternetConnection(ConnectionStates state)
        {
            if (state == ConnectionStates.Connected)
                new Thread(StartRun) { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_226" }.Start();
        }
        /// <summary>
        /// Функция, разрешающая проверку актуальности словаря
        /// </summary>
        public void AllowCheckDictionary()
        {
            // One Set releases one waiting StartRun; a Set made before the wait is kept until that
            // wait consumes it.
            _resetEvent.Set();
        }

        /// <summary>
        /// Main startup sequence, run on a thread started by
        /// SupportConnection_OnInternetConnection. The order is: claim the run, adjust DNS and
        /// hosts, update the billing URL, first-start check, wait for the gate, IsValidDictionary,
        /// recipients, message broker, payment purposes, a wait for the collected tasks, technician
        /// actions, screensaver, payment systems, then either "restart" or the timer and Success.
        /// </summary>
        void StartRun()
        {
            // Set when IsValidDictionary returns false, which happens when something was fetched
            // or the terminal settings could not be loaded. It makes the run end with "restart"
            // after the remaining loads, instead of starting the timer.
            Boolean flagNewDictionaryNeeded = false;
            try
            {
                Thread.CurrentThread.SetName("t_213");
                // Detaching first stops later connection events from starting more threads. A new
                // delegate for the same instance and method removes the earlier subscription.
                SupportConnection.OnInternetConnection -= new Action<ConnectionStates>(SupportConnection_OnInternetConnection);
                // The first thread to take the lock sets _isLoaded and continues. Any later thread
                // returns here, for example when both the event and the constructor's direct call
                // started one.
                lock (_resetEvent)
                {
                    if (_isLoaded)
                        return;
                    _isLoaded = true;
                }

                TraceEvent.SendProcess("З'єднання з мережею інтернет активне");

                try
                {
                    // The DNS file in the working directory is copied to /etc/resolv.conf only
                    // when the process runs as root. /etc/hosts is overwritten with a single
                    // localhost line for any user. A failure, such as having no write permission,
                    // is logged as a warning and startup continues.
                    if (File.Exists("DNS") && Environment.UserName == "root")
                    {
                        string dns = File.ReadAllText(@"DNS");
                        File.WriteAllText(@"/etc/resolv.conf", dns);
                    }
                    File.WriteAllText(@"/etc/hosts", "127.0.0.1 localhost");
                }
                catch (Exception exc)
                {
                    Logs.AppError.Warning(exc.ToString());
                }

                // Fixed two-second pause before BillingProtocol.UpdateConfigUrl.
                Thread.Sleep(2000);
                BillingProtocol.UpdateConfigUrl();

                _callBackProgress(3);

                TraceEvent.SendProcess("Перевірка на перший запуск");

                // Nothing means a normal start. NeedKeys downloads the keys. NextBegin and NeedReq
                // end the run because terminal requisites are missing. Any other value falls
                // through the switch, and startup continues.
                ErrorStart error = CheckConfig.FirstStart(); //проверка на первый запуск программы

                _callBackProgress(4);
                if (error != ErrorStart.Nothing)
                {
                    switch (error)
                    {
                        case ErrorStart.NeedKeys: // если у нас нету ключей, то нужно их скачать
                            TraceEvent.SendProcess("Перший запуск. Немає ключів. Завантажуємо ключі");
                            try
                            {
                                Loader.Instance.LoadKeys();
                                TraceEvent.SendProcess("Завантажили ключі");
                            }
                            catch (Exception exc)
                            {

                                // The exception message is matched as a code. "-95" and "-10011"
                                // get their own trace text; any other message is traced and also
                                // passed to the error callback. Every path then reports the
                                // generic key failure and returns, so the run ends without
                                // Success.
                                switch (exc.Message)
                                {
                                    case "-95":

                                        TraceEvent.SendProcess("Не завантажили ключі. Причина: не вірний логін чи пароль");
                                        break;
                                    case "-10011":
                                        TraceEvent.SendProcess("Не завантажили ключі. Причина: відсутній чи повільний інтернет");
                                        break;
                                    default:
                                        TraceEvent.SendProcess("Не завантажили ключі. Причина: "+exc.Message);
                                        _callbackErrorCause("Не завантажили ключі. Причина: "+exc.Message);
                                        break;
                                }
                                _callbackErrorCause("Не завантажили ключі");
                                return;

                            }

                            break;
                        case ErrorStart.NextBegin: // не первый запуск, нужно загружать реквизиты терминала
                        case ErrorStart.NeedReq: //требуются реквизиты терминала
                            TraceEvent.SendProcess("Відсутні реквізити терміналу в локальній БД. Треба задати в конфігураторі");
                            _callbackErrorCause("Відсутні реквізити терміналу в локальній БД");
                            return;
                    }
                }
                    
                else
                    TraceEvent.SendProcess("Не перший запуск");
                // Blocks with no timeout until AllowCheckDictionary is called. Up to this point
                // only the connection, the billing URL and the first-start check have been
                // handled.
                _resetEvent.WaitOne();
                // Any exception from IsValidDictionary, including an AggregateException from a
                // faulted task in its WaitAll, goes to the outer catch.
                if (!IsValidDictionary())
                    flagNewDictionaryNeeded = true;


                _callBackProgress(12);

                // Collects tasks that loader calls return for work they continue in the
                // background; they are awaited together after the payment purposes.
                List<Task> tasks = new List<Task>();
                try
                {
                    TraceEvent.SendProcess("Завантаження отримувачів");
                    // A missing recipient list (ObjectNotFoundException) is only traced; any other
                    // exception ends the run through the outer catch.
                    ApplicationConfig.Instance.Dictionaries.Recipient = Loader.Instance.GetRecipientList(out Task taskLoadRecipients);
                    if (taskLoadRecipients != null)
                        tasks.Add(taskLoadRecipients);
                }
                catch (ObjectNotFoundException)
                {
                    TraceEvent.SendProcess("Не можливо завантажити отримувачів");
                }

                _callBackProgress(13);

                TraceEvent.SendProcess("З'єднання з Message Broker");
                // instanceMQ is not used later; this step only reads ClientMQ.Instance.
                ClientMQ instanceMQ = ClientMQ.Instance;

                TraceEvent.SendProcess("Завантаження довідника 'призначення платежу'");
                _callBackProgress(14);
                Task taskLoadPaymentPurpose;
                // A null or empty purpose list is reported through the error callback but does not
                // stop startup. Its task is waited on only when the list has entries.
                ApplicationConfig.Instance.Dictionaries.PayPurpose = Loader.Instance.GetPaymentPurposes(out taskLoadPaymentPurpose);
                if (ApplicationConfig.Instance.Dictionaries.PayPurpose == null || ApplicationConfig.Instance.Dictionaries.PayPurpose.Length == 0)
                {
                    TraceEvent.SendProcess("Не можливо завантажити довідник 'призначення платежу'");
                    _callbackErrorCause("Не можливо завантажити довідник\n'призначення платежу'");
                }
                else
                {
                    TraceEvent.SendProcess("Завантажили довідник 'призначення платежу'");
                    if (taskLoadPaymentPurpose != null)
                        tasks.Add(taskLoadPaymentPurpose);
                }
                
                // Waits up to 60000 ms, one minute. On timeout only a warning is logged and the
                // tasks are left running. If any task faulted, WaitAll throws an
                // AggregateException, which reaches the outer catch.
                if (!Task.WaitAll(tasks.ToArray(), 60000))
                {
                    Logs.AppError.Warning("Ожидание завершения выполнения задач прервалось по таймауту. StartUp");
                }

                _callBackProgress(15);

                TraceEvent.SendProcess("Перевірка дій для техніків");
                
                if (!Loader.Instance.VerifyTechnicsActions())
                    TraceEvent.SendProcess("Дії для техніків відсутні");
                else
                    TraceEvent.SendProcess("Дії для техніків є");

                _callBackProgress(16);

                if (ApplicationConfig.Instance.OtherSettings.UseScreenSaver)
                {
                    TraceEvent.SendProcess("Перевірка даних з скрінсейверу");
                    if (Loader.Instance.VerifyScreenSaverSlidersInfo())
                        TraceEvent.SendProcess("Дані з скрінсейвера на місці");
                    else
                        TraceEvent.SendProcess("Дані з скрінсейвера відсутні");
                }
                // The payment systems directory is fetched only when no payment systems are held.
                // The result is traced but does not stop the run.
                if(ApplicationConfig.Instance.PaymentSystems.Length == 0)
                {
                    TraceEvent.SendProcess("Завантажуємо довідник платіжних систем");
                    if (Loader.Instance.LoadPaymentSystems())
                        TraceEvent.SendProcess("Завантажили довідник платіжних систем");
                    else
                        TraceEvent.SendProcess("Не завантажили довідник платіжних систем");
                }

                _callBackProgress(17);

                // A run that had to fetch data stops here after all loads: it traces "restart",
                // does not start the timer and does not raise Success.
                if (flagNewDictionaryNeeded)
                {
                    TraceEvent.SendProcess("restart");
                    return;
                }

                TraceEvent.SendProcess("Запуск таймера перезапуску програми");
                // Reached only when IsValidDictionary found nothing to fetch.
                Loader.Instance.StartTimer();

                _callBackProgress(18);

                Success?.Invoke();
            }
            catch (ThreadAbortException exc)
            {
                // An aborted thread is only logged as a warning.
                Logs.AppError.Warning(exc.ToShortString());
            }
            catch (Exception ex)
            {
                // Any other exception is sent with NetworkCommons.SendBug and shown through
                // Manager.ShowError. Success is not raised.
                NetworkCommons.SendBug(ex, true, "Критическая ошибка");
                Manager.ShowError(ex.ToString(), true);
            }
        }

        /// <summary>
        /// Проверка словаря
        /// </summary>
        /// <returns>Словарь цел ли (true/false)</returns>
        private bool IsValidDictionary()
        {
            // Each check below refetches data that is missing. needSleep starts as true and
            // becomes false at the first download attempt, and the return value is that flag, so
            // true means nothing was fetched. Example: on Ethernet, with languages present,
            // nonzero point ids, full dictionaries, at least 16 hotlinks, tags loaded and every
            // commission type present, nothing is fetched and true is returned. With only 10
            // hotlinks they are reloaded, false is returned, and StartRun ends with "restart".
            try
            {
                // A leftover wizzard file is read as code page 1251, wrapped in a DepositedSending
                // task, stored in TaskData, and then deleted, so it is queued only once. Any error
                // is logged at debug level and the check continues.
                if (File.Exists(ApplicationConfig.Instance.WorkDir + Path.DirectorySeparatorChar + "wizzard"))
                {
                    DepositionTask task = DepositionTask.CreateObject<DepositedSending>(DepositedSending.Instance, "DepositedSendingWizzartDecline", new object[] { "WizzartDecline", File.ReadAllText(ApplicationConfig.Instance.WorkDir + "/wizzard", Encoding.GetEncoding(1251)) }, TaskType.Default, string.Empty);
                    TotalStorage.Instance.TaskData.Store(task);
                    File.Delete(ApplicationConfig.Instance.WorkDir + "/wizzard");
                }
            }
            catch (Exception exc)
            {
                Logs.Main.Debug(exc.ToString());
            }
            Boolean needSleep = true;
            // When the language folder is missing or empty, a WiFi terminal first waits ten
            // seconds. needSleep becomes false only if the load succeeds, so after a failed load
            // the next download waits again.
            if (!Directory.Exists(@"Content/Languages") || Directory.GetFiles(@"Content/Languages").Length == 0)
            {
                if (ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFi)
                    Thread.Sleep(10000);
                needSleep = !Loader.Instance.LoadLanguages();
                
            }

            Dictionaries dictionaries = ApplicationConfig.Instance.Dictionaries;

            // проверка настроек терминала
            TraceEvent.SendProcess("Перевірка налаштувань терміналу");
            // A zero DisplayPointId or MemberId means the terminal settings are missing. This is
            // the only check whose failure returns early. The false result sends StartRun to
            // "restart", and tasks collected so far are not awaited.
            if (ApplicationConfig.Instance.Point.DisplayPointId == 0 || ApplicationConfig.Instance.Point.MemberId == 0)
            {
                if (needSleep && ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFi)
                    Thread.Sleep(10000);
                needSleep = false;

                TraceEvent.SendProcess("Завантажуємо налаштування терміналу");
                if (Loader.Instance.LoadPointInformation())//загружаем настройки терминала с сервера
                    TraceEvent.SendProcess("Завантажили налаштування терміналу");
                else
                {
                    TraceEvent.SendProcess("Не завантажили налаштування терміналу");
                    _callbackErrorCause("Не завантажили налаштування терміналу");
                    return false;
                }
            }
            _callBackProgress(5);
            // проверка шаблонов квитанции
            TraceEvent.SendProcess("Перевірка шаблонів квитанції");
            List<Task> tasks = new List<Task>();
            // The cheque template task is collected only when GetChequeTemplates returns true and
            // supplies one. This check never changes needSleep.
            if (Loader.Instance.GetChequeTemplates(out Task loadChequeTask))
            {
                if (loadChequeTask != null)
                    tasks.Add(loadChequeTask);
            }

            _callBackProgress(6);
            TraceEvent.SendProcess("Перевірка цілісності довідників");
            Boolean isValidDictionary = true;
            try
            {
                // A dictionary with no item whose Mcc is above zero is treated as invalid. An
                // exception here, for example from a null Items, also marks it invalid.
                if (ApplicationConfig.Instance.Dictionaries.Dictionary.Items.Where(x => x.Mcc > 0).Count() == 0)
                {
                    Logs.Main.Info("Данная версия программы требует новый справочник c POS терминальной поддержкой");
                    isValidDictionary = false;
                }
            }

            catch (Exception exc)
            {
                Logs.Main.Info("Ошибка: {0}", exc.ToString());
                isValidDictionary = false;
            }
            DictionaryEntryQuantity entryQuantity;
            try
            {
                // Loads the recorded minimum counts from settings storage. If none are saved, it
                // counts the stored tables now instead.
                entryQuantity = TotalStorage.Instance.SettingsData.Load<DictionaryEntryQuantity>();
            }
            catch(ObjectNotFoundException)
            {
                entryQuantity = new DictionaryEntryQuantity();
                entryQuantity.ItemsQuantity = TotalStorage.Instance.ItemsData.Count();
                entryQuantity.OperatorQuantity = TotalStorage.Instance.OperatorsData.Count();
                entryQuantity.ServiceQuantity = TotalStorage.Instance.ServicesData.Count();
                entryQuantity.SectionQuantity = TotalStorage.Instance.SectionsData.Count();
                entryQuantity.CommissionStandartQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.Standart);
                entryQuantity.CommissionPersonalCommissionQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.PersonalCommission);
                entryQuantity.CommissionEmoneyQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.Emoney);
                entryQuantity.CommissionResidueQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.Residue);
            }

            // проверка целостности словаря
            if (!((dictionaries.Dictionary.Items != null) &&
                (dictionaries.Dictionary.Items.Count() != 0) &&
                (entryQuantity.ItemsQuantity <= dictionaries.Dictionary.Items.Count()) &&

                (dictionaries.Dictionary.Operators != null) &&
                (dictionaries.Dictionary.Operators.Count() != 0) &&

                (dictionaries.Dictionary.ChangeItems != null) &&
                (dictionaries.Dictionary.ChangeItems.Count() != 0) &&
                (entryQuantity.OperatorQuantity <= dictionaries.Dictionary.Operators.Count()) &&

                (dictionaries.Dictionary.Sections != null) &&
                (dictionaries.Dictionary.Sections.Count() != 0) &&
                (entryQuantity.SectionQuantity <= dictionaries.Dictionary.Sections.Count()) &&

                (dictionaries.Dictionary.Services != null) &&
                (dictionaries.Dictionary.Services.Count() != 0) &&
                (entryQuantity.ServiceQuantity <= dictionaries.Dictionary.Services.Count()))
                || !isValidDictionary)
            {
                // Reached when Items, Operators, ChangeItems, Sections or Services is null or
                // empty, or when Items, Operators, Sections or Services has fewer entries than its
                // recorded count, or when the MCC check failed. Example: ItemsQuantity 500 with
                // 480 items triggers a reload. ChangeItems is only checked for presence. The
                // ten-second WiFi wait happens only if nothing earlier in this call started a
                // download.
                if (needSleep && ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFi)
                    Thread.Sleep(10000);
                needSleep = false;
                TraceEvent.SendProcess("Немає в БД довідників секцій, операторів, сервісів та елементів");
                TraceEvent.SendProcess("Завантажуємо ці довідники з сервера");
                // A failed load is traced together with any error text. No error callback is made
                // and the check continues.
                if (Loader.Instance.LoadDictionary(out string error, out Task loadDictionaryTask))
                {
                    TraceEvent.SendProcess("Завантажили довідники");
                    if (loadDictionaryTask != null)
                        tasks.Add(loadDictionaryTask);
                }
                else
                {
                    TraceEvent.SendProcess("Не завантажили довідники");
                    if (!String.IsNullOrEmpty(error))
                        TraceEvent.SendProcess(error);
                }
            }


            _callBackProgress(6);

            // With fewer than 16 hotlinks, DeleteHotlinks and DeleteTemplates run before
            // LoadHotlinks, so they run even when the load then fails.
            if (ApplicationConfig.Instance.Hotlinks.Items.Count() < 16)
            {
                if (needSleep && ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFi)
                    Thread.Sleep(10000);
                needSleep = false;
                TraceEvent.SendProcess("Немає в БД хотлінків. Завантажуємо їх з сервера");
                Loader.Instance.DeleteHotlinks();
                Loader.Instance.DeleteTemplates();
                if (Loader.Instance.LoadHotlinks())
                    TraceEvent.SendProcess("Завантажили хотлінки");
                else
                    TraceEvent.SendProcess("Не завантажили хотлінки");
            }

            // проверка загрузила ли программа ключевые слова для поиска элементов в справочнике
            if (ApplicationConfig.Instance.ItemTagsForSearch == null)
            {
                // Tags are fetched only when ItemTagsForSearch is null; an empty non-null value is
                // left as it is.
                if (needSleep && ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFi)
                    Thread.Sleep(10000);
                needSleep = false;
                TraceEvent.SendProcess("Немає в БД ключових слів для пошуку сервісів. Завантажуємо з сервера");
                if (Loader.Instance.LoadItemsTagsForSearch(out Task loadDictionaryTagItemsTask))
                {
                    TraceEvent.SendProcess("Завантажили ключові слова для пошуку сервісів");
                    if (loadDictionaryTagItemsTask != null)
                        tasks.Add(loadDictionaryTagItemsTask);
                }
                else
                    TraceEvent.SendProcess("Не завантажили ключові слова для пошуку сервісів");

            }
            _callBackProgress(8);
            string causeUa;
            string causeRu;
            string causeEn;
            // проверка существует ли словарь комиссий стандартных
            if (CommissionsLogic.Instance.Tarifs.FirstOrDefault(x => x.CommissionType == CommissionType.Standart) == null || (entryQuantity.CommissionStandartQuantity > CommissionsLogic.Instance.Tarifs.Count(x => x.CommissionType == CommissionType.Standart)))
            {
                // Each commission type is refetched when no tariff of that type exists, or when
                // its recorded count is greater than the number now held. Example:
                // CommissionStandartQuantity 40 with 35 Standart tariffs triggers a reload. Only
                // causeUa is traced. A failure goes to the error callback, and the check
                // continues.
                if (needSleep && ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFi)
                    Thread.Sleep(10000);
                needSleep = false;
                TraceEvent.SendProcess("Немає в БД довідника зі стандартних комісій. Завантажуємо його з сервера");
                if (Loader.Instance.LoadCommission(CommissionType.Standart, out causeUa, out causeRu, out causeEn, out Task loadCommissionStandartTask))
                {
                    TraceEvent.SendProcess("Завантажили довідник зі стандартних комісій");
                    if (loadCommissionStandartTask != null)
                        tasks.Add(loadCommissionStandartTask);
                }
                else
                {
                    TraceEvent.SendProcess("Не завантажили довідник зі стандартних комісій");
                    if (!String.IsNullOrEmpty(causeUa))
                        TraceEvent.SendProcess(causeUa);
                    _callbackErrorCause("Не завантажили довідник зі стандартних комісій");
                }
            }

            // Same rule as the standard tariffs, applied to PersonalCommission with
            // CommissionPersonalCommissionQuantity.
            if (CommissionsLogic.Instance.Tarifs.FirstOrDefault(x => x.CommissionType == CommissionType.PersonalCommission) == null || (entryQuantity.CommissionPersonalCommissionQuantity > CommissionsLogic.Instance.Tarifs.Count(x => x.CommissionType == CommissionType.PersonalCommission)))
            {
                if (needSleep && ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFi)
                    Thread.Sleep(10000);
                needSleep = false;
                TraceEvent.SendProcess("Немає в БД довідника з комісій для персонального кабінету. Завантажуємо його з сервера");
                if (Loader.Instance.LoadCommission(CommissionType.PersonalCommission, out causeUa, out causeRu, out causeEn, out Task loadCommissionPersonalCabinetTask))
                {
                    TraceEvent.SendProcess("Завантажили довідник з комісій для персонального кабінету");
                    if (loadCommissionPersonalCabinetTask != null)
                        tasks.Add(loadCommissionPersonalCabinetTask);
                }
                else
                {
                    TraceEvent.SendProcess("Не завантажили довідник з комісій для персонального кабінету");
                    if (!String.IsNullOrEmpty(causeUa))
                        TraceEvent.SendProcess(causeUa);
                    _callbackErrorCause("Не завантажили довідник з комісій\nдля персонального кабінету");
                }
            }

            // Same rule, applied to Emoney with CommissionEmoneyQuantity.
            if (CommissionsLogic.Instance.Tarifs.FirstOrDefault(x => x.CommissionType == CommissionType.Emoney) == null || (entryQuantity.CommissionEmoneyQuantity > CommissionsLogic.Instance.Tarifs.Count(x => x.CommissionType == CommissionType.Emoney)))
            {
                if (needSleep && ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFi)
                    Thread.Sleep(10000);
                needSleep = false;
                TraceEvent.SendProcess("Немає в БД довідника з комісій для безготівкової оплати. Завантажуємо його з сервера");
                if (Loader.Instance.LoadCommission(CommissionType.Emoney, out causeUa, out causeRu, out causeEn, out Task loadCommissionEmoneyTask))
                {
                    TraceEvent.SendProcess("Завантажили довідник з комісій для безготівкової оплати");
                    if (loadCommissionEmoneyTask != null)
                        tasks.Add(loadCommissionEmoneyTask);
                }
                else
                {
                    TraceEvent.SendProcess("Не завантажили довідник з комісій для безготівкової оплати");
                    if (!String.IsNullOrEmpty(causeUa))
                        TraceEvent.SendProcess(causeUa);
                    _callbackErrorCause("Не завантажили довідник з комісій\nдля безготівкової оплати");
                }
            }

            // Same rule, applied to Residue with CommissionResidueQuantity.
            if (CommissionsLogic.Instance.Tarifs.FirstOrDefault(x => x.CommissionType == CommissionType.Residue) == null || (entryQuantity.CommissionResidueQuantity > CommissionsLogic.Instance.Tarifs.Count(x => x.CommissionType == CommissionType.Residue)))
            {
                if (needSleep && ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFi)
                    Thread.Sleep(10000);
                needSleep = false;
                TraceEvent.SendProcess("Немає в БД довідника з комісій на решту. Завантажуємо його з сервера");
                if (Loader.Instance.LoadCommission(CommissionType.Residue, out causeUa, out causeRu, out causeEn, out Task loadCommissionResidueTask))
                {
                    TraceEvent.SendProcess("Завантажили довідник з комісій на решту");
                    if (loadCommissionResidueTask != null)
                        tasks.Add(loadCommissionResidueTask);
                }
                else
                {
                    TraceEvent.SendProcess("Не завантажили довідник з комісій на решту");
                    if (!String.IsNullOrEmpty(causeUa))
                        TraceEvent.SendProcess(causeUa);
                    _callbackErrorCause("Не завантажили довідник з комісій на решту");
                }
            }
            _callBackProgress(9);

            if (ApplicationConfig.Instance.OtherSettings.PrintWishes)
            {
                int countWishesInTable = TotalStorage.Instance.WishesData.Count();
                // Only when PrintWishes is on. For example, 4 stored rows triggers a load, and
                // that counts as a download for needSleep.
                if (countWishesInTable < 6) // если в таблице меньше 6 записей, загружаем их с сервера
                {
                    if (needSleep && ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFi)
                        Thread.Sleep(10000);
                    needSleep = false;
                    TraceEvent.SendProcess("Немає в БД побажань для квитанцій. Завантажуємо їх з сервера");

                    if (Loader.Instance.LoadWishes())
                        TraceEvent.SendProcess("Завантажили побажання");
                    else
                        TraceEvent.SendProcess("Не завантажили побажання");
                }
            }

            _callBackProgress(10);

            // Runs when any item has 9 in its Types. Only an exception causes a retry: it waits
            // five seconds and counts one attempt, and after three failed attempts the step is
            // skipped without a report. A false result ends the loop at once. This step never
            // changes needSleep.
            if (ApplicationConfig.Instance.Dictionaries.Dictionary.Items.FirstOrDefault(x => x.Types.Contains<short>(9)) != null)
            {
                TraceEvent.SendProcess("Обновляємо тариф парковки");
                byte repeats = 0;
                while (repeats < 3) 
                {
                    try
                    {
                        if (Loader.Instance.LoadParkingTariff())
                            TraceEvent.SendProcess("Тариф парковки оновлений");
                    }
                    catch
                    {
                        Thread.Sleep(5000);
                        repeats++;
                        continue;
                    }
                    break;
                }
            }

            _callBackProgress(11);

            // Merchants are fetched only when the POS terminal is in use and none are held. They
            // are stored only when the load succeeds and returns at least one entry.
            if (ApplicationConfig.Instance.PosSettings.UsePosTerminal && ApplicationConfig.Instance.PosMerchants.Length == 0)
            {
                TraceEvent.SendProcess("Відсутній довідник MCC. Закачуємо його");
                PosMerchant[] merchants = null;
                if (Loader.Instance.LoadPosMerchant(out merchants) && merchants.Length > 0)
                {
                    TraceEvent.SendProcess("Завантажили довідник MCC");
                    ApplicationConfig.Instance.PosMerchants = merchants;
                }
                else
                    TraceEvent.SendProcess("Не завантажили довідник MCC");
            }


            // Waits up to 300000 ms, five minutes, for every collected task. A timeout is only
            // logged. A faulted task makes WaitAll throw an AggregateException out of this method.
            if (!Task.WaitAll(tasks.ToArray(), 300000))
            {
                Logs.AppError.Warning("Ожидание завершения выполнения задач прервалось по таймауту. StartUp");
            }
            if (needSleep)
                TraceEvent.SendProcess("Довідники цілі");
            // True only when no download was attempted apart from a failed language load.
            return needSleep;
        }
    }
}
