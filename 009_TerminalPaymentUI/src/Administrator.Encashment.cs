/*
 * Runs the encashment part of the administrator screen: listing stored encashments, checking the
 * open one against the billing server, sending the current money encashment and printing its
 * receipt from a configured template. SendEncashment reads the current encashment from
 * PaymentLogic and sends it. It refreshes the list, reports the outcome, queues the encashment for
 * later delivery when it was not delivered, and then calls PrintIncass. PrintIncass resolves the
 * cashier and builds the receipt text through CreateEncashmentCheque. Methods share _incassations,
 * _user and Commons.IncassFromBilling; the billing copy is fetched once by GetIncassFromServer and
 * reused by later checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;


using XNA.Controls;

using Terminal.Entities;
using Terminal.Engine;
using Terminal.Logic.LifeCycle;
using Terminal.Logic.Payments;
using Terminal.Mediator;
using Terminal.Providers;
using Terminal.Providers.Hardware.BillValidator;
using Terminal.Providers.Hardware.Modem;
using Terminal.Providers.Hardware.Printer;
using Terminal.Providers.Hardware.PosTerminal;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Security;
using Terminal.Providers.Storage;
using Terminal.Service;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

using MessageBox = XNA.Controls.MessageBox;
using Cheque = Terminal.Entities.Cheque;

namespace Terminal.Payment.UI
{
  internal partial class Administrator : Screen
  {
    #region Methods

    #region Private

    /// <summary>
    /// If the billing call to change the message status returns false, the same call is wrapped as
    /// a deposited task with its method name and arguments and queued, so the status change is
    /// retried later instead of being lost.
    /// </summary>
    private void DeleteMessage(ulong messageId)
    {
      if (!new BillingProtocol().ChangeStatusSupportMessage(messageId, _user.CashierId))
      {
        DepositionTask depositionTask = DepositionTask.CreateObject<DepositedSending>(DepositedSending.Instance, "DepositedChangeMessageStatus",
          new object[]
          {
            messageId,
            _user.CashierId
          }, TaskType.Common);

        ExecuteDepositionTask.Instance.Enqueue(depositionTask);
      }
    }

    /// <summary>
    /// The label Tag holds the encashment Uid set in UpdateEcashmentList; that Uid is looked up in
    /// _incassations to show its details, and Commons.CurentTime is set back to Commons.MaxTime.
    /// </summary>
    private void ListBoxIncassations_OnCnahgeSelectedItem(object sender, int index)
    {
      Label label = sender as Label;
      _selectedEncashmentId = Convert.ToUInt64(label.Tag);
      var currentIncass = _incassations.FirstOrDefault(x => x.Uid == _selectedEncashmentId);
      this.FillIncass(currentIncass);
      Commons.CurentTime = Commons.MaxTime;
    }

    /// <summary>
    /// Opens the repair page only after the billing copy of the open encashment is available; the
    /// callback clears _repair and removes the page, while _repair is set to true once Initialize
    /// has been called.
    /// </summary>
    private void ToAdditionalFunction(Control control)
    {
      if (!GetIncassFromServer()) return;
      RepairIncass.Instance.Initialize(() =>
      {
        _repair = false;
        RepairIncass.Instance.Remove(InterfacePage.Repair);
      });
      _repair = true;
    }

    // печатает инкассацию
    internal void PrintIncass(Incassation incassation, string status, int count, string address, User user = null, uint externalPointId = 0,
      uint internalPointId = 0)
    {
      // The cashier is resolved in order: the explicit argument, then the screen's _user, then
      // SendIncass.Instance.User, and finally a placeholder whose FullName is "unknown".
      if (user == null)
      {
        if (_user == null)
        {
          if (SendIncass.Instance.User != null)
          {
            user = SendIncass.Instance.User;
          }
          else
          {
            user = new User {FullName = "unknown" };
          }
        }
        else
        {
          user = _user;
        }
      }

      // Without an encashment or a printer nothing is printed; the state of both is only logged.
      if (incassation == null || Equipment.Instance.Printer == null)
      {
        Logs.Main.Info("incassation = {0} Equipment.Instance.Printer = {1}", incassation != null ? incassation.Uid.ToString() : "NULL",
          Equipment.Instance.Printer != null ? Equipment.Instance.Printer.GetPrinterName() : "NULL");
        return;
      }

      // The first enabled encashment template is used; a point id of 0 means the configured point
      // id or display id is taken instead.
      ChequeTemplate template = ApplicationConfig.Instance.ChequeTemplate.EncashmentTemplates.FirstOrDefault(x => x.IsEnabled);
      Cheque cheque = CreateEncashmentCheque(template, internalPointId != 0 ? internalPointId : ApplicationConfig.Instance.Point.Id,
        externalPointId != 0 ? externalPointId : ApplicationConfig.Instance.Point.DisplayPointId, address, incassation, status
        , user);
      if (cheque != null)
      {
        Logs.Printer.Debug("Печатаем инкассацию");
        PrinterStatus pStatus = PrinterStatus.OK;

        // Prints count copies, waiting 3 seconds before each one; only the status of the last copy
        // is kept. For example count 2 gives two PrintReceipt calls, 6 seconds of waiting, and the
        // second status. With count 0 nothing prints and OK is reported.
        for (byte i = 0; i < count; i++)
        {
          Thread.Sleep(3000);
          pStatus = Equipment.Instance.Printer.PrintReceipt(cheque);
        }

        // Out of paper and unknown status get their own events; any other status value is cast to
        // EventType and sent as is.
        switch (pStatus)
        {
          case PrinterStatus.OutOfPaper:
            ClientMQ.Instance.Send(EventCreator.IPSCashTerminals, EventType.PrinterStatusOutOfPaper, null);
            break;
          case PrinterStatus.PrinterStatusUnknown:
            ClientMQ.Instance.Send(EventCreator.DeviceAPI, EventType.PrinterStatusUnknown, "при друкуванні");
            break;
          default:
            ClientMQ.Instance.Send(EventCreator.DeviceAPI, (EventType)pStatus, null);
            break;
        }

        // The final status is also passed to Commons.SendPrinterStatus with the same context text
        // as the unknown-status event.
        Commons.SendPrinterStatus(pStatus, "при друкуванні");
      }
    }

    /// <summary>
    /// Builds a cheque in four stages: fill a tag dictionary from the encashment, add empty entries
    /// for every keyword the template uses, replace empty entries with template defaults, then
    /// render each template line by substituting tags.
    /// </summary>
    internal static Cheque CreateEncashmentCheque(ChequeTemplate template, uint pointId, uint displayedPointId, string address,
      Incassation incassation, string status, User user = null
    )
    {
      Dictionary<string, string> dictionaryTags = new Dictionary<string, string>(40);
      // The query finds any coin nominal with a positive count; a non-null result only means
      // coins are present.
      Incassation.MoneyNominalForEncashment countedCoin =
        incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Coin && x.Count > 0);
      string[] currentTemplate;

      // With no coins, template lines starting with '#' are dropped. With coins, all lines are
      // kept and the coin totals are added, while the '#' prefix is stripped later during
      // rendering.
      if (countedCoin == null)
        currentTemplate = template.Template.Where(x => !x.StartsWith("#", StringComparison.Ordinal)).ToArray();
      else
      {
        currentTemplate = template.Template.ToArray();
        dictionaryTags.Add("CoinsCount", incassation.GetTotalCountCoins().ToString());
        dictionaryTags.Add("CoinsSum", incassation.GetTotalAmountCoins().ToCurrencyString());
      }

      dictionaryTags.Add("PointId", pointId.ToString());
      dictionaryTags.Add("PointAddress", address);
      dictionaryTags.Add("CashierName", user.FullName);
      // Closing date and current time use the full date/time pattern "F" of the uk-UA culture,
      // while the From and To bounds use a fixed numeric format.
      dictionaryTags.Add("EncashmentDate", incassation.TimeClosing.ToString("F", new CultureInfo("uk-UA")));
      dictionaryTags.Add("CurrentDateTime", DateTime.Now.ToString("F", new CultureInfo("uk-UA")));
      dictionaryTags.Add("EncashmentGuid", incassation.Uid.ToString());
      dictionaryTags.Add("DisplayPointId", displayedPointId.ToString());
      dictionaryTags.Add("EncashmentFrom", incassation.From.ToString("yyyy-MM-dd HH:mm"));
      dictionaryTags.Add("EncashmentTo", incassation.To.ToString("yyyy-MM-dd HH:mm"));

      // Each banknote and coin nominal gets its own tag holding its count, and a missing entry or
      // a count of zero or less becomes "0". For example three 50 notes give Note50 = "3", and no
      // 200 entry gives Note200 = "0".
      Incassation.MoneyNominalForEncashment nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Banknote 
        && x.Nominal == 1);
      dictionaryTags.Add("Note1", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Banknote && x.Nominal == 2);
      dictionaryTags.Add("Note2", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Banknote && x.Nominal == 5);
      dictionaryTags.Add("Note5", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Banknote && x.Nominal == 10);
      dictionaryTags.Add("Note10", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Banknote && x.Nominal == 20);
      dictionaryTags.Add("Note20", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Banknote && x.Nominal == 50);
      dictionaryTags.Add("Note50", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Banknote && x.Nominal == 100);
      dictionaryTags.Add("Note100", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Banknote && x.Nominal == 200);
      dictionaryTags.Add("Note200", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Banknote && x.Nominal == 500);
      dictionaryTags.Add("Note500", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Banknote && x.Nominal == 1000);
      dictionaryTags.Add("Note1000", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Coin && x.Nominal == 0.1M);
      dictionaryTags.Add("Coin0.1", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Coin && x.Nominal == 0.5M);
      dictionaryTags.Add("Coin0.5", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Coin && x.Nominal == 1);
      dictionaryTags.Add("Coin1", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Coin && x.Nominal == 2);
      dictionaryTags.Add("Coin2", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Coin && x.Nominal == 5);
      dictionaryTags.Add("Coin5", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      nominal = incassation.Nominals.FirstOrDefault(x => x.Type == MoneyType.Coin && x.Nominal == 10);
      dictionaryTags.Add("Coin10", nominal != null && nominal.Count > 0 ? nominal.Count.ToString() : "0");

      dictionaryTags.Add("NotesCount", incassation.GetTotalCountNotes().ToString());
      dictionaryTags.Add("NotesSum", incassation.GetTotalAmountNotes().ToCurrencyString());

      // Count and Sum cover notes and coins together, unlike the NotesCount/NotesSum and
      // CoinsCount/CoinsSum pairs.
      dictionaryTags.Add("Count", incassation.GetTotalCount().ToString());
      dictionaryTags.Add("Sum", incassation.GetTotalAmount().ToCurrencyString());

      dictionaryTags.Add("Status", status);

      // Every {keyword} found in the chosen template lines gets an entry, empty if no tag filled
      // it, so later lookups find a key; the ContainsKey check keeps repeated keywords from
      // causing a duplicate Add.
      var dicKeywords = ChequeCreator.GetKeyWords(String.Join("\n", currentTemplate));
      for (int i = 0; i < dicKeywords.Length; i++)
      {
        if (!dictionaryTags.ContainsKey(dicKeywords[i]))
          dictionaryTags.Add(dicKeywords[i], string.Empty);
      }

      // Keys are copied into a second dictionary so that values in dictionaryTags can be
      // overwritten while looping, which would otherwise break enumeration of its own keys.
      var tempDictionary = new Dictionary<string, string>(30);

      foreach (var k in dictionaryTags.Keys)
      {
        tempDictionary.Add(k, dictionaryTags[k]);
      }

      foreach (var tag in tempDictionary.Keys)
      {
        // Only empty tags are filled from defaults. If a Target exists for the tag, its text wraps
        // the default through {Value}. For example target "Tel: {Value}" with default "123" gives
        // "Tel: 123". Without a Target, the default is used alone.
        if (String.IsNullOrEmpty(tempDictionary[tag]))
        {
          var data = template.Targets.FirstOrDefault(x => x.Target == tag);
          var value = template.Default.FirstOrDefault(x => x.Key == tag);
          if (value != null)
          {
            if (data != null)
              dictionaryTags[tag] = data.Value.Replace("{Value}", value.Value);
            else
              dictionaryTags[tag] = value.Value;

            // Keywords inside the resolved default are replaced with the current values of other
            // tags in a single pass, so a referenced tag that is filled from a default later in
            // this loop is inserted as it stands at that moment.
            dicKeywords = ChequeCreator.GetKeyWords(dictionaryTags[tag]);
            if (dicKeywords != null)
            {
              for (byte i = 0; i < dicKeywords.Length; i++)
              {
                if (dictionaryTags.ContainsKey(dicKeywords[i]))
                  dictionaryTags[tag] = dictionaryTags[tag].Replace("{" + dicKeywords[i] + "}", dictionaryTags[dicKeywords[i]]);
              }
            }
          }
        }
      }

      // Renders the template line by line into one text; lines whose tags are all empty are
      // dropped from the receipt.
      StringBuilder receipt = new StringBuilder(1000);
      Cheque cheque = new Cheque();
      for (byte i = 0; i < currentTemplate.Length; i++)
      {
        bool isLineOut = false;
        if (currentTemplate[i].StartsWith("#"))
          currentTemplate[i] = currentTemplate[i].Substring(1);

        // A line with "||" holds two alternatives; square brackets are removed before splitting.
        // The first part is used if any of its keywords has a value, otherwise the second part.
        // For example "[Tel: {Phone}]||[No phone]" with Phone empty prints "No phone".
        if (currentTemplate[i].Contains("||"))
        {
          string[] sArr = currentTemplate[i].Replace("[", String.Empty).Replace("]", String.Empty).Split(new[] {"||"}, StringSplitOptions.None);
          dicKeywords = ChequeCreator.GetKeyWords(sArr[0]);
          bool isTag = false;
          string gLine = sArr[0].Trim();
          for (byte k = 0; k < dicKeywords.Length; k++)
          {
            if (dictionaryTags.ContainsKey(dicKeywords[k]) && !String.IsNullOrEmpty(dictionaryTags[dicKeywords[k]]))
            {
              /* TAG - OK*/
              isTag = true;
              // A QrCode tag turns the whole line into the "<IMAGE>" placeholder and stores a QR
              // image built from the tag value on the cheque.
              if (dicKeywords[k] == "QrCode")
              {
                gLine = "<IMAGE>";
                cheque.Image = Common.CreateQr(dictionaryTags[dicKeywords[k]], 7);
              }
              else
                gLine = gLine.Replace("{" + dicKeywords[k] + "}", dictionaryTags[dicKeywords[k]]);
            }
            else
              gLine = gLine.Replace("{" + dicKeywords[k] + "}", string.Empty); /* - TAG - NO */
          }

          if (isTag)
          {
            // The two replacements collapse runs of up to four newlines into one, so an empty
            // substituted value does not leave blank lines.
            gLine = gLine.Replace("\n\n", "\n").Replace("\n\n", "\n");
            receipt.Append(gLine);
          }
          else
          {
            // The second alternative counts as printable when it has no keywords at all (null
            // result), so it is printed literally; if it has keywords and all are empty, the whole
            // line is dropped.
            dicKeywords = ChequeCreator.GetKeyWords(sArr[1]);
            isTag = dicKeywords == null;
            gLine = sArr[1].Trim();
            for (byte k = 0; dicKeywords != null && k < dicKeywords.Length; k++)
            {
              if (dictionaryTags.ContainsKey(dicKeywords[k]) && !String.IsNullOrEmpty(dictionaryTags[dicKeywords[k]]))
              {
                /* TAG - OK*/
                isTag = true;
                if (dicKeywords[k] == "QrCode")
                {
                  gLine = "<IMAGE>";
                  cheque.Image = Common.CreateQr(dictionaryTags[dicKeywords[k]], 7);
                }
                else
                  gLine = gLine.Replace("{" + dicKeywords[k] + "}", dictionaryTags[dicKeywords[k]]);
              }
              else
                gLine = gLine.Replace("{" + dicKeywords[k] + "}", string.Empty); /* - TAG - NO */
            }

            if (isTag)
            {
              gLine = gLine.Replace("\n\n", "\n").Replace("\n\n", "\n");
              receipt.Append(gLine);
            }
            else
              isLineOut = true;
          }
        }
        else if (currentTemplate[i].Contains("{Wish}"))
          receipt.Append(currentTemplate[i]);
        else if (!currentTemplate[i].Contains("{Empty}"))
        {
          // A plain line without keywords prints literally; a line with keywords prints only when
          // at least one of them has a value.
          dicKeywords = ChequeCreator.GetKeyWords(currentTemplate[i]);
          if (dicKeywords == null)
            receipt.Append(currentTemplate[i]);
          else
          {
            bool isTag = false;
            string gLine = currentTemplate[i];
            for (byte j = 0; j < dicKeywords.Length; j++)
            {
              if (dictionaryTags.ContainsKey(dicKeywords[j]) && !String.IsNullOrEmpty(dictionaryTags[dicKeywords[j]]))
              {
                /* TAG - OK */
                isTag = true;
                if (dicKeywords[j] == "QrCode")
                {
                  gLine = "<IMAGE>";
                  cheque.Image = Common.CreateQr(dictionaryTags[dicKeywords[j]], 7);
                }
                else
                  gLine = gLine.Replace("{" + dicKeywords[j] + "}", dictionaryTags[dicKeywords[j]]);
              }
              else
                gLine = gLine.Replace("{" + dicKeywords[j] + "}", string.Empty); /* - TAG - NO */
            }

            if (isTag)
              receipt.Append(gLine);
            else
              isLineOut = true;
          }
        }

        // The last template line gets no trailing newline.
        if (i < currentTemplate.Length - 1)
        {
          // добавляем "перенос строки" только, если строка печатается
          if (!isLineOut)
            receipt.Append('\n');
        }
      }

      cheque.Text = receipt.ToString();

      return cheque;
    }

    /// <summary>
    /// The payment and billing checks run only when UseStrongIncass is set; otherwise the method
    /// returns true and sending may proceed.
    /// </summary>
    private bool TrySendIncassation()
    {
      _buttonSendIncass.Enabled = false;

      // обработка строгой инкассации
      if (ApplicationConfig.Instance.OtherSettings.UseStrongIncass)
      {
        // проверка платежей
        CheckStrongIncass strongIncass = new CheckStrongIncass();
        // Sending is refused while strong encashment still finds waiting payments or while
        // PayConfirmCheck tasks remain in storage.
        if (strongIncass.GetWaitingPayments().Length != 0 || TotalStorage.Instance.TaskData.CountByType(TaskType.PayConfirmCheck) > 0)
        {
          MessageBox.Show(SharedElements.MessageBoxTitle, "Не всі платежі проведені через якість інтернету.\n" +
                                                          "Вимкніть термінал, впевніться, що модем відключений, потім знову увімкніть термінал.\n" +
                                                          "Для детальної інформації натисніть кнопку \"ДОДАТКОВІ МОЖЛИВОСТІ\"");

          return false;
        }

        // получаем данные инкассации с сервера
        if (!GetIncassFromServer())
        {
          _buttonSendIncass.Enabled = true;
          return false;
        }

        // GetIncassFromServer has just confirmed that an open encashment exists, so this lookup
        // finds one.
        var incassation = _incassations.FirstOrDefault(x => x.Status == IncassationStatus.Open);

        // сравнение банкнот из биллинга и с самого терминала
        if (!incassation.IsEquals(Commons.IncassFromBilling.Nominals.ToList()))
        {
          // Reached when the open encashment's nominals do not match those returned by billing;
          // the button is enabled again so the operator can retry after checking the details.
          MessageBox.Show(SharedElements.MessageBoxTitle, "Кількість банкнот в терміналі не відповідає кількості банкнот в білінгу.\n" +
                                                          "Для детальної інформації натисніть кнопку \"ДОДАТКОВІ МОЖЛИВОСТІ\"");

          _buttonSendIncass.Enabled = true;
          return false;
        }
      }

      _buttonSendIncass.Enabled = true;
      return true;
    }

    /// <summary>
    /// Needs an open encashment in _incassations. The billing copy is requested only while
    /// Commons.IncassFromBilling is null; a failed request leaves it null, so the next call tries
    /// again, while a successful one is reused.
    /// </summary>
    private bool GetIncassFromServer()
    {
      var incassation = _incassations.FirstOrDefault(x => x.Status == IncassationStatus.Open);
      if (incassation == null)
      {
        Popup.Instance.Show("Немає відкритої інкасації на терминалі");
        return false;
      }

      if (Commons.IncassFromBilling == null)
      {
        Preloader.Instance.Show("Отримання інкасації з білінгу");
        Commons.IncassFromBilling = new BillingProtocol().GetIncassFromBilling(incassation, _user.CashierId);
        Preloader.Instance.Close(false);
      }

      if (Commons.IncassFromBilling == null)
      {
        Popup.Instance.Show("Перевірте інтернет, невдалось отримати дані");
        return false;
      }

      // A billing reply can exist and still report that this encashment is unknown on the server,
      // which also blocks the caller.
      if (Commons.IncassFromBilling.Result == states.IncassationNoExist)
      {
        Popup.Instance.Show("Ваша інкасація відсутня на сервері");
        return false;
      }

      return true;
    }

    /// <summary>
    /// Sends the current money encashment and prints its receipt; a null listBox means the call
    /// comes from outside this screen, so the cashier is taken from SendIncass and no list is
    /// refreshed.
    /// </summary>
    internal void SendEncashment(ListBoxUniversal listBox)
    {
      // PaymentLogic is created on first use so the current encashment can be read even when no
      // payment has run yet.
      if (PaymentProvider.PaymentLogic == null)
        PaymentProvider.PaymentLogic = new PaymentLogic();

      var encashment = PaymentProvider.PaymentLogic.CurrentMoneyEncashment;

      // Nothing is sent when there is no current encashment or every nominal count is zero or
      // less.
      if (encashment == null || encashment.Nominals.FirstOrDefault(x => x.Count > 0) == null)
      {
        Popup.Instance.Show("Немає інкасації з грошима");
        return;
      }

      PaymentStatus sendStatus;
      try
      {
        Preloader.Instance.Show("ВІДПРАВКА ІНКАСАЦІЇ");

        if (listBox == null)
          _user = SendIncass.Instance.User;

        sendStatus = PaymentProvider.PaymentLogic.SendMoneyIncassation(_user);
      }
      finally
      {
        // The preloader is closed in finally so it disappears even if sending throws; the
        // exception still propagates and skips printing.
        Preloader.Instance.Close(false);
      }

      if (listBox != null)
        UpdateEcashmentList(listBox);

      string sendMessage;
      switch (sendStatus)
      {
        case PaymentStatus.NotAuthorised:
          sendMessage = "немає дозволу на дану операцію";
          Popup.Instance.Show("Не вірні дані авторизації");
          break;
        case PaymentStatus.Delivered:
          sendMessage = "проведена успішно";
          Popup.Instance.Show("Інкасація відправлена на сервер");
          break;
        // Any status other than NotAuthorised or Delivered queues the encashment for deferred
        // delivery and labels the receipt as ready.
        default:
          sendMessage = "готова до проведення";
          Popup.Instance.Show("Інкасація помічена як готова до відправки");
          ExecuteDepositionIncassation.Instance.Enqueue(encashment);
          break;
      }

      // A receipt is printed for every send outcome, with the outcome text as its status and the
      // configured number of copies.
      PrintIncass(encashment, sendMessage, ApplicationConfig.Instance.OtherSettings.EncashmentChequesCount,
        ApplicationConfig.Instance.Point.Address, _user
      );
    }

    /// <summary>
    /// Reloads encashments from storage into _incassations and rebuilds the list with one label per
    /// encashment, each Tag holding the Uid read by the selection handler.
    /// </summary>
    private void UpdateEcashmentList(ListBoxUniversal listBox)
    {
      listBox.Clear();
      _incassations = TotalStorage.Instance.MoneyEncashmentData.Load();
      foreach (var incass in _incassations)
      {
        string from = incass.From.ToString("f", new CultureInfo("uk-UA"));
        string to = incass.To.ToString("f", new CultureInfo("uk-UA"));
        Label label = new Label(0, 7, _textColor, Fonts.OpenSans14) { MaxWidth = listBox.Rect.Width - 30 };
        label.Tag = incass.Uid;
        listBox.Add(label);
        // The open encashment is highlighted, selected and shown in detail; if several are open,
        // the last one loaded stays selected.
        if (incass.Status == IncassationStatus.Open)
        {
          label.SetText("Поточна | з " + from);
          label.Color = Color.Orange;
          listBox.SelectedIndex = listBox.Items.Count - 1;
          FillIncass(incass);
        }
        else
          label.SetText("з " + from + " по " + to);
      }

    }

    #endregion

    #endregion
  }
}
