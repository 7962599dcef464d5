/*
 * Process-wide singleton that opens the terminal's SQLite databases and exposes one storage object
 * per table. The static constructor builds the single Instance and then calls SeedSettings on it.
 * The private constructor opens four databases under a Data folder beside the parent of the
 * current directory, plus an advertising database under Data/Remote. It hands each provider to the
 * storages that share it. A failure anywhere in setup is logged and followed by starting the
 * reboot process. Database errors from SQLiteDbProvider.OnError reach OnErrorOccured, which can
 * raise OnSqliteMalformed and then forwards a report through SendBugReport to OnBugAppear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    public partial class TotalStorage
    {
        #region Public Properties

        /// <summary>
        /// Settings.sqlite, shared by tasks, technics actions, events, hardware, clicks,
        /// statistics, traffic and settings storages.
        /// </summary>
        private readonly SQLiteDbProvider _dataBaseSettings;
        /// <summary>
        /// Dictionaries.sqlite, shared by operators, services, sections, templates, commissions and
        /// other reference data.
        /// </summary>
        private readonly SQLiteDbProvider _dataBaseDictionaries;
        /// <summary>
        /// Payments.sqlite, used by payments, payment groups and both encashment storages.
        /// </summary>
        private readonly SQLiteDbProvider _dataBasePayments;
        /// <summary>
        /// Advertising.sqlite, used only by ScreenSaverData.
        /// </summary>
        private readonly SQLiteDbProvider _dataBaseScreenSaver;

        /// <summary>
        /// Флаг, что БД создана
        /// </summary>
        public bool ExistsDB { get; set; }
        
        /// <summary>
        /// Номера Ошибок о которых уже сообщили
        /// </summary>
        public List<uint> SentBugReport { get; set; }

        /// <summary>
        /// Путь запуска приложения
        /// </summary>
        public string WorkDir { get; }

        public ClickScreenStorage ClickScreen { get; private set; }
        public ClientDataStorage ClientData { get; private set; }
        public CommandAnswerStorage CommandsAnswer { get; private set; }
        public CommissionDataStorage CommissionData { get; private set; }
        public EventStorage EventsData { get; private set; }
        public FreeBanknoteStorage FreeBanknote { get; private set; }
        public HardwareInfoStorage HardwareInfo { get; private set; }
        public HardwareEventStorage HardwareEvent { get; private set; }
        public HotlinkDataStorage HotlinkData { get; private set; }
        public MoneyEncashmentStorage MoneyEncashmentData { get; private set; }
        public PosEncashmentStorage PosEncashmentData { get; private set; }
        public ItemsDataStorage ItemsData { get; private set; }
        public OperatorsDataStorage OperatorsData { get; private set; }
        public PaymentsGroupDataStorage PaymentsGroupData { get; private set; }
        public PaymentPurposeStorage PaymentPurposeData { get; private set; }
        public PaymentStorage PaymentsData { get; private set; }
        public SectionsDataStorage SectionsData { get; private set; }
        public ServicesDataStorage ServicesData { get; private set; }
        public SettingsDataStorage SettingsData { get; private set; }
        public StatisticsDataStorage StatisticsData { get; private set; }
        public ShowAdvertisingStorage ShowAdvertisingData { get; private set; }
        public TaskDataStorage TaskData { get; private set; }
        public TechnicsActionDataStorage TechnicsActionData { get; private set; }
        public TemplateDataStorage TemplateData { get; private set; }
        public WishesDataStorage WishesData { get; private set; }
        public AdvertisingDataStorage AdvertisingData { get; private set; }
        public PosMerchantDataStorage PosMerchantData { get; private set; }
        public AdditionalDictionariesStorage AdditionalDictionariesData { get; private set; }
        public ScreenSaverStorage ScreenSaverData { get; private set; }
        public TrafficDataStorage TrafficData { get; private set; }

        #endregion

        public void ClearDB()
        {
            // Only these four providers are cleared. The Remote advertising database is not among
            // them, because its provider is held only inside AdvertisingData.
            _dataBasePayments.ClearDB();
            _dataBaseSettings.ClearDB();
            _dataBaseDictionaries.ClearDB();
            _dataBaseScreenSaver.ClearDB();
        }
        
        public void UpdateDB()
        {
            
        }

        public void CreateDB(string sql)
        {
            // The schema script runs against the settings database only.
            _dataBaseSettings.CreateDB(sql);
        }

        #region Public Methods

        /// <summary>
        /// Создание строки запроса для логирования
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parametresName"></param>
        /// <param name="parametresValue"></param>
        /// <returns></returns>
        public string CreateLog(string sql, string[] parametresName, object[] parametresValue)
        {
            // Each parameter name is replaced as plain text by its value, with string values
            // wrapped in single quotes. For example, "WHERE N = @n AND Id = @id" with names [@n,
            // @id] and values ["x", 5] becomes "WHERE N = 'x' AND Id = 5". The values array needs
            // at least as many entries as the names array.
            for (byte i = 0; i < parametresName.Length; i++)
            {
                if (parametresValue[i] is string)
                {
                    sql = sql.Replace(parametresName[i], "'" + parametresValue[i]?.ToString() + "'");
                }
                else
                {
                    sql = sql.Replace(parametresName[i], parametresValue[i].ToString());
                }
            }

            return sql;
        }

        #endregion

        #region Singleton

        static TotalStorage()
        {
            // Instance is assigned before SeedSettings runs, so seeding works on the finished
            // singleton. The static constructor runs once, on first use of the type.
            Instance = new TotalStorage();
            Instance.SeedSettings();
        }

        // Получение директорий для создания нужных файлов
        private TotalStorage()
        {
            try
            {
                // Dropping the last path segment of the assembly location gives the folder holding
                // the assembly. For example, /opt/app/bin/Terminal.dll gives /opt/app/bin.
                var split = Assembly.GetExecutingAssembly().Location.Split(Path.DirectorySeparatorChar);
                WorkDir = string.Join(Path.DirectorySeparatorChar.ToString(), split, 0, split.Length - 1);

                // Existence is checked before CreateFromSchema runs, so _newSettings records
                // whether the settings file was absent at startup. Data lives in the parent of the
                // current directory, so a current directory of /opt/app/bin maps to /opt/app/Data.
                _newSettings = !File.Exists(Directory.GetParent(Environment.CurrentDirectory).FullName + "/Data/Settings.sqlite");
                CreateFromSchema(Directory.GetParent(Environment.CurrentDirectory).FullName + "/Data");

                // Создаем провайдер взаимодействия с БД
                _dataBasePayments = new SQLiteDbProvider("Uri=file:" + Directory.GetParent(Environment.CurrentDirectory).FullName + @"/Data/Payments.sqlite; Pooling=true; Max Pool Size=50");
                // Each connection string enables pooling. The three main databases allow 50 pooled
                // connections, and the screen-saver database allows 10.
                _dataBaseSettings = new SQLiteDbProvider("Uri=file:" + Directory.GetParent(Environment.CurrentDirectory).FullName + @"/Data/Settings.sqlite; Pooling=true; Max Pool Size=50");
                _dataBaseDictionaries = new SQLiteDbProvider("Uri=file:" + Directory.GetParent(Environment.CurrentDirectory).FullName + @"/Data/Dictionaries.sqlite; Pooling=true; Max Pool Size=50");
                _dataBaseScreenSaver = new SQLiteDbProvider("Uri=file:" + Directory.GetParent(Environment.CurrentDirectory).FullName + @"/Data/Advertising.sqlite; Pooling=true; Max Pool Size=10");

                // The flag is set only after all four providers are constructed without throwing.
                ExistsDB = true;
                
                // Создаем наборы работы с БД
                ClickScreen = new ClickScreenStorage(_dataBaseSettings);
                ClientData = new ClientDataStorage(_dataBaseSettings);
                CommandsAnswer = new CommandAnswerStorage(_dataBaseSettings);
                CommissionData = new CommissionDataStorage(_dataBaseDictionaries);
                EventsData = new EventStorage(_dataBaseSettings);
                FreeBanknote = new FreeBanknoteStorage(_dataBaseSettings);
                HardwareEvent = new HardwareEventStorage(_dataBaseSettings);
                HardwareInfo = new HardwareInfoStorage(_dataBaseSettings);
                HotlinkData = new HotlinkDataStorage(_dataBaseDictionaries);
                MoneyEncashmentData = new MoneyEncashmentStorage(_dataBasePayments);
                PosEncashmentData = new PosEncashmentStorage(_dataBasePayments);
                ItemsData = new ItemsDataStorage(_dataBaseDictionaries);
                OperatorsData = new OperatorsDataStorage(_dataBaseDictionaries);
                PaymentsGroupData = new PaymentsGroupDataStorage(_dataBasePayments);
                PaymentPurposeData = new PaymentPurposeStorage(_dataBaseDictionaries);
                PaymentsData = new PaymentStorage(_dataBasePayments);
                PosMerchantData = new PosMerchantDataStorage(_dataBaseDictionaries);
                ScreenSaverData = new ScreenSaverStorage(_dataBaseScreenSaver);
                SectionsData = new SectionsDataStorage(_dataBaseDictionaries);
                ServicesData = new ServicesDataStorage(_dataBaseDictionaries);
                SettingsData = new SettingsDataStorage(_dataBaseSettings);
                // This storage is the only one built without a database provider.
                ShowAdvertisingData = new ShowAdvertisingStorage();
                StatisticsData = new StatisticsDataStorage(_dataBaseSettings);
                TaskData = new TaskDataStorage(_dataBaseSettings);
                TechnicsActionData = new TechnicsActionDataStorage(_dataBaseSettings);
                TemplateData = new TemplateDataStorage(_dataBaseDictionaries);
                WishesData = new WishesDataStorage(_dataBaseDictionaries);
                TrafficData = new TrafficDataStorage(_dataBaseSettings);
                AdditionalDictionariesData = new AdditionalDictionariesStorage(_dataBaseDictionaries);
                
                try
                {
                    // Инициализация БД Рекламы на случай, если таковая есть в архиве (если не было выполенно обновление ПО)
                    if (!File.Exists(Directory.GetParent(WorkDir).FullName + "/Data/Remote/Advertising2.sqlite") || new FileInfo(Directory.GetParent(WorkDir).FullName + "/Data/Remote/Advertising2.sqlite").Length < 100)
                        File.Copy(WorkDir + @"/Advertising2.sqlite", Directory.GetParent(WorkDir).FullName + "/Data/Remote/Advertising2.sqlite", true);
                    var databaseAdvertising = new SQLiteDbProvider("Uri=file:" + Directory.GetParent(WorkDir).FullName + @"/Data/Remote/Advertising2.sqlite; Pooling=true; Max Pool Size=30");
                    AdvertisingData = new AdvertisingDataStorage(databaseAdvertising);
                }
                catch (Exception e)
                {
                    // A failure here is only logged. AdvertisingData then stays null while the
                    // rest of the setup continues.
                    Logs.DataBase.Error("Не удалось создать провайдера БД рекламы. {0}", e.ToString());
                }
                
                SentBugReport = new List<uint>();
                
                // The handler is attached to a static event. Because only one instance is ever
                // built, it is attached once.
                SQLiteDbProvider.OnError += OnErrorOccured;
            }
            catch (Exception ex)
            {
                // Any exception in the setup ends up here, leaving the remaining properties unset.
                // The static constructor still assigns Instance and calls SeedSettings.
                Logs.AppError.Fatal(ex.ToString());
                // Если что-то не получилось инициализировать
                Logs.Main.Warning("Перезагружаем терминал по причине проблем в работе с БД");
                Process.Start("reboot");
            }
        }

        public static TotalStorage Instance { get; }

        #endregion
        
        #region Bug Report

// Action : Тип, сообщение, захватчик лога, номер ошибки ErrorGUID
        public Action<byte, string, string, uint> OnBugAppear;
        
        /// <summary>
        /// Событие Ошибка работы БД
        /// </summary>
        public Action<string> OnSqliteMalformed;
        
        
        /// <summary>
        /// Отправка сообщения о проблемах
        /// </summary>
        public void SendBugReport(string[] data, uint guid)
        {
            // Duplicate suppression checks the singleton's list, and nothing in this class adds to
            // it. The data array needs at least two items: message and log capture, passed with
            // type code 3.
            if (!Instance.SentBugReport.Contains(guid))
                if(OnBugAppear != null)
                    OnBugAppear.Invoke(3, data[0], data[1], guid);
        }

        /// <summary>
        /// Функция обрабатывает события ошибки в таблицах
        /// </summary>
        public void OnErrorOccured(string[] data, string dbName)
        {
            // The check is a substring match on the first element only. The report below is sent
            // whether or not the database was flagged as malformed.
            if(data[0].Contains("database disk image is malformed")) 
                StopService(dbName);
            
            SendBugReport(data, 6);
        }
        
          /// <summary>
        /// Выполняет необходимые действия для корректного закрытия БД
        /// </summary>
        private void StopService(string dbName)
        {
            // Subscribers receive the name of the database that reported the malformed image.
            OnSqliteMalformed?.Invoke(dbName);
        }

        #endregion
    }
}
