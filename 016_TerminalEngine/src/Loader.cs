/*
 * Pulls reference data from the server through one shared BillingProtocol client and writes it
 * into the TotalStorage stores and ApplicationConfig. The data covers the provider dictionary,
 * commissions, recipients and other lookups. Several Load methods clear their DictHash entry
 * first, retry a few times, and hand the storage work to a thread-pool task returned through an
 * out parameter; the hash is set again only once that task has stored the data. Get and Verify
 * methods read local data first and download only when it is empty or, for recipients and cheque
 * templates, not updated today. The class also schedules a restart or shutdown on a static timer
 * and downloads promo and logo files, queuing deferred retries for downloads that did not finish.
 * Instance is built once by the static constructor.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.ManagerApplication;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Security;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Engine
{
    /// <summary>
    /// Only the three image-folder paths are left serializable; every other instance field carries
    /// NonSerialized.
    /// </summary>
    [Serializable]
    // ReSharper disable once InconsistentNaming
    public class Loader
    {
        /// <summary>
        /// The restart or shutdown timer, shared across the process. StartTimer assigns it and
        /// Timer_Elapsed is its handler.
        /// </summary>
        [NonSerialized]
        private static Timer _timer;
        /// <summary>
        /// Protocol client behind the billing requests in this class. It is static but is created
        /// by the instance constructor, so it exists only after Instance has been built.
        /// </summary>
        [NonSerialized]
        private static BillingProtocol _paymentProtocolJson;
        [NonSerialized]
        private static SettingsDataStorage _settingsDataStorage;
        [NonSerialized]
        private SectionsDataStorage _sectionsDataStorage;
        [NonSerialized]
        private HotlinkDataStorage _hotlinkDataStorage;
        [NonSerialized]
        private TemplateDataStorage _templateDataStorage;
        [NonSerialized]
        private ItemsDataStorage _itemsDataStorage;
        [NonSerialized]
        private OperatorsDataStorage _operatorsDataStorage;
        [NonSerialized]
        private ServicesDataStorage _servicesDataStorage;
        [NonSerialized]
        private CommissionDataStorage _commissionDataStorage;
        /// <summary>
        /// Target folders for downloaded item images. They are derived from WorkDir in the
        /// constructor and created there if absent.
        /// </summary>
        private string _pathImages1;
        private string _pathImages2;
        private string _pathImages3;
        /// <summary>
        /// Download helper created lazily by DownloadFile and reused by later calls to it;
        /// LoadPromoInfo and DownloadFileDeposited build their own Helper instead.
        /// </summary>
        [NonSerialized]
        private Helper _helper;
        /// <summary>
        /// StartTimer sets this when no shutdown time could be scheduled. Timer_Elapsed then
        /// restarts instead of shutting down, even on a point configured for shutdown.
        /// </summary>
        [NonSerialized]
        private bool _shutdownTimeNotValid;
        #region Singleton

        /// <summary>
        /// Runs once, from the static constructor. It captures the stores from TotalStorage, so
        /// TotalStorage and ApplicationConfig must already be usable. It also makes sure the
        /// Archive and image folders exist before any download writes into them.
        /// </summary>
        private Loader()
        {
            _shutdownTimeNotValid = false;
            _paymentProtocolJson = new BillingProtocol();
            _settingsDataStorage = TotalStorage.Instance.SettingsData;
            _sectionsDataStorage = TotalStorage.Instance.SectionsData;
            _hotlinkDataStorage = TotalStorage.Instance.HotlinkData;
            _templateDataStorage = TotalStorage.Instance.TemplateData;
            _itemsDataStorage = TotalStorage.Instance.ItemsData;
            _operatorsDataStorage = TotalStorage.Instance.OperatorsData;
            _servicesDataStorage = TotalStorage.Instance.ServicesData;
            _commissionDataStorage = TotalStorage.Instance.CommissionData;
            _pathImages1 = ApplicationConfig.Instance.WorkDir + "/Content/Items1/";
            _pathImages2 = ApplicationConfig.Instance.WorkDir + "/Content/Items2/";
            _pathImages3 = ApplicationConfig.Instance.WorkDir + "/Content/Items3/";
            if (!Directory.Exists(ApplicationConfig.Instance.WorkDir + "/Archive/")) Directory.CreateDirectory(ApplicationConfig.Instance.WorkDir + "/Archive/");
            if (!Directory.Exists(_pathImages1)) Directory.CreateDirectory(_pathImages1);
            if (!Directory.Exists(_pathImages2)) Directory.CreateDirectory(_pathImages2);
            if (!Directory.Exists(_pathImages3)) Directory.CreateDirectory(_pathImages3);
        }

        /// <summary>
        /// If construction throws, the error is logged as fatal and Instance stays null. Later uses
        /// of Instance then fail with a null reference rather than a type-initialization error.
        /// </summary>
        static Loader()
        {
            try
            {
                Instance = new Loader();
            }
            catch (Exception e)
            {
                Logs.AppError.Fatal(e.ToString());
            }
        }

        public static Loader Instance { get; }

        #endregion

        /// <summary>
        /// Получение списка операторов
        /// </summary>
        public bool LoadDictionary(out string res, out Task task)
        {
            task = null;
            Dictionary dictionary = null;
            List<LocalizationBug> bugs = new List<LocalizationBug>(500);
            // The providers hash is cleared before downloading and set again only by the
            // background task, after every dictionary part is stored. An interrupted update
            // therefore leaves it null.
            ApplicationConfig.Instance.DictHash.ProvidersHash = null;
            res = string.Empty;
            // Up to three attempts, but only ObjectNotFoundException leads to another try; other
            // exceptions propagate. The first call that returns ends the loop, either by returning
            // true or by the break below.
            for (byte i = 0;i < 3;i++)
            {
                try
                {
                    dictionary = _paymentProtocolJson.LoadDictionary();
                    string threadName = Thread.CurrentThread.Name;
                    // Normalization and storage run on a thread-pool task handed back through
                    // task. Callers must wait on it if they need the stores updated; the return
                    // value below is computed without waiting.
                    task = Task.Run(() =>
                    {
                        try
                        {
                            // The worker thread takes the caller's thread name plus a fixed
                            // suffix, so its name shows which thread started it.
                            Thread.CurrentThread.SetName(threadName + "/t_52");
                            if (dictionary.Items.Count() > 0)
                            {
                                Item[] items = dictionary.Items.ToArray();
                                for (int j = 0; j < items.Length; j++)
                                {
                                    // Items carrying the payment type have their operator removed
                                    // from the dictionary. SingleOrDefault yields null when no
                                    // operator matches, and List.Remove(null) then removes
                                    // nothing. If two operators share the id, SingleOrDefault
                                    // throws, and the catch at the end of the task logs it.
                                    if (items[j].Types.Contains((short)HotlinkType.Payment))
                                    {
                                        List<Operator> operators = dictionary.Operators.ToList();
                                        operators.Remove(operators.SingleOrDefault(x => x.Id == items[j].OperatorId));
                                        dictionary.Operators = operators;
                                    }
                                    // A missing UA or RU name is filled from the other language
                                    // and the gap is recorded as a LocalizationBug; EN gets a
                                    // single-space placeholder. UA is filled first, so an item
                                    // with only RU ends up with both, and one with only UA gets
                                    // its RU name from UA in the next check.
                                    if (string.IsNullOrEmpty(items[j].Name("UA")))
                                    {
                                        bugs.Add(new LocalizationBug(items[j].Id, (byte)ClassType.Item, (byte)ErrorType.Name, (byte)LangType.UA));
                                        items[j].Names.Add(new Localization("UA", items[j].Name("RU")));
                                    }
                                    if (string.IsNullOrEmpty(items[j].Name("RU")))
                                    {
                                        bugs.Add(new LocalizationBug(items[j].Id, (byte)ClassType.Item, (byte)ErrorType.Name, (byte)LangType.RU));
                                        items[j].Names.Add(new Localization("RU", items[j].Name("UA")));
                                    }
                                    if (string.IsNullOrEmpty(items[j].Name("EN")))
                                    {
                                        bugs.Add(new LocalizationBug(items[j].Id, (byte)ClassType.Item, (byte)ErrorType.Name, (byte)LangType.EN));
                                        items[j].Names.Add(new Localization("EN", " "));
                                    }
                                    // Descriptions fall back between UA and RU in the same way,
                                    // but these gaps are not recorded as bugs and no EN
                                    // placeholder is added.
                                    if (items[j].Descriptions != null)
                                    {
                                        if (items[j].Description("UA") == null) items[j].Descriptions.Add("UA", items[j].Description("RU"));
                                        if (items[j].Description("RU") == null) items[j].Descriptions.Add("RU", items[j].Description("UA"));
                                    }
                                    // For input fields, the bug records the field index d in the
                                    // slot where names use ErrorType.Name. Both the field name and
                                    // the input instruction get the UA/RU fallback and the EN
                                    // placeholder.
                                    for (byte d = 0;d < items[j].InputFields.Count();d++)
                                    {
                                        if (items[j].InputFields.ElementAt(d).FieldName("UA") == null)
                                        {
                                            bugs.Add(new LocalizationBug(items[j].Id, (byte)ClassType.Item, d, (byte)LangType.UA));
                                            items[j].InputFields.ElementAt(d).FieldNames.Add(new Localization("UA", items[j].InputFields.ElementAt(d).FieldName("RU")));
                                        }
                                        if (items[j].InputFields.ElementAt(d).FieldName("RU") == null)
                                        {
                                            bugs.Add(new LocalizationBug(items[j].Id, (byte)ClassType.Item, d, (byte)LangType.RU));
                                            items[j].InputFields.ElementAt(d).FieldNames.Add(new Localization("RU", items[j].InputFields.ElementAt(d).FieldName("UA")));
                                        }
                                        if (items[j].InputFields.ElementAt(d).FieldName("EN") == null)
                                        {
                                            bugs.Add(new LocalizationBug(items[j].Id, (byte)ClassType.Item, d, (byte)LangType.EN));
                                            items[j].InputFields.ElementAt(d).FieldNames.Add(new Localization("EN", " "));
                                        }
                                        if (items[j].InputFields.ElementAt(d).InstructionInput("UA") == null)
                                        {
                                            bugs.Add(new LocalizationBug(items[j].Id, (byte)ClassType.Item, d, (byte)LangType.UA));
                                            items[j].InputFields.ElementAt(d).Instructions.Add(new Localization("UA", items[j].InputFields.ElementAt(d).InstructionInput("RU")));
                                        }
                                        if (items[j].InputFields.ElementAt(d).InstructionInput("RU") == null)
                                        {
                                            bugs.Add(new LocalizationBug(items[j].Id, (byte)ClassType.Item, d, (byte)LangType.RU));
                                            items[j].InputFields.ElementAt(d).Instructions.Add(new Localization("RU", items[j].InputFields.ElementAt(d).InstructionInput("UA")));
                                        }
                                        if (items[j].InputFields.ElementAt(d).InstructionInput("EN") == null)
                                        {
                                            bugs.Add(new LocalizationBug(items[j].Id, (byte)ClassType.Item, d, (byte)LangType.EN));
                                            items[j].InputFields.ElementAt(d).Instructions.Add(new Localization("EN", " "));
                                        }
                                    }
                                }
                                // The whole normalized array replaces the stored items. Operators
                                // are stored further down, after the payment-type removals above
                                // have shortened their list.
                                _itemsDataStorage.UpdateAllItems(items);
                            }

                            if (dictionary.Services.Count() > 0)
                            {
                                Entities.Service[] services = dictionary.Services.ToArray();
                                for (int s = 0;s < services.Length;s++)
                                {
                                    if (string.IsNullOrEmpty(services[s].Name("UA")))
                                    {
                                        bugs.Add(new LocalizationBug(services[s].Id, (byte)ClassType.Service, (byte)ErrorType.Name, (byte)LangType.UA));
                                        services[s].Names.Add(new Localization("UA", services[s].Name("RU")));
                                    }

                                    if (string.IsNullOrEmpty(services[s].Name("RU")))
                                    {
                                        bugs.Add(new LocalizationBug(services[s].Id, (byte)ClassType.Service, (byte)ErrorType.Name, (byte)LangType.RU));
                                        services[s].Names.Add(new Localization("RU", services[s].Name("UA")));
                                    }

                                    if (string.IsNullOrEmpty(services[s].Name("EN")))
                                    {
                                        bugs.Add(new LocalizationBug(services[s].Id, (byte)ClassType.Service, (byte)ErrorType.Name, (byte)LangType.EN));
                                        services[s].Names.Add(new Localization("EN", " "));
                                    }
                                }
                                _servicesDataStorage.UpdateAllServices(services);
                            }

                            if (dictionary.Operators.Count() > 0)
                            {
                                Operator[] operators = dictionary.Operators.ToArray();
                                for (int o = 0;o < operators.Length;o++)
                                {
                                    if (string.IsNullOrEmpty(operators[o].Name("UA")))
                                    {
                                        bugs.Add(new LocalizationBug(operators[o].Id, (byte)ClassType.Operator, (byte)ErrorType.Name, (byte)LangType.UA));
                                        operators[o].Names.Add(new Localization("UA", operators[o].Name("RU")));
                                    }
                                    if (string.IsNullOrEmpty(operators[o].Name("RU")))
                                    {
                                        bugs.Add(new LocalizationBug(operators[o].Id, (byte)ClassType.Operator, (byte)ErrorType.Name, (byte)LangType.RU));
                                        operators[o].Names.Add(new Localization("RU", operators[o].Name("UA")));
                                    }
                                    if (string.IsNullOrEmpty(operators[o].Name("EN")))
                                    {
                                        bugs.Add(new LocalizationBug(operators[o].Id, (byte)ClassType.Operator, (byte)ErrorType.Name, (byte)LangType.EN));
                                        operators[o].Names.Add(new Localization("EN", " "));
                                    }
                                }
                                _operatorsDataStorage.UpdateAllOperators(operators);
                            }
                            if (dictionary.Sections.Any())
                            {
                                Section[] sections = dictionary.Sections.ToArray();
                                for (int s = 0; s < sections.Length; s++)
                                {
                                    if (string.IsNullOrEmpty(sections[s].Name("UA")))
                                    {
                                        bugs.Add(new LocalizationBug(sections[s].Id, (byte)ClassType.Section, (byte)ErrorType.Name, (byte)LangType.UA));
                                        sections[s].Names.Add(new Localization("UA", sections[s].Name("RU")));
                                    }
                                    if (string.IsNullOrEmpty(sections[s].Name("RU")))
                                    {
                                        bugs.Add(new LocalizationBug(sections[s].Id, (byte)ClassType.Section, (byte)ErrorType.Name, (byte)LangType.RU));
                                        sections[s].Names.Add(new Localization("RU", sections[s].Name("UA")));
                                    }
                                    if (string.IsNullOrEmpty(sections[s].Name("EN")))
                                    {
                                        bugs.Add(new LocalizationBug(sections[s].Id, (byte)ClassType.Section, (byte)ErrorType.Name, (byte)LangType.EN));
                                        sections[s].Names.Add(new Localization("EN", " "));
                                    }
                                }
                                _sectionsDataStorage.UpdateAllSections(sections);
                            }
                            
                            // Change items carried by the dictionary are persisted only when there
                            // are any.
                            if(dictionary.ChangeItems.Any())
                                _settingsDataStorage.Store(dictionary.ChangeItems);

                            // The hash is saved only after the four collections have been stored,
                            // so a stored hash corresponds to a completed update.
                            ApplicationConfig.Instance.DictHash.ProvidersHash = dictionary.Hash;
                            _settingsDataStorage.Store(ApplicationConfig.Instance.DictHash);

                            // EN gaps are dropped so that only UA and RU gaps are logged. After
                            // RemoveAt, stepping ee back keeps the index on the element that moved
                            // into that slot: [UA, EN, EN, RU] becomes [UA, RU].
                            for (int ee = 0; ee < bugs.Count;ee++)
                            {
                                if(bugs[ee].Lang == (byte)LangType.EN)
                                {
                                    bugs.RemoveAt(ee);
                                    ee--;
                                }
                            }

                            if (bugs.Count > 0)
                                Logs.AppError.Warning("Нет перевода {0}", JsonConvert.SerializeObject(bugs));

                            // Entry counts are refreshed only when items, operators and sections
                            // all arrived non-empty. If no DictionaryEntryQuantity record exists
                            // yet, a new one takes the four commission counts from storage; an
                            // existing record keeps its commission counts.
                            if (dictionary != null && dictionary.Items.Count() > 0
                                                    && dictionary.Operators.Count() > 0
                                                    && dictionary.Sections.Count() > 0
                                                    && dictionary.Sections.Count() > 0)
                            {
                                DictionaryEntryQuantity newQuantoty;
                                try
                                {
                                    newQuantoty = _settingsDataStorage.Load<DictionaryEntryQuantity>();
                                }
                                catch (ObjectNotFoundException)
                                {
                                    newQuantoty = new DictionaryEntryQuantity();
                                    newQuantoty.CommissionStandartQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.Standard);
                                    newQuantoty.CommissionPersonalCommissionQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.Personal);
                                    newQuantoty.CommissionEmoneyQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.Emoney);
                                    newQuantoty.CommissionResidueQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.Residue);
                                }

                                newQuantoty.ItemsQuantity = _itemsDataStorage.Count();
                                newQuantoty.OperatorQuantity = _operatorsDataStorage.Count();
                                newQuantoty.SectionQuantity = _sectionsDataStorage.Count();
                                newQuantoty.ServiceQuantity = _servicesDataStorage.Count();
                                
                                _settingsDataStorage.Store(newQuantoty);
                            }
                        }
                        catch (Exception e)
                        {
                            Logs.AppError.Warning(e.ToString());
                        }
                    });
                    // The result reflects the downloaded dictionary, not whether the background
                    // store succeeded. An empty items, operators or sections list breaks out of
                    // the loop, and the method returns false.
                    if (dictionary != null && dictionary.Items.Any() && dictionary.Operators.Any() && dictionary.Sections.Any() && dictionary.Sections.Any())
                    {
                        return true;
                    }
                    break;
                }
                catch (ObjectNotFoundException exception)
                {
                    Logs.Main.Error("Ошибка скачивания провайдеров <Dictionary LoadDictionary()> из LoadDictionary(). " + exception.Message);
                    res = exception.Message;
                }
            }
            // res is still empty when the download returned an incomplete dictionary instead of
            // throwing, and then receives the fixed template-not-set text. After three
            // ObjectNotFoundException failures it holds the last exception message instead.
            if (string.IsNullOrEmpty(res)) res = "Шаблон не задан";
            return false;
        }

        /// <summary>
        /// Fetches search tags, retrying up to three times, 5 s apart, on any exception. true means
        /// either that the server reported no changes or that a non-empty tag set is being stored
        /// by the returned task.
        /// </summary>
        public bool LoadItemsTagsForSearch(out Task task)
        {
            task = null;
            ItemsTag[] data = null;
            PaymentStatus info = PaymentStatus.Timeout;
            ApplicationConfig.Instance.DictHash.ItemsTagsHash = null;
            string hash = string.Empty;
            for (byte i = 0; i < 3; i++)
            {
                try
                {
                    data = _paymentProtocolJson.LoadItemsTagForSearch(out info, out hash);
                }
                catch (Exception exception)
                {
                    Logs.BillingError.Warning("Ошибка закачки поисковых слов. {0}", exception.ToString());
                    Thread.Sleep(5000);
                    continue;
                }
                break;
            }
            // info starts as Timeout, so when all three attempts throw it stays Timeout and data
            // stays null, and the method returns false. NoChanges returns true with task null, and
            // the hash cleared above stays null.
            if (info == PaymentStatus.NoChanges) return true;
            if (data == null || data.Length == 0)
            {
                Logs.BillingError.Warning("Ошибка закачки поисковых слов. Массив данных пуст");
                return false;
            }
            string threadName = Thread.CurrentThread.Name;
            task = Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_53");
                    TotalStorage.Instance.SettingsData.Store(data);
                    ApplicationConfig.Instance.DictHash.ItemsTagsHash = hash;
                    TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.DictHash);
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
            });
            return true;
        }

        /// <summary>
        /// Up to four attempts (i runs 0 to 3). An empty collection or a swallowed exception moves
        /// on to the next attempt. Hotlinks are stored one by one without clearing old ones.
        /// Templates are fetched only when at least one group hotlink arrived, and their result
        /// does not affect the return value.
        /// </summary>
        public bool LoadHotlinks()
        {
            for (byte i = 0;i <= 3;i++)
            {
                try
                {
                    IEnumerable<Hotlink> collection = _paymentProtocolJson.LoadHotlinks();
                    if (collection.Any())
                    {
                        bool setGroup = false;
                        foreach(Hotlink item in collection)
                        {
                            _hotlinkDataStorage.Store(item);
                            if (item.Type == HotlinkType.Group) setGroup = true;
                        }
                        if (setGroup)
                            LoadTemplates();
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Four attempts, as in LoadHotlinks. Stored templates are removed only after a non-empty
        /// collection has arrived, so a failed or empty download leaves the previous templates
        /// intact.
        /// </summary>
        private bool LoadTemplates()
        {
            for (byte i = 0; i <= 3; i++)
            {
                try
                {
                    IEnumerable<TemplateGroup> collection = _paymentProtocolJson.LoadTemplates();
                    if (collection.Count() > 0)
                    {
                        _templateDataStorage.RemoveAll();
                        foreach (TemplateGroup item in collection)
                        {
                            _templateDataStorage.Store(item);
                        }
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Three attempts with no delay and no exception handling, so a throwing protocol call
        /// propagates. Success needs NoErrorComplite and a non-empty array, which is then both
        /// persisted and published in ApplicationConfig.
        /// </summary>
        public bool LoadPaymentSystems()
        {
            bool result = false;
            PaymentSystemsPackage paySystems = null;
            for(byte i = 0; i < 3; i++)
            {
                paySystems = _paymentProtocolJson.LoadPaymentSystems();
                if (paySystems.Result == PaymentStatus.NoErrorComplite && paySystems.PaymentSystems.Length != 0)
                {
                    _settingsDataStorage.Store(paySystems.PaymentSystems);
                    ApplicationConfig.Instance.PaymentSystems = paySystems.PaymentSystems;
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Downloads one commission type. When false is returned, the out strings carry a UA, RU
        /// and EN reason for the caller. On true they stay empty, and task stores the data in the
        /// background.
        /// </summary>
        public bool LoadCommission(CommissionType commissionType,out string ua, out string ru, out string eng, out Task task)
        {
            PaymentStatus info = default(PaymentStatus);
            task = null;
            Commission[] commission;
            ua = string.Empty;
            ru = string.Empty;
            eng= string.Empty;
            string hash = string.Empty;
            // The hash for this type is cleared up front and restored by the task only after its
            // commissions are stored.
            switch (commissionType)
            {
                case CommissionType.Personal:
                    ApplicationConfig.Instance.DictHash.AuthorizedFeeHash = null;
                    break;
                case CommissionType.Emoney:
                    ApplicationConfig.Instance.DictHash.EmoneyFeeHash = null;
                    break;
                case CommissionType.Residue:
                    ApplicationConfig.Instance.DictHash.ResidueFeeHash = null;
                    break;
                case CommissionType.Standard:
                    ApplicationConfig.Instance.DictHash.StandardFeeHash = null;
                    break;
            }
            try
            {
                // Only ObjectNotFoundException is turned into reason texts; any other exception
                // propagates. An unlisted status is reported by its numeric value appended to the
                // reason prefix.
                commission = _paymentProtocolJson.LoadCommission(commissionType, out info, out hash).ToArray();
            }
            catch (ObjectNotFoundException exp)
            {
                switch (exp.Status)
                {
                    case PaymentStatus.RSA_key_NoFound:
                        ua = "Причина - відсутні чи невірні ключі";
                        ru = "Причина - отсутствуют или неверные ключи";
                        eng = "Cause: keys is missing of invalid";
                        break;
                    case PaymentStatus.NoComplite:
                        ua = "Причина - не заданий шаблон";
                        ru = "Причина - не задан шаблон";
                        eng = "Cause: template is not directed";
                        break;
                    default:
                        ua = "Причина - " + ((int)exp.Status).ToString();
                        ru = "Причина - " + ((int)exp.Status).ToString();
                        eng = "Cause: " + ((int)exp.Status).ToString();
                        break;
                }
                return false;
            }
            
            if (commission.Length != 0)
            {
                string threadName = Thread.CurrentThread.Name;
                task = Task.Run(() =>
                { 
                    try
                    {
                        Thread.CurrentThread.SetName(threadName + "/t_54");
                        // Store order inside the task: commissions first, then the hash for this
                        // type, then the entry counts, then the commission settings.
                        _commissionDataStorage.UpdateAllCommissions(commission.ToArray(), commissionType);
                        switch (commissionType)
                        {
                            case CommissionType.Personal:
                                ApplicationConfig.Instance.DictHash.AuthorizedFeeHash = hash;
                                break;
                            case CommissionType.Emoney:
                                ApplicationConfig.Instance.DictHash.EmoneyFeeHash = hash;
                                break;
                            case CommissionType.Residue:
                                ApplicationConfig.Instance.DictHash.ResidueFeeHash = hash;
                                break;
                            case CommissionType.Standard:
                                ApplicationConfig.Instance.DictHash.StandardFeeHash = hash;
                                break;
                        }
                        TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.DictHash);
                        DictionaryEntryQuantity newQuantoty;
                        // An existing quantity record has only this type's count refreshed. When
                        // none is stored, a full record is built from all the stores.
                        try
                        {
                            newQuantoty = _settingsDataStorage.Load<DictionaryEntryQuantity>();
                            switch (commissionType)
                            {
                                case CommissionType.Standard:
                                    newQuantoty.CommissionStandartQuantity = _commissionDataStorage.Count(CommissionType.Standard);
                                    break;
                                case CommissionType.Personal:
                                    newQuantoty.CommissionPersonalCommissionQuantity = _commissionDataStorage.Count(CommissionType.Personal);
                                    break;
                                case CommissionType.Emoney:
                                    newQuantoty.CommissionEmoneyQuantity = _commissionDataStorage.Count(CommissionType.Emoney);
                                    break;
                                case CommissionType.Residue:
                                    newQuantoty.CommissionResidueQuantity = _commissionDataStorage.Count(CommissionType.Residue);
                                    break;
                            }
                                
                        }
                        catch (ObjectNotFoundException)
                        {
                            newQuantoty = new DictionaryEntryQuantity();
                            newQuantoty.ItemsQuantity = _itemsDataStorage.Count();
                            newQuantoty.OperatorQuantity = _operatorsDataStorage.Count();
                            newQuantoty.ServiceQuantity = _servicesDataStorage.Count();
                            newQuantoty.SectionQuantity = _sectionsDataStorage.Count();
                            newQuantoty.CommissionStandartQuantity = _commissionDataStorage.Count(CommissionType.Standard);
                            newQuantoty.CommissionPersonalCommissionQuantity = _commissionDataStorage.Count(CommissionType.Personal);
                            newQuantoty.CommissionEmoneyQuantity = _commissionDataStorage.Count(CommissionType.Emoney);
                            newQuantoty.CommissionResidueQuantity = _commissionDataStorage.Count(CommissionType.Residue);
                        }
                            
                        _settingsDataStorage.Store(newQuantoty);

                        // Commission settings are fetched after the commissions are stored, with
                        // up to three attempts. An exception or a null result tries again; any
                        // non-null result, even an empty one, ends the loop. PaySettings is
                        // persisted only when at least one string came back.
                        string[] commissionSettingsJson = null;
                        for(byte i = 0; i < 3; i++)
                        {
                            try
                            {
                                commissionSettingsJson = _paymentProtocolJson.LoadCommissionSettings();
                            }
                            catch(Exception)
                            { }
                            if (commissionSettingsJson == null) continue;
                            if(commissionSettingsJson.Length != 0)
                            {
                                for (int j = 0; j < commissionSettingsJson.Length; j++)
                                {
                                    if (!string.IsNullOrEmpty(commissionSettingsJson[j]))
                                    {
                                        // Each entry is first read as BaseSettings to get its
                                        // TypeName, with single quotes replaced by double quotes
                                        // for that read. Entries whose TypeName matches neither
                                        // case are ignored.
                                        BaseSettings baseCommissionSettings = JsonConvert.DeserializeObject<BaseSettings>(commissionSettingsJson[j].Replace('\'', '"').Replace('\'', '"'));
                                        switch (baseCommissionSettings.TypeName)
                                        {
                                            case "CommissionDiscountInBasket":
                                                CommissionDiscountInBasket comDisBask = JsonConvert.DeserializeObject<CommissionDiscountInBasket>(commissionSettingsJson[j]);
                                                ApplicationConfig.Instance.PaySettings.DiscountForBasket = comDisBask.ComValue;
                                                break;
                                            case "CommissionTransferMoney":
                                                CommissionTransferMoney comTransferMoney = JsonConvert.DeserializeObject<CommissionTransferMoney>(commissionSettingsJson[j]);
                                                ApplicationConfig.Instance.PaySettings.CommissionTransferMoney = comTransferMoney.Value;
                                                break;
                                        }
                                    }
                                }
                                TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.PaySettings);
                            }
                            break;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logs.AppError.Warning(exception.ToString());
                    }
                });
                // true means commissions were received. The settings step runs inside the task,
                // and its failures appear only in the log.
                return true;
            }
            // An empty commission array is reported with the template-not-set reason.
            ua = "Причина - не заданий шаблон";
            ru = "Причина - не задан шаблон";
            eng = "Cause is not set template";
            
            return false;
        }
        /// <summary>
        /// Получение Wish
        /// </summary>
        public bool LoadWishes()
        {
            Wish[] wishes = null;
            ApplicationConfig.Instance.DictHash.WishesHash = null;
            PaymentStatus info = default(PaymentStatus);
            string hash = null;
            for (byte i = 0; i < 3; i++)
            {
                wishes = _paymentProtocolJson.LoadWishes(ref info, ref hash);
                if (wishes != null)
                {
                    TotalStorage.Instance.WishesData.UpdateAllWishes(wishes);
                    ApplicationConfig.Instance.DictHash.WishesHash = hash;
                    TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.DictHash);
                    if (wishes.Count() > 6) return true;
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Получение списка партнеров(pos терминал) 
        /// </summary>
        public bool LoadPosMerchant(out PosMerchant[] posMerchants)
        {
            int secondsMinTimeOut = 0;
            for (byte i = 0; i < 3; i++)
            {
                try
                {
                    posMerchants = _paymentProtocolJson.LoadPosMerchant(ref secondsMinTimeOut);
                }
                catch (ObjectNotFoundException exception)
                {
                    if (!exception.Message.Contains("Не удалось") && PaymentStatus.Timeout.ToString() != exception.Message)
                    {
                        posMerchants = null;
                        return false;
                    }
                    continue;
                }
                if (posMerchants != null && posMerchants.Length != 0)
                {
                    TotalStorage.Instance.PosMerchantData.UpdateAllMerchant(posMerchants);
                    return true;
                }
            }
            posMerchants = null;
            return false;
        }

        /// <summary>
        /// Получение списка получателей
        /// </summary>
        /// <returns>Получатели</returns>
        public RecipientList LoadRecipientList(out Task task)
        {
            task = null;
            RecipientList recipient = null;
            int i;
            for (i = 0; i < 3; i++)
            {
                try
                {
                    recipient = _paymentProtocolJson.LoadRecipientList(null);
                }
                catch (ObjectNotFoundException)
                {
                    continue;
                }
                break;
            }
            if (i < 3 && recipient != null)
            {
                string threadName = Thread.CurrentThread.Name;
                task = Task.Run(() =>
                {
                    try
                    {
                        Thread.CurrentThread.SetName(threadName + "/t_55");
                        // DayUpdate is set on the currently configured list, not on the downloaded
                        // one, whenever the server reports no changes or sends any recipients
                        // array. GetRecipientList compares this value with today's day of month.
                        if (recipient.Result == PaymentStatus.NoChanges || recipient.Recipients != null)
                            ApplicationConfig.Instance.Dictionaries.Recipient.DayUpdate = DateTime.Now.Day;

                        // Only a non-empty list replaces the configured one and updates the hash;
                        // the configured list is persisted in either case.
                        if (recipient.Recipients != null && recipient.Recipients.Length != 0)
                        {
                            ApplicationConfig.Instance.Dictionaries.Recipient = recipient;
                            ApplicationConfig.Instance.DictHash.RecipientsHash = recipient.Hash;
                            _settingsDataStorage.Store(ApplicationConfig.Instance.DictHash);
                        }
                        _settingsDataStorage.Store(ApplicationConfig.Instance.Dictionaries.Recipient);
                    }
                    catch (Exception e)
                    {
                        Logs.AppError.Warning(e.ToString());
                    }
                });

                // The server's Time field is checked against the local clock. If it parses and
                // differs by more than three minutes, the clock is synchronized; for example,
                // server 12:00 against local 12:05 is 5 minutes. Otherwise the date is marked
                // verified, and a non-empty list is assigned synchronously, so callers see it
                // before the task finishes.
                if (DateTime.TryParse(recipient.Time, out DateTime time) && Math.Abs((time - DateTime.Now).TotalMinutes) > 3)
                    Manager.SynchronizeTime(time);
                else
                {
                    SupportConnection.DateIsVerified = true;
                    if (recipient.Recipients != null && recipient.Recipients.Length != 0)
                        ApplicationConfig.Instance.Dictionaries.Recipient = recipient;
                }
            }
            return recipient;
        }

        /// <summary>
        /// Получение списка получателей
        /// </summary>
        /// <param name="itemsId"></param>
        public RecipientList LoadRecipientList(long[] itemsId)
        {
            RecipientList recipient = null;
            int i;
            for (i = 0; i < 3; i++)
            {
                try
                {
                    recipient = _paymentProtocolJson.LoadRecipientList(itemsId);
                }
                catch (ObjectNotFoundException)
                {
                    continue;
                }
                break;
            }
            if (i < 3 && recipient != null)
            {
                if (recipient.Result == PaymentStatus.NoChanges || recipient.Recipients != null)
                {
                    ApplicationConfig.Instance.Dictionaries.Recipient.DayUpdate = DateTime.Now.Day;
                }
                if (recipient.Recipients != null && recipient.Recipients.Length != 0)
                {
                    // A null configured array counts as empty; 3 stored plus 2 received gives 5
                    // entries.
                    List<RecipientData> recipients = new List<RecipientData>(ApplicationConfig.Instance.Dictionaries.Recipient.Recipients ?? new RecipientData[0]);
                    recipients.AddRange(recipient.Recipients);
                    ApplicationConfig.Instance.Dictionaries.Recipient.Recipients = recipients.ToArray();
                }
                _settingsDataStorage.Store(ApplicationConfig.Instance.Dictionaries.Recipient);
            }
            return recipient;
        }
        /// <summary>
        /// Получение промо-информации для страницы с операторами
        /// </summary>
        public PromoInfo[] LoadPromoInfo()
        {
            Thread.Sleep(30000);
            Logs.Main.Info("Загружаем промоакции");
            PromoInfoResponce responce = null;
            for (byte i = 0; i < 100; i++)
            {
                string s = _paymentProtocolJson.GetPromoInfo();
                if (s.Contains("Result\":10"))
                {
                    responce = BaseResponce.FromString<PromoInfoResponce>(s);
                    break;
                }
                Thread.Sleep(30000);
            }
            if (responce == null) return null;
            Logs.Main.Info("Загрузили промоакции");
            List<PromoInfo> result = new List<PromoInfo>();
            foreach (PromoInfo item in responce.Promo)
            {
                // Items with an AfterPage index and an .xnb image are skipped, as are items with a
                // Page index whose image is neither .xnb nor .zip. These items are neither
                // downloaded nor returned.
                if ((item.AfterPage >= 0 && item.Image.EndsWith(".xnb")) || (item.Page >= 0 && !item.Image.EndsWith(".xnb") && !item.Image.EndsWith(".zip")))
                {
                    continue;
                }
                string download = item.Image;
                // The Advertisement folder is rescanned for every promo item. Files of 1024 bytes
                // or less are deleted and do not count as present, so a truncated earlier download
                // is fetched again.
                string[] slides = Helper.CutPathToFile(Directory.GetFiles(ApplicationConfig.Instance.WorkDir + "/Content/Advertisement"));
                List<string> sl = new List<string>();
                for (int i = 0;i < slides.Length;i++)
                {
                    if (new FileInfo(ApplicationConfig.Instance.WorkDir + "/Content/Advertisement/" + slides[i]).Length > 1024)
                        sl.Add(slides[i]);
                    else
                        File.Delete(ApplicationConfig.Instance.WorkDir + "/Content/Advertisement/" + slides[i]);
                }
                slides = sl.ToArray();
                // An image already on disk is returned without downloading.
                if (!slides.Contains(download))
                {
                    Logs.Main.Info("Загружаем картинку {0} промоакции", download);
                    if (download.EndsWith(".xnb"))
                    {
                        // A three-part .xnb name is fetched as its zip archive: 'a.b.xnb' splits
                        // into three parts and becomes 'a.zip'. Names with any other number of
                        // parts are downloaded as given.
                        string[] slide = download.Split('.');
                        if (slide.Length == 3)
                            download = slide[0] + ".zip";
                    }
                    Helper helper = new Helper(ApplicationConfig.Instance.IP, ApplicationConfig.Instance.NetworkSettings.UsedServer);
                    helper.LoadProcessOnChanged += Helper_LoadProcessOnChanged;
                    int percentLoad = helper.GetFile(download, ApplicationConfig.Instance.WorkDir + "/Content/Advertisement", true, false);
                    Logs.Main.Info("Процент загрузки {0} картинки {1}", percentLoad, download);
                    // Only a return value of 100 counts as a finished download; any other value
                    // leaves the item out of the result.
                    if (percentLoad == 100)
                    {
                        if (download.EndsWith(".zip"))
                        {
                            Logs.Main.Info("Распаковуем архив {0}", download);
                            // A zip is unpacked into the Advertisement folder and then deleted.
                            // The item is returned only if unpacking succeeded.
                            if (Helper.UnzipFile(ApplicationConfig.Instance.WorkDir + "/Content/Advertisement/", download))
                                result.Add(item);

                            File.Delete(ApplicationConfig.Instance.WorkDir + "/Content/Advertisement/" + download);
                        }
                        else
                            result.Add(item);
                    }
                }
                else
                    result.Add(item);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Forwards download progress to the message queue. text is a format string that receives
        /// fileName as {0} and error as {1}. Messages starting with the failure prefix go out as
        /// Error and all others as Info, each with command id 0.
        /// </summary>
        private void Helper_LoadProcessOnChanged(string text, string fileName, string error)
        {
            if (text.StartsWith("Не удалось"))
            {
                ClientMQ.Instance.Send(EventCreator.TerminalDriver, EventType.Error, "CommandId: " + 0.ToString() + " " + string.Format(text, fileName, error));
            }
            else ClientMQ.Instance.Send(EventCreator.TerminalDriver, EventType.Info, "CommandId: " + 0.ToString() + " " + string.Format(text, fileName, error));
        }

        /// <summary>
        /// Получение списка назначения платежа
        /// </summary>
        /// <returns>Назначения платежа</returns>
        public PaymentPurpose[] LoadPayPurpose(out Task task)
        {
            task = null;
            PaymentPurpose[] pp = null;
            PaymentStatus info = PaymentStatus.Timeout;
            string hash = string.Empty;
            ApplicationConfig.Instance.DictHash.PaymentPurposeHash = null;
            for (byte i = 0; i < 3; i++)
            {
                try
                {
                    pp = _paymentProtocolJson.LoadPaymentPurpose(out info, out hash);
                    if (info == PaymentStatus.NoChanges)
                    {
                        break;
                    }
                    if (pp.Length != 0)
                    {
                        string threadName = Thread.CurrentThread.Name;
                        task = Task.Run(() =>
                        {
                            try
                            {
                                Thread.CurrentThread.SetName(threadName + "/t_56");
                                TotalStorage.Instance.PaymentPurposeData.UpdateAllPurposes(pp);
                                ApplicationConfig.Instance.DictHash.PaymentPurposeHash = hash;
                                TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.DictHash);
                            }
                            catch (Exception e)
                            {
                                Logs.AppError.Warning(e.ToString());
                            }
                        });
                        break;
                    }
                    Thread.Sleep(5000);
                }
                catch (ObjectNotFoundException)
                {
                    Thread.Sleep(5000);
                }
            }
            return pp;
        }

        ///<summary>
        ///Получение информации о точке
        ///</summary>
        public bool LoadPointInformation()
        {
            for (byte i = 0; i <= 3; i++)
            {
                try
                {
                    Point localPoint = _paymentProtocolJson.LoadPointInformation();
                    if (localPoint.Result == PaymentStatus.NoErrorComplite)
                    {
                        _settingsDataStorage.Store(localPoint);
                        return true;
                    }
                }
                catch (Exception exc)
                {
                    Logs.Main.Error("Ошибка загрузки настройки точки {0}", exc.Message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Keys for servers other than System live in a Test/ subfolder, and Keys.Path is
        /// concatenated directly, so it must end with a separator. The download is requested only
        /// when private.key is missing. The third failure is rethrown as a new Exception carrying
        /// only the message, so the original type and stack are lost.
        /// </summary>
        public void LoadKeys()
        {
            for (byte i = 0; i < 3; i++)
            {
                try
                {
                    string tempPath = ApplicationConfig.Instance.NetworkSettings.UsedServer == ServerInterface.System ? string.Empty : "Test/";
                    if (!File.Exists(ApplicationConfig.Instance.Keys.Path + tempPath + "private.key"))
                        _paymentProtocolJson.LoadKeys();

                    break;
                }
                catch (Exception e)
                {
                    if (i == 2) throw new Exception(e.Message);
                }
            }
        }

        /// <summary>
        /// Получение списка горячих клавиш
        /// </summary>
        public IEnumerable<Hotlink> GetHotlinks()
        {
            IEnumerable<Hotlink> hotlinks = _hotlinkDataStorage.Load();

            if (!hotlinks.Any())
            {
                try
                {
                    hotlinks = _paymentProtocolJson.LoadHotlinks();
                    foreach (Hotlink item in hotlinks)
                    {
                        _hotlinkDataStorage.Store(item);
                    }
                }
                catch (ObjectNotFoundException exception)
                {
                    Logs.Main.Error("Ошибка вызова функции <IEnumerable<Hotlink> LoadHotlinks()> из GetHotlink(). " + exception.Message);
                }
            }

            return hotlinks;
        }

        /// <summary>
        /// Получить список получателей
        /// </summary>
        public RecipientList GetRecipientList(out Task task)
        {
            task = null;
            RecipientList recipient = null;
            try
            {
                RecipientList recipientLocalList = null;
                // recipientLocalList stays null unless a non-empty list is configured. In that
                // case the dereference below throws, and the catch block reloads with the hash
                // cleared. DayUpdate holds only a day of month, so the same day number in a later
                // month also matches.
                if (ApplicationConfig.Instance.Dictionaries.Recipient != null && ApplicationConfig.Instance.Dictionaries.Recipient.Recipients != null
                        && ApplicationConfig.Instance.Dictionaries.Recipient.Recipients.Length != 0)
                    recipientLocalList = ApplicationConfig.Instance.Dictionaries.Recipient;

                if (recipientLocalList.DayUpdate != DateTime.Now.Day || recipientLocalList.Template == null)
                {
                    string threadName = Thread.CurrentThread.Name;
                    // This task is not returned through task, so callers cannot wait for it. It
                    // sleeps 300,000 ms (five minutes) and then calls SendItems.
                    Task.Run(() =>
                    {
                        try
                        {
                            Thread.CurrentThread.SetName(threadName + "/t_57");
                            Thread.Sleep(300000);
                            SendItems();
                        }
                        catch (Exception e)
                        {
                            Logs.AppError.Warning(e.Message);
                        }
                    });
                    recipient = LoadRecipientList(out task);
                    // NoChanges keeps the configured list and stamps today's day on it.
                    if (recipient.Result == PaymentStatus.NoChanges)
                    {
                        recipient = recipientLocalList;
                        recipient.DayUpdate = ApplicationConfig.Instance.Dictionaries.Recipient.DayUpdate = DateTime.Now.Day;
                    }
                }
            }
            catch (Exception exp)
            {
                // Any failure above clears the recipients hash and triggers one fresh load; a
                // failure of that load is only logged.
                try
                {
                    Logs.AppError.Warning(exp.ToString());
                    ApplicationConfig.Instance.DictHash.RecipientsHash = null;
                    recipient = LoadRecipientList(out task);
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
            }
            // With no result, a configured list already updated today is returned. Otherwise
            // ObjectNotFoundException with an empty message is thrown.
            if (recipient == null)
            {
                if (ApplicationConfig.Instance.Dictionaries.Recipient != null && ApplicationConfig.Instance.Dictionaries.Recipient.DayUpdate == DateTime.Now.Day)
                {
                    if(ApplicationConfig.Instance.Dictionaries.Recipient != null) recipient = ApplicationConfig.Instance.Dictionaries.Recipient;
                }
                else
                    throw new ObjectNotFoundException("");
            }
            return recipient;
        }

        /// <summary>
        /// Получить шаблоны чеков
        /// </summary>
        public bool GetChequeTemplates(out Task task)
        {
            task = null;
            ChequeTemplates templates = null;
            try
            {
                ChequeTemplates templatesLocal = null;
                if (ApplicationConfig.Instance.ChequeTemplate != null) templatesLocal = ApplicationConfig.Instance.ChequeTemplate;
                if (templatesLocal == null
                    || templatesLocal.DayUpdate != DateTime.Now.Day)
                {
                    templates = _paymentProtocolJson.LoadChequeTemplates();
                    if(templates != null)
                    {
                        ApplicationConfig.Instance.ChequeTemplate = templates;
                        if(templates != null && templates.QrCode != null)
                            AES.Key = templates.QrCode.Key;
                        string threadName = Thread.CurrentThread.Name;
                        task = Task.Run(() =>
                        {
                            try
                            {
                                Thread.CurrentThread.SetName(threadName + "/t_58");
                                TotalStorage.Instance.SettingsData.Store(templates);
                            }
                            catch (Exception e)
                            {
                                Logs.AppError.Warning(e.ToString());
                            }
                        });
                        return true;
                    }
                }
                else
                {
                    templates = templatesLocal;
                    return true;
                }
            }
            catch (Exception exp)
            {
                Logs.AppError.Warning(exp.ToString());
            }
            return false;
        }

        /// <summary>
        /// Получить список назначения платежей
        /// </summary>
        public PaymentPurpose[] GetPaymentPurposes(out Task task)
        {
            task = null;
            PaymentPurpose[] pp = TotalStorage.Instance.PaymentPurposeData.Load().ToArray();
            if (pp.Length == 0)
                pp = LoadPayPurpose(out task);
            return pp;
        }

        /// <summary>
        /// Downloads only when the store is empty, so an existing store gives true without
        /// contacting the server. ObjectNotFoundException waits 5 s and retries, up to three
        /// attempts; other exceptions propagate. Returns false when no attempt produced an array.
        /// </summary>
        public bool VerifyTechnicsActions()
        {
            if (TotalStorage.Instance.TechnicsActionData.Count() == 0)
            {
                TechnicsAction[] actions = null;
                for (byte i = 0; i < 3; i++)
                {
                    try
                    {
                        actions = _paymentProtocolJson.LoadTechnicsAction();
                    }
                    catch (ObjectNotFoundException exception)
                    {
                        Thread.Sleep(5000);
                        Logs.Main.Warning(exception.Message);
                        continue;
                    }
                    break;
                }
                if (actions == null)
                    return false;
                TotalStorage.Instance.TechnicsActionData.UpdateAllTechnicalActions(actions);
            }
            return true;
        }

        /// <summary>
        /// Same pattern as VerifyTechnicsActions, except that any exception, not only
        /// ObjectNotFoundException, leads to the 5 s retry.
        /// </summary>
        public bool VerifyScreenSaverSlidersInfo()
        {
            if (TotalStorage.Instance.ShowAdvertisingData.CountAllSlides() == 0)
            {
                IEnumerable<ScreenSaverSlide> sliders = null;
                for (byte i = 0; i < 3; i++)
                {
                    try
                    {
                        sliders = _paymentProtocolJson.LoadSsInfo();
                    }
                    catch (Exception exception)
                    {
                        Thread.Sleep(5000);
                        Logs.Main.Warning(exception.Message);
                        continue;
                    }
                    break;
                }
                if (sliders == null) return false;
                TotalStorage.Instance.ShowAdvertisingData.UpdateAllSlides(sliders.ToArray());
            }
            return true;
        }

        /// <summary>
        /// Runs the command synchronously. Success needs the Performed state and an empty runtime
        /// message.
        /// </summary>
        public bool LoadLanguages()
        {
            LoadLanguagesCommand loadLanguageCommand = new LoadLanguagesCommand();
            loadLanguageCommand.Execute();
            return loadLanguageCommand.State == CommandState.Performed && string.IsNullOrEmpty(loadLanguageCommand.RuntimeMessage);
        }

        /// <summary>
        /// Blocks the caller for 30 s before the slide check starts.
        /// </summary>
        public void CheckSlidesInFileSystem()
        {
            Thread.Sleep(30000);
            DownloadSlides.Run();
        }

        /// <summary>
        /// Clears the four dictionary stores and persists a null providers hash along with them.
        /// </summary>
        public void DeleteDictionary()
        {
            _itemsDataStorage.RemoveAll();
            _operatorsDataStorage.RemoveAll();
            _servicesDataStorage.RemoveAll();
            _sectionsDataStorage.RemoveAll();
            ApplicationConfig.Instance.DictHash.ProvidersHash = null;
            TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.DictHash);
        }

        /// <summary>
        /// Removes the stored Point record and the key files directly inside the keys folder and
        /// its Test/ subfolder; nested folders are not entered. Directory.GetFiles throws if the
        /// keys folder itself is missing.
        /// </summary>
        public void DeletePointInfo()
        {
            _settingsDataStorage.Remove("Point");
            foreach(string item in Directory.GetFiles(ApplicationConfig.Instance.Keys.Path))
            {
                File.Delete(item);
            }
            if (Directory.Exists(ApplicationConfig.Instance.Keys.Path + "Test/"))
            {
                foreach (string item in Directory.GetFiles(ApplicationConfig.Instance.Keys.Path + "Test/"))
                    File.Delete(item);
            }
        }

        /// <summary>
        /// Clears every commission and all four commission hashes, and persists the cleared hashes.
        /// </summary>
        public void DeleteCommissions()
        {
            _commissionDataStorage.RemoveAll();
            ApplicationConfig.Instance.DictHash.AuthorizedFeeHash = null;
            ApplicationConfig.Instance.DictHash.EmoneyFeeHash = null;
            ApplicationConfig.Instance.DictHash.ResidueFeeHash = null;
            ApplicationConfig.Instance.DictHash.StandardFeeHash = null;
            TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.DictHash);
        }

        public void DeleteHotlinks()
        {
            _hotlinkDataStorage.RemoveAll();
        }

        public void DeleteTemplates()
        {
            _templateDataStorage.RemoveAll();
        }

        public void DeleteSettings()
        {
            _settingsDataStorage.RemoveAll();
        }

        /// <summary>
        /// Points with Id below 4000, and the one other id excluded here, get no timer at all.
        /// </summary>
        public void StartTimer()
        {
            if (ApplicationConfig.Instance.Point.Id < 4000 || ApplicationConfig.Instance.Point.Id == 8556) return;
            // Default interval: one day in milliseconds.
            int temTime = 86400000;
            if (!ApplicationConfig.Instance.Point.No24Hours)
            {
                // Each point gets its own time of day, 10 s per step of k. Ids up to 10000 use k =
                // Id − 3999: 4005 gives 6, so x = 60,000 ms, 00:01:00. Larger ids use k = Id −
                // 6000: 10005 gives 4005, so x = 40,050,000 ms, about 11:07:30.
                uint k;
                if (ApplicationConfig.Instance.Point.Id > 10000) k = ApplicationConfig.Instance.Point.Id - 10000 + 4000;
                else k = ApplicationConfig.Instance.Point.Id - 3999;
                int x = 10000 * (int)k;
                // Once today's slot has passed, the wait runs to the same slot tomorrow. At 12:00
                // (43,200,000 ms) with x = 60,000: 86,400,000 − 43,200,000 + 60,000 = 43,260,000
                // ms.
                if ((int)DateTime.Now.TimeOfDay.TotalMilliseconds > x)
                {
                    temTime = 86400000 - (int)DateTime.Now.TimeOfDay.TotalMilliseconds + x;
                }
                else
                {
                    // A slot still ahead is used today only when it is more than 90 minutes
                    // (5,400,000 ms) away; a closer slot is moved to tomorrow.
                    if (x > (int)DateTime.Now.TimeOfDay.TotalMilliseconds + 5400000)
                        temTime = x - (int)DateTime.Now.TimeOfDay.TotalMilliseconds;
                    else
                        temTime = x - (int)DateTime.Now.TimeOfDay.TotalMilliseconds + 86400000;
                }
                // Two extra minutes (120,000 ms) are added to the computed wait.
                _timer = new Timer(temTime + 120000);
                Logs.Main.Info("До перезапуска программы осталось " + TimeSpan.FromMilliseconds(temTime + 120000).ToString("g"));
            }
            else
            {
                // Shutdown mode. The one-day default stays when the scheduled time equals now.
                // nextDay is 23:59:59, so a time already past today is reached one second short of
                // a full day later.
                TimeSpan timeCustomCustomSchedule = default(TimeSpan);
                TimeSpan nextDay = new TimeSpan(23, 59, 59);
                double temTimeNew = 8.64e+7;
                if (ApplicationConfig.Instance.Point.ShutSchedule.Custom)
                {
                    // A custom schedule supplies a time per weekday. If today has none, no timer
                    // is created here and the fallback below applies.
                    if (ApplicationConfig.Instance.Point.ShutSchedule.GetTime(DateTime.Now.DayOfWeek, out timeCustomCustomSchedule))
                    {
                        if (timeCustomCustomSchedule < DateTime.Now.TimeOfDay)
                        {
                            temTimeNew = (nextDay - DateTime.Now.TimeOfDay + timeCustomCustomSchedule).TotalMilliseconds;
                        }
                        else if (timeCustomCustomSchedule > DateTime.Now.TimeOfDay)
                        {
                            temTimeNew = (timeCustomCustomSchedule - DateTime.Now.TimeOfDay).TotalMilliseconds;
                        }
                        _timer = new Timer(temTimeNew);
                    }
                }
                else if (TimeSpan.TryParse(ApplicationConfig.Instance.Point.ShutSchedule.Everyday, new CultureInfo("ru-RU"), out timeCustomCustomSchedule))
                {
                    if (timeCustomCustomSchedule < DateTime.Now.TimeOfDay)
                    {
                        temTimeNew = (nextDay - DateTime.Now.TimeOfDay + timeCustomCustomSchedule).TotalMilliseconds;
                    }
                    else if (timeCustomCustomSchedule > DateTime.Now.AddMinutes(1).TimeOfDay)
                    {
                        temTimeNew = (timeCustomCustomSchedule - DateTime.Now.TimeOfDay).TotalMilliseconds;
                    }
                    _timer = new Timer(temTimeNew);
                }
            }
            // No timer at this point means no valid shutdown time. The flag makes Timer_Elapsed
            // restart instead of shutting down. The interval uses the Id − 3999 slot, without the
            // 90-minute rule or the two extra minutes. This timer keeps Timer's default AutoReset
            // of true and so fires repeatedly, while the scheduled timers fire once.
            if (_timer == null)
            {
                _shutdownTimeNotValid = true;
                uint v = ApplicationConfig.Instance.Point.Id - 3999;
                if ((int)DateTime.Now.TimeOfDay.TotalMilliseconds > 10000 * v)
                {
                    temTime = 86400000 - (int)DateTime.Now.TimeOfDay.TotalMilliseconds + 10000 * (int)v;
                }
                else
                {
                    // Example: Id 4005 at 00:00:30 gives v = 6, so the wait is 60,000 − 30,000 =
                    // 30,000 ms.
                    temTime = (int)(10000u * v) - (int)DateTime.Now.TimeOfDay.TotalMilliseconds;
                }
                _timer = new Timer(temTime);
            }
            else _timer.AutoReset = false;
            _timer.Elapsed += Timer_Elapsed;
            Logs.Main.Info("Запустили таймер на перезапуск ПО. Интервал " + ((int)_timer.Interval).ToString());    
            _timer.Start();
        }

        /// <summary>
        /// Runs on a timer thread. Points with tariff items first refresh the parking tariff, up to
        /// three tries 5 s apart. In restart mode it refreshes recipients when connected, waits for
        /// a quiet period without payments, then queues a reboot or a program restart; otherwise it
        /// queues a shutdown. Any exception is logged as a warning.
        /// </summary>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (ApplicationConfig.Instance.Dictionaries.Dictionary.Items.FirstOrDefault(x => x.Types.Contains((short)HotlinkType.Tariff)) != null)
                {
                    for (byte i = 0; i < 3; i++)
                    {
                        if (LoadParkingTariff())
                        {
                            break;
                        }
                        Thread.Sleep(5000);
                    }
                }
                if (!ApplicationConfig.Instance.Point.No24Hours || _shutdownTimeNotValid)
                {
                    if (SupportConnection.State == ConnectionStates.On)
                    {
                        LoadRecipientList(out Task task);
                        // The store task gets at most 15 s; task is null when no list was
                        // received.
                        task?.Wait(15 * 1000);
                    }
                    try
                    {
                        // Waits until the last payment completed at least 10 minutes ago, checking
                        // every 30 s up to 360 times, three hours in all. ObjectNotFoundException
                        // from the payment store ends the wait.
                        for (ushort i = 0; i < 360; i++)
                        {
                            Payment payment = TotalStorage.Instance.PaymentsData.GetLast();
                            if ((DateTime.Now - payment.Complited).TotalMinutes >= 10)
                            {
                                break;
                            }
                            Thread.Sleep(30000);
                        }
                    }
                    catch (ObjectNotFoundException)
                    {
                    }

                    if (ApplicationConfig.Instance.OtherSettings.RebootInsteadRestart)
                    {
                        Logs.Main.Info("Создаем комманду перезагрузки компьютера");
                        ClientMQ.AddCommandReboot("ежедневной перезагрузки");
                    }
                    else
                    {
                        Logs.Main.Info("Создаем комманду перезагрузки ПО");
                        ClientMQ.AddCommandRestart("ежедневной перезагрузки");
                    }
                }
                else
                {
                    Logs.Main.Info("Создаем комманду Выключаем терминал");
                    ClientMQ.AddCommandShutdown("");
                }
            }
            catch (Exception exp)
            {
                Logs.AppError.Warning("Timer exception {0}", exp.ToString());
            }
        }

        /// <summary>
        /// Three attempts with no delay, exceptions swallowed. On success the current Point
        /// settings are persisted.
        /// </summary>
        public bool LoadParkingTariff()
        {
            for (byte i = 0; i < 3; i++)
            {
                try
                {
                    if (_paymentProtocolJson.LoadParkingTariff())
                    {
                        _settingsDataStorage.Store(ApplicationConfig.Instance.Point);
                        return true;
                    }
                }
                    catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Names containing '(' are fetched as .xnb big-hotlink images and all others as .zip
        /// logos; the suffix is appended inside the caller's own array. i counts attempted files
        /// and j indexes them, and a ThreadAbortException ends the loop early. The callback gets
        /// the name up to its first dot: 'logo(2)' becomes 'logo(2).xnb', which reports 'logo(2)'.
        /// </summary>
        public string[] DownloadsFiles(string[] files, Action<string, string> callbackLoaded)
        {
            List<string> loadeds = new List<string>();
            short i = 0, j = 0;
            for (;j < files.Length;j++)
            {
                try
                {
                    string type;

                    if (files[j].Contains("("))
                    {
                        files[j] += ".xnb";
                        type = "BigHotlink";
                    }
                    else
                    {
                        files[j] += ".zip";
                        type = "Logo";
                    }
                    
                    i++;
                    if (DownloadFile(files[j]))
                    {
                        string shortName = files[j].Split('.')[0];
                        loadeds.Add(shortName);
                        callbackLoaded.Invoke(shortName, type);
                    }
                }
                catch (ThreadAbortException) { break; }
            }
            // A summary event with the loaded count out of the attempted count is sent when
            // anything was attempted; the client restart check is then scheduled.
            if (loadeds.Count != 0 || i != 0)
                ClientMQ.Instance.Send(EventCreator.TerminalDriver, EventType.FilesDownloaded, "Завантажено " + loadeds.Count.ToString() + " з " + i.ToString());
            
            RestartResquer();
            
            return loadeds.ToArray();
        }

        /// <summary>
        /// Acts only when TerminalClient.exe exists in WorkDir. After 240,000 ms (four minutes), a
        /// shell process listing is filtered for TerminalClient. For each output line naming
        /// TerminalClient.exe, a pid is read from a ProcessId file resolved against the current
        /// directory; that process is killed and the client started again two seconds later. A pid
        /// that does not parse leaves the process running.
        /// </summary>
        private void RestartResquer()
        {
            if(File.Exists(ApplicationConfig.Instance.WorkDir + "/TerminalClient.exe"))
            {
                string threadName = Thread.CurrentThread.Name;
                Task.Run(() =>
                {
                    try
                    {
                        Thread.CurrentThread.SetName(threadName + "/t_59");
                        Thread.Sleep(240000);
                        Helper.SystemCommand("/bin/bash", "-c \"ps -ax | grep TerminalClient | grep -v grep\"", null, true, false, (object sender, DataReceivedEventArgs e) =>
                        {
                            if (!string.IsNullOrEmpty(e.Data))
                            {
                                if (e.Data.Contains("TerminalClient.exe"))
                                {
                                    using (StreamReader sr = new StreamReader("ProcessId"))
                                    {
                                        string pId = sr.ReadToEnd();
                                        if (long.TryParse(pId, out long processId))
                                        {
                                            Helper.SyscallSystem("kill -9 " + processId.ToString());
                                            Thread.Sleep(2000);
                                            Helper.SyscallSystem("mono TerminalClient.exe");
                                        }
                                    }
                                }
                            }
                        }, out string output,true);
                    }
                    catch(Exception exc)
                    {
                        Logs.AppError.Warning(exc.ToString());
                    }
                });
            }
        }

        /// <summary>
        /// The 'group/' prefix (6 characters) is stripped before download. Status -1 returns false
        /// with no retry, and 100 means complete. Any other status queues a deferred retry through
        /// AddTask and returns false.
        /// </summary>
        private bool DownloadFile(string nameFile)
        {
            if (nameFile.StartsWith("group/")) nameFile = nameFile.Substring(6);
            if (_helper == null) _helper = new Helper(ApplicationConfig.Instance.IP, ApplicationConfig.Instance.NetworkSettings.UsedServer);
            int status = _helper.GetFile(nameFile, ApplicationConfig.Instance.WorkDir + "/Archive", true, false);
            switch (status)
            {
                case -1:
                    return false;
                case 100:
                    {
                        // Names containing '(' are moved as they are from Archive to HotlinksLogo.
                        // Other files are read into memory, removed from Archive and unpacked into
                        // Content.
                        if (nameFile.Contains("("))
                        {
                            File.Move(ApplicationConfig.Instance.WorkDir + "/Archive/" + nameFile, ApplicationConfig.Instance.WorkDir + "/Content/HotlinksLogo/" + nameFile);
                            return true;
                        }
                        byte[] buff = File.ReadAllBytes(ApplicationConfig.Instance.WorkDir + "/Archive/" + nameFile);
                        File.Delete(ApplicationConfig.Instance.WorkDir + "/Archive/" + nameFile);
                        return UnzipImage(buff, nameFile);
                    }
            }
            AddTask(nameFile);
            return false;
        }

        /// <summary>
        /// Deferred-retry counterpart of DownloadFile, invoked by name through AddTask, with a
        /// fresh Helper on each call. Unlike DownloadFile, status -1 returns true, and any status
        /// other than -1 or 100 returns false without queuing again. A corrupt archive is logged
        /// and gives false.
        /// </summary>
        public bool DownloadFileDeposited(string nameFile)
        {
            Helper helper = new Helper(ApplicationConfig.Instance.IP, ApplicationConfig.Instance.NetworkSettings.UsedServer);
            int status = helper.GetFile(nameFile, ApplicationConfig.Instance.WorkDir + "/Archive", true, false);
            switch (status)
            {
                case -1:
                    return true;
                case 100:
                    {
                        if (nameFile.Contains("("))
                        {
                            File.Move(ApplicationConfig.Instance.WorkDir + "/Archive/" + nameFile, ApplicationConfig.Instance.WorkDir + "/Content/HotlinksLogo/" + nameFile);
                            return true;
                        }
                        byte[] buff = File.ReadAllBytes(ApplicationConfig.Instance.WorkDir + "/Archive/" + nameFile);
                        File.Delete(ApplicationConfig.Instance.WorkDir + "/Archive/" + nameFile);
                        if (!UnzipImage(buff, nameFile))
                        {
                            Logs.Main.Info("Архив {0} битый", nameFile);
                            return false;
                        }
                        return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Queues a call to DownloadFileDeposited on this instance, with the file name as its only
        /// argument and as the task's label; an enqueue failure is only logged.
        /// </summary>
        private void AddTask(string nameFile)
        {
            try
            {
                ExecuteDepositionTask.Instance.Enqueue(DepositionTask.CreateObject<Loader>(this, nameof(DownloadFileDeposited), new object[] { nameFile }, TaskType.DownloadFileDeposited, nameFile));
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.Message + " in Terminal.Engine.Loader");
            }
        }

        /// <summary>
        /// Keeps only the part after the first '/', so 'dir/logo.zip' gives 'logo.zip'; that name
        /// is used for the log message and the cleanup path. Unpacking works on the in-memory
        /// bytes, and the finally block deletes a zip in Content whether unpacking succeeded,
        /// failed or threw.
        /// </summary>
        private bool UnzipImage(byte[] buff, string file)
        {
            if (file.Contains('/')) file = file.Split('/')[1];
            try
            {
                if (Helper.UnzipFile(ApplicationConfig.Instance.WorkDir + "/Content", buff))
                    return true;
                return false;
            }
            catch (Exception exp)
            {
                Logs.AppError.Warning("Не удалось разархивировать логотип {0}. Ошибка {1}", file, exp.ToString());
                return false;
            }
            finally
            {
                File.Delete(ApplicationConfig.Instance.WorkDir + "/Content/" + file + ".zip");
            }
        }

        /// <summary>
        /// Reports the ids of all stored items. Nothing is sent when there is no deposition
        /// executor or no stored items. A failed send is queued for a later retry with the same
        /// ids.
        /// </summary>
        private void SendItems()
        {
            if (ExecuteDepositionTask.Instance == null) return;
            long[] itemsId = _itemsDataStorage.LoadKeys().ToArray();
            if (itemsId.Length == 0) return;
            if (!_paymentProtocolJson.SendItems(itemsId))
            {
                ExecuteDepositionTask.Instance.Enqueue(DepositionTask.CreateObject<BillingProtocol>(_paymentProtocolJson, "SendItems", new object[] { itemsId }, TaskType.SendItems, string.Empty));
            }
        }
        
        /// <summary>
        /// Loader does not override ToString, so object.ToString returns the type's full name and
        /// every instance yields the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }
}
