/*
 * Refreshes the terminal's reference data from the billing server. The Params entry "types" picks
 * which groups to fetch, each by one digit, and Execute runs Load, which calls one loader per
 * selected digit. Each loader calls BillingProtocol with up to three tries on the calling thread.
 * It then hands the storage write and the hash update to a Task kept in _taskList, so the writes
 * run in parallel. Failures go into two shared builders, a readable label list and a string of
 * group digits, which Load reads only after waiting on all tasks. Execute turns the outcome into
 * State, RuntimeMessage and NeedRestart, then stores the updated hashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.ManagerApplication;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Providers.Network
{
    /// <summary>
    /// Implements ICommand. The private fields below are recreated at the start of each Execute, so
    /// they hold state for one run only.
    /// </summary>
    [Serializable]
    public class LoadOperatorsCommand : ICommand
    {
        /// <summary>
        /// Background storage tasks started by the loaders. Load waits on all of them before
        /// reading _builderStatus, because the task started by LoadProvidersAndFee appends failures
        /// to both builders while it runs.
        /// </summary>
        private List<Task> _taskList;

        /// <summary>
        /// Readable report: a header, then one label per failed group or sub-part. Load appends '@'
        /// and a JSON status to it only when something failed.
        /// </summary>
        private StringBuilder _builderMessage;
        /// <summary>
        /// Digits of the failed groups, one per failure, so repeats are possible: three failed
        /// commission kinds give "111". Empty means everything loaded.
        /// </summary>
        private StringBuilder _builderStatus;

        /// <summary>
        /// Billing client created fresh in each Execute; every loader fetches through it.
        /// </summary>
        private BillingProtocol _billingProtocol;

        public uint CommandId { get; set; }

        public CommandState State { get; set; }

        public string RuntimeMessage { get; set; }

        public Dictionary<string, string> Params { get; set; }

        public int Tryes { get; set; }

        public bool NeedRestart { get; set; }

        public bool NeedReboot { get; set; }

        public bool NeedLockScreen
        {
            get
            {
                // Always true, whatever the command parameters.
                return true;
            }
        }

        public byte CommandType
        {
            get
            {
                return 5;
            }
        }

        public TimeSpan Timeout
        {
            get
            {
                // Ten minutes, the same span as the 600000 ms wait on _taskList in Load.
                return TimeSpan.FromMinutes(10);
            }
        }

        /// <summary>
        /// Runs one full refresh. The finally block stores DictHash even when Load throws, so
        /// hashes written by tasks that already finished are persisted. The exception still
        /// propagates, and RuntimeMessage is then left unchanged.
        /// </summary>
        public void Execute()
        {
            _billingProtocol = new BillingProtocol();

            _builderMessage = new StringBuilder();
            _builderStatus = new StringBuilder();
            // 11 is only the initial capacity; the list grows if more tasks are added.
            _taskList = new List<Task>(11);

            string runtimeMessage;
            // The default selects every group: digits 1 to 6 each map to a loader in Load, and 7
            // to 9 match none.
            var types = "123456789";
            if (Params != null && Params.Count > 0 && Params.ContainsKey("types"))
                types = Params["types"];
            try
            {
                // Load sets State itself, but the assignments here overwrite it. Failed is set
                // only when Load returns false, that is, when every selected loader returned false
                // and something was reported.
                if (Load(out runtimeMessage, types))
                {
                    NeedRestart = true;
                    // A message without '@' means no failures, because Load adds '@' only before
                    // the JSON status. Example: types "16" with hotlinks failing yields a message
                    // ending in "@{"types":"6"}". Split gives two parts, so State is
                    // SuccessfullWithErrors even though Load returned true.
                    State = runtimeMessage.Split('@').Length == 1 ? CommandState.Successfull : CommandState.SuccessfullWithErrors;
                }
                else
                    State = CommandState.Failed;
            }
            finally
            {
                Thread.Sleep(5000);
                // Persists DictHash. The background tasks set its hash fields only after their
                // writes succeed.
                TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.DictHash);
            }
            RuntimeMessage = runtimeMessage;
            Thread.Sleep(5000);
        }

        /// <summary>
        /// Runs the selected loaders in a fixed order (1, 6, 2, 3, 4, 5), each appending its own
        /// failures, and returns true when at least one loader returned true. Digits are matched
        /// with Contains, so their order and repeats in types make no difference: "51" and "115"
        /// both run loaders 1 and 5.
        /// </summary>
        public bool Load(out string runtimeMessage, string types)
        {
            // Header that every failure label is appended after.
            _builderMessage.Append("Не завантажили:");
            bool result = false;

            // LoadProvidersAndFee returns true on every path, so selecting 1 makes result true
            // whatever fails inside it. Its failures show only in the builders.
            if (types.Contains("1"))
            {
                if (LoadProvidersAndFee())
                    result = true;
            }

            if (types.Contains("6"))
            {
                // These nested checks only ever raise result from false to true; a loader that
                // returns false never clears it.
                if (LoadHotlinks())
                    if (!result)
                        result = true;
            }

            if (types.Contains("2"))
            {
                if (LoadPaymentsSystem())
                    if (!result)
                        result = true;
            }

            if (types.Contains("3"))
            {
                if (LoadPaymentPurpose())
                    if (!result)
                        result = true;
            }

            if (types.Contains("4"))
            {
                if (LoadSearchingTag())
                    if (!result)
                        result = true;
            }

            if (types.Contains("5"))
            {
                if (LoadWishes())
                    if (!result)
                        result = true;
            }

            // 600000 ms is ten minutes. On a timeout, Manager.Reboot is called and the method
            // carries on, reading whatever the tasks have appended so far.
            if (!Task.WaitAll(_taskList.ToArray(), 600000))
            {
                Logs.AppError.Warning("Ожидание завершения выполнения задач прервалось по таймауту. StartUp");
                Logs.Main.Info("Перезагружаем терминал из-за слишком долгих ожиданий записи в БД всех справочников одной командой");
                Manager.Reboot();
            }
            // Read only after the wait, because the providers task appends to both builders from
            // its worker thread.
            string data = _builderStatus.ToString();
            if (string.IsNullOrEmpty(data))
            {
                // This path returns true even when no loader ran.
                runtimeMessage = "Завантажили все";
                State = CommandState.Successfull;
                return true;
            }
            // Example: if only hotlinks and wishes were selected and both failed, data is "65", so
            // the message ends "@{"types":"65"}". Digits follow the order in which failures were
            // appended, not numeric order.
            string runtimeStatus = "{\"types\":\"" + data + "\"}";
            _builderMessage.Append("@");
            _builderMessage.Append(runtimeStatus);
            runtimeMessage = _builderMessage.ToString();
            State = CommandState.Failed;
            // Returns result rather than false, so a partial failure still counts as loaded when
            // any loader succeeded. Execute then maps it to SuccessfullWithErrors.
            return result;
        }

        /// <summary>
        /// Fetches the provider dictionary and four commission tables, then applies the commission
        /// settings. It waits for the commission writes, then starts one more task that checks,
        /// patches and stores the dictionary and the recipient list. Returns true on every path;
        /// its failures are reported under code 1.
        /// </summary>
        private bool LoadProvidersAndFee()
        {
            Entities.Dictionary dictionary = null;
            var bugs = new List<LocalizationBug>(500);
            // Captured on the calling thread, because inside Task.Run the current thread is a pool
            // thread. Each task passes this name plus its own suffix to SetName.
            string threadName = Thread.CurrentThread.Name;
            byte i = 0;
            // Up to three tries. The loop stops early on MessageFormatError, or on a successful
            // dictionary whose five collections all have entries. An incomplete result keeps the
            // loop going, and the last one fetched is kept for the later check.
            for (; i < 3; i++)
            {
                try
                {
                    dictionary = _billingProtocol.LoadDictionary();
                    if (dictionary.Result == PaymentStatus.MessageFormatError ||
                        (dictionary.Result == PaymentStatus.Successfull && dictionary.Sections.Any() && dictionary.Operators.Any() && dictionary.Services.Any() && dictionary.Items.Any() && dictionary.ChangeItems.Any()))
                        break;
                }
                catch (ObjectNotFoundException ex)
                {
                    // An ObjectNotFoundException costs one try. dictionary then keeps the value
                    // from the previous try, or null if none returned.
                    Logs.Main.Error("Ошибка вызова функции <Dictionary LoadDictionary()> из LoadDictionary(). " + ex.Message);
                }
            }

            Commission[] listCommissions = null;
            // Commission writes are kept apart from _taskList so they can be awaited below, before
            // the count task reads the stored commissions.
            var taskListCommission = new List<Task>(4);
            for (i = 0; i < 3; i++)
            {
                try
                {
                    string hash;
                    PaymentStatus status;
                    // The four blocks below differ only in commission kind, thread suffix and hash
                    // field. In each, MessageFormatError or a null list ends the loop without a
                    // report. A non-empty list starts a write and ends the loop. An empty list or
                    // ObjectNotFoundException uses up a try.
                    listCommissions = _billingProtocol.LoadCommission(CommissionType.Standart, out status, out hash)?.ToArray();
                    if (status == PaymentStatus.MessageFormatError || listCommissions == null)
                        break;
                    if (listCommissions.Length != 0)
                    {
                        // Copied into a loop-local so the lambda captures this array.
                        // listCommissions is reassigned by the following blocks, possibly before
                        // this task runs.
                        var commissions = listCommissions;
                        taskListCommission.Add(Task.Run(() =>
                        {
                            try
                            {
                                Thread.CurrentThread.SetName(threadName + "/t_23");
                                TotalStorage.Instance.CommissionData.UpdateAllCommissions(commissions, CommissionType.Standart);
                                // The hash changes only after the write returns; on an exception
                                // the stored hash stays as it was.
                                ApplicationConfig.Instance.DictHash.StandardFeeHash = hash;
                            }
                            catch (Exception ex)
                            {
                                Logs.AppError.Warning(ex.ToString());
                            }
                        }));
                        break;
                    }
                }
                catch (ObjectNotFoundException)
                {
                }
            }
            // i reaches 3 only when all three tries gave an empty list or threw. An early break
            // leaves it below 3 and nothing is reported.
            if (i == 3)
            {
                _builderMessage.Append(" комісію-стандарт;");
                _builderStatus.Append("1");
            }

            // Same scheme for the personal commission table, written by its own task.
            for (i = 0; i < 3; i++)
            {
                try
                {
                    string hash;
                    PaymentStatus status;
                    listCommissions = _billingProtocol.LoadCommission(CommissionType.Personal, out status, out hash)?.ToArray();
                    if (status == PaymentStatus.MessageFormatError || listCommissions == null)
                        break;
                    if (listCommissions.Length != 0)
                    {
                        var commissions = listCommissions;
                        taskListCommission.Add(Task.Run(() =>
                        {
                            try
                            {
                                Thread.CurrentThread.SetName(threadName + "/t_24");
                                TotalStorage.Instance.CommissionData.UpdateAllCommissions(commissions, CommissionType.Personal);
                                ApplicationConfig.Instance.DictHash.AuthorizedFeeHash = hash;
                            }
                            catch (Exception ex)
                            {
                                Logs.AppError.Warning(ex.ToString());
                            }
                        }));
                        break;
                    }
                }
                catch (ObjectNotFoundException)
                {
                }
            }
            if (i == 3)
            {
                _builderMessage.Append(" комісію-кабінет;");
                _builderStatus.Append("1");
            }

            // Same scheme for the Emoney commission table.
            for (i = 0; i < 3; i++)
            {
                try
                {
                    string hash;
                    PaymentStatus status;
                    listCommissions = _billingProtocol.LoadCommission(CommissionType.Emoney, out status, out hash)?.ToArray();
                    if (status == PaymentStatus.MessageFormatError || listCommissions == null)
                        break;
                    if (listCommissions.Length != 0)
                    {
                        var commissions = listCommissions;
                        taskListCommission.Add(Task.Run(() =>
                        {
                            try
                            {
                                Thread.CurrentThread.SetName(threadName + "/t_25");
                                TotalStorage.Instance.CommissionData.UpdateAllCommissions(commissions, CommissionType.Emoney);
                                ApplicationConfig.Instance.DictHash.EmoneyFeeHash = hash;
                            }
                            catch (Exception ex)
                            {
                                Logs.AppError.Warning(ex.ToString());
                            }
                        }));
                        break;
                    }
                }
                catch (ObjectNotFoundException)
                {
                }
            }
            if (i == 3)
            {
                _builderMessage.Append(" комісію-безнал;");
                _builderStatus.Append("1");
            }

            // Same scheme for the CashReceipt commission table.
            for (i = 0; i < 3; i++)
            {
                try
                {
                    string hash;
                    PaymentStatus status;
                    listCommissions = _billingProtocol.LoadCommission(CommissionType.CashReceipt, out status, out hash)?.ToArray();
                    if (status == PaymentStatus.MessageFormatError || listCommissions == null)
                        break;
                    if (listCommissions.Length != 0)
                    {
                        var commissions = listCommissions;
                        taskListCommission.Add(Task.Run(() =>
                        {
                            try
                            {
                                Thread.CurrentThread.SetName(threadName + "/t_26");
                                TotalStorage.Instance.CommissionData.UpdateAllCommissions(commissions, CommissionType.CashReceipt);
                                ApplicationConfig.Instance.DictHash.ResidueFeeHash = hash;
                            }
                            catch (Exception ex)
                            {
                                Logs.AppError.Warning(ex.ToString());
                            }
                        }));
                        break;
                    }
                }
                catch (ObjectNotFoundException)
                {
                }
            }
            if (i == 3)
            {
                _builderMessage.Append(" комісію-здачу;");
                _builderStatus.Append("1");
            }

            // Set true once the settings call has answered, either with data or with
            // ObjectNotFoundException. Only three null answers in a row lead to the report below.
            bool emptyConfig = false;
            string[] arrayData = null;
            for (i = 0; i < 3; i++)
            {
                try
                {
                    // If this throws, arrayData stays null and the loop tries again.
                    arrayData = _billingProtocol.LoadCommissionSettings();
                }
                catch (ObjectNotFoundException)
                {
                    emptyConfig = true;
                }
                if (arrayData != null)
                {
                    emptyConfig = true;
                    if (arrayData.Length != 0)
                    {
                        for (int j = 0; j < arrayData.Length; j++)
                        {
                            if (!string.IsNullOrEmpty(arrayData[j]))
                            {
                                // Each entry is read twice: first as BaseSettings to get TypeName,
                                // then as the concrete type that TypeName selects. Entries with
                                // any other TypeName are skipped, and null or empty strings are
                                // not parsed.
                                var config = JsonConvert.DeserializeObject<BaseSettings>(arrayData[j]);
                                switch (config.TypeName)
                                {
                                    case "CommissionDiscountInBasket":
                                        var discountConfig = JsonConvert.DeserializeObject<CommissionDiscountInBasket>(arrayData[j]);
                                        // PaySettings in memory change at once; the write to
                                        // storage happens in the task below.
                                        ApplicationConfig.Instance.PaySettings.DiscountForBasket = discountConfig.ComValue;
                                        break;
                                    case "CommissionTransferMoney":
                                        var transferConfig = JsonConvert.DeserializeObject<CommissionTransferMoney>(arrayData[j]);
                                        ApplicationConfig.Instance.PaySettings.CommissionTransferMoney = transferConfig.Value;
                                        break;
                                }
                            }
                        }
                        // This task goes into _taskList, not the commission list, so Load awaits
                        // it and the wait below does not.
                        _taskList.Add(Task.Run(() =>
                        {
                            try
                            {
                                Thread.CurrentThread.SetName(threadName + "/t_27");
                                TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.PaySettings);
                            }
                            catch (Exception ex)
                            {
                                Logs.AppError.Warning(ex.ToString());
                            }
                        }));
                    }
                    // Any non-null answer, even an empty array, ends the retries.
                    break;
                }
            }
            if (!emptyConfig)
            {
                _builderMessage.Append(" налаштування комісії;");
                _builderStatus.Append("1");
            }

            // 300000 ms is five minutes. The commission writes must finish before the count task
            // reads CommissionData.Count; on a timeout, Manager.Reboot is called and execution
            // continues.
            if (!Task.WaitAll(taskListCommission.ToArray(), 300000))
            {
                Logs.AppError.Warning("Ожидание завершения выполнения задач прервалось по таймауту. StartUp");
                Logs.Main.Info("Перезагружаем терминал из-за слишком долгих ожиданий записи в БД всех справочников одной командой");
                Manager.Reboot();
            }

            // All remaining dictionary work runs in this task. Because Load waits on _taskList
            // before reading _builderStatus, the labels appended here still count as failures.
            _taskList.Add(Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_28");
                    var quantity = new DictionaryEntryQuantity
                    {
                        CommissionStandartQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.Standart),
                        CommissionPersonalCommissionQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.Personal),
                        CommissionEmoneyQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.Emoney),
                        CommissionResidueQuantity = TotalStorage.Instance.CommissionData.Count(CommissionType.CashReceipt),
                    };
                    // Reports the providers part when the dictionary is missing or incomplete,
                    // except after MessageFormatError. Example: if all three fetches threw,
                    // dictionary is null and dictionary?.Result is null. That differs from
                    // MessageFormatError, and dictionary == null holds, so the label is added.
                    if (dictionary?.Result != PaymentStatus.MessageFormatError && (dictionary == null || !dictionary.Sections.Any() || !dictionary.Operators.Any() || !dictionary.Services.Any() || !dictionary.Items.Any() || !dictionary.ChangeItems.Any()))
                    {
                        _builderMessage.Append(" операторів;");
                        _builderStatus.Append("1");
                    }

                    // Only a successful dictionary is stored. An incomplete but successful one
                    // still replaces whichever of its collections have entries.
                    if (dictionary?.Result == PaymentStatus.Successfull)
                    {
                        if (dictionary.Items.Any())
                        {
                            var items = dictionary.Items.ToArray();
                            var operatorsInEquipment = new List<int>();
                            for (int j = 0; j < items.Length; j++)
                            {
                                // The first item with 5 in its Types removes its operator from
                                // dictionary.Operators, once per operator id. The list left here
                                // is what gets stored as operators further down, so this loop must
                                // run first.
                                if (items[j].Types.Contains((short)5) && !operatorsInEquipment.Contains((int)items[j].OperatorId))
                                {
                                    var operatorLocal = dictionary.Operators.ToList();
                                    operatorLocal.Remove(operatorLocal.SingleOrDefault(x => x.Id == items[j].OperatorId));
                                    Logs.Main.Info("Удалили оператор {0}", items[j].OperatorId);
                                    operatorsInEquipment.Add((int)items[j].OperatorId);
                                    dictionary.Operators = operatorLocal;
                                }
                                // Missing names are filled from the other language: UA from RU, RU
                                // from UA, and EN with a single space. Each fill records a
                                // LocalizationBug with the entity id, the group number this code
                                // uses (4 items, 3 services, 2 operators, 1 sections), an index
                                // and 1, 2 or 3 for UA, RU or EN.
                                if (string.IsNullOrEmpty(items[j].Name("UA")))
                                {
                                    bugs.Add(new LocalizationBug(items[j].Id, 4, 1, 1));
                                    items[j].Names.Add(new Localization("UA", items[j].Name("RU")));
                                }
                                if (string.IsNullOrEmpty(items[j].Name("RU")))
                                {
                                    bugs.Add(new LocalizationBug(items[j].Id, 4, 1, 2));
                                    items[j].Names.Add(new Localization("RU", items[j].Name("UA")));
                                }
                                if (string.IsNullOrEmpty(items[j].Name("EN")))
                                {
                                    bugs.Add(new LocalizationBug(items[j].Id, 4, 1, 3));
                                    items[j].Names.Add(new Localization("EN", " "));
                                }


                                // Descriptions are patched only when the collection exists and
                                // Description returns null, and no LocalizationBug is recorded for
                                // them.
                                if (items[j].Descriptions != null)
                                {
                                    if (items[j].Description("UA") == null)
                                        items[j].Descriptions.Add("UA", items[j].Description("RU"));
                                    if (items[j].Description("RU") == null)
                                        items[j].Descriptions.Add("RU", items[j].Description("UA"));
                                }

                                // Input fields pass the field index k as the third LocalizationBug
                                // argument, where names pass 1. FieldName and InstructionInput
                                // gaps are tested for null only, not for empty strings.
                                for (byte k = 0; k < items[j].InputFields.Count(); k++)
                                {
                                    if (items[j].InputFields.ElementAt(k).FieldName("UA") == null)
                                    {
                                        bugs.Add(new LocalizationBug(items[j].Id, 4, (byte)k, 1));
                                        items[j].InputFields.ElementAt(k).FieldNames.Add(new Localization("UA", items[j].InputFields.ElementAt(k).FieldName("RU")));
                                    }
                                    if (items[j].InputFields.ElementAt(k).FieldName("RU") == null)
                                    {
                                        bugs.Add(new LocalizationBug(items[j].Id, 4, (byte)k, 2));
                                        items[j].InputFields.ElementAt(k).FieldNames.Add(new Localization("RU", items[j].InputFields.ElementAt(k).FieldName("UA")));
                                    }
                                    if (items[j].InputFields.ElementAt(k).FieldName("EN") == null)
                                    {
                                        bugs.Add(new LocalizationBug(items[j].Id, 4, (byte)k, 3));
                                        items[j].InputFields.ElementAt(k).FieldNames.Add(new Localization("EN", " "));
                                    }
                                    if (items[j].InputFields.ElementAt(k).InstructionInput("UA") == null)
                                    {
                                        bugs.Add(new LocalizationBug(items[j].Id, 4, (byte)k, 1));
                                        items[j].InputFields.ElementAt(k).Instructions.Add(new Localization("UA", items[j].InputFields.ElementAt(k).InstructionInput("RU")));
                                    }
                                    if (items[j].InputFields.ElementAt(k).InstructionInput("RU") == null)
                                    {
                                        bugs.Add(new LocalizationBug(items[j].Id, 4, (byte)k, 2));
                                        items[j].InputFields.ElementAt(k).Instructions.Add(new Localization("RU", items[j].InputFields.ElementAt(k).InstructionInput("UA")));
                                    }
                                    if (items[j].InputFields.ElementAt(k).InstructionInput("EN") == null)
                                    {
                                        bugs.Add(new LocalizationBug(items[j].Id, 4, (byte)k, 3));
                                        items[j].InputFields.ElementAt(k).Instructions.Add(new Localization("EN", " "));
                                    }
                                }
                            }
                            quantity.ItemsQuantity = items.Count();
                            // The patched array is stored, and quantity receives its length.
                            TotalStorage.Instance.ItemsData.UpdateAllItems(items);
                        }
                        // Services, operators and sections get the same name filling as items.
                        // Each is stored only when its collection has entries.
                        if (dictionary.Services.Any())
                        {
                            var services = dictionary.Services.ToArray();
                            for (int j = 0; j < services.Length; j++)
                            {
                                if (string.IsNullOrEmpty(services[j].Name("UA")))
                                {
                                    bugs.Add(new LocalizationBug(services[j].Id, 3, 1, 1));
                                    services[j].Names.Add(new Localization("UA", services[j].Name("RU")));
                                }
                                if (string.IsNullOrEmpty(services[j].Name("RU")))
                                {
                                    bugs.Add(new LocalizationBug(services[j].Id, 3, 1, 2));
                                    services[j].Names.Add(new Localization("RU", services[j].Name("UA")));
                                }
                                if (string.IsNullOrEmpty(services[j].Name("EN")))
                                {
                                    bugs.Add(new LocalizationBug(services[j].Id, 3, 1, 3));
                                    services[j].Names.Add(new Localization("EN", " "));
                                }
                            }
                            quantity.ServiceQuantity = services.Count();
                            TotalStorage.Instance.ServicesData.UpdateAllServices(services);
                        }

                        if (dictionary.Operators.Any())
                        {
                            var operators = dictionary.Operators.ToArray();
                            for (int j = 0; j < operators.Length; j++)
                            {
                                if (string.IsNullOrEmpty(operators[j].Name("UA")))
                                {
                                    bugs.Add(new LocalizationBug(operators[j].Id, 2, 1, 1));
                                    operators[j].Names.Add(new Localization("UA", operators[j].Name("RU")));
                                }
                                if (string.IsNullOrEmpty(operators[j].Name("RU")))
                                {
                                    bugs.Add(new LocalizationBug(operators[j].Id, 2, 1, 2));
                                    operators[j].Names.Add(new Localization("RU", operators[j].Name("UA")));
                                }
                                if (string.IsNullOrEmpty(operators[j].Name("EN")))
                                {
                                    bugs.Add(new LocalizationBug(operators[j].Id, 2, 1, 3));
                                    operators[j].Names.Add(new Localization("EN", " "));
                                }
                            }
                            quantity.OperatorQuantity = operators.Count();
                            TotalStorage.Instance.OperatorsData.UpdateAllOperators(operators);
                        }

                        if (dictionary.Sections.Any())
                        {
                            var sections = dictionary.Sections.ToArray();
                            for (int j = 0; j < sections.Length; j++)
                            {
                                if (string.IsNullOrEmpty(sections[j].Name("UA")))
                                {
                                    bugs.Add(new LocalizationBug(sections[j].Id, 1, 1, 1));
                                    sections[j].Names.Add(new Localization("UA", sections[j].Name("RU")));
                                }
                                if (string.IsNullOrEmpty(sections[j].Name("RU")))
                                {
                                    bugs.Add(new LocalizationBug(sections[j].Id, 1, 1, 2));
                                    sections[j].Names.Add(new Localization("RU", sections[j].Name("UA")));
                                }
                                if (string.IsNullOrEmpty(sections[j].Name("EN")))
                                {
                                    bugs.Add(new LocalizationBug(sections[j].Id, 1, 1, 3));
                                    sections[j].Names.Add(new Localization("EN", " "));
                                }
                            }
                            quantity.SectionQuantity = sections.Count();
                            TotalStorage.Instance.SectionsData.UpdateAllSections(sections);
                        }

                        // ChangeItems is stored on every successful dictionary, even when it is
                        // empty.
                        TotalStorage.Instance.SettingsData.Store(dictionary.ChangeItems);

                        // Entries whose Lang is 3 are dropped before logging. j is decremented
                        // after RemoveAt so the element that shifts into slot j is checked too.
                        for (int j = 0; j < bugs.Count; j++)
                        {
                            if (bugs[j].Lang == 3)
                            {
                                bugs.RemoveAt(j);
                                j--;
                            }
                        }
                        if (bugs.Count > 0)
                            Logs.AppError.Warning("Нет перевода {0}", JsonConvert.SerializeObject(bugs));

                        // Only the counts of collections stored above were set on quantity besides
                        // the four commission counts.
                        TotalStorage.Instance.SettingsData.Store(quantity);

                        // ProvidersHash is set after every store in this block has returned.
                        ApplicationConfig.Instance.DictHash.ProvidersHash = dictionary.Hash;
                    }

                    // The recipient list is fetched inside the task even when the dictionary
                    // failed.
                    RecipientList recipientList = null;
                    byte attempt = 0;
                    // Only ObjectNotFoundException triggers a retry. Any other exception leaves
                    // the task through the outer catch, which logs it.
                    for (; attempt < 3; attempt++)
                    {
                        try
                        {
                            recipientList = _billingProtocol.LoadRecipientList(null);
                            break;
                        }
                        catch (ObjectNotFoundException)
                        {
                        }
                    }
                    // attempt is 3 only when all three tries threw ObjectNotFoundException.
                    if (attempt == 3)
                    {
                        _builderMessage.Append(" не завантажили довідник з отримувачів;");
                        _builderStatus.Append("1");
                    }
                    else if (recipientList.Result == PaymentStatus.MessageFormatError)
                        State = CommandState.Successfull;
                    else if (recipientList.Recipients.Any())
                    {
                        State = CommandState.Successfull;
                        if (recipientList.Result != PaymentStatus.MessageFormatError)
                        {
                            // A non-empty list is stored with DayUpdate set to today's day of the
                            // month and becomes the in-memory Recipient dictionary. An empty list
                            // is neither stored nor reported.
                            recipientList.DayUpdate = DateTime.Now.Day;
                            TotalStorage.Instance.SettingsData.Store(recipientList);
                            ApplicationConfig.Instance.Dictionaries.Recipient = recipientList;
                            ApplicationConfig.Instance.DictHash.RecipientsHash = recipientList.Hash;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            }));
            return true;
        }

        /// <summary>
        /// Fetches hotlinks, plus templates when any hotlink is of type UnionOperator, then
        /// replaces both stores in one background task. Three failed tries or an empty hotlink list
        /// report code 6 and return false. A template failure reports code 6 but still returns
        /// true.
        /// </summary>
        private bool LoadHotlinks()
        {
            Hotlink[] listHotlink = null;
            TemplateGroup[] listTempates = null;

            byte i = 0;
            // continue skips the break, so only a call that did not throw ends the loop.
            for (; i < 3; i++)
            {
                try
                {
                    listHotlink = _billingProtocol.LoadHotlinks();
                }
                catch (ObjectNotFoundException) { continue; }
                break;
            }
            if (i == 3)
            {
                _builderMessage.Append(" хотлінк;");
                _builderStatus.Append("6");
                return false;
            }

            var isTemplatesLoadingError = false;
            if (listHotlink.Length != 0)
            {
                // Templates are fetched only when at least one hotlink is a UnionOperator.
                if (listHotlink.Any(x => x.Type == HotlinkType.UnionOperator))
                {
                    for (i = 0; i < 3; i++)
                    {
                        try
                        {
                            listTempates = _billingProtocol.LoadTemplates().ToArray();
                        }
                        catch (ObjectNotFoundException) { continue; }

                        break;
                    }
                    if (i == 3)
                    {
                        isTemplatesLoadingError = true;
                        _builderMessage.Append(" згупований оператор;");
                        _builderStatus.Append("6");
                    }
                }
            }
            else
            {
                _builderMessage.Append(" хотлінк;");
                _builderStatus.Append("6");
                return false;
            }

            string threadName = Thread.CurrentThread.Name;
            _taskList.Add(Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_29");
                    // The store is replaced as a whole: every hotlink is removed before the new
                    // ones are written.
                    TotalStorage.Instance.HotlinkData.RemoveAll();
                    foreach (var hotlink in listHotlink)
                    {
                        TotalStorage.Instance.HotlinkData.Store(hotlink);
                    }

                    // Templates are cleared only when their fetch did not fail, so a failed fetch
                    // keeps the old ones. When no hotlink is a UnionOperator, listTempates stays
                    // null, so the templates are cleared and nothing is stored.
                    if (!isTemplatesLoadingError)
                        TotalStorage.Instance.TemplateData.RemoveAll();
                    if (listTempates != null && listTempates.Any())
                    {
                        foreach (var templateGroup in listTempates)
                        {
                            TotalStorage.Instance.TemplateData.Store(templateGroup);
                        }
                    }
                }
                catch (Exception ex) { Logs.AppError.Warning(ex.ToString()); }
            }));
            return true;
        }

        /// <summary>
        /// Has no try block, so an exception from LoadWishes leaves this method and Load, and
        /// reaches Execute's finally.
        /// </summary>
        private bool LoadWishes()
        {
            byte i = 0;
            Wish[] wishes = null;
            PaymentStatus result = PaymentStatus.Unknown;
            string hash = string.Empty;
            for (; i < 3; i++)
            {
                // result and hash are passed by ref and updated by each call.
                wishes = _billingProtocol.LoadWishes(ref result, ref hash);
                // Stops on MessageFormatError or a non-empty array. A null or empty array uses up
                // a try.
                if (result == PaymentStatus.MessageFormatError || (wishes != null && wishes.Length != 0))
                    break;
            }
            // MessageFormatError counts as loaded, but nothing is stored and the hash is
            // unchanged.
            if (result == PaymentStatus.MessageFormatError)
                return true;
            // i is 3 after three null or empty answers.
            if (i == 3 || wishes == null)
            {
                _builderMessage.Append(" побажання;");
                _builderStatus.Append("5");
                return false;
            }

            string threadName = Thread.CurrentThread.Name;
            _taskList.Add(Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_30");
                    TotalStorage.Instance.WishesData.UpdateAllWishes(wishes);
                    ApplicationConfig.Instance.DictHash.WishesHash = hash;
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            }));
            return true;
        }

        /// <summary>
        /// Up to three tries with no exception handling. Only a successful, non-empty package
        /// counts; a MessageFormatError answer is retried and then reported like any other failure.
        /// </summary>
        private bool LoadPaymentsSystem()
        {
            PaymentSystemsPackage data = null;
            for (byte i = 0; i < 3; i++)
            {
                data = _billingProtocol.LoadPaymentSystems();
                if (data.Result == PaymentStatus.Successfull && data.PaymentSystems.Length != 0)
                {
                    string threadName = Thread.CurrentThread.Name;
                    _taskList.Add(Task.Run(() =>
                    {
                        try
                        {
                            Thread.CurrentThread.SetName(threadName + "/t_31");
                            TotalStorage.Instance.SettingsData.Store(data.PaymentSystems);
                        }
                        catch (Exception ex)
                        {
                            Logs.AppError.Warning(ex.ToString());
                        }
                    }));
                    // Set at once on the calling thread, while the storage write runs in the
                    // background.
                    ApplicationConfig.Instance.PaymentSystems = data.PaymentSystems;
                    break;
                }
            }
            // An unsuccessful or empty package after three tries is reported and returns false.
            if (data == null || data.Result != PaymentStatus.Successfull || data.PaymentSystems.Length == 0)
            {
                _builderMessage.Append(" довідник платіжних систем;");
                _builderStatus.Append("2");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any exception is logged and retried after a five-second pause. The first call that
        /// returns ends the loop whatever it returned, so an empty answer is not retried.
        /// </summary>
        private bool LoadSearchingTag()
        {
            ItemsTag[] data = null;
            var result = PaymentStatus.Unknown;
            string hash = string.Empty;
            for (byte i = 0; i < 3; i++)
            {
                try
                {
                    data = _billingProtocol.LoadItemsTagForSearch(out result, out hash);
                }
                catch (Exception ex)
                {
                    Logs.BillingError.Warning("Ошибка закачки поисковых слов. {0}", ex.ToString());
                    Thread.Sleep(5000);
                    continue;
                }
                break;
            }

            // result holds the status of the last call that returned. MessageFormatError counts as
            // loaded with nothing stored.
            if (result == PaymentStatus.MessageFormatError)
                return true;
            // Also reached when all three calls threw, since data is then still null.
            if (data == null || data.Length == 0)
            {
                Logs.BillingError.Warning("Ошибка закачки поисковых слов. Массив данных пуст");
                _builderMessage.Append(" теги для пошуку");
                _builderStatus.Append("4");
                return false;
            }

            string threadName = Thread.CurrentThread.Name;
            _taskList.Add(Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_32");
                    TotalStorage.Instance.SettingsData.Store(data);
                    ApplicationConfig.Instance.DictHash.ItemsTagsHash = hash;
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            }));
            return true;
        }

        /// <summary>
        /// MessageFormatError ends the loop with i below 3, so the method returns true with nothing
        /// stored. A non-empty array starts the write; an empty array or ObjectNotFoundException
        /// uses up a try.
        /// </summary>
        private bool LoadPaymentPurpose()
        {
            byte i = 0;
            for (; i < 3; i++)
            {
                try
                {
                    // data and hash are declared inside the loop, so each lambda captures the
                    // values of its own call.
                    var data = _billingProtocol.LoadPaymentPurpose(out PaymentStatus status, out string hash);
                    if (status == PaymentStatus.MessageFormatError)
                        break;
                    if (data.Length != 0)
                    {
                        string threadName = Thread.CurrentThread.Name;
                        _taskList.Add(Task.Run(() =>
                        {
                            try
                            {
                                Thread.CurrentThread.SetName(threadName + "/t_33");
                                TotalStorage.Instance.PaymentPurposeData.UpdateAllPurposes(data);
                                ApplicationConfig.Instance.DictHash.PaymentPurposeHash = hash;
                            }
                            catch (Exception ex)
                            {
                                Logs.AppError.Warning(ex.ToString());
                            }
                        }));
                        break;
                    }
                }
                catch (ObjectNotFoundException)
                {
                }
            }
            // Reached after three empty answers or exceptions; code 3 is reported.
            if (i == 3)
            {
                _builderMessage.Append(" призначення платежу");
                _builderStatus.Append("3");
                return false;
            }
            return true;
        }
    }
}
