/*
 * Builds one process-wide terminal settings object from local storage and the host system. The
 * static constructor creates the instance, which makes working folders, reads the bill validator
 * flag file and starts a background task that fills in the OS description and Mono version.
 * Callers then run Init, which sets number formatting, loads settings records one by one with
 * defaults for missing ones, loads dictionary and merchant data in parallel, gathers image names,
 * and derives the client key for AppConfig. The background task runs independently of Init, so OS
 * and MonoVersion may still be null while Init runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Providers.Security;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;

namespace Terminal.Service.Settings
{
    [Serializable]
    public class ApplicationConfig
    {
        /// <summary>
        /// Resolved inside the running process through "__Internal"; where the Mono runtime does
        /// not export this function the call throws, and GetMonoVersion then records "unknown".
        /// </summary>
        [DllImport ("__Internal", EntryPoint = "mono_get_runtime_build_info")]
        private static extern string _GetMonoVersion ();

        /// <summary>
        /// Assigned once by the static constructor; if construction throws, the exception is only
        /// logged and this stays null, so later use of Instance members fails.
        /// </summary>
        public static ApplicationConfig Instance { get; private set; }

        public ProxySettings Proxy { get; private set; }
        public KeysSettings Keys { get; private set; }

        public Point Point { get; set; }
        public NetworkSettings NetworkSettings { get; set; }
        public NfcReaderSettings NfcReaderSettings { get; set; }
        public OtherSettings OtherSettings { get; set; }
        public PosSettings PosSettings { get; set; }

        public Dictionaries Dictionaries { get; private set; }

        public Hotlinks Hotlinks { get; set; }

        public PaySettings PaySettings { get; set; }

        public ItemsTag[] ItemTagsForSearch { get; set; }
        public PosMerchant[] PosMerchants { get; set; }

        public ChequeTemplates ChequeTemplate { get; set; }

        /// <summary>
        /// Holds the NumberFormatInfo built in Init, with a dot decimal separator, no group
        /// separator and two decimal digits.
        /// </summary>
        public NumberFormatInfo DateFormatProvider { get; private set; }

        /// <summary>
        /// True only when the flag file exists and its text lacks "need=true"; a missing file gives
        /// false, so the validator stays in use.
        /// </summary>
        public bool WithoutBillvalidator { get; private set; }

        public String WorkDir { get; private set; }
        public String SsDir { get; private set; }
        public String MonoVersion { get; private set; }

        public CultureInfo Culture { get; set; }
        public string[] Images { get; private set; }
        /// <summary>
        /// Plan name to address map, restored by LoadIpWrapper from a Base64 BinaryFormatter
        /// payload or replaced by a single default entry.
        /// </summary>
        public Dictionary<string, IP_address> IP { get; set; } 

        public PaymentSystem[] PaymentSystems { get; set; }
        /// <summary>
        /// Written from the background task through ReceiveOS or ReceiveArchVersion, or set to
        /// "Arm", so it is null until output arrives.
        /// </summary>
        public string OS { get; private set; }

        public DictionariesHash DictHash { get; set; }


        /// <summary>
        /// A failure in the private constructor is logged as fatal and swallowed rather than
        /// rethrown, leaving Instance null.
        /// </summary>
        static ApplicationConfig()
        {
            try
            {
                Instance = new ApplicationConfig();
            }
            catch (Exception ex)
            {
                Logs.AppError.Fatal(ex.ToString());
            }
        }

        private ApplicationConfig()
        {
            // The process current directory, not the executable's folder; ReserveCopies, ../Data,
            // Content/Advertisement, TerminalUI.exe and the key path are all resolved against it.
            this.WorkDir = Environment.CurrentDirectory;

            this.SsDir = "/usr/share/bison/.ss";


            // Read on the constructing thread because, inside Task.Run, CurrentThread is a pool
            // thread; the task passes this name plus "/t_44" to SetName, so "Main" gives
            // "Main/t_44".
            String threadName = Thread.CurrentThread.Name;
            // Not awaited: the constructor goes on creating folders while the probe runs, and OS
            // and MonoVersion appear whenever the task gets to them.
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_44");

                    String log;
                    // Each output line of uname -a goes to ReceiveOS, and each non-empty line
                    // overwrites OS, so the last one wins.
                    Helper.SystemCommand("uname", "-a", null, true, false, ReceiveOS, out log, true);

                    GetMonoVersion();

                    // Matching is case-insensitive through ToLower, and "arch" is tested before
                    // "arm", so a description containing "aarch64" takes the first branch and
                    // never becomes "Arm".
                    if (OS.ToLower().Contains("arch"))
                    {
                        try
                        {
                            // A failed version probe is only a warning, and OS keeps the uname
                            // text.
                            ArchVersion();
                        }
                        catch(Exception ex)
                        {
                            Logs.AppError.Warning(ex.ToString());
                        }
                    }

                    else if (OS.ToLower().Contains("arm"))
                    {
                        OS = "Arm";
                    }
                }
                catch (Exception ex)
                {
                    Logs.AppError.Error(ex.ToString());
                }
            });

            // Creates the folders the rest of the program writes to; Directory.CreateDirectory
            // also creates any missing parent folders.
            if (!Directory.Exists(WorkDir + "/ReserveCopies"))
                Directory.CreateDirectory(WorkDir + "/ReserveCopies");

            if (!Directory.Exists(WorkDir + "/../Data"))
                Directory.CreateDirectory(WorkDir + "/../Data");
            if (!Directory.Exists(SsDir))
                Directory.CreateDirectory(SsDir);
            if (!Directory.Exists(WorkDir + "/Content/Advertisement"))
                Directory.CreateDirectory(WorkDir + "/Content/Advertisement");

            // A plain substring test: any file text containing "need=true", wherever it occurs,
            // turns the validator requirement on.
            if (File.Exists("/usr/share/bison/.validator"))
                this.WithoutBillvalidator = !File.ReadAllText("/usr/share/bison/.validator").Contains("need=true");
            else
                this.WithoutBillvalidator = false;
        }

        /// <summary>
        /// Output callback for uname. Null or empty lines are skipped, which includes the null that
        /// ends the stream. Longer lines are cut: a 75-character line becomes its first 60
        /// characters plus "...", 63 in all.
        /// </summary>
        private void ReceiveOS(Object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                if (e.Data.Length > 60)
                    this.OS = e.Data.Substring(0, 60) + "...";
                else
                    this.OS = e.Data;
            }
        }


        /// <summary>
        /// Call once after Instance exists. The order matters: LoadPosSettings must run before
        /// Parallel.Invoke because LoadPosMerchants reads UsePosTerminal, LoadChangeItems must run
        /// before GetImages, which walks ChangeItems, and OtherSettings must be loaded before the
        /// banner reset below.
        /// </summary>
        public void Init()
        {
            this.Culture = CultureInfo.InvariantCulture;

            // With an empty group separator and two decimals, 1234.5 in "N" format becomes
            // "1234.50".
            NumberFormatInfo df = new NumberFormatInfo();
            df.NumberDecimalSeparator = ".";
            df.NumberGroupSeparator = "";
            df.NumberGroupSizes = new int[] { 3 };
            df.NegativeSign = "-";
            df.NumberDecimalDigits = 2;
            this.DateFormatProvider = df;

            this.Proxy = new ProxySettings() { Avalible = false };

            this.Point = new Point();

            // The parent of WorkDir plus "/settings/"; when WorkDir has no parent, the ?. yields
            // null, which concatenates as empty and gives "/settings/".
            this.Keys = new KeysSettings() 
            { 
                Path = Directory.GetParent(WorkDir)?.ToString() + "/settings/",
                PrivateName = "private.key", 
                PublicName = "public.key" 
            };
            this.Dictionaries = new Dictionaries();

            Logs.Main.Debug("Читаем записи о всех справочниках");
            // Created before the parallel loaders because they assign its Groups, Sections,
            // Operators, Services and Items concurrently.
            this.Dictionaries.Dictionary = new Entities.Dictionary();
            #region
            LoadPoint();
            LoadIpWrapper();
            LoadNetworkSettings();
            LoadOtherSettings();
            LoadPosSettings();
            LoadNfcReaderSettings();
            LoadPaySettings();
            LoadItemsTags();
            LoadPaymentSystems();
            LoadChangeItems();
            LoadChequeTemplates();
            #endregion

            // Blocks until every loader finishes, and each one assigns a different member. Most
            // have no catch of their own, so a storage failure surfaces here as an
            // AggregateException and aborts the rest of Init.
            Parallel.Invoke(
                LoadPosMerchants,
                LoadHotlinks,
                LoadCommissions,
                LoadGroups,
                LoadSections,
                LoadOperators,
                LoadServices,
                LoadItems,
                LoadRecipients,
                LoadPaymentPurpose);

            LoadDictionariesHash();

            // Reads Hotlinks and the dictionary collections, so it has to follow the parallel
            // block.
            this.GetImages();

            //сброс рекламы, если ее нет
            if (!Directory.Exists(WorkDir + "/Content/Advertisement") || Directory.GetDirectories(WorkDir + "/Content/Advertisement").Length == 0)
                this.OtherSettings.IntervalChangeBanner = 6000;

            if (this.Point != null)
            {
                // Publishes the point's credentials to the static AppConfig used elsewhere.
                AppConfig.Login = this.Point.Login;
                AppConfig.Password = this.Point.Password;

                // LoadPoint normally derives the key from the validator serial. This fallback runs
                // only when the key is still null, and hashes the hardware UUID from lshw together
                // with the stored validator serial.
                if (Point.ClientKey == null)
                {
                    try
                    {
                        String terminalSerial = TotalStorage.Instance.SettingsData.LoadValidatorSerial();

                        String serial = String.Empty;
                        Helper.SystemCommand("/bin/bash", "-c \"lshw | grep configuration | grep uuid\"", null, true, false, (sender, args) => 
                            {
                                if (!String.IsNullOrEmpty(args.Data))
                                {
                                    // Skips "uuid" and one more character: for a line ending in
                                    // "uuid=ABC", index+5 starts after "uuid=" and yields "ABC".
                                    // The last matching line wins.
                                    Int32 index = args.Data.IndexOf("uuid", StringComparison.InvariantCultureIgnoreCase);
                                    if (index >= 0)
                                        serial = args.Data.Substring(index + 5);
                                }
                            }, out _, true);

                        MD5 md = new MD5CryptoServiceProvider();
                        // MD5 over the UTF-16 bytes of UUID plus serial, written out by HexHelper;
                        // when no UUID line is found, serial is empty and the hash covers the
                        // validator serial alone.
                        Point.ClientKey = HexHelper.ToString(md.ComputeHash(Encoding.Unicode.GetBytes(serial + terminalSerial)));                        
                    }
                    catch (Providers.Storage.ObjectNotFoundException)
                    {
                        // With no stored validator serial the key becomes an empty string, and
                        // AppConfig receives that instead of null.
                        Point.ClientKey = String.Empty;
                    }
                }
                AppConfig.ClientKey = Point.ClientKey;
            }
        }

        /// <summary>
        /// Any failure, such as a missing record, bad Base64 or a payload of another type, falls
        /// back to one ConnectionPlan1 entry and deletes the stored WrapperIP record, so the bad
        /// payload is not read again.
        /// </summary>
        private void LoadIpWrapper()
        {
            BinaryFormatter formatter = new BinaryFormatter();
            try
            {
                WrapperIP wrapperIP = TotalStorage.Instance.SettingsData.Load<WrapperIP>();
                var toDeserialize = Convert.FromBase64String(wrapperIP.Body);
                using (var stream = new MemoryStream(toDeserialize))
                {
                    this.IP = (Dictionary<string, IP_address>)formatter.Deserialize(stream);
                }
            }
            catch (Exception)
            {
                Logs.AppError.Warning("Нет настроек IP адресов");
                this.IP = new Dictionary<string, IP_address>();
                this.IP.Add("ConnectionPlan1", new IP_address() { Domain = "https://storage.example/connection-plan/cp.json" });
                TotalStorage.Instance.SettingsData.Remove("WrapperIP");
            }
        }

        private void LoadPaySettings()
        {           
            try
            {
                this.PaySettings = TotalStorage.Instance.SettingsData.Load<PaySettings>();
            }
            catch (ObjectNotFoundException)
            {
                // The default is kept in memory only, with no basket discount, and is not stored.
                this.PaySettings = new PaySettings();
                this.PaySettings.DiscountForBasket = 0;
            }
        }

        private void LoadItemsTags()
        {
            try
            {
                this.ItemTagsForSearch = TotalStorage.Instance.SettingsData.Load<ItemsTag[]>();
            }
            catch (ObjectNotFoundException)
            {
                // Unlike PaymentSystems, a missing record leaves null here, not an empty array, so
                // readers must check for null.
                this.ItemTagsForSearch = null;
            }
        }

        private void LoadChequeTemplates()
        {
            Logs.Main.Debug("Читаем записи о сервисах на сдачу");
            try
            {
                this.ChequeTemplate = TotalStorage.Instance.SettingsData.Load<ChequeTemplates>();
                // Copies the template's QR key into the static AES.Key; a missing template leaves
                // ChequeTemplate null and AES.Key unchanged.
                if (ChequeTemplate != null && ChequeTemplate.QrCode != null)
                    AES.Key = ChequeTemplate.QrCode.Key;
            }  
            catch(ObjectNotFoundException)
            {
            }
        }

        private void LoadDictionariesHash()
        {
            try
            {
                // Both a null result and a missing record give an empty DictionariesHash, so
                // DictHash is not null once this returns.
                DictHash = TotalStorage.Instance.SettingsData.Load<DictionariesHash>() ?? new DictionariesHash();
            }
            catch (ObjectNotFoundException)
            {
                DictHash = new DictionariesHash();
            }
        }

        private void LoadPaymentSystems()
        {           
            try
            {
                this.PaymentSystems = TotalStorage.Instance.SettingsData.Load<PaymentSystem[]>();
            }
            catch (ObjectNotFoundException)    
            {
                this.PaymentSystems = new PaymentSystem[0];
            }
        }

        private void LoadNetworkSettings()
        {
            try
            {
                this.NetworkSettings = TotalStorage.Instance.SettingsData.Load<NetworkSettings>();

                String val = ConfigurationManager.AppSettings["ipForPing"];
                // The ipForPing app setting replaces the stored list each run: "a b" splits into
                // two entries, while double spaces give empty entries. Without the key a built-in
                // list of three is used.
                this.NetworkSettings.IPAdressForPing = val == null ? new string[] { "8.8.8.8", "8.8.4.4", "1.1.1.1" } : val.Trim().Split(' ');      

                // Zero means unset, so stored zeros become 60, 3 and 1; these defaults are not
                // stored back.
                if (this.NetworkSettings.TimeoutForReserve == 0)
                    this.NetworkSettings.TimeoutForReserve = 60;     
              
                if (this.NetworkSettings.TriesConnect == 0)
                    this.NetworkSettings.TriesConnect = 3;

                if (this.NetworkSettings.QuantityCycles == 0)
                    this.NetworkSettings.QuantityCycles = 1;
            }
            catch (ObjectNotFoundException)
            {
                // A missing record leaves NetworkSettings null; any other error is only logged as
                // a warning.
                Logs.Main.Error("Нет настроек сети");
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
            }
        }

        private void LoadOtherSettings()
        {            
            try
            {
                this.OtherSettings = TotalStorage.Instance.SettingsData.Load<OtherSettings>();

                // Repairs an existing record that has a zero cheque count or no log-cleaning
                // settings, and stores the repaired record back.
                if (this.OtherSettings.EncashmentChequesCount == 0 || this.OtherSettings.LogsCleaning == null)
                {
                    if (this.OtherSettings.EncashmentChequesCount == 0)
                        this.OtherSettings.EncashmentChequesCount = 1;

                    if (this.OtherSettings.LogsCleaning == null)
                        this.OtherSettings.LogsCleaning = new LogsCleaning();

                    TotalStorage.Instance.SettingsData.Store(this.OtherSettings);
                }
            }
            catch (ObjectNotFoundException)
            {
                // With no record, a full default set is built and stored immediately, so the next
                // start takes the load path.
                this.OtherSettings = new OtherSettings();

                this.OtherSettings.IntervalChangeBanner = 6000;
                this.OtherSettings.WayShutdown = "poweroff";
                this.OtherSettings.DontSendReportStat = true;
                this.OtherSettings.UseScreenSaver = true;
                this.OtherSettings.SsSlideDuration = 5;
                this.OtherSettings.SsTimeRest = 0;
                this.OtherSettings.SsTimeWithoutActivity = 5;
                this.OtherSettings.EncashmentChequesCount = 1;
                this.OtherSettings.LogsCleaning = new LogsCleaning();
                TotalStorage.Instance.SettingsData.Store(this.OtherSettings);
                Logs.Main.Error("Нет прочих настроек");
            }
        }

        private void LoadPosSettings()
        {
            try
            {
                this.PosSettings = TotalStorage.Instance.SettingsData.Load<PosSettings>();
            }
            catch (ObjectNotFoundException)
            {
                this.PosSettings = new PosSettings();
            }
        }

        private void LoadNfcReaderSettings()
        {
            try
            {
                this.NfcReaderSettings = TotalStorage.Instance.SettingsData.Load<NfcReaderSettings>();
            }
            catch (ObjectNotFoundException)
            {
                this.NfcReaderSettings = new NfcReaderSettings();
            }
        }

        private void LoadHotlinks()
        {
            // Renames a pool thread only while it still carries the name checked here, which makes
            // the log thread name fixed per loader.
            if (Thread.CurrentThread.Name == "Thread Pool Worker")
                Thread.CurrentThread.SetName("t_219");

            Logs.Main.Debug("Инициализируем справочник хотлинков");
            Hotlink[] hotlinks = TotalStorage.Instance.HotlinkData.Load().ToArray();

            this.Hotlinks = new Hotlinks(hotlinks);
        }

        private void LoadCommissions()
        {
            if (Thread.CurrentThread.Name == "Thread Pool Worker")
                Thread.CurrentThread.SetName("t_215");

            Logs.Main.Debug("Инициализируем справочник комиссий");
            Commission[] commissions = TotalStorage.Instance.CommissionData.Load().ToArray();

            CommissionsLogic.Instance.Init(commissions);

            // If tariffs exist but none has a positive percent or absolute amount, all stored
            // commissions are deleted and the logic is reset to empty; two tariffs both at 0% and
            // 0.00 absolute are wiped.
            if (CommissionsLogic.Instance.Tarifs != null && CommissionsLogic.Instance.Tarifs.Any() &&
                CommissionsLogic.Instance.Tarifs.FirstOrDefault(x => x.Percent > 0.00M || x.AbsoluteAmount > 0.00M) == null)
            {
                TotalStorage.Instance.CommissionData.RemoveAll();
                CommissionsLogic.Instance.Init(new Commission[0]);
            }
        }

        private void LoadPoint()
        {
            try
            {
                Logs.Main.Debug("Загрузка настроек точки");
                this.Point = TotalStorage.Instance.SettingsData.Load<Point>();
                // A stored point without cashier logins gets an empty array, so readers can
                // enumerate it without a null check.
                if (this.Point.CashierLogin == null)
                    this.Point.CashierLogin = new String[] {};
            }
            catch (ObjectNotFoundException)
            {
                Logs.Main.Info("В базе нет настроек точки");
            }
            // необходимые заполняем каждый раз программно
            this.Point.Version = Assembly.LoadFile(WorkDir + "/TerminalUI.exe").GetName().Version.ToString();
            // With no saved schedule, every weekday and the everyday entry are set to "0:00" in
            // memory.
            if (this.Point.ShutSchedule == null)
            {
                this.Point.ShutSchedule = new ShutdowningSchedule(true);

                this.Point.ShutSchedule.Add(DayOfWeek.Friday, "0:00");
                this.Point.ShutSchedule.Add(DayOfWeek.Monday, "0:00");
                this.Point.ShutSchedule.Add(DayOfWeek.Saturday, "0:00");
                this.Point.ShutSchedule.Add(DayOfWeek.Sunday, "0:00");
                this.Point.ShutSchedule.Add(DayOfWeek.Thursday, "0:00");
                this.Point.ShutSchedule.Add(DayOfWeek.Tuesday, "0:00");
                this.Point.ShutSchedule.Add(DayOfWeek.Wednesday, "0:00");
                this.Point.ShutSchedule.Everyday = "0:00";
            }

            MD5 md = new MD5CryptoServiceProvider();
            try
            {
                // The client key is the MD5 hex of the UTF-16 validator serial. Any failure, such
                // as no validator record, is swallowed and leaves ClientKey as it was, which lets
                // Init's fallback apply.
                this.Point.ClientKey = HexHelper.ToString(md.ComputeHash(Encoding.Unicode.GetBytes(TotalStorage.Instance.SettingsData.Load<ValidatorSettings>().Serial)));
            }
            catch
            {

            }
        }

        private void LoadGroups()
        {
            if (Thread.CurrentThread.Name == "Thread Pool Worker")
                Thread.CurrentThread.SetName("t_216");

            Logs.Main.Debug("Читаем записи о группах");
            // Groups come from TemplateData rather than a storage set named for groups.
            this.Dictionaries.Dictionary.Groups = TotalStorage.Instance.TemplateData.Load();
        }

        private void LoadSections()
        {
            if (Thread.CurrentThread.Name == "Thread Pool Worker")
                Thread.CurrentThread.SetName("t_217");

            Logs.Main.Debug("Читаем записи о секциях");
            this.Dictionaries.Dictionary.Sections = TotalStorage.Instance.SectionsData.Load();
        }

        private void LoadOperators()
        {
            if (Thread.CurrentThread.Name == "Thread Pool Worker")
                Thread.CurrentThread.SetName("t_207");

            Logs.Main.Debug("Читаем записи об операторах");
            this.Dictionaries.Dictionary.Operators = TotalStorage.Instance.OperatorsData.Load();
        }

        private void LoadServices()
        {
            if (Thread.CurrentThread.Name == "Thread Pool Worker")
                Thread.CurrentThread.SetName("t_208");

            Logs.Main.Debug("Читаем записи о сервисах");
            this.Dictionaries.Dictionary.Services = TotalStorage.Instance.ServicesData.Load();
        }

        private void LoadItems()
        {
            if (Thread.CurrentThread.Name == "Thread Pool Worker")
                Thread.CurrentThread.SetName("t_209");

            Logs.Main.Debug("Читаем записи об элементах");
            this.Dictionaries.Dictionary.Items = TotalStorage.Instance.ItemsData.Load();
        }

        private void LoadRecipients()
        {
            if (Thread.CurrentThread.Name == "Thread Pool Worker")
                Thread.CurrentThread.SetName("t_210");

            Logs.Main.Debug("Читаем записи об получателях");
            try
            {
                // A missing record leaves Recipient unassigned rather than empty.
                this.Dictionaries.Recipient = TotalStorage.Instance.SettingsData.Load<RecipientList>();
            }
            catch (ObjectNotFoundException)
            {
                Logs.Main.Debug("В БД нет записей о получателях");
            }
        }

        private void LoadPaymentPurpose()
        {
            if (Thread.CurrentThread.Name == "Thread Pool Worker")
                Thread.CurrentThread.SetName("t_211");
            Logs.Main.Debug("Читаем записи о назначении платежей");
            this.Dictionaries.PayPurpose = TotalStorage.Instance.PaymentPurposeData.Load().ToArray();
        }

        private void LoadChangeItems()
        {
            Logs.Main.Debug("Читаем записи о сервисах на сдачу");
            try
            {
                this.Dictionaries.Dictionary.ChangeItems = TotalStorage.Instance.SettingsData.Load<ChangeItems[]>();
            }
            catch (ObjectNotFoundException)
            {
                this.Dictionaries.Dictionary.ChangeItems = new ChangeItems[0];
            }
        }

        private void LoadPosMerchants()
        {
            if (Thread.CurrentThread.Name == "Thread Pool Worker")
                Thread.CurrentThread.SetName("t_214");

            // When POS payment is off, PosMerchants is left unassigned.
            if (this.PosSettings.UsePosTerminal)
            {
                Logs.Main.Debug("Читаем записи о мерчантах для оплаты pos-терминалами");
                this.PosMerchants = TotalStorage.Instance.PosMerchantData.Load().ToArray();
            }
        }

        private void ArchVersion()
        {
            String log;
            // Takes the first word of lines in the version file that contain "Arch", and
            // ReceiveArchVersion overwrites OS with it.
            Helper.SystemCommand("/bin/bash", "-c \"cat /home/version | grep Arch | awk '{print $1}'\"", null, true, false, ReceiveArchVersion, out log, true);
        }

        /// <summary>
        /// Same filtering and 60-character cut as ReceiveOS.
        /// </summary>
        private void ReceiveArchVersion(Object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                if (e.Data.Length > 60)
                    this.OS = e.Data.Substring(0, 60) + "...";
                else
                    this.OS = e.Data;
            }
        }

        private void GetMonoVersion()
        {
            try
            {
                // Keeps the first space-separated token of the build info, so "X.Y (extra)"
                // becomes "X.Y".
                this.MonoVersion = _GetMonoVersion ().Split (' ')[0];
                Logs.Main.Info("Mono version is {0}", this.MonoVersion);
            }
            catch (Exception)
            {
                this.MonoVersion = "unknown";
            }
        }

        /// <summary>
        /// Builds an ordered list of distinct image names, starting with "mobile" and "anypay" and
        /// then following source order. Only hotlink images are checked for emptiness, so a null or
        /// empty name from groups, operators, services, items or change items can enter the list
        /// once.
        /// </summary>
        private void GetImages()
        {
            List<String> lstImages = new List<string>();
            lstImages.Add("mobile");
            lstImages.Add("anypay");
            for (Int16 j = 0; j < Hotlinks.Items.Count(); j++)
            {
                String image = Hotlinks.Items.ElementAt(j).Image;

                if (!String.IsNullOrEmpty(image))
                {
                    if (!lstImages.Contains(image))
                        lstImages.Add(image);
                }
            }
            for (Int16 j = 0; j < this.Dictionaries.Dictionary.Groups.Count(); j++)
            {
                string image = this.Dictionaries.Dictionary.Groups.ElementAt(j).Image;

                if (!lstImages.Contains(image))
                    lstImages.Add(image);
            }
            for (Int16 j = 0; j < this.Dictionaries.Dictionary.Operators.Count(); j++)
            {
                string image = this.Dictionaries.Dictionary.Operators.ElementAt(j).Image;

                if (!lstImages.Contains(image))
                    lstImages.Add(image);
            }
            for (Int16 j = 0; j < this.Dictionaries.Dictionary.Services.Count(); j++)
            {
                string image = this.Dictionaries.Dictionary.Services.ElementAt(j).Image;

                if (!lstImages.Contains(image))
                    lstImages.Add(image);
            }
            for (Int16 j = 0; j < this.Dictionaries.Dictionary.Items.Count(); j++)
            {
                string image = this.Dictionaries.Dictionary.Items.ElementAt(j).Image;

                if (!lstImages.Contains(image))
                    lstImages.Add(image);
            }
            // Each change item contributes the images of all its residue items, deduplicated
            // against everything gathered so far.
            foreach(ChangeItems item in this.Dictionaries.Dictionary.ChangeItems)
            {
                foreach(ItemsResidueEntity itemsResidue in item.Items)
                {
                    String image = itemsResidue.Image;

                    if (!lstImages.Contains(image))
                        lstImages.Add(image);
                }
            }    

            this.Images = lstImages.ToArray();
        }
    }
}
