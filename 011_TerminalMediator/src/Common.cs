using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.Logic.Payments;
using Terminal.Provider.Hardware.Monitoring;
using Terminal.Providers;
using Terminal.Providers.Hardware.PosTerminal;
using Terminal.Providers.Hardware.PosTerminal.Ingenico_iUC160B;
using Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B;
using Terminal.Providers.Hardware.PosTerminal.VeriFone;
using Terminal.Providers.Network;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Security;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace Terminal.Mediator
{
    public class Common
    {
        readonly long[] _nonSuitableItemsIds;
        int _currentWish;
        readonly int[] _wishesKeys;
        readonly bool _wishesMissing;

        public string SelectedMasterCard { get; set; }

        public float[] ResolutionScale { get; set; }

        /// <summary>
        /// Массив департаментов, у которых стоят биллинг-карты на картоприемнике
        /// </summary>
        public IEnumerable<Item> ItemsWithCreditCards { get; set; }
        /// <summary>
        /// Флаг о том, заполнена ли очередь нажатий кнопок.
        /// </summary>
        bool _queueClickButtonsNotEmpty;
        /// <summary>
        /// Очередь нажатий кнопок.
        /// </summary>
        readonly ConcurrentQueue<ClickButton> _queueClickButton;

        /// <summary>
        /// Singleton's instance on Common class.
        /// Get only.
        /// </summary>
        public static Common Instance { get; }

        /// <summary>
        /// Implicity initializer.
        /// </summary>
        static Common()
        {
            try
            {
                // A failure here is only logged, so Instance stays null and every access through
                // Instance fails afterwards.
                Instance = new Common();
            }
            catch (Exception e)
            {
                Logs.AppError.Fatal(e.ToString());
            }
        }

        Common()
        {
            #region Элементы, не подходящие под требования по безопасности
            // Item ids in this list are always reported as non-suitable by IsNonSuitableItems,
            // whatever their types.
            _nonSuitableItemsIds = new long[] { 1, 2, 6, 190, 205, 274, 315, 385, 423, 1132, 1262, 1325, 1326, 2092, 2093, 2463 };
            #endregion Элементы, не подходящие под требования по безопасности

            if (ApplicationConfig.Instance.OtherSettings.PrintWishes)
            {
                // An empty key list turns wishes off for the whole lifetime, because
                // _wishesMissing is set only here.
                _wishesKeys = TotalStorage.Instance.WishesData.LoadKeys().ToArray();
                if (_wishesKeys.Length == 0)
                    _wishesMissing = true;
                else
                    _currentWish = 0;
            }

            ResolutionScale = new float [] { 1f, 1f };
            // The resolution is read in the background, so the debug line below normally logs the
            // initial 1:1. ResolutionScale is replaced as a whole array and never mutated, so
            // readers see either the old pair or the new one.
            if (ApplicationConfig.Instance.OtherSettings.AdaptToResolution)
                Task.Run(CalculateZoomingKoeficient);
            Logs.Main.Debug($"Коефициент поправки разрешения {ResolutionScale[0]} {ResolutionScale[1]}");

            _queueClickButton = new ConcurrentQueue<ClickButton>();
            _queueClickButtonsNotEmpty = false;

            Task.Run(() =>
            {
                try
                {
                    CheckSSD();
                }
                catch (ThreadAbortException ex)
                {
                    Logs.AppError.Warning(ex.ToShortString());
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            });
            
            bool isCreditTerminal = true;
            // The POS type is found by its exact class name from the configured protocol.
            // SingleOrDefault throws if two types share that name.
            Type type = Assembly.GetAssembly(typeof(IPos)).GetTypes().SingleOrDefault(x => x.Name == $"{ApplicationConfig.Instance.PosSettings.Protocol}");
            if (type != null)
            {
                // The instance is created only to test its type. It is not kept or used as the
                // active terminal.
                IPos pos = (IPos)Activator.CreateInstance(type);
                if (pos is Ingenico_UC180B)
                    isCreditTerminal = false;
            }
            // UC180B terminals do not subscribe to the close-day command. The UC180B branch of the
            // handler below can therefore only run if the equipment terminal differs from the
            // configured protocol.
            if (isCreditTerminal)
                CloseDayForPosCommand.OnExecuted += CloseDayForPosCommand_OnExecuted;
            // The operation-status handler is subscribed for every terminal type.
            GetOperationStatusCommand.OnExecuted += GetOperationStatusCommand_OnExecuted;
            if (ApplicationConfig.Instance.Dictionaries != null && ApplicationConfig.Instance.Dictionaries.Dictionary != null && ApplicationConfig.Instance.Dictionaries.Dictionary.Items != null)
                ItemsWithCreditCards = ApplicationConfig.Instance.Dictionaries.Dictionary.Items.Where(x => x.CardsBins != null).ToArray();
        }

        /// <summary>
        /// Метод расчета масштабирования программы в соответствии с разрешением экрана
        /// </summary>
        void CalculateZoomingKoeficient()
        {
            string currentLine=null;
                bool error = false;
            try
            {
                Helper.SystemCommand("xrandr", null, null, true, false, (sender, args) =>
                {
                    if (!String.IsNullOrWhiteSpace(args.Data) && !error)
                    {
                        if (args.Data.Contains("current"))
                        {
                            // A second line containing "current" marks the output as ambiguous,
                            // for example several screens, and the scale falls back to 1:1.
                            if (!String.IsNullOrWhiteSpace(currentLine))
                                error = true;
                            else
                            {
                                currentLine = args.Data;
                            }
                        }
                    }
                }, out _);
                // Разрешение есть и оно одно
                if (!error && !String.IsNullOrWhiteSpace(currentLine))
                {
                    int indexOf = currentLine.IndexOf("current", StringComparison.InvariantCultureIgnoreCase);
                    // Only the text from "current" up to the first comma is kept. "current 1920 x
                    // 1080" splits into four tokens: the width is token 1 and the height is token
                    // 3. More than four tokens leaves the scale at 1:1.
                    currentLine = currentLine.Substring(indexOf).Split(',')[0];
                    string[] dataCurrent = currentLine.Split(' ');
                    if (dataCurrent.Length > 4)
                    {
                        ResolutionScale = new float [] { 1f, 1f };
                    }
                    else
                    {
                        // Извлекаем разрешение экрана 
                        if (!int.TryParse(dataCurrent[1], out int width) || !int.TryParse(dataCurrent[3], out int height))
                        {
                            ResolutionScale = new float[] { 1f, 1f };
                        }
                        else
                        {
                            if (ConfigurationManager.AppSettings.AllKeys.Contains("width") &&
                                ConfigurationManager.AppSettings.AllKeys.Contains("height") &&
                                ConfigurationManager.AppSettings["width"] != "0" &&
                                ConfigurationManager.AppSettings["height"] != "0")
                            {
                                string setting_width = ConfigurationManager.AppSettings["width"].Trim();
                                string setting_height = ConfigurationManager.AppSettings["height"].Trim();
                                if (int.TryParse(setting_width, out int wdth_settings) && int.TryParse(setting_height, out int hght_settings))
                                {
                                    // The scale is relative to a 1280x1024 base. 1920x1080 gives {
                                    // 1.5, 1.0546875 }. Configured width and height take priority
                                    // over the detected resolution when both parse and neither is
                                    // "0".
                                    ResolutionScale = new float [] { wdth_settings / 1280f, hght_settings / 1024f };
                                }
                                else
                                    ResolutionScale = new float [] { width / 1280f, height / 1024f };
                            }
                            else
                                ResolutionScale = new float [] { width / 1280f, height / 1024f };
                        }
                    }
                }
                else
                {
                    ResolutionScale = new float[] { 1f, 1f };
                }
                // The handler for later resolution changes is subscribed only after the first
                // calculation succeeds. If the calculation throws, later changes are not tracked.
                CronTab.Instance.OnChangeResolution += CronTab_Instance_OnChangeResolution;
            }
            catch (Exception e)
            {
                Logs.AppError.Fatal(e.ToString());
            }
        }

        public string CloseDayForPosCommand_OnExecuted(string profile)
        {
            List<string> merchContains = new List<string>(5);
            Dictionary<string, string> merchNotContains = new Dictionary<string, string>(4);
            StringBuilder closed = new StringBuilder();
            StringBuilder noClosed = new StringBuilder();
            StringBuilder sended = new StringBuilder();
            StringBuilder notSended = new StringBuilder();
            StringBuilder emptyMerchants = new StringBuilder();
            string result;
            try
            {
                PaymentLogic logic = new PaymentLogic();
                if (Engine.Equipment.Instance.PosTerminal is VeriFone)
                {
                    // An empty profile means the automatic run, which closes every merchant in
                    // configuration order. A non-empty profile closes only the matching cliche.
                    if (string.IsNullOrEmpty(profile))//При авторассуммировании закрываются все мерчанты
                    {
                            if (Engine.Equipment.Instance.PosTerminal != null)
                            {
                                for (byte i = 0; i < ApplicationConfig.Instance.PosMerchants.Length; i++)
                                {
                                    Logs.PosTerminal.Debug($"Закрываем день для {ApplicationConfig.Instance.PosMerchants[i].Cliche}");
                                    List<string> operatingParameters = new List<string>(10);
                                    string backStr = null;
                                    // A failed close is remembered for the receipt check below
                                    // only if the merchant still has encashments with status New.
                                    // Otherwise the failure is dropped without a message.
                                    if (Engine.Equipment.Instance.PosTerminal.CloseDay(operatingParameters, ApplicationConfig.Instance.PosMerchants[i].Cliche, out backStr))
                                    {
                                        merchContains.Add(ApplicationConfig.Instance.PosMerchants[i].Cliche);
                                        Logs.PosTerminal.Info(string.Format("Закрыли день для клише {0}", ApplicationConfig.Instance.PosMerchants[i].Cliche));
                                        string day_data = operatingParameters.SingleOrDefault(x => x.StartsWith("day_data"));
                                        if (day_data == null)
                                        {
                                            if (emptyMerchants.Length == 0)
                                                emptyMerchants.Append("Нет платежей для клише: ");
                                            emptyMerchants.Append(ApplicationConfig.Instance.PosMerchants[i].Cliche).Append("  ");
                                        }
                                        else
                                        {
                                            if (closed.Length == 0)
                                                closed.Append("Закрыт день для клише: ");
                                            closed.Append(ApplicationConfig.Instance.PosMerchants[i].Cliche).Append("  ");
                                            // day_data is split on '^' and the second part is then
                                            // split on ';'. Its second field is the closed-day
                                            // amount, which goes to SendPosEncashment unscaled.
                                            uint amount = Convert.ToUInt32(day_data.Split(new[] { '^' })[1].Split(new[] { ';' })[1]);
                                            string print = operatingParameters.SingleOrDefault(x => x.StartsWith("print")).ToLower();
                                            // SingleOrDefault throws if more than one line
                                            // matches. If no line matches, Trim is called on null
                                            // and throws; either error is caught by the outer
                                            // handler, which returns "error|…".
                                            string[] s = print.Split('\n').SingleOrDefault(x => x.Contains("звiт:")).Trim().Split(new[] { ' ' });
                                            // The report identifier is taken as the last two
                                            // space-separated words of the report line. The line
                                            // must have at least two words.
                                            string report = string.Join(" ", s, s.Length - 2, 2);

                                            // The current encashment is read before sending, so
                                            // the same record can be queued for redelivery if the
                                            // first send fails.
                                            PosEncashment pos = logic.CurrentPosEncashment(ApplicationConfig.Instance.PosMerchants[i].Mcc);
                                            if (PaymentLogic.SendPosEncashment(ApplicationConfig.Instance.PosMerchants[i].Mcc, amount, report) ==
                                                PaymentStatus.Executed)
                                            {
                                                Logs.PosTerminal.Info($"Отправили инкасацию для клише {ApplicationConfig.Instance.PosMerchants[i].Cliche}");
                                                if (sended.Length == 0)
                                                    sended.Append("Инкас. отправ. для клише: ");
                                                sended.Append(ApplicationConfig.Instance.PosMerchants[i].Cliche).Append("  ");
                                            }
                                            else
                                            {
                                                Logs.PosTerminal.Info($"Не отправили инкасацию для клише {ApplicationConfig.Instance.PosMerchants[i].Cliche}");
                                                if (notSended.Length == 0)
                                                    notSended.Append("Не отправ. инкас. с 1-го раза: ");
                                                notSended.Append(ApplicationConfig.Instance.PosMerchants[i].Cliche);
                                                notSended.Append("  ");
                                                ExecuteDepositedPosEncashment.Instance.Enqueue(pos);
                                            }
                                        }
                                    }
                                    else
                                        if (TotalStorage.Instance.PosEncashmentData.Count(ApplicationConfig.Instance.PosMerchants[i].Mcc, IncassationStatus.New) > 0)
                                    {
                                        merchNotContains.Add(ApplicationConfig.Instance.PosMerchants[i].Cliche, backStr);
                                    }
                                    // The code pauses 5 seconds between merchants before the next
                                    // terminal request.
                                    Thread.Sleep(5000);
                                }
                                if (merchNotContains.Count > 0)
                                {
                                    Logs.PosTerminal.Debug($"Будем проверять статусы закрытия дня по {merchNotContains.Count} клише");
                                    // The counter runs from 6 down to 0, allowing up to 7 polls. A
                                    // timeout waits 20 seconds and retries.
                                    // NotImplementedException or InvalidOperationException stops
                                    // polling, and the remaining merchants are reported as not
                                    // closed.
                                    int attempts = 6;
                                    while (attempts >= 0)
                                    {
                                        string[] arrayCopyCloseDay;
                                        try
                                        {
                                            arrayCopyCloseDay = Engine.Equipment.Instance.PosTerminal.GetCopyCloseDay();
                                        }
                                        catch (NotImplementedException)
                                        {
                                            arrayCopyCloseDay = null;
                                            break;
                                        }
                                        catch (TimeoutException)
                                        {
                                            Thread.Sleep(20000);
                                            attempts--;
                                            continue;
                                        }
                                        catch (InvalidOperationException)
                                        {
                                            break;
                                        }
                                        // An empty or null copy also uses up an attempt. The loop
                                        // stops after the first non-empty copy, even if some
                                        // cliches stay unresolved.
                                        if (arrayCopyCloseDay != null && arrayCopyCloseDay.Length > 0)
                                        {
                                            Logs.PosTerminal.Debug("Получили копию квитанции");
                                            for (int i = 0; i < arrayCopyCloseDay.Length; i++)
                                            {
                                                Logs.PosTerminal.Debug($"\n{i + 1}-я квитанция");
                                                string[] receipt = arrayCopyCloseDay[i].Split('\n');
                                                string cliche = null;
                                                string amount = null;
                                                string report = null;
                                                for (int j = 0; j < receipt.Length; j++)
                                                {
                                                    if (receipt[j].Contains("Term:"))
                                                    {
                                                        cliche = receipt[j].Split(':')[1].Replace("\r", "");
                                                        Logs.PosTerminal.Debug("Распарсили значение клише");
                                                        // A receipt is skipped if its cliche was already
                                                        // closed directly or is not waiting for
                                                        // confirmation. This keeps an encashment from being
                                                        // sent twice.
                                                        if (merchContains.Contains(cliche) || !merchNotContains.ContainsKey(cliche))
                                                        {
                                                            break;
                                                        }

                                                        if (merchNotContains.ContainsKey(cliche))
                                                        {
                                                            // The closing date is expected on the line directly
                                                            // above "Term:", in uk-UA format. A receipt that
                                                            // starts with "Term:" makes the index -1 and throws.
                                                            DateTime dateClose = DateTime.Parse(receipt[j - 1].Replace("\r", ""), new CultureInfo("uk-UA"));
                                                            Logs.PosTerminal.Debug("Распарсили значение даты закрытия");
                                                            // A close more than 30 minutes away from now, in
                                                            // either direction, is treated as a different day.
                                                            // amount is left null, so the receipt is ignored.
                                                            if (Math.Abs((DateTime.Now - dateClose).TotalMinutes) > 30)
                                                            {
                                                                Logs.PosTerminal.Debug("День был закрыт более получаса назад");
                                                                amount = null;
                                                                break;
                                                            }
                                                            // "0" means the day was closed with no debits. That
                                                            // is the case when the receipt has no "Усього:"
                                                            // total.
                                                            amount = "0";
                                                            if (!arrayCopyCloseDay[i].Contains("Усього:"))
                                                            {
                                                                Logs.PosTerminal.Debug("Списания не было");
                                                                break;
                                                            }
                                                            j++;
                                                        }
                                                        continue;
                                                    }
                                                    if (receipt[j].Contains("Усього:"))
                                                    {
                                                        // Only receipt[j] is tested inside this loop, so the
                                                        // first pass takes the total from the current line
                                                        // and stops.
                                                        for (int i1 = receipt.Length - 1; i1 >= j; i1--)
                                                        {
                                                            if (receipt[j].Contains("Усього:"))
                                                            {
                                                                string s = receipt[j].Trim().Split(':')[1].Replace("\r", "");
                                                                // The value after "Усього:" has its last three
                                                                // characters dropped before it is used as the
                                                                // amount. Any value with three or fewer characters
                                                                // after trimming makes Substring throw.
                                                                amount = s.Substring(0, s.Length - 3);
                                                                Logs.PosTerminal.Debug("Распарсили суму списания");
                                                                break;
                                                            }
                                                        }
                                                        break;
                                                    }
                                                    if (receipt[j].Contains("Звiт"))
                                                    {
                                                        string[] s = receipt[j].Trim().Split(' ');
                                                        report = string.Join(" ", s, s.Length - 2, 2);
                                                        Logs.PosTerminal.Debug("Распарсили идентификатор рапорта");
                                                        continue;
                                                    }
                                                }
                                                // A receipt missing the cliche, the amount or the
                                                // report line is skipped. Its cliche stays in the
                                                // unclosed list.
                                                if (cliche == null || amount == null || report == null)
                                                {
                                                    Logs.PosTerminal.Debug("Данные квитанции не определены");
                                                    continue;
                                                }

                                                if (merchNotContains.ContainsKey(cliche))
                                                {
                                                    Logs.PosTerminal.Debug($"Удаляем из списка незакрытого дня клише {cliche}");
                                                    merchNotContains.Remove(cliche);
                                                }
                                                if (amount == "0")
                                                {
                                                    if (emptyMerchants.Length == 0)
                                                        emptyMerchants.Append("Нет платежей для клише: ");
                                                    emptyMerchants.Append(cliche);
                                                    emptyMerchants.Append("  ");
                                                    Logs.PosTerminal.Debug($"Не было платежей на клише {cliche}");
                                                }
                                                else
                                                {
                                                    Logs.PosTerminal.Debug($"Отправляем инкасацию для клише {cliche}");
                                                    // The receipt amount is a decimal string parsed in
                                                    // the configured culture and turned into minor
                                                    // units, so "123.45" becomes 12345. The product goes
                                                    // through decimal before the uint cast.
                                                    uint sum = (uint)(Convert.ToDecimal(amount, ApplicationConfig.Instance.Culture) * 100);
                                                    PosMerchant merchant = ApplicationConfig.Instance.PosMerchants.SingleOrDefault(x => x.Cliche == cliche);
                                                    if (merchant == null) Logs.PosTerminal.Debug($"Не найдент мерчант по клише {cliche}");
                                                    else
                                                    {
                                                        if (PaymentLogic.SendPosEncashment(merchant.Mcc, sum, report) ==
                                                            PaymentStatus.Executed)
                                                        {
                                                            Logs.PosTerminal.Info($"Отправили инкасацию для клише {cliche}");
                                                            if (sended.Length == 0)
                                                                sended.Append("Инкас. отправ. для клише: ");
                                                            sended.Append(cliche);
                                                            sended.Append("  ");
                                                        }
                                                        else
                                                        {
                                                            Logs.PosTerminal.Info($"Не отправили инкасацию для клише {cliche}");
                                                            if (notSended.Length == 0)
                                                                notSended.Append("Не отправ. инкас. с 1-го раза: ");
                                                            notSended.Append(cliche);
                                                            notSended.Append("  ");
                                                            PosEncashment pos = logic.CurrentPosEncashment(merchant.Mcc);
                                                            ExecuteDepositedPosEncashment.Instance.Enqueue(pos);
                                                        }
                                                    }
                                                }
                                            }
                                            // Polling stops after the first copy that has data,
                                            // whether or not every pending cliche was matched.
                                            break;
                                        }
                                        attempts--;
                                    }
                                    // The "not closed" heading is added whenever any close failed
                                    // with pending encashments. It is added even if every one was
                                    // resolved from a receipt, which leaves the heading with no
                                    // names.
                                    noClosed.Append("Не закрыт день для клише: ");
                                    foreach (string key in merchNotContains.Keys)
                                    {
                                        string noCloseMerch = $"Не закрыли день для клише {key}";
                                        Logs.PosTerminal.Info(noCloseMerch);
                                        noClosed.Append(key);
                                        noClosed.Append("  ");
                                        ErrorTranslatorViaTelegram.Instance.OnBugReportHandler(2, $"{noCloseMerch}; {merchNotContains[key]}",string.Empty,(uint)Guid.NewGuid().GetHashCode());
                                    }
                                }
                                // The result is "success" or "error", then '|', then one line per
                                // non-empty group. Any unclosed day or any failed first send makes
                                // it "error".
                                string resultType = (noClosed.Length > 0 || notSended.Length > 0) ? "error" : "success";
                                StringBuilder bd = new StringBuilder();
                                bd.Append(resultType).Append("|");
                                if (closed.Length > 0) { bd.Append(closed).Append('\n'); }
                                if (noClosed.Length > 0) { bd.Append(noClosed).Append('\n'); }
                                if (sended.Length > 0) { bd.Append(sended).Append('\n'); }
                                if (notSended.Length > 0) { bd.Append(notSended).Append('\n'); }
                                if (emptyMerchants.Length > 0) { bd.Append(emptyMerchants).Append('\n'); }
                                result = bd.ToString();
                            }
                            else result = "error|POS-терминал не инициирован";
                    }
                    else//При закрытии одного мерчанта закрывается только он
                    {
                        // A cliche that appears more than once in configuration makes
                        // SingleOrDefault throw, and the caller gets "error|" with the message.
                        PosMerchant pm = ApplicationConfig.Instance.PosMerchants.SingleOrDefault(x => x.Cliche == profile);
                        if (pm == null)
                        {
                            result = $"error|Клише {profile} не используется на данном терминале";
                        }
                        else
                        {
                            List<string> operatingParameters = new List<string>(10);
                            string backStr = null;
                            if (Engine.Equipment.Instance.PosTerminal.CloseDay(operatingParameters, profile, out backStr))
                            {
                                Logs.PosTerminal.Info($"Закрыли день для клише {profile}");
                                string day_data = operatingParameters.SingleOrDefault(x => x.StartsWith("day_data"));
                                if (day_data == null)
                                {
                                    result = $"success|Нет платежей для клише: {profile}";
                                }
                                else
                                {
                                    uint amount = Convert.ToUInt32(day_data.Split(new[] { '^' })[1].Split(new[] { ';' })[1]);
                                    string print = operatingParameters.SingleOrDefault(x => x.StartsWith("print")).ToLower();
                                    string[] s = print.Split('\n').SingleOrDefault(x => x.Contains("звiт:")).Trim().Split(new[] { ' ' });
                                    string report = string.Join(" ", s, s.Length - 2, 2);
                                    
                                    PosEncashment pos = logic.CurrentPosEncashment(pm.Mcc);
                                    if (PaymentLogic.SendPosEncashment(pm.Mcc, amount, report) ==
                                        PaymentStatus.Executed)
                                    {
                                        Logs.PosTerminal.Info($"Отправили инкасацию для клише {profile}");
                                        result = $"success|";
                                    }
                                    else
                                    {
                                        // A failed first send is queued for redelivery, and the
                                        // day still counts as closed.
                                        ExecuteDepositedPosEncashment.Instance.Enqueue(pos);
                                        Logs.PosTerminal.Info($"Не отправили инкасацию для клише {profile}");
                                        result = $"error|День закрыт, но инкас. не отправ. с 1-го раза для клише :{profile}";
                                    }
                                }
                            }
                            else
                            {
                                Logs.PosTerminal.Info($"Не закрыли день для клише {profile}");
                                result = $"error|Не закрыли день для клише: {profile}; {backStr}";
                            }
                        }
                    }
                }
                else
                {
                    string backStr = null;
                    if (Engine.Equipment.Instance.PosTerminal != null && Engine.Equipment.Instance.PosTerminal is SSI)
                    {
                        // В случае закрытия дня для отдельного клише
                        if (!string.IsNullOrWhiteSpace(profile))
                        {
                            List<string> operatingParameters = new List<string>(20);
                            
                            if (Engine.Equipment.Instance.PosTerminal.CloseDay(operatingParameters, profile, out backStr))
                            {
                                string amountStr = operatingParameters.SingleOrDefault(x => x.StartsWith("amount", StringComparison.InvariantCultureIgnoreCase));
                                if (!string.IsNullOrEmpty(amountStr))
                                {
                                    // For SSI terminals the parameters are "name^value" pairs. The
                                    // amount is already an integer in minor units, and a missing
                                    // "amount" entry means there were no debits.
                                    uint amount = uint.Parse(amountStr.Split('^')[1]);
                                    // A closed day that has an amount but no "report" entry throws
                                    // here. The outer handler turns that into "error|".
                                    string report = operatingParameters.SingleOrDefault(x => x.StartsWith("report", StringComparison.InvariantCultureIgnoreCase)).Split('^')[1];
                                    PosMerchant merchant = ApplicationConfig.Instance.PosMerchants.SingleOrDefault(x => x.Cliche == profile);
                                    if (merchant == null)
                                    {
                                        ErrorTranslatorViaTelegram.Instance.OnBugReportHandler(2, $"Не найден mcc для клише {profile}", string.Empty, (uint)Guid.NewGuid().GetHashCode());
                                        result = $"error|{profile}";
                                        return result;
                                    }
                                    PosEncashment encashment = logic.CurrentPosEncashment(merchant.Mcc);
                                    if (PaymentLogic.SendPosEncashment(merchant.Mcc, amount, report) == PaymentStatus.Executed)
                                        Logs.PosTerminal.Info($"Отправили инкасацию для клише {profile}");
                                    else
                                    {
                                        Logs.PosTerminal.Info($"Не отправили инкасацию для клише {profile}");
                                        ExecuteDepositedPosEncashment.Instance.Enqueue(encashment);
                                    }
                                }
                                else
                                    Logs.PosTerminal.Info($"Нечего отправлять для клише {profile}, списания не было");
                                // Success is reported even when the first send failed, because the
                                // encashment was queued for redelivery.
                                result = "success|";
                                return result;
                            }
                            ErrorTranslatorViaTelegram.Instance.OnBugReportHandler(2, $"Не закрыли день для клише {profile}", string.Empty, (uint)Guid.NewGuid().GetHashCode());
                            result = $"error|{profile}";
                            return result;
                        }
                        //В случае закрытия дня для всех клише
                        for (byte i = 0; i < ApplicationConfig.Instance.PosMerchants.Length; i++)
                        {
                            List<string> operatingParameters = new List<string>(20);
                            // backStr is shared across merchants, so it keeps the last terminal
                            // answer.
                            if (Engine.Equipment.Instance.PosTerminal.CloseDay(operatingParameters, ApplicationConfig.Instance.PosMerchants[i].Cliche, out backStr))
                            {
                                string amountStr = operatingParameters.SingleOrDefault(x => x.StartsWith("amount", StringComparison.InvariantCultureIgnoreCase));
                                if (!string.IsNullOrEmpty(amountStr))
                                {
                                    if (closed.Length == 0)
                                        closed.Append("Закрыт день для клише: ");
                                    closed.Append(ApplicationConfig.Instance.PosMerchants[i].Cliche).Append("  ");
                                    uint amount = uint.Parse(amountStr.Split('^')[1]);
                                    string report = operatingParameters.SingleOrDefault(x => x.StartsWith("report", StringComparison.InvariantCultureIgnoreCase)).Split('^')[1];
                                    PosEncashment pos = logic.CurrentPosEncashment(ApplicationConfig.Instance.PosMerchants[i].Mcc);
                                    if (PaymentLogic.SendPosEncashment(ApplicationConfig.Instance.PosMerchants[i].Mcc, amount, report) ==
                                        PaymentStatus.Executed)
                                    {
                                        Logs.PosTerminal.Info("Отправили инкасацию для единого клише");
                                        if (sended.Length == 0)
                                            sended.Append("Инкас. отправ. для клише: ");
                                        sended.Append(ApplicationConfig.Instance.PosMerchants[i].Cliche).Append("  ");
                                    }
                                    else
                                    {
                                        Logs.PosTerminal.Info("Не отправили инкасацию для единого клише");
                                        ExecuteDepositedPosEncashment.Instance.Enqueue(pos);
                                        if (notSended.Length == 0)
                                            notSended.Append("Инкас. не отправ. для клише: ");
                                        notSended.Append(ApplicationConfig.Instance.PosMerchants[i].Cliche).Append("  ");
                                    }

                                }
                                else
                                {
                                    Logs.PosTerminal.Info("Нечего отправлять для единого клише, списания не было");
                                    if (emptyMerchants.Length == 0)
                                        emptyMerchants.Append("Нет платежей для клише: ");
                                    emptyMerchants.Append(ApplicationConfig.Instance.PosMerchants[i].Cliche).Append("  ");
                                }
                                continue;
                            }
                            if (noClosed.Length == 0)
                                noClosed.Append("Не закрыт день для клише: ");
                            noClosed.Append(ApplicationConfig.Instance.PosMerchants[i].Cliche).Append("  ");
                            ErrorTranslatorViaTelegram.Instance.OnBugReportHandler(2, $"Не закрыли день для единого клише", string.Empty, (uint)Guid.NewGuid().GetHashCode());
                        }
                        string resultType = (noClosed.Length > 0 || notSended.Length > 0) ? "error" : "success";
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.Append(resultType).Append("|");
                        if (closed.Length > 0) { stringBuilder.Append(closed).Append('\n'); }
                        if (noClosed.Length > 0) { stringBuilder.Append(noClosed).Append('\n'); }
                        if (sended.Length > 0) { stringBuilder.Append(sended).Append('\n'); }
                        if (notSended.Length > 0) { stringBuilder.Append(notSended).Append('\n'); }
                        if (emptyMerchants.Length > 0) { stringBuilder.Append(emptyMerchants).Append('\n'); }
                        result = stringBuilder.ToString();
                    }
                    else
                    {
                        if (Engine.Equipment.Instance.PosTerminal is Ingenico_UC180B)
                        {
                            for (byte i = 0; i < ApplicationConfig.Instance.PosMerchants.Length; i++)
                            {
                                string cliche = ApplicationConfig.Instance.PosMerchants[i].Cliche;
                                byte mcc = ApplicationConfig.Instance.PosMerchants[i].Mcc;
                                // UC180B sums come from the locally accumulated encashment rather
                                // than from the terminal, and the report is always "0". No close
                                // command is sent.
                                uint sum = logic.CurrentPosEncashment(mcc).Amount;
                                if (sum != 0)
                                {
                                    PosEncashment pos = logic.CurrentPosEncashment(mcc);
                                    if (PaymentLogic.SendPosEncashment(mcc, sum, "0") == PaymentStatus.Executed)
                                    {
                                        Logs.PosTerminal.Info($"Отправили инкасацию для клише {cliche}");
                                        if (sended.Length == 0)
                                            sended.Append("Инкас. отправ. для клише: ");
                                        sended.Append(cliche).Append("  ");
                                    }
                                    else
                                    {
                                        Logs.PosTerminal.Info($"Не отправили инкасацию для клише {cliche}");
                                        ExecuteDepositedPosEncashment.Instance.Enqueue(pos);
                                        if (notSended.Length == 0)
                                            notSended.Append("Инкас. не отправ. для клише: ");
                                        notSended.Append(cliche).Append("  ");
                                    }
                                }
                                else
                                {
                                    if (emptyMerchants.Length == 0)
                                        emptyMerchants.Append("Нет платежей для клише: ");
                                    emptyMerchants.Append(cliche).Append("  ");
                                }
                            }
                            string resultType = (noClosed.Length > 0 || notSended.Length > 0) ? "error" : "success";
                            StringBuilder stringBuilder = new StringBuilder();
                            stringBuilder.Append(resultType).Append("|");
                            if (closed.Length > 0) { stringBuilder.Append(closed).Append('\n'); }
                            if (noClosed.Length > 0) { stringBuilder.Append(noClosed).Append('\n'); }
                            if (sended.Length > 0) { stringBuilder.Append(sended).Append('\n'); }
                            if (notSended.Length > 0) { stringBuilder.Append(notSended).Append('\n'); }
                            if (emptyMerchants.Length > 0) { stringBuilder.Append(emptyMerchants).Append('\n'); }
                            result = stringBuilder.ToString();
                        }
                        else
                        {
                            if (Engine.Equipment.Instance.PosTerminal is Ingenico_UC160B)
                            {
                                for (byte i = 0; i < ApplicationConfig.Instance.PosMerchants.Length; i++)
                                {
                                    string cliche = ApplicationConfig.Instance.PosMerchants[i].Cliche;
                                    if (!string.IsNullOrEmpty(profile) && profile != cliche)
                                        continue;
                                    byte mcc = ApplicationConfig.Instance.PosMerchants[i].Mcc;
                                    // UC160B closes only merchants with a non-zero local sum. The
                                    // terminal is addressed by mcc rather than by cliche, and a
                                    // profile limits the run to that one cliche.
                                    uint sum = logic.CurrentPosEncashment(mcc).Amount;
                                    if (sum != 0)
                                    {
                                        List<string> operatingParameters = new List<string>(10);
                                        if (Engine.Equipment.Instance.PosTerminal.CloseDay(operatingParameters, mcc.ToString(), out backStr))
                                        {
                                            // The first parameter's value after '^' is taken as
                                            // the amount to send.
                                            uint amount = Convert.ToUInt32(operatingParameters[0].Split(new[] { '^' })[1]);
                                            PosEncashment pos = logic.CurrentPosEncashment(mcc);
                                            if (PaymentLogic.SendPosEncashment(mcc, amount, "0") == PaymentStatus.Executed)
                                            {
                                                Logs.PosTerminal.Info($"Отправили инкасацию для клише {cliche}");
                                                if (sended.Length == 0)
                                                    sended.Append("Инкас. отправ. для клише: ");
                                                sended.Append(cliche).Append("  ");
                                            }
                                            else
                                            {
                                                Logs.PosTerminal.Info($"Не отправили инкасацию для клише {cliche}");
                                                ExecuteDepositedPosEncashment.Instance.Enqueue(pos);
                                                if (notSended.Length == 0)
                                                    notSended.Append("Инкас. не отправ. для клише: ");
                                                notSended.Append(cliche).Append("  ");
                                            }
                                            continue;
                                        }
                                        // As with VeriFone, a failed close is reported only when
                                        // New encashments remain for that mcc.
                                        if (TotalStorage.Instance.PosEncashmentData.Count(mcc, IncassationStatus.New) > 0)
                                            merchNotContains.Add(cliche,backStr);
                                    }
                                    else
                                    {
                                        if (emptyMerchants.Length == 0)
                                            emptyMerchants.Append("Нет платежей для клише: ");
                                        emptyMerchants.Append(cliche).Append("  ");
                                    }
                                }
                                if (merchNotContains.Count > 0)
                                {
                                    noClosed.Append("Не закрыт день для клише: ");
                                    foreach (string key in merchNotContains.Keys)
                                    {
                                        string noCloseMerch = $"Не закрыли день для клише {key}";
                                        Logs.PosTerminal.Info(noCloseMerch);
                                        noClosed.Append(key);
                                        noClosed.Append("  ");
                                        ErrorTranslatorViaTelegram.Instance.OnBugReportHandler(2, $"{noCloseMerch}; {merchNotContains[key]}",string.Empty,(uint)Guid.NewGuid().GetHashCode());
                                    }
                                }
                                string resultType = (noClosed.Length > 0 || notSended.Length > 0) ? "error" : "success";
                                StringBuilder stringBuilder = new StringBuilder();
                                stringBuilder.Append(resultType).Append("|");
                                if (closed.Length > 0) { stringBuilder.Append(closed).Append('\n'); }
                                if (noClosed.Length > 0) { stringBuilder.Append(noClosed).Append('\n'); }
                                if (sended.Length > 0) { stringBuilder.Append(sended).Append('\n'); }
                                if (notSended.Length > 0) { stringBuilder.Append(notSended).Append('\n'); }
                                if (emptyMerchants.Length > 0) { stringBuilder.Append(emptyMerchants).Append('\n'); }
                                result = stringBuilder.ToString();
                            }
                            else
                            {
                                // Unknown terminal types, including a null terminal, return
                                // "error|" with no text.
                                result = "error|";
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logs.AppError.Error(e.ToString());
                result = $"error|{e.Message}";
            }
            return result;
        }

        private string GetOperationStatusCommand_OnExecuted(string receipt, string cheque, bool needPay)
        {
            string operationInfo;
            // The terminal counts as uninitialised if it is null or has no address.
            if (Engine.Equipment.Instance.PosTerminal == null || string.IsNullOrEmpty(Engine.Equipment.Instance.PosTerminal.Address))
                operationInfo = "error|POS терминал не инициализирован";
            else
            {
                Payment pay;
                try
                {
                    pay = TotalStorage.Instance.PaymentsData.LoadByCheque(cheque);
                }
                catch (Providers.Storage.ObjectNotFoundException)
                {
                    return "error|Платеж не найден в БД терминала";
                }
                List<string> parametres = new List<string>();
                // если это платеж из корзины
                if (pay.GroupId != 0)
                {
                    Logs.AMQ.Debug($"платеж из корзины {pay.GroupId}");
                    PaymentsInBasket basket;
                    try
                    {
                        basket = TotalStorage.Instance.PaymentsGroupData.Load(pay.GroupId);
                        if (basket.Payments == null || basket.Payments.Length == 0)
                        {
                            // An empty stored basket is rebuilt from its payments so their cheque
                            // ids can be logged.
                            IEnumerable<Payment> payments = TotalStorage.Instance.PaymentsData.LoadForGroup(pay.GroupId);
                            List<IPayment> iPayments = new List<IPayment>();
                            foreach (Payment payment in payments)
                            {
                                iPayments.Add(PaymentReduced.ConvertFromPayment(payment));
                            }
                            basket.Payments = iPayments.ToArray();
                        }
                        StringBuilder tempPay = new StringBuilder(500);
                        // Each basket payment is cast to PaymentReduced. Any other IPayment
                        // implementation throws InvalidCastException, which is not caught here.
                        foreach (PaymentReduced p in basket.Payments)
                        {
                            tempPay.Append(p.ChequeId);
                            tempPay.Append(" ");
                        }
                        Logs.AMQ.Debug("Платежи в корзине: " + tempPay);
                    }
                    catch (Providers.Storage.ObjectNotFoundException)
                    {
                        return "error|Корзина платежей не найден в БД терминала";
                    }

                    // Already sent or currently being completed baskets return before the terminal
                    // is asked, so the money cannot be added twice.
                    if (basket.Status == PaymentStatus.Waiting || basket.Status == PaymentStatus.Posted)
                    {
                        return "success|Деньги списались и платеж был отправлен ранее";
                    }
                    if (basket.Status == PaymentStatus.Depositing || basket.Status == PaymentStatus.Redepositing)
                    {
                        return "success|Деньги списались и платеж пытается провестись";
                    }
                    bool statusReceived = false;
                    try
                    {
                        statusReceived = GetPosOperationStatus(parametres, receipt);
                    }
                    catch (TimeoutException)
                    {
                        return "error|Не удалось получить статус. Попробуйте позже";
                    }
                    if (statusReceived)
                    {
                        basket.POS = new Dictionary<string, object>();
                        decimal amount = ParsePosResponce(parametres, basket.POS);
                        if (amount > decimal.Zero)
                        {
                            // OperationStatus is 0 when the caller asks for payment and -1 when it
                            // only records the debit.
                            if (needPay) basket.POS.Add("OperationStatus", 0);
                            else basket.POS.Add("OperationStatus", -1);
                            PaymentLogicBasket.AddMoney(amount, basket, needPay);
                            ExecuteDepositedPaymentsBasket.Instance.Enqueue(basket);
                            return "success|Платеж отправлен на допроводку";
                        }
                        else
                            return "success|Списания не было";
                    }
                    else
                        return "success|Списания не было";
                }
                // платеж не в составе корзины
                else
                {
                    Logs.AMQ.Debug("платеж не в составе корзины");
                    CommissionsLogic.Instance.SetActualCommissions(pay.Type, pay.Commissions, pay.AcquiringCommissions, true, pay.ItemId);
                    // The early status checks apply only to payments that already have an
                    // encashment. The same checks repeat after the terminal confirms a debit.
                    if (pay.PosEncashmentGuid != 0)
                    {
                        if (pay.Status == PaymentStatus.Waiting || pay.Status == PaymentStatus.Posted)
                            return "success|Деньги списались и платеж был отправлен ранее";
                        if (pay.Status == PaymentStatus.Depositing || pay.Status == PaymentStatus.Redepositing)
                            return "success|Деньги списались и платеж пытается провестись";
                    }
                    bool statusReceived = false;
                    try
                    {
                        statusReceived = GetPosOperationStatus(parametres, receipt);
                    }
                    catch (TimeoutException)
                    {
                        return "error|Не удалось получить статус. Попробуйте позже";
                    }
                    if (statusReceived)
                    {
                        pay.POS = new Dictionary<string, object>();
                        decimal amount = ParsePosResponce(parametres, pay.POS);
                        if (amount > decimal.Zero)
                        {
                            if (pay.Status == PaymentStatus.Waiting || pay.Status == PaymentStatus.Posted)
                                return "success|Деньги списались и платеж был отправлен ранее";
                            else if (pay.Status == PaymentStatus.Depositing || pay.Status == PaymentStatus.Redepositing)
                                return "success|Деньги списались и платеж пытается провестись";
                            if (needPay) pay.POS.Add("OperationStatus", 0);
                            else pay.POS.Add("OperationStatus", -1);
                            PaymentLogic logic = new PaymentLogic(pay);
                            Logs.Payments.Debug("ItemId платежа через pos-терминал {0}", pay.ItemId);
                            var item = ApplicationConfig.Instance.Dictionaries.GetItem(pay.ItemId);
                            if (item == null)
                                Logs.Payments.Debug($"Item не найден");
                                
                            // If the item is missing, the debug line is logged and the money
                            // goes to the POS encashment of MCC 0.
                            logic.AddMoney(amount, item?.Mcc ?? 0, needPay);

                            // проводим платеж по счету
                            PaymentAgregateAnswer answer = logic.Pay();
                            // IsNotSteel means the payment was not completed now. It is queued for
                            // a further attempt, and the caller is still told success.
                            if (answer.Answer == PaymentAgregateAnswerType.IsNotSteel)
                            {
                                ExecuteDepositedPayments.Instance.Enqueue(logic.GetCurrentPayment());
                                return "success|Платеж отправлен на допроводку";
                            }
                            return "success|Платеж отправлен";
                        }
                        else
                            return "success|Списания не было";
                    }
                    else
                        return "success|Списания не было";
                }
            }
            return operationInfo;
        }

        /// <summary>
        /// Метод получения информации о списании средств с терминала
        /// </summary>
        /// <param name="parametres">список выходных параметров с pos-терминала</param>
        /// <param name="receipt">номер квитанции на выставленную сумму</param>
        /// <returns>true - если данные есть, false - если данных не оказалось</returns>
        internal bool GetPosOperationStatus(List<string> parametres, string receipt)
        {
            // The terminal is asked up to 6 times with 10 seconds between timeouts, about a minute
            // in all, before TimeoutException reaches the caller. Other exceptions pass through at
            // once.
            byte attempts = 0;
            while (attempts < 6)
            {
                try
                {
                    bool status = Engine.Equipment.Instance.PosTerminal.GetOperationStatus(parametres, receipt,
                        1);
                    return status;
                }
                catch (TimeoutException)
                {
                    Thread.Sleep(10000);
                }
                attempts++;
            }
            throw new TimeoutException();
        }

        /// <summary>
        /// Парсинг ответа полученного от POS-терминала в словарь
        /// </summary>
        /// <param name="parametres">ответ pos-терминала</param>
        /// <param name="posParametres">выходной список параметров</param>
        /// <returns>денежная сумма</returns>
        decimal ParsePosResponce(List<string> parametres, Dictionary<string, object> posParametres)
        {
            decimal result = 0;
            foreach (string s in parametres)
            {
                // Entries without '^' are skipped. Keys not listed below are logged but not
                // stored.
                if (!s.Contains("^"))
                    continue;
                string[] resultStr = s.Split('^');
                Logs.Payments.Info(s);
                switch (resultStr[0])
                {
                    case "amount":
                        // Dictionary.Add throws if the terminal repeats a key.
                        posParametres.Add("Amount", Convert.ToInt32(resultStr[1]));
                        // The terminal reports amounts in minor units, so 12345 becomes 123.45.
                        // The raw integer is kept under "Amount" and only the returned decimal is
                        // divided.
                        result = (decimal)Convert.ToInt32(resultStr[1])/100;
                        break;
                    case "currency":
                        posParametres.Add("Currency", Convert.ToInt32(resultStr[1]));
                        break;
                    case "receipt":
                        posParametres.Add("TransactionId", Convert.ToInt32(resultStr[1]));
                        break;
                    case "trans_rcpt":
                        posParametres.Add("TransactionReceipt", Convert.ToInt32(resultStr[1]));
                        break;
                    case "rrn":
                        posParametres.Add("TransactionCode", Convert.ToInt64(resultStr[1]));
                        break;
                    case "approval":
                        posParametres.Add("TransactionApproval", resultStr[1]);
                        break;
                    case "date_time":
                        // The separators are inserted from the rightmost position to the leftmost
                        // so earlier indices stay valid. A 14-digit value in the form
                        // YYYYMMDDhhmmss becomes "YYYY-MM-DD hh:mm:ss". A value shorter than 12
                        // characters makes Insert throw.
                        resultStr[1] = resultStr[1].Insert(12, ":");
                        resultStr[1] = resultStr[1].Insert(10, ":");
                        resultStr[1] = resultStr[1].Insert(8, " ");
                        resultStr[1] = resultStr[1].Insert(6, "-");
                        resultStr[1] = resultStr[1].Insert(4, "-");
                        posParametres.Add("DateTime", resultStr[1]);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Проверить, установлен ли SSD-диск в терминале
        /// </summary>
        static void CheckSSD()
        {
            bool diskIsSSD = false;
            bool trimIsSupported = false;
            // The disk is counted as SSD only if smartctl output for /dev/sda contains "solid
            // state device".
            Helper.SystemCommand("smartctl", "-a /dev/sda", null, true, false, (sender, args) =>
            {
                if (!String.IsNullOrWhiteSpace(args.Data) && args.Data.ToLower().Contains("solid state device")) 
                    diskIsSSD = true;
            }, out _);
            if (diskIsSSD)
            {
                GettingHardwareInfo.Instance.IsSSD = true;
                Thread.Sleep(5000);
                // The arguments include a pipe. Whether grep applies depends on how SystemCommand
                // runs them, and the callback checks for the full TRIM phrase either way.
                Helper.SystemCommand("hdparm", "-I /dev/sda | grep 'TRIM supported'", null, true, false, (sender, args) =>
                {
                    if (!String.IsNullOrWhiteSpace(args.Data) && args.Data.ToLower().Contains("data set management trim supported"))
                    {
                        trimIsSupported = true;
                    }
                }, out _);
                // A warning event is sent when an SSD lacks TRIM. Nothing is sent if the client is
                // null.
                if (!trimIsSupported)
                    ClientMQ.Instance?.Send(EventCreator.BP, EventType.BPSSDIsNotSupportTrim, "Попередження!!! Застосовується SSD без підтримки TRIM");
                // The fstab scan only logs a match and changes no state.
                using (StreamReader sr = new StreamReader("/etc/fstab"))
                {
                    while (true)
                    {
                        string line = sr.ReadLine();
                        if (line == null)
                        {
                            break;
                        }
                        if (line.ToLower().Contains("nodev,nosuid,size=1g"))
                        {
                            Logs.Main.Debug("fstab новый");
                            break;
                        }
                    }
                }

            }
        }

        public void AddClickButton(string unit, string ident)
        {
            _queueClickButton.Enqueue(new ClickButton(DateTime.Now, ident, unit));
            // The flag is a hint without locking. It is cleared only when a dequeue comes up
            // empty, so a click added at the same moment is picked up on a later call.
            _queueClickButtonsNotEmpty = true;
        }
        
        public void DequeueClickButton()
        {
            if (!_queueClickButtonsNotEmpty)
                return;
            // A single click is stored at once on this thread. Larger queues are sent as one
            // batched INSERT in the background.
            if (_queueClickButton.Count==1)
            {
                if (_queueClickButton.TryDequeue(out ClickButton clickButton))
                    TotalStorage.Instance.ClickScreen.ClickOnButton(clickButton);
                else _queueClickButtonsNotEmpty = false;
            }
            else if(_queueClickButton.Count>1)
            {
                StringBuilder commandString = new StringBuilder(10000);
                commandString.Append("INSERT INTO ClickButtons (Unit, Ident, Date, Milliseconds) VALUES ");
                if (!_queueClickButton.TryDequeue(out ClickButton clickButton))
                {
                    _queueClickButtonsNotEmpty = false;
                    return;
                }
                commandString.Append(clickButton.ToValue());
                // The first row plus up to 5 more makes at most 6 clicks per statement. The rest
                // wait for the next call.
                for (byte i = 0; i < 5; i++)
                {
                    if (!_queueClickButton.TryDequeue(out clickButton))
                    {
                        _queueClickButtonsNotEmpty = false;
                        break;
                    }
                    commandString.Append(",");
                    commandString.Append(clickButton.ToValue());
                }
                // The statement is built before the task starts. A failed insert is only logged,
                // and those clicks are not requeued.
                Task.Run(() =>
                {
                    try
                    {
                        TotalStorage.Instance.ClickScreen.ClickOnButton(commandString.ToString());
                    }
                    catch (Exception e)
                    {
                        Logs.AppError.Error(e.ToString());
                    }
                });
            }
        }

        void CronTab_Instance_OnChangeResolution(float scaleX, float scaleY)
        {
            ResolutionScale = new [] { scaleX, scaleY };
        }

        public static void UpdateClientKey()
        {
            MD5 md = new MD5CryptoServiceProvider();
            string motherboardSerial = string.Empty;
            string serialV = string.Empty;
            try
            {
                if (ApplicationConfig.Instance.OS == "arm")
                {
                    Helper.SystemCommand("/bin/bash", "-c \"cat /proc/cpuinfo | grep Serial\"", null, true, false,
                        (sender, args) =>
                        {
                            if (string.IsNullOrWhiteSpace(args.Data) || !args.Data.Contains(":"))
                                return;
                            string[] temp = args.Data.Split(':');
                            // On ARM the serial comes from the "Serial : value" line of cpuinfo.
                            // Lines with more than one ':' are ignored.
                            if (temp.Length == 2)
                                motherboardSerial = temp[1].Trim();
                        }, out _);
                }
                else
                {
                    Helper.SystemCommand("/bin/bash", "-c \"lshw | grep configuration | grep uuid\"", null, true, false,
                        (sender, args) =>
                        {
                            if (String.IsNullOrWhiteSpace(args.Data))
                                return;
                            const string UUID = "uuid";
                            int indx = args.Data.IndexOf(UUID, StringComparison.InvariantCultureIgnoreCase);
                            if (indx < 0)
                                return;
                            // The text after "uuid" and one separator character is taken as the
                            // serial. With several matching lines, the last one wins.
                            motherboardSerial = args.Data.Substring(indx + UUID.Length + 1);
                            Logs.Main.Info("Серийный номер материнской платы {0}", motherboardSerial);
                        }, out _);
                }
            }
            catch (Exception e)
            {
                Logs.AppError.Warning("Ошибка формирования ключа {0}", e.Message);
            }

            try
            {
                serialV = TotalStorage.Instance.SettingsData.Load<ValidatorSettings>().Serial;
            }
            catch (Exception e)
            {
                Logs.AppError.Warning("Ошибка формирования ключа {0}", e.Message);
            }
            if(!String.IsNullOrEmpty(motherboardSerial) || !String.IsNullOrEmpty(serialV))
            {
                // The key is the uppercase-or-lowercase hex MD5 of the UTF-16 bytes of the board
                // serial followed by the validator serial, as HexHelper produces it. Either part
                // alone is enough, and changing either part changes the key.
                AppConfig.ClientKey = HexHelper.ToString(md.ComputeHash(Encoding.Unicode.GetBytes(motherboardSerial + serialV)));
                ApplicationConfig.Instance.Point.ClientKey = AppConfig.ClientKey;
                // The point is stored only when login and password are set. Otherwise the new key
                // lives only in memory.
                if (!String.IsNullOrEmpty(ApplicationConfig.Instance.Point.Login) && !String.IsNullOrEmpty(ApplicationConfig.Instance.Point.Password))
                    TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.Point);
            }
            else Logs.AppError.Error("Не получен серийный номер ни от купюроприемника ни от материнской платы");
        }
        #region Обработка платежей, не подходящих по требования 
        /// <summary>
        /// Проверка раздела каталога на неподходящий
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool IsNonSuitableItems(int id)
        {
            // An item also counts as non-suitable when its types include 16.
            return _nonSuitableItemsIds.Contains(id) || ApplicationConfig.Instance.Dictionaries.GetItem(id).Types.Contains((short)16);
        }
        #endregion Обработка платежей, не подходящих по требования 
        #region Работа с пожеланиями операторам в чеках
        /// <summary>
        /// Выдает следующее пожелание, которые будет отображено на чековой ленте
        /// </summary>
        /// <returns></returns>
        public string GetWish()
        {
            if (!ApplicationConfig.Instance.OtherSettings.PrintWishes || _wishesMissing)
                return String.Empty;
            else
            {
                // Wishes rotate in a round robin. The index wraps to 0 after the last key.
                if (_currentWish == _wishesKeys.Length)
                    _currentWish = 0;
                return Environment.NewLine + TotalStorage.Instance.WishesData.Load(_wishesKeys[_currentWish++]).Text;
            }
        }
        #endregion Работа с пожеланиями операторам в чеках
        /// <summary>
        /// Маска на реквизиты клиента
        /// </summary>
        /// <param name="itemId"></param>
        /// <param name="details"></param>
        /// <returns></returns>
        public string[] CreateSubtitution(int itemId, string[] details)
        {
            string[] needSubtituteDetais = null;
            Item item = ApplicationConfig.Instance.Dictionaries.GetItem(itemId);
            if (item == null)
            {
                Providers.Network.NetworkCommons.SendBug(new NullReferenceException("Item " + itemId + " відсутній на терміналі"), true);
                return details;
            }
            // Masking applies only when some field mask has '?'. Otherwise the method returns
            // null, not the input.
            if (item.InputFields.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Mask) && x.Mask.Contains('?')) != null)
            {
                needSubtituteDetais = new string[details.Length];
                StringBuilder sb = new StringBuilder(20);
                for (byte i = 0; i < item.InputFields.Count(); i++)
                {
                    if (!string.IsNullOrEmpty(item.InputFields.ElementAt(i).Mask))
                    {
                        // Dashes and brackets are stripped so mask positions match the raw detail
                        // characters. For example, mask "??-12" becomes "??12", and detail "ab12"
                        // becomes "**12". Each detail must be at least as long as its stripped
                        // mask.
                        string mask = item.InputFields.ElementAt(i).Mask.Replace("-", "").Replace("(", "").Replace(")", "");
                        for (byte j = 0; j < mask.Length; j++)
                        {
                            sb.Append(mask[j] == '?' ? '*' : details[i][j]);
                        }
                        needSubtituteDetais[i] = sb.ToString();
                        sb.Clear();
                    }
                    else
                        needSubtituteDetais[i] = details[i];
                }
            }
            return needSubtituteDetais;
        }

        /// <summary>
        /// Метод автообнаружения рекламного ПЗ и загрузки контента.
        /// Содержит заплатки на новый рекламный проигрыватель и билинг
        /// </summary>
        public static void DetectAdvertisingSoftware()
        {
            try
            {
                if (ApplicationConfig.Instance.OtherSettings.TwoDisplays)
                {
                    //пока нет информации о рекламе, будем грузить 
                    if (TotalStorage.Instance.AdvertisingData.Count() == 0)
                    {
                        var contentArray = new BillingProtocol().GetAdvContent();
                        if (contentArray.Length > 0)
                        {
                            TotalStorage.Instance.AdvertisingData.Store(contentArray);
                            TotalStorage.Instance.AdvertisingData.SaveLoginPassword(ApplicationConfig.Instance.Point.Login, ApplicationConfig.Instance.Point.Password, ApplicationConfig.Instance.Point.ClientKey);
                        }
                    }
                    var advFile = ApplicationConfig.Instance.WorkDir + System.IO.Path.DirectorySeparatorChar + "Advertising" + System.IO.Path.DirectorySeparatorChar + "Advertising.Starter.exe";
                    //загрузка ПО
                    if (!File.Exists(advFile) 
                        || System.Reflection.Assembly.LoadFile(advFile).GetName().Version.ToString() != "1.1.0.0")
                    {
                        Dictionary<string, string> parameters = new Dictionary<string, string>();
                        parameters.Add("file", "advertising.tar.lzma");
                        ClientMQ.AddAnyCommand(Providers.Network.CommandType.SetupPatch, parameters);
                        
                        return;
                    }
                }
                //Временная заплатка
                var ipServer = ConfigurationManager.AppSettings["ipAdv"];
                // A locally running Advertising.Starter overrides the configured server with
                // loopback, which skips the mount.
                Helper.SystemCommand("/bin/bash", "-c \"ps -ax | grep Advertising.Starter | grep -v grep\"", null, true, false, (sender, args) =>
                {
                    if (string.IsNullOrWhiteSpace(args.Data) || !args.Data.Contains("Advertising.Starter"))
                        return;
                    ipServer = "127.0.0.1";
                    Engine.TraceEvent.SendProcess(@"Виявлена локальна програма для показу реклами");
                }, out _);
                if (!String.IsNullOrWhiteSpace(ipServer) && ipServer != "127.0.0.1")
                {
                    // The host must contain only letters, digits, dots and dashes before it is
                    // placed in the shell command.
                    if (Regex.IsMatch(ipServer, @"^[A-Za-z0-9.\-]+$") &&
                        Helper.SyscallSystem("mount -t cifs  -o user=root,password=PASSWORD_PLACEHOLDER //" + ipServer + "/db " + Directory.GetParent(ApplicationConfig.Instance.WorkDir).FullName + "/Data/Remote") == 0)
                    {
                        Logs.Main.Info("Второй системник примонтировали успешно");
                        Engine.TraceEvent.SendProcess(@"Спільний рекламний ресурс примонтований успішно");
                        
                        //ждем чтобы письмо успелось переписаться и полностью закрыться гдето, после чего должен пройти check_modify с размонтированием
                        Thread.Sleep(5000);

                        if (!String.IsNullOrEmpty(ApplicationConfig.Instance.Point.Login) && !String.IsNullOrEmpty(ApplicationConfig.Instance.Point.Password) && !String.IsNullOrEmpty(ApplicationConfig.Instance.Point.ClientKey))
                        {
                            TotalStorage.Instance.AdvertisingData.SaveLoginPassword(ApplicationConfig.Instance.Point.Login, ApplicationConfig.Instance.Point.Password, ApplicationConfig.Instance.Point.ClientKey);
                            Thread.Sleep(5000);
                        }
                        // The share is unmounted after the credentials are written. The waits give
                        // the remote side time to finish with the file.
                        if (Helper.SyscallSystem("umount " + Directory.GetParent(ApplicationConfig.Instance.WorkDir).FullName + "/Data/Remote") == 0)
                            Logs.Main.Info("Отмонтировали второй системник");

                    }
                    return;
                }
                // пишем пароли, если файл, который лежит на удаленном терминале, присутствует
                if (File.Exists(Directory.GetParent(ApplicationConfig.Instance.WorkDir).FullName + "/Data/Remote" + "/Advertising2.sqlite") && !String.IsNullOrEmpty(ApplicationConfig.Instance.Point.Login) && !String.IsNullOrEmpty(ApplicationConfig.Instance.Point.Password) && !String.IsNullOrEmpty(ApplicationConfig.Instance.Point.ClientKey))
                {
                    TotalStorage.Instance.AdvertisingData.SaveLoginPassword(ApplicationConfig.Instance.Point.Login, ApplicationConfig.Instance.Point.Password, ApplicationConfig.Instance.Point.ClientKey);
                }

                Engine.TraceEvent.SendProcess(@"Рекламне ПЗ не використовується або неналаштоване");

            }
            catch (Exception ex)
            {
                Logs.AppError.Error(ex.ToString());
            }
        }

        public static Bitmap CreateQr(string url, int blockSize = 7)
        {
            PayloadGenerator.Url p = new PayloadGenerator.Url(url);
            string b = p.ToString();

            QRCodeGenerator generator = new QRCodeGenerator();
            // ECC level L gives the smallest code for a given URL.
            QRCodeData qrData = generator.CreateQrCode(b, QRCodeGenerator.ECCLevel.L);
#if NET
            // На .NET 10 (Linux) в QRCoder нет QRCode (только Windows): та же картинка через BMP
            Bitmap rendered = new Bitmap(new MemoryStream(new BitmapByteQRCode(qrData).GetGraphic(blockSize)));
#else
            QRCode qrCode = new QRCode(qrData);
            Bitmap rendered = qrCode.GetGraphic(blockSize);
#endif
            // The square side is the rendered width rounded down to a multiple of 8, so a
            // 203-pixel render gives 200. The offset on the next line is then (200 - 203) / 2,
            // which is -1 in integer division, so the code is drawn one pixel up and left and its
            // far edge is cropped. When the width is already a multiple of 8 the offset is 0 and
            // the image is copied unchanged.
            int size = rendered.Width / 8 * 8;
            Bitmap square = new Bitmap(size, size);
            Graphics graphics = Graphics.FromImage(square);
            graphics.DrawImage(rendered, (size - rendered.Width) / 2, (size - rendered.Width) / 2);
            rendered.Dispose();
            graphics.Dispose();
            return square;
        }
    }
}
