/*
 * Checks the payment details a customer entered with the processing side and, on success, moves
 * the terminal to the next step: amount entry, extra-account checks, the AuthNotAllowed page, the
 * cash validator or a POS card flow. SendData shows the waiting page and starts a background
 * worker. The worker runs one of three checks: a basket check, an ordinary check, or a package
 * check for BilletStore items whose answer can hold several items and groups. Each success path
 * settles the pay method from validator state, the POS terminal and the merchant MCC list, then
 * decides whether phone authorization comes first. All steps read and rewrite shared static state
 * in PaymentProvider, PaymentLogicBasket and Commons, and the package checks also wait on the
 * static _cancel payment, which a separate background loop fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Terminal.Entities;
using Terminal.Engine;
using Terminal.Logic.Payments;
using Terminal.Logic.LifeCycle;
using Terminal.ManagerApplication;
using Terminal.Mediator;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using Terminal.Payment.UI.Panels;
using XNA.Controls;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// An instance holds only the optional autopay callback. Everything else lives in static
    /// providers or in the static _cancel field, so two instances running at once work on the same
    /// current payment.
    /// </summary>
    public class CheckContract
    {
        /// <summary>
        /// Filled by GeneratePaymentForCancel, either from storage or from a successful check on a
        /// fixed item. The package checks only test it for null before they call the server, so any
        /// stored value ends their wait, with or without a cheque.
        /// </summary>
        private static Terminal.Entities.Payment _cancel;

        /// <summary>
        /// Held by the generator thread for its whole retry loop, so a second generator thread
        /// waits at the lock until the first one has stored a payment that has a cheque.
        /// </summary>
        private static readonly object _locking = new object();

        /// <summary>
        /// When set, the class runs in autopay mode. The pay-method and basket-compatibility
        /// screens of the package check are skipped, and many failures invoke the callback with
        /// false instead of showing a page. AddForResidue invokes it with true before paying the
        /// basket.
        /// </summary>
        private Action<bool> _actionForAutopay;

        /// <summary>
        /// Starts the background preparation of _cancel and returns at once, without waiting for
        /// any result.
        /// </summary>
        internal static void StartCreatingCancel()
        {
            GeneratePaymentForCancel();
        }

        /// <summary>
        /// The callback is optional; null selects the interactive flow, in which every outcome ends
        /// on a screen rather than in a callback.
        /// </summary>
        internal CheckContract(Action<bool> actionForAutopay = null)
        {
            _actionForAutopay = actionForAutopay;
        }

        /// <summary>
        /// Shows the waiting page on the caller's thread, then runs the check on a new background
        /// thread so the network call does not hold up the screen. recipientInfoId goes unchanged
        /// into the server request; 0 is the default.
        /// </summary>
        internal void SendData(int recipientInfoId = 0)
        {
            // BillingProtocol.GetTimeout supplies the item's timeout, with a fallback of 25000 ms
            // for BilletStore items and 20000 ms for all others; the value is only shown on the
            // waiting page.
            int timeOut = BillingProtocol.GetTimeout(PaymentProvider.CurrentPayment.ItemId,
                PaymentProvider.Item.Types.Contains((Int16) (ItemType.BilletStore)) ? 25000 : 20000);
            // The waiting page reads its waiting type, title and timeout from this dictionary.
            var obj = new Dictionary<String, Object>(2)
            {
                {"waitingType", WaitingType.Default},
                {"title", "~Перевірка реквізитів"},
                {"timeout", timeOut}
            };
            // The page is switched before the thread starts, so the customer sees the waiting
            // screen even while the worker is still being created.
            InterfaceSettings.SetCurentPage(InterfacePage.Waiting, obj);
            // Each check gets a fresh PaymentLogic, so CheckDetails and GetCurrentPayment below
            // start without state from an earlier check.
            PaymentProvider.PaymentLogic = new PaymentLogic();
            // A background thread does not keep the process alive at shutdown. Its name extends
            // the caller's thread name with a fixed suffix so log lines can be traced back to it.
            new Thread(() =>
            {
                try
                {
                    // An open basket whose Nominals collection is empty goes to the basket check.
                    // An open basket that already holds nominals goes to the ordinary check, as
                    // does the no-basket case; the ordinary check then sends the basket's payments
                    // as pre-payment data.
                    if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count == 0)
                        RunCheckPaymentsBasket(recipientInfoId);
                    else
                        RunCheckOrdinaryPayment(recipientInfoId);
                }
                catch (Exception e)
                {
                    // Any exception that escapes the chosen check is only logged here. Both checks
                    // catch most failures themselves and show or report them.
                    Logs.AppError.Warning(e.ToString());
                }
            })
            {IsBackground = true, Name = Thread.CurrentThread.Name + "/t_141"}.Start();
        }

        /// <summary>
        /// Runs the ordinary check on the worker thread. It sends the details, stores the answer in
        /// PaymentProvider.CheckAnswer and swaps CurrentPayment for the object PaymentLogic
        /// returns. On success it resolves the pay method and authorization and calls
        /// AlowedToPayOrdinaryPayment; on failure it fills ErrorVerify and shows its page.
        /// </summary>
        private void RunCheckOrdinaryPayment(int recipientInfoId = 0)
        {
            //Проверка реквезитов
            try
            {
                // BilletStore items are always checked as a package, even when they arrive through
                // this method.
                if (PaymentProvider.Item.Types.Contains((Int16) (ItemType.BilletStore)))
                {
                    RunCheckPackage6(recipientInfoId);
                    return;
                }
                // The social login and token travel with the request as userMail and userGuid.
                var authData = Commons.GetAuthData();
                var user = authData.SocialLogin;
                var token = authData.SocialToken;
                PrePaymentData[] paymentDatas = null;
                // Only an open basket with nominals adds pre-payment data. Each PaymentReduced
                // entry adds its cheque id and pay amount, and other entries are skipped. An empty
                // result leaves paymentDatas null rather than an empty array.
                if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Any())
                {
                    var listData = new List<PrePaymentData>();
                    foreach (var payment in PaymentLogicBasket.GetBasket().Payments)
                    {
                        var paymentReduced = payment as PaymentReduced;
                        if (paymentReduced != null)
                        {
	                        listData.Add(new PrePaymentData(paymentReduced.ChequeId,
		                        payment.PayAmount));
                        }
                    }

                    if (listData.Any())
                        paymentDatas = listData.ToArray();
                }

                // The request carries the current payment, the current cheque ids, the basket
                // data, the recipient id and Commons.FundsType.
                PaymentProvider.CheckAnswer = PaymentProvider.PaymentLogic.CheckDetails(PaymentProvider.CurrentPayment,
                    Commons.GetCurrentChequeIds(),
                    paymentDatas, false, recipientInfoId, Commons.FundsType, userMail: user, userGuid: token);

                // A mismatch between the number of input fields and the number of entered idents
                // is only logged and never blocks the check. Items of type NotShown are exempt
                // from the warning.
                if (PaymentProvider.Item.InputFields.Count() !=
                    PaymentProvider.CurrentPayment.AdditionalIdents.Count &&
                    !PaymentProvider.Item.Types.Contains((Int16) (ItemType.NotShown)))
                    Logs.Payments.Warning("Количество реквизитов не совпадает з количеством полей ввода");

                // The requisites are joined with semicolons for the statistics event below.
                var checkRequis = String.Join(";", PaymentProvider.CurrentPayment.AdditionalIdents.ToArray());

                // The MaxAmountCheckContract event is sent when the answer's numeric value is not
                // negative. Its text is the first 50 characters of the requisites, then the
                // answer, then the first 50 characters of the item name. A 60-character requisite
                // string is cut to its first 50; a 20-character one goes unchanged.
                if (PaymentProvider.CheckAnswer.Answer >= 0)
                    ClientMQ.Instance.Send(EventCreator.Terminal, EventType.MaxAmountCheckContract,
                        (checkRequis.Length > 50 ? checkRequis.Substring(0, 50) : checkRequis) + " " +
                        PaymentProvider.CheckAnswer.Answer + " " +
                        (PaymentProvider.Item.Name().Length > 50
                            ? PaymentProvider.Item.Name().Substring(0, 50)
                            : PaymentProvider.Item.Name()));


                // From here on CurrentPayment is the object PaymentLogic holds after the check.
                // Fields the server fills, such as PayMethodAvailable, NeedAuth and NonAuthLimit,
                // are read from it.
                PaymentProvider.CurrentPayment = PaymentProvider.PaymentLogic.GetCurrentPayment();
                // Every answer other than VerifiedSuccess goes to the error branch.
                if (PaymentProvider.CheckAnswer.Answer == CheckIdentAgregateAnswerType.VerifiedSuccess)
                {
                    // Settles the pay method. Cashless and Any need the validator. If it is down,
                    // Cashless stops with a message, and Any falls back to Mobile if a POS
                    // terminal exists and some merchant has the item's MCC. If the validator works
                    // but no merchant matches, the method becomes Cashless. Mobile needs the same
                    // POS conditions. Any other value passes through unchanged.
                    switch (PaymentProvider.CurrentPayment.PayMethodAvailable)
                    {
                        case PayType.Cashless:
                        case PayType.Any:
                            if (!Commons.IsValidatorWorkingState())
                            {
                                if (PaymentProvider.CurrentPayment.PayMethodAvailable == PayType.Cashless)
                                {
                                    MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                        "~Банкнотоприймач не працює\n\nВибраний сервіс неможливо\nсплатити карткою", MessageBoxButtons.OK,
                                        null, 15000);
                                    InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                    return;
                                }

                                // All returns true for an empty merchant list, so an empty list
                                // ends here just as a null list does.
                                if (Engine.Equipment.Instance.PosTerminal == null ||
                                    ApplicationConfig.Instance.PosMerchants == null ||
                                    ApplicationConfig.Instance.PosMerchants.All(x =>
                                        x.Mcc != PaymentProvider.Item.Mcc))
                                {
                                    MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                        "~Банкнотоприймач не працює\n\nВибраний сервіс неможливо\nсплатити карткою", MessageBoxButtons.OK,
                                        null, 15000);
                                    InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                    return;
                                }

                                // Once Any has become Mobile, the authorization step below skips
                                // this payment, because it ignores Mobile.
                                PaymentProvider.CurrentPayment.PayMethodAvailable = PayType.Mobile;
                            }
                            else if (ApplicationConfig.Instance.PosMerchants == null ||
                                     ApplicationConfig.Instance.PosMerchants.All(x =>
                                         x.Mcc != PaymentProvider.Item.Mcc))
                                PaymentProvider.CurrentPayment.PayMethodAvailable = PayType.Cashless;

                            break;
                        case PayType.Mobile:
                        {
                            // A POS payment needs a terminal, a merchant list and a merchant with
                            // the item's MCC; if any of these fails, the flow stops at the main
                            // page.
                            if (Engine.Equipment.Instance.PosTerminal == null ||
                                ApplicationConfig.Instance.PosMerchants == null ||
                                ApplicationConfig.Instance.PosMerchants.All(x => x.Mcc != PaymentProvider.Item.Mcc))
                            {
                                MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                    "~Неможливо сплатити дану послугу обраним способом оплати", MessageBoxButtons.OK,
                                    null, 5000);
                                InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                return;
                            }

                            // A POS payment also sets Commons.FundsType to "pos". The
                            // authorization test below and later requests read this value.
                            Commons.FundsType = "pos";

                            break;
                        }
                    }
                    // Set by the branches below or by the success callback of phone authorization.
                    // It is read only once, after StartAuthByPhone has returned.
                    var isAllowedToPay = false;

                    // Authorization is considered only when the server asks for it, the customer
                    // is not authorized and the method is not Mobile. Every other case may pay at
                    // once.
                    if (PaymentProvider.CurrentPayment.NeedAuth &&
                        !Commons.IsAuthorized() &&
                        PaymentProvider.CurrentPayment.PayMethodAvailable != PayType.Mobile)
                    {
                        var needAuth = false;

                        // With a NonAuthLimit of 0, the need follows from basket state and funds
                        // type. With a positive limit, it is computed only for an open basket with
                        // residue; otherwise needAuth stays false.
                        if (PaymentProvider.CurrentPayment.NonAuthLimit == 0)
                        {
                            // With no open basket, or with zero residue, cash needs authorization:
                            // Cashless with no funds type chosen, or funds type "cash". An open
                            // basket with residue always needs it.
                            if (!PaymentLogicBasket.IsOpenedBasket || PaymentLogicBasket.Residue == 0)
                            {
                                needAuth = (PaymentProvider.CurrentPayment.PayMethodAvailable == PayType.Cashless &&
                                            Commons.FundsType == null) ||
                                           Commons.FundsType == "cash";

                                // For Any with no funds type, the path depends on the hardware.
                                // When both the POS terminal and the validator work, the customer
                                // chooses. A usable POS path alone switches to Mobile, and a
                                // working validator alone switches to Cashless with authorization.
                                if (PaymentProvider.CurrentPayment.PayMethodAvailable == PayType.Any &&
                                    Commons.FundsType == null)
                                {
                                    if (Engine.Equipment.Instance.PosTerminal != null &&
                                        Commons.IsValidatorWorkingState())
                                    {
                                        // The callback sets needAuth and FundsType, and the code
                                        // below reads them after ShowModal returns. Index 0 is the
                                        // cash button: it requires authorization and clears the
                                        // funds type. The other button selects "pos".
                                        MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                            "~Оберіть спосіб оплати", new[] {"~СПЛАТИТИ\nГОТІВКОЮ", "~СПЛАТИТИ\nКАРТКОЮ"},
                                            index =>
                                            {
                                                if (index == 0)
                                                {
                                                    needAuth = true;
                                                    Commons.FundsType = null;
                                                }
                                                else
                                                {
                                                    Commons.FundsType = "pos";
                                                }
                                            }, 0);
                                    }
                                    else if (Engine.Equipment.Instance.PosTerminal != null
                                             && ApplicationConfig.Instance.PosMerchants != null &&
                                             ApplicationConfig.Instance.PosMerchants.Any(x =>
                                                 x.Mcc == PaymentProvider.Item.Mcc))
                                        PaymentProvider.CurrentPayment.PayMethodAvailable = PayType.Mobile;
                                    else if (Commons.IsValidatorWorkingState())
                                    {
                                        // With no usable POS path, the working validator fixes the
                                        // method to Cashless, and a cash payment needs
                                        // authorization.
                                        PaymentProvider.CurrentPayment.PayMethodAvailable = PayType.Cashless;

                                        needAuth = true;
                                    }
                                    else
                                    {
                                        // Neither card nor cash is available, so the flow stops at
                                        // the main page.
                                        MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                            "~Банкнотоприймач не працює\n\nВибраний сервіс неможливо\nсплатити карткою",
                                            MessageBoxButtons.OK, null, 15000);
                                        InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                needAuth = true;
                            }
                        }
                        else if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.Residue > 0)
                        {
                            try
                            {
                                // Checks the expected enrolment plus matching basket payments
                                // against the limit. Any exception, including one from an item
                                // that is not in the dictionary, ends at the main page with a
                                // generic error message.
                                needAuth = NeedAuthWithNonAuthLimit(PaymentProvider.Item.Id,
                                    PaymentProvider.CurrentPayment.NonAuthLimit);
                            }
                            catch (Exception e)
                            {
                                Logs.AppError.Warning(e.ToString());
                                MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                    "~Трапилась непередбачена помилка", MessageBoxButtons.OK, null, 10000);
                                InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                return;
                            }
                        }
                        
                        // A phone number together with a push provider shows the push-notification
                        // page. This worker thread then blocks until that page calls back, and
                        // true from the page ends the check here.
                        if (!String.IsNullOrEmpty(PaymentProvider.CurrentPayment.UserPhoneNumber) && !String
                                .IsNullOrEmpty(PaymentProvider.CurrentPayment.PushProvider))
                        {
                            var needReturn = false;
                            // The event is created before the page opens. An AutoResetEvent stays
                            // signalled until a wait consumes it, so a callback that fires before
                            // WaitOne is not lost.
                            var waitEvent = new AutoResetEvent(false);
                            Action<bool> act = toReturn =>
                            {
                                needReturn = toReturn;
                                waitEvent.Set();
                            };
                            InterfaceSettings.SetCurentPage(InterfacePage.MBPushNotification, act);
                            waitEvent.WaitOne();
                            if (needReturn)
                                return;
                        }

                        // Phone authorization runs only when it is needed and the payment lacks
                        // the phone number or the confirmation code. A payment that carries both
                        // skips it.
                        if (needAuth && (String.IsNullOrEmpty(PaymentProvider.CurrentPayment.UserPhoneNumber) || String
                                .IsNullOrEmpty(PaymentProvider.CurrentPayment.ConfirmCode)))
                        {
                            // Success allows payment. On refusal, autopay mode flags SelectResidue
                            // as refused before the flow goes back.
                            Commons.StartAuthByPhone(() => { isAllowedToPay = true; },
                                (() =>
                                {
                                    if (_actionForAutopay != null)
                                        SelectResidue.Instance.ClientRefusedToAuth = true;
                                    Commons.ReturnToBackViaRefuseAuth();
                                }));
                        }
                        else
                            isAllowedToPay = true;
                    }
                    else
                        isAllowedToPay = true;

                    // If authorization was started but its success callback has not run by this
                    // point, nothing more happens on this thread.
                    if (isAllowedToPay)
                        AlowedToPayOrdinaryPayment();
                }
                else
                {
                    // A terminal closed for operational reasons sets the back target to NoPayment
                    // and calls VerifyBalance.Block. Every other failure returns to data entry.
                    if (PaymentProvider.PaymentLogic.GetCurrentPayment().Status == PaymentStatus.ClosedForOperationalReasonsTerminal)
                    {
                        ErrorVerify.Instance.PreviousPage = InterfacePage.NoPayment;
                        VerifyBalance.Block();
                    }
                    else
                        ErrorVerify.Instance.PreviousPage = InterfacePage.EnterData;

                    // The server's message for the error page comes from the payment PaymentLogic
                    // holds.
                    ErrorVerify.Instance.AnswerMessage = PaymentProvider.CurrentPayment.AnswerMessage;
                    
                    // A repeated payment passes its status to the error page in a dictionary;
                    // other failures open the page without arguments.
                    if (PaymentProvider.PaymentLogic.GetCurrentPayment().Status == PaymentStatus.RepeatedlyPayment)
                    {
                        var d = new Dictionary<string, object>(1);
                        d.Add("status", PaymentProvider.PaymentLogic.GetCurrentPayment().Status);
                        InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify, d);
                    }
                    else
                        InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);
                }
            }
            catch (ThreadAbortException e)
            {
                // A thread abort is logged in short form. Other exceptions are reported with
                // SendBug and shown through Manager.ShowError.
                Logs.AppError.Warning(e.ToShortString());
            }
            catch (Exception e)
            {
                NetworkCommons.SendBug(e, true, "Критическая ошибка");
                Manager.ShowError(e.ToString(), true);
            }
        }

        /// <summary>
        /// Continues an ordinary payment after a successful check and any authorization. It stamps
        /// the payment and sets its commissions. Then it either assigns the basket residue through
        /// AddForResidue or picks the amount and the next page.
        /// </summary>
        internal void AlowedToPayOrdinaryPayment()
        {
            // A refusal in the non-auth-limit choice stops here; that method has already moved the
            // screen.
            if (!AllowToPayMoreThanNonAuthLimit())
                return;
            
            // Extra accounts returned by the check are stored before the page decisions below read
            // them.
            if (PaymentProvider.CurrentPayment.AdditionalAccountsGet.Any())
                Commons.FillAdditionalAccounts(PaymentProvider.CurrentPayment.AdditionalAccountsGet.ToArray());

            // Created is stamped here, after the check, not when the details were entered.
            PaymentProvider.CurrentPayment.Created = DateTime.Now;
            // Commissions come from the check answer, together with acquiring commissions and the
            // e-money flag, for the current payment type and item.
            CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(),
                PaymentProvider.CurrentPayment.Commissions,
                PaymentProvider.CurrentPayment.AcquiringCommissions,
                Commons.IsEmoneyFundsType, PaymentProvider.CurrentPayment.ItemId);
            // The fee text is reset so the next screen shows the commissions just set.
            SharedElements.ResetFeeText();
            Commons.CheckNotifications();
            // In an open basket the payment takes its amount from the residue. An empty Nominals
            // collection raises an exception, which reaches the caller.
            if (PaymentLogicBasket.IsOpenedBasket)
            {
                if (PaymentLogicBasket.GetBasket().Nominals.Count > 0)
                    AddForResidue();
                else
                    throw new Exception("Сдача не может назначаться корзине без вкинутых денег");
            }
            else
            {
                // PayThroughValidator items, except item id 1132, show extra accounts first or ask
                // about the exact amount. All other items preset an amount and continue below.
                if (PaymentProvider.Item.Id != 1132 && PaymentProvider.Item.Types.Contains((Int16) (ItemType.PayThroughValidator)))
                {
                    var accounts =
                        AdditionalAccountHelper.GetAdditionalAccountBeforePay(
                            PaymentProvider.CurrentPayment.AdditionalAccountsGet);
                    // A null result from the helper means there are no accounts to show, so the
                    // exact-amount question follows at once.
                    if (accounts == null)
                        Waiting.Instance.AskAboutExactlyAmount();
                    else
                        InterfaceSettings.SetCurentPage(InterfacePage.CheckAdditionalInfo, accounts);
                }
                else
                {
                    // A server-given pay_amount becomes the preset amount, capped by MaxPayAmount
                    // when present. pay_amount 250 with MaxPayAmount 200 sets 200; 150 with the
                    // same cap sets 150. Both values are parsed with the terminal culture, and
                    // Decimal.Parse throws on text it cannot read.
                    if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("pay_amount") &&
                        !String.IsNullOrEmpty(PaymentProvider.CurrentPayment.DisplayData["pay_amount"]))
                    {
                        if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("MaxPayAmount"))
                        {
                            if (
                                Decimal.Parse(PaymentProvider.CurrentPayment.DisplayData["pay_amount"],
                                    ApplicationConfig.Instance.Culture) >
                                Decimal.Parse(PaymentProvider.CurrentPayment.DisplayData["MaxPayAmount"],
                                    ApplicationConfig.Instance.Culture))
                            {
                                CalcExactlyAmount.SetAmount(PaymentProvider.CurrentPayment.DisplayData["MaxPayAmount"]);
                            }
                            else
                            {
                                CalcExactlyAmount.SetAmount(PaymentProvider.CurrentPayment.DisplayData["pay_amount"]);
                            }
                        }
                        else
                        {
                            // Without MaxPayAmount the item maximum, when set, caps the amount.
                            // An amount equal to the maximum also ends at the maximum.
                            if (PaymentProvider.Item.MaxAmount == 0 ||
                                Decimal.Parse(PaymentProvider.CurrentPayment.DisplayData["pay_amount"],
                                    ApplicationConfig.Instance.Culture) <
                                PaymentProvider.Item.MaxAmount)
                            {
                                CalcExactlyAmount.SetAmount(PaymentProvider.CurrentPayment.DisplayData["pay_amount"]);
                            }
                            else
                            {
                                CalcExactlyAmount.SetAmount(
                                    PaymentProvider.Item.MaxAmount.ToString(ApplicationConfig.Instance.Culture));
                            }
                        }
                    }
                    else if (PaymentProvider.Item.Types.Contains((short) (ItemType.AvtodorPoints)))
                    {
                        // For AvtodorPoints items without pay_amount, the amount is the last
                        // entered ident read as an integer, times the configured point price.
                        // Ident "3" with a price of 10 gives 30.
                        CalcExactlyAmount.SetAmount(
                            (Convert.ToInt32(PaymentProvider.CurrentPayment.AdditionalIdents.Last(),
                                 ApplicationConfig.Instance.Culture) *
                             ApplicationConfig.Instance.Point.Price).ToString(ApplicationConfig.Instance.Culture));
                    }

                    // With no extra accounts, items that always go to the basket clear the
                    // recipient and open the AuthNotAllowed page with a reduced copy of the
                    // payment. All other items start the cash validator.
                    if (!PaymentProvider.CurrentPayment.AdditionalAccountsGet.Any())
                    {
                        if (PaymentProvider.Item.IsAlwaysInBasket) //Если в корзину
                        {
                            EnterData.Instance.ClearAllRecipient();
                            InterfaceSettings.SetCurentPage(InterfacePage.AuthNotAllowed,
                                PaymentReduced.ConvertFromPayment(PaymentProvider.CurrentPayment));
                        }
                        else
                        {
                            Engine.Equipment.Instance.StartValidator();
                        }
                    }
                    else
                    {
                        // With extra accounts, a null result from the helper leads to the same
                        // basket-or-validator step; otherwise the accounts page opens first.
                        var accounts =
                            AdditionalAccountHelper.GetAdditionalAccountBeforePay(
                                PaymentProvider.CurrentPayment.AdditionalAccountsGet);
                        if (accounts == null)
                        {
                            if (PaymentProvider.Item.IsAlwaysInBasket) //Если в корзину
                            {
                                EnterData.Instance.ClearAllRecipient();
                                InterfaceSettings.SetCurentPage(InterfacePage.AuthNotAllowed,
                                    PaymentReduced.ConvertFromPayment(PaymentProvider.CurrentPayment));
                            }
                            else
                            {
                                Engine.Equipment.Instance.StartValidator();
                            }
                        }
                        else
                            InterfaceSettings.SetCurentPage(InterfacePage.CheckAdditionalInfo, accounts);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the check for an open basket with no nominals. The basket's pre-payment data goes
        /// to PaymentLogicBasket.Check, and on success the new payment opens the AuthNotAllowed
        /// page as PaymentLogicBasket.LastPayment.
        /// </summary>
        private void RunCheckPaymentsBasket(int recipientInfoId = 0)
        {
            try
            {
                if (PaymentProvider.Item.Types.Contains((Int16) (ItemType.BilletStore)))
                {
                    RunCheckPackage6(recipientInfoId);
                    return;
                }

                var authData = Commons.GetAuthData();
                var user = authData.SocialLogin;
                var token = authData.SocialToken;

                // The pre-payment data always comes from Basket.Instance here. The ordinary check
                // builds it from PaymentReduced entries instead.
                PaymentProvider.CheckAnswer = PaymentLogicBasket.Check(PaymentProvider.CurrentPayment, 
                    Commons.GetCurrentChequeIds(), Basket.Instance.GetPrePaymentData(), recipientInfoId,
                    Commons.FundsType, userMail: user, userGuid: token);

                var checkRequis = String.Join(";", PaymentProvider.CurrentPayment.AdditionalIdents.ToArray());

                // The same truncated statistics event as in the ordinary check.
                if (PaymentProvider.CheckAnswer.Answer >= 0)
                    ClientMQ.Instance.Send(EventCreator.Terminal, EventType.MaxAmountCheckContract,
                        (checkRequis.Length > 50 ? checkRequis.Substring(0, 50) : checkRequis) + " " +
                        PaymentProvider.CheckAnswer.Answer + " " +
                        (PaymentProvider.Item.Name().Length > 50
                            ? PaymentProvider.Item.Name().Substring(0, 50)
                            : PaymentProvider.Item.Name()));

                if (PaymentProvider.CheckAnswer.Answer == CheckIdentAgregateAnswerType.VerifiedSuccess)
                {
                    // Here the non-auth-limit choice comes before the pay method is settled. The
                    // ordinary path asks it later, in AlowedToPayOrdinaryPayment.
                    if (!AllowToPayMoreThanNonAuthLimit())
                        return;
                    
                    // The same pay-method resolution as in the ordinary check, with a
                    // Basket.IsMatchedMcc test on CurrentPayment.ItemId added to every POS
                    // condition.
                    switch (PaymentProvider.CurrentPayment.PayMethodAvailable)
                    {
                        case PayType.Cashless:
                        case PayType.Any:
                            if (!Commons.IsValidatorWorkingState())
                            {
                                if (PaymentProvider.CurrentPayment.PayMethodAvailable == PayType.Cashless)
                                {
                                    MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                        "~Банкнотоприймач не працює\n\nВибраний сервіс неможливо\nсплатити карткою", MessageBoxButtons.OK,
                                        null, 15000);
                                    InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                    return;
                                }

                                // When the validator is down, a card payment needs all four POS
                                // conditions and a basket MCC match; failing any of them stops at
                                // the main page.
                                if (Engine.Equipment.Instance.PosTerminal == null ||
                                    ApplicationConfig.Instance.PosMerchants == null ||
                                    ApplicationConfig.Instance.PosMerchants.All(x =>
                                        x.Mcc != PaymentProvider.Item.Mcc) ||
                                    !Basket.Instance.IsMatchedMcc(PaymentProvider.CurrentPayment.ItemId))
                                {
                                    MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                        "~Банкнотоприймач не працює\n\nВибраний сервіс неможливо\nсплатити карткою", MessageBoxButtons.OK,
                                        null, 15000);
                                    InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                    return;
                                }

                                PaymentProvider.CurrentPayment.PayMethodAvailable = PayType.Mobile;
                            }
                            else
                            {
                                // When the validator works, failing any POS condition narrows the
                                // method to Cashless.
                                if (Engine.Equipment.Instance.PosTerminal == null ||
                                    ApplicationConfig.Instance.PosMerchants == null ||
                                    ApplicationConfig.Instance.PosMerchants.All(x =>
                                        x.Mcc != PaymentProvider.Item.Mcc) ||
                                    !Basket.Instance.IsMatchedMcc(PaymentProvider.CurrentPayment.ItemId))
                                    PaymentProvider.CurrentPayment.PayMethodAvailable = PayType.Cashless;
                            }

                            break;
                        case PayType.Mobile:
                        {
                            if (Engine.Equipment.Instance.PosTerminal == null ||
                                ApplicationConfig.Instance.PosMerchants == null ||
                                ApplicationConfig.Instance.PosMerchants.All(x =>
                                    x.Mcc != PaymentProvider.Item.Mcc) ||
                                !Basket.Instance.IsMatchedMcc(PaymentProvider.CurrentPayment.ItemId))
                            {
                                MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                    "~Неможливо сплатити дану послугу обраним способом оплати", MessageBoxButtons.OK,
                                    null, 5000);
                                InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                return;
                            }

                            // A second basket MCC test, this time on Item.Id. A mismatch shows the
                            // message that the service cannot be added to the basket.
                            if (!Basket.Instance.IsMatchedMcc(PaymentProvider.Item.Id))
                            {
                                MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                    "~Вибраний сервіс не можна додати в кошик, оплатіть спочатку кошик, потім оплатіть цей сервіс окремо.",
                                    MessageBoxButtons.OK,
                                    null, 15000);
                                InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                return;
                            }

                            break;
                        }
                    }

                    // A basket already tied to a fixed method, neither Any nor Undefined, rejects
                    // a payment with a different fixed method. A Cashless basket refuses a Mobile
                    // payment, while Any on the payment side always passes.
                    if (PaymentLogicBasket.IsOpenedBasket &&
                        PaymentLogicBasket.GetBasket().PayMethodAvailable != PayType.Any &&
                        PaymentLogicBasket.GetBasket().PayMethodAvailable != PayType.Undefined &&
                        PaymentProvider.CurrentPayment.PayMethodAvailable != PayType.Any &&
                        PaymentLogicBasket.GetBasket().PayMethodAvailable !=
                        PaymentProvider.CurrentPayment.PayMethodAvailable)
                    {
                        MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                            "~Вибраний сервіс не можна додати в кошик, оплатіть спочатку кошик, потім оплатіть цей сервіс окремо.",
                            MessageBoxButtons.OK,
                            null, 15000);
                        InterfaceSettings.SetCurentPage(InterfacePage.Main);
                        return;
                    }

                    // Extra accounts come from LastPayment, the payment the basket check produced.
                    if (PaymentLogicBasket.LastPayment.AdditionalAccountsGet.Any())
                        Commons.FillAdditionalAccounts(PaymentLogicBasket.LastPayment.AdditionalAccountsGet.ToArray());

                    // Notifications are checked before any page change below.
                    Commons.CheckNotifications();

                    // The same push-notification wait as in the ordinary check. Here false from
                    // the page opens the AuthNotAllowed page with LastPayment, true returns with
                    // no page change, and the event is disposed after the wait.
                    if (!String.IsNullOrEmpty(PaymentProvider.CurrentPayment.UserPhoneNumber) && !String
                            .IsNullOrEmpty(PaymentProvider.CurrentPayment.PushProvider))
                    {
                        var waitEvent = new AutoResetEvent(false);
                        bool needReturn = false;
                        
                        Action<bool> act = toReturn =>
                        {
                            needReturn = toReturn;
                            waitEvent.Set();
                        };
                        InterfaceSettings.SetCurentPage(InterfacePage.MBPushNotification, act);
                        waitEvent.WaitOne();
                        waitEvent.Dispose();
                        if (!needReturn)
                            InterfaceSettings.SetCurentPage(InterfacePage.AuthNotAllowed, PaymentLogicBasket.LastPayment);
                        return;
                    }
                    
                    // Without the push step, the AuthNotAllowed page opens with LastPayment
                    // directly.
                    InterfaceSettings.SetCurentPage(InterfacePage.AuthNotAllowed,
                        PaymentLogicBasket.LastPayment);
                }
                else
                {
                    ErrorVerify.Instance.AnswerMessage = PaymentProvider.CurrentPayment.AnswerMessage;
                    ErrorVerify.Instance.PreviousPage = InterfacePage.EnterData;

                    // The repeated-payment status is read from
                    // PaymentLogicBasket.LastPaymentStatus, not from CurrentPayment.
                    if (PaymentLogicBasket.LastPaymentStatus == PaymentStatus.RepeatedlyPayment)
                    {
                        var d = new Dictionary<string, object>(1);
                        d.Add("status", PaymentLogicBasket.LastPaymentStatus);
                        InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify, d);
                    }
                    else
                        InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);
                }
            }
            catch (ThreadAbortException)
            {
                //НЕ ТРОГАТЬ
            }
            catch (Exception e)
            {
                // Unexpected failures are reported and the application restarts through
                // Manager.Restart; thread aborts are swallowed without logging.
                NetworkCommons.SendBug(e, true, null);
                Manager.Restart();
            }
        }

        /// <summary>
        /// The package check used by both paths. It waits for _cancel, sets the payment type and
        /// sends CheckContractPackage. In interactive mode it turns the answer into pay-method,
        /// authorization and screen decisions before AlowedToPayPackage6.
        /// </summary>
        private void RunCheckPackage6(int recipientInfoId = 0)
        {
            // The error page returns to PaySpecialBill for DisableAmountPay items and to EnterData
            // otherwise; later branches may overwrite this.
            ErrorVerify.Instance.PreviousPage = PaymentProvider.Item.Types.Contains((Int16) ItemType.DisableAmountPay)
                ? InterfacePage.PaySpecialBill
                : InterfacePage.EnterData;
            // Polls once a second, for up to ten seconds. Any non-null _cancel ends the wait.
            // After ten empty polls the check fails with Error and the server is never called.
            if (_cancel == null)
            {
                for (var i = (byte) 0; i < 10; i++)
                {
                    Thread.Sleep(1000);
                    if (_cancel != null)
                        break;
                }

                if (_cancel == null)
                {
                    PaymentProvider.CheckAnswer.Answer = CheckIdentAgregateAnswerType.Error;
                    InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);
                    return;
                }
            }

            var billingProtocol = new BillingProtocol();
            // The current encashment uid is put on the payment before the request.
            PaymentProvider.CurrentPayment.IncassationUid = PaymentProvider.PaymentLogic.CurrentMoneyEncashment.Uid;
            // An open basket with residue uses AutoPaySuspendedOnBasket if a personal session is
            // open or the payment is already AutoPaySuspendedENum, and PayBasket otherwise.
            // Without that basket state the same test picks AutoPaySuspendedENum or
            // SimpleVariables.
            if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.Residue > 0)
            {
                if (PersonalPaymentLogic.IsOpenedSession || PaymentProvider.CurrentPayment.Type == PaymentType.AutoPaySuspendedENum)
                    PaymentProvider.CurrentPayment.Type = PaymentType.AutoPaySuspendedOnBasket;
                else
                    PaymentProvider.CurrentPayment.Type = PaymentType.PayBasket;
            }
            else
            {
                if (PersonalPaymentLogic.IsOpenedSession || PaymentProvider.CurrentPayment.Type == PaymentType.AutoPaySuspendedENum)
                    PaymentProvider.CurrentPayment.Type = PaymentType.AutoPaySuspendedENum;
                else
                    PaymentProvider.CurrentPayment.Type = PaymentType.SimpleVariables;
            }

            // start and time feed the late-answer test below; requis appears only in its log line.
            var start = DateTime.Now;
            var itemId = PaymentProvider.CurrentPayment.ItemId;
            var requis = string.Join("|", PaymentProvider.CurrentPayment.AdditionalIdents.ToArray());
            // The late-answer limit is the item timeout (fallback 25000 ms) plus 25000 ms, so a
            // 30000 ms item timeout allows 55000 ms.
            var time = BillingProtocol.GetTimeout(itemId, 25000) + 25000;

            var authData = Commons.GetAuthData();
            var user = authData.SocialLogin;
            var token = authData.SocialToken;
            
            // An open basket sends its PaymentReduced entries when it holds nominals, and
            // Basket.Instance data otherwise. No basket, or an empty list, sends null.
            PrePaymentData[] paymentDatas = null;
            if (PaymentLogicBasket.IsOpenedBasket)
            {
                var data = new List<PrePaymentData>();
                if (PaymentLogicBasket.GetBasket().Nominals.Any())
                {
                    foreach (var payment in PaymentLogicBasket.GetBasket().Payments)
                    {
                        var paymentReduced = payment as PaymentReduced;
                        if (paymentReduced != null) data.Add(new PrePaymentData(paymentReduced.ChequeId, payment.PayAmount));
                    }
                }
                else
                    data.AddRange(Basket.Instance.GetPrePaymentData());
                if (data.Any())
                    paymentDatas = data.ToArray();
            }

            // The count argument is 0 here; the public overload passes its own count and funds
            // type.
            var pack = billingProtocol.CheckContractPackage(PaymentProvider.CurrentPayment,
                PersonalPaymentLogic.Ident,
                paymentDatas, recipientInfoId, 0, Commons.FundsType, user, token);

            // In autopay mode, a non-Success result, a non-Ok status or a Mobile method reports
            // false through the callback and ends the check. A success in autopay mode continues
            // below without the pay-method screens.
            if (_actionForAutopay != null && (pack.Result != PaymentStatus.Success ||
                                              pack.Status != PaymentStatus.Ok ||
                                              pack.PayMethodAvailable == PayType.Mobile))
            {
                Logs.Payments.Info("Автозарахування не відбулось через невдалу перевірку реквізитів");
                _actionForAutopay(false);
            }
            else
            {
                // A check that came back later than the limit ends this worker thread, so none
                // of its result reaches the screen: both callers return right after this call
                // (Thread.Abort throws on .NET).
                if (Math.Abs((DateTime.Now - start).TotalMilliseconds) > time)
                {
                    Logs.Payments.Warning("Платіж з реквізитами " + requis + " перевірявся більше таймаута");
                    return;
                }

                // CheckAnswer is replaced before the branching, so values from an earlier check do
                // not carry over into this one.
                PaymentProvider.CheckAnswer = new CheckIdentAgregateAnswer();
                var d = new Dictionary<string, Object>(2);
                // The outer switch reads pack.Result, and only Success looks at pack.Status.
                // WrongParams and NoConnectionToService appear at both levels, with different
                // messages and back pages.
                switch (pack.Result)
                {
                    case PaymentStatus.Success:
                        // EncashmentStatus 1 sends the encashment right away; if that call does
                        // not return Success, the encashment is queued with
                        // ExecuteDepositionIncassation.
                        if (pack.EncashmentStatus == 1)
                            if (PaymentProvider.PaymentLogic.SendMoneyIncassation(new User()) !=
                                PaymentStatus.Success)
                                ExecuteDepositionIncassation.Instance.Enqueue(
                                    PaymentProvider.PaymentLogic.CurrentMoneyEncashment);
                        switch (pack.Status)
                        {
                            case PaymentStatus.Ok:
                                // Extra accounts returned for each item are stored before any
                                // screen decision.
                                foreach (var item in pack.Items)
                                {
                                    if (item.AdditionalAccounts != null && item.AdditionalAccounts.Any())
                                        Commons.FillAdditionalAccounts(item.AdditionalAccounts);
                                }

                                // The account shown later is the substitution built from the item
                                // and its idents when one exists, and the raw idents otherwise.
                                var s1 = Common.Instance.CreateSubtitution(PaymentProvider.CurrentPayment.ItemId,
                                    PaymentProvider.CurrentPayment.AdditionalIdents.ToArray());
                                pack.Account = s1 ?? PaymentProvider.CurrentPayment.AdditionalIdents.ToArray();
                                // Autopay skips pay-method selection and the basket compatibility
                                // test, and keeps the server's method.
                                if (_actionForAutopay == null)
                                {
                                    switch (pack.PayMethodAvailable)
                                    {
                                        case PayType.Cashless:
                                        case PayType.Any:
                                            // The ordinary-check resolution, applied to the
                                            // package. With the validator down, Any first drops
                                            // the items POS cannot pay through
                                            // FilterPackage6ByPosPayMethod. It then needs a
                                            // remaining item whose id passes the basket MCC test.
                                            if (!Commons.IsValidatorWorkingState())
                                            {
                                                if (pack.PayMethodAvailable == PayType.Cashless)
                                                {
                                                    MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                                        "~Банкнотоприймач не працює\n\nВибраний сервіс неможливо\nсплатити карткою",
                                                        MessageBoxButtons.OK,
                                                        null, 15000);
                                                    InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                                    return;
                                                }

                                                Commons.FilterPackage6ByPosPayMethod(pack);
                                                if (Engine.Equipment.Instance.PosTerminal == null ||
                                                    !pack.Items.Any() ||
                                                    ApplicationConfig.Instance.PosMerchants == null ||
                                                    ApplicationConfig.Instance.PosMerchants.All(x =>
                                                        x.Mcc != PaymentProvider.Item.Mcc) ||
                                                    !Basket.Instance.IsMatchedMcc(pack.Items[0].ItemId))
                                                {
                                                    MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                                        "~Банкнотоприймач не працює\n\nВибраний сервіс неможливо\nсплатити карткою",
                                                        MessageBoxButtons.OK, null, 15000);
                                                    InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                                    return;
                                                }

                                                // The package becomes a POS payment only after all
                                                // conditions above have passed.
                                                pack.PayMethodAvailable = PayType.Mobile;
                                            }
                                            else
                                            {
                                                // With the validator working, a failed POS condition
                                                // leaves the package as Cashless.
                                                if (Engine.Equipment.Instance.PosTerminal == null ||
                                                    !pack.Items.Any() ||
                                                    ApplicationConfig.Instance.PosMerchants == null ||
                                                    ApplicationConfig.Instance.PosMerchants.All(x =>
                                                        x.Mcc != PaymentProvider.Item.Mcc) ||
                                                    !Basket.Instance.IsMatchedMcc(pack.Items[0].ItemId))
                                                    pack.PayMethodAvailable = PayType.Cashless;
                                            }

                                            break;
                                        case PayType.Mobile:
                                        {
                                            // Mobile is refused when the terminal or merchant list
                                            // is null, or when the first item fails the basket MCC
                                            // test. It is also refused when any item is unknown to
                                            // the dictionary or no merchant has its MCC.
                                            // pack.Items[0] is read with no count test, so the
                                            // package must hold at least one item.
                                            var condition = Engine.Equipment.Instance.PosTerminal == null ||
                                                            ApplicationConfig.Instance.PosMerchants == null ||
                                                            !Basket.Instance.IsMatchedMcc(pack.Items[0].ItemId);

                                            if (!condition
                                            ) //если есть чем платить по пос и выход на сралтную систему не закрыт, то проверяем, что плата за сервис позволительна конкретному pos терминалу
                                            {
                                                foreach (var item in pack.Items)
                                                {
                                                    var tempItem =
                                                        ApplicationConfig.Instance.Dictionaries.GetItem(
                                                            (int) item.ItemId);
                                                    if (tempItem == null || ApplicationConfig.Instance.PosMerchants.All(
                                                        x =>
                                                            x.Mcc != tempItem.Mcc)) // по pos оплата запрещена,
                                                    {
                                                        condition = true;
                                                        break;
                                                    }
                                                }
                                            }

                                            if (condition)
                                            {
                                                MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                                    "~Неможливо сплатити дану послугу обраним способом оплати",
                                                    MessageBoxButtons.OK,
                                                    null, 5000);
                                                InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                                return;
                                            }

                                            // A POS package fixes the funds type to "pos" for the
                                            // steps below.
                                            Commons.FundsType = "pos";

                                            break;
                                        }
                                    }

                                    // The same basket compatibility rule as in the basket check,
                                    // applied to the package's method.
                                    if (PaymentLogicBasket.IsOpenedBasket &&
                                        PaymentLogicBasket.GetBasket().PayMethodAvailable != PayType.Any &&
                                        PaymentLogicBasket.GetBasket().PayMethodAvailable != PayType.Undefined &&
                                        pack.PayMethodAvailable != PayType.Any &&
                                        PaymentLogicBasket.GetBasket().PayMethodAvailable != pack.PayMethodAvailable)
                                    {
                                        MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                            "~Вибраний сервіс не можна додати в кошик, оплатіть спочатку кошик, потім оплатіть цей сервіс окремо.",
                                            MessageBoxButtons.OK,
                                            null, 15000);
                                        InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                        return;
                                    }
                                }


                                // Set by the branches below or by the authorization success
                                // callback, and read once after them.
                                var isAllowedToPay = false;

                                // Authorization is considered only for a single payment block with
                                // Auth set, an unauthorized customer and a non-Mobile method. It
                                // also needs either no open basket or positive residue.
                                if (pack.Auth && !Commons.IsAuthorized() && pack.PayMethodAvailable != PayType.Mobile &&
                                    pack.CalculateCountPaymentBlocks() == 1 && (!PaymentLogicBasket.IsOpenedBasket ||
                                                                                PaymentLogicBasket.Residue > 0))
                                {
                                    var needAuth = false;
                                    // A zero limit decides from method and funds type; a positive
                                    // limit goes to the basket sum test instead.
                                    if (pack.NonAuthLimit == 0)
                                    {
                                        // needAuth comes from method and funds type only when no
                                        // basket is open and residue is zero. In every other case
                                        // under a zero limit it is true.
                                        if (!PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.Residue == 0)
                                        {
                                            needAuth = ((pack.PayMethodAvailable == PayType.Cashless &&
                                                         Commons.FundsType == null) ||
                                                        Commons.FundsType == "cash");
                                            // With Any and no funds type, a working validator lets
                                            // the customer choose, and index 0 means cash with
                                            // authorization. Otherwise the package switches to
                                            // Mobile with "pos" only if POS can pay every item.
                                            // Failing that, the validator decides between Cashless
                                            // with authorization and a stop.
                                            if (pack.PayMethodAvailable == PayType.Any && Commons.FundsType == null)
                                            {
                                                if (Commons.IsValidatorWorkingState())
                                                {
                                                    MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                                        "~Оберіть спосіб оплати",
                                                        new[] {"~СПЛАТИТИ\nГОТІВКОЮ", "~СПЛАТИТИ\nКАРТКОЮ"}, index =>
                                                        {
                                                            if (index == 0)
                                                            {
                                                                needAuth = true;
                                                                Commons.FundsType = null;
                                                            }
                                                            else
                                                                Commons.FundsType = "pos";
                                                        }, 0);
                                                }
                                                else
                                                {
                                                    // A null terminal or merchant list rules out POS
                                                    // before the per-item MCC test runs.
                                                    var condition = Engine.Equipment.Instance.PosTerminal == null ||
                                                                    ApplicationConfig.Instance.PosMerchants == null;

                                                    if (!condition
                                                    ) //если есть чем платить по пос и выход на сралтную систему не закрыт, то проверяем, что плата за сервис позволительна конкретному pos терминалу
                                                    {
                                                        foreach (var item in pack.Items)
                                                        {
                                                            var tempItem =
                                                                ApplicationConfig.Instance.Dictionaries.GetItem(
                                                                    (int) item.ItemId);
                                                            if (tempItem == null ||
                                                                ApplicationConfig.Instance.PosMerchants.All(x =>
                                                                    x.Mcc != tempItem.Mcc)) // по pos оплата запрещена,
                                                            {
                                                                condition = true;
                                                                break;
                                                            }
                                                        }
                                                    }

                                                    if (!condition)
                                                    {
                                                        pack.PayMethodAvailable = PayType.Mobile;
                                                        Commons.FundsType = "pos";
                                                    }
                                                    else if (Commons.IsValidatorWorkingState())
                                                    {
                                                        pack.PayMethodAvailable = PayType.Cashless;
                                                        needAuth = true;
                                                    }
                                                    else
                                                    {
                                                        MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                                            "~Банкнотоприймач не працює\n\nВибраний сервіс неможливо\nсплатити карткою",
                                                            MessageBoxButtons.OK, null, 15000);
                                                        InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                                        return;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            needAuth = true;
                                        }
                                    }
                                    else if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.Residue > 0)
                                    {
                                        // An InvalidOperationException from the limit test marks
                                        // the residue out of range. It then opens the residue
                                        // menu, or reports false in autopay mode. Any other
                                        // exception shows a generic error, returns to the main
                                        // page and also reports false in autopay mode.
                                        try
                                        {
                                            needAuth = NeedAuthWithNonAuthLimit(pack.Items[0].ItemId,
                                                pack.NonAuthLimit);
                                        }
                                        catch (InvalidOperationException e)
                                        {
                                            Logs.AppError.Warning(e.ToString());

                                            SelectResidue.Instance.ResidueOutOfRange();
                                            if (_actionForAutopay != null)
                                                _actionForAutopay(false);
                                            else
                                                InterfaceSettings.SetCurentPage(ScreenManager.ResidueMenu);
                                            return;
                                        }
                                        catch (Exception e)
                                        {
                                            Logs.AppError.Warning(e.ToString());
                                            MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                                "~Трапилась непередбачена помилка", MessageBoxButtons.OK, null, 10000);
                                            InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                            _actionForAutopay?.Invoke(false);
                                            return;
                                        }
                                    }

                                    // The first item's cheque, system id, display, print data,
                                    // commissions, method and auth fields are copied to
                                    // CurrentPayment. So CurrentPayment already describes this
                                    // package when phone authorization starts.
                                    if (needAuth)
                                    {
                                        PaymentProvider.CurrentPayment.Created = DateTime.Now;
                                        PaymentProvider.CurrentPayment.ItemId = (int) pack.Items[0].ItemId;
                                        PaymentProvider.CurrentPayment.Cheque = pack.Items[0].ChequeId;
                                        PaymentProvider.CurrentPayment.PaymentSystemId = pack.Items[0].PaymentSystemId;
                                        PaymentProvider.CurrentPayment.DisplayData = pack.Items[0].Display;
                                        PaymentProvider.CurrentPayment.PrintData = pack.Items[0].Print;
                                        PaymentProvider.CurrentPayment.Commissions = pack.Items[0].Commissions;
                                        PaymentProvider.CurrentPayment.PayMethodAvailable = pack.PayMethodAvailable;
                                        PaymentProvider.CurrentPayment.NeedAuth = pack.Auth;
                                        PaymentProvider.CurrentPayment.NonAuthLimit = pack.NonAuthLimit;
                                        // Same callbacks as in the ordinary check: success allows
                                        // payment, and refusal flags autopay and goes back.
                                        Commons.StartAuthByPhone(() => { isAllowedToPay = true; },
                                            (() =>
                                            {
                                                if (_actionForAutopay != null)
                                                    SelectResidue.Instance.ClientRefusedToAuth = true;
                                                Commons.ReturnToBackViaRefuseAuth();
                                            }));
                                    }
                                    else
                                        isAllowedToPay = true;
                                }
                                else
                                    isAllowedToPay = true;

                                // AlowedToPayPackage6 runs when no authorization was needed, or
                                // when the success callback has already run.
                                if (isAllowedToPay)
                                    AlowedToPayPackage6(pack);

                                break;
                            // A repeated payment passes both the status and the whole package to
                            // the error page.
                            case PaymentStatus.RepeatedlyPayment:
                                ErrorVerify.Instance.AnswerMessage = pack.AnswerMessage;
                                d.Clear();
                                d.Add("status", pack.Status);
                                d.Add("package", pack);
                                InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify, d);
                                break;
                            case PaymentStatus.WrongParams:
                                // A WrongParams status inside a successful result is reported as
                                // WithoutCheckId, with the package's message and a return to data
                                // entry.
                                PaymentProvider.CheckAnswer.Answer = CheckIdentAgregateAnswerType.WithoutCheckId;
                                ErrorVerify.Instance.AnswerMessage = pack.AnswerMessage;
                                ErrorVerify.Instance.PreviousPage = InterfacePage.EnterData;
                                InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);
                                break;
                            // AlreadyExist reports a duplicate and returns to PaySpecialBill or
                            // EnterData by the same DisableAmountPay rule used at the start.
                            case PaymentStatus.AlreadyExist:
                                PaymentProvider.CheckAnswer.Answer = CheckIdentAgregateAnswerType.VerifiedDublicate;
                                ErrorVerify.Instance.AnswerMessage = pack.AnswerMessage;
                                ErrorVerify.Instance.PreviousPage = PaymentProvider.Item.Types
                                    .Contains((Int16) ItemType.DisableAmountPay)
                                    ? InterfacePage.PaySpecialBill
                                    : InterfacePage.EnterData;
                                InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);
                                break;
                            case PaymentStatus.NoConnectionToService:
                                // A lost connection inside a successful result keeps the earlier
                                // back target and shows the package's message.
                                PaymentProvider.CheckAnswer.Answer = CheckIdentAgregateAnswerType.Error;
                                ErrorVerify.Instance.AnswerMessage = pack.AnswerMessage;
                                InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);
                                break;
                            default:
                                // Every other status is an unsuccessful check that returns to data
                                // entry.
                                PaymentProvider.CheckAnswer.Answer = CheckIdentAgregateAnswerType.VerifiedUnSuccess;
                                ErrorVerify.Instance.AnswerMessage = pack.AnswerMessage;
                                ErrorVerify.Instance.PreviousPage = InterfacePage.EnterData;
                                InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);
                                break;
                        }

                        break;
                    // Closure for operational reasons sets the screen manager's previous page to
                    // NoPayment. It calls VerifyBalance.Block after opening the error page.
                    case PaymentStatus.ClosedForOperationalReasonsTerminal:
                        PaymentProvider.CheckAnswer.Answer = CheckIdentAgregateAnswerType.VerifiedUnSuccess;
                        ScreenManager.PreviousPage = InterfacePage.NoPayment;
                        ErrorVerify.Instance.AnswerMessage = pack.AnswerMessage;
                        InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);
                        VerifyBalance.Block();
                        break;
                    case PaymentStatus.WrongParams:
                        // An outer WrongParams uses the payment's message, not the package's, and
                        // keeps the earlier back target.
                        PaymentProvider.CheckAnswer.Answer = CheckIdentAgregateAnswerType.WithoutCheckId;
                        ErrorVerify.Instance.AnswerMessage = PaymentProvider.CurrentPayment.AnswerMessage;
                        InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);
                        break;
                    case PaymentStatus.ServiceTimeout:
                    case PaymentStatus.NoConnectionToService:
                    case PaymentStatus.ServiceError:
                        // Timeouts, lost connections and service errors send a FailedCheckContract
                        // event with the item id, the requisites and a code. The code is
                        // ConvertStatus applied to pack.Status, not pack.Result.
                        ClientMQ.Instance.Send(EventCreator.Processing, EventType.FailedCheckContract,
                            new FailedCheckContract(PaymentProvider.CurrentPayment.ItemId,
                                string.Join(";", PaymentProvider.CurrentPayment.AdditionalIdents),
                                ConvertStatus(pack.Status)));
                        PaymentProvider.CheckAnswer.Answer = CheckIdentAgregateAnswerType.Error;
                        ErrorVerify.Instance.AnswerMessage = PaymentProvider.CurrentPayment.AnswerMessage;
                        InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);
                        break;
                    default:
                        // Every other result is an unsuccessful check that returns to data entry.
                        PaymentProvider.CheckAnswer.Answer = CheckIdentAgregateAnswerType.VerifiedUnSuccess;
                        ErrorVerify.Instance.PreviousPage = InterfacePage.EnterData;
                        ErrorVerify.Instance.AnswerMessage = pack.AnswerMessage;
                        InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);
                        break;
                }

                // The same truncated statistics event as in the other checks, sent after each
                // outcome that reaches this point.
                var checkRequis = string.Join(";", PaymentProvider.CurrentPayment.AdditionalIdents.ToArray());

                if (PaymentProvider.CheckAnswer.Answer >= 0)
                    ClientMQ.Instance.Send(EventCreator.Terminal, EventType.MaxAmountCheckContract,
                        (checkRequis.Length > 50 ? checkRequis.Substring(0, 50) : checkRequis) + " " +
                        PaymentProvider.CheckAnswer.Answer + " " +
                        (PaymentProvider.Item.Name().Length > 50
                            ? PaymentProvider.Item.Name().Substring(0, 50)
                            : PaymentProvider.Item.Name()));
            }
        }

        /// <summary>
        /// Continues a package payment after a successful check and any authorization. A basket
        /// with residue takes the first item through AddForResidue. A single payment block moves on
        /// to amount, extra-account, basket or validator steps, and several blocks open the
        /// AuthNotAllowed page with the package.
        /// </summary>
        internal void AlowedToPayPackage6(Package6 pack)
        {
            foreach (var item in pack.Items)
            {
                if (item.AdditionalAccounts != null && item.AdditionalAccounts.Any())
                    Commons.FillAdditionalAccounts(item.AdditionalAccounts);
            }

            // Notifications are checked once, before any branch below changes the page.
            Commons.CheckNotifications();

            // The first item's id, display, print data, commissions, cheque and auth fields are
            // copied before the limit choice and AddForResidue read CurrentPayment.
            if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.Residue > 0)
            {
                PaymentProvider.CurrentPayment.ItemId = (int) pack.Items[0].ItemId;
                PaymentProvider.CurrentPayment.DisplayData = pack.Items[0].Display;
                PaymentProvider.CurrentPayment.PrintData = pack.Items[0].Print;
                PaymentProvider.CurrentPayment.Commissions = pack.Items[0].Commissions;
                PaymentProvider.CurrentPayment.Cheque = pack.Items[0].ChequeId;
                PaymentProvider.CurrentPayment.NeedAuth = pack.Auth;
                PaymentProvider.CurrentPayment.NonAuthLimit = pack.NonAuthLimit;
                if (!AllowToPayMoreThanNonAuthLimit())
                    return;
                AddForResidue();
            }
            else
            {
                // The answer is set to success up front; branches below overwrite it when they
                // fail.
                PaymentProvider.CheckAnswer.Answer = CheckIdentAgregateAnswerType.VerifiedSuccess;
                var list = new List<PartialPayment>();

                // Only items found in the configured dictionary are kept; an unknown item id is
                // dropped with no message.
                for (UInt16 i = 0; i < pack.Items.Length; i++)
                {
                    var item = ApplicationConfig.Instance.Dictionaries.GetItem((int) pack.Items[i].ItemId);
                    if (item != null)
                        list.Add(pack.Items[i]);
                }

                // With no known items and no groups, the check counts as WithoutCheckId.
                if (list.Count + pack.Groups.Length == 0)
                {
                    PaymentProvider.CheckAnswer.Answer = CheckIdentAgregateAnswerType.WithoutCheckId;
                    InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);
                }
                else if (pack.CalculateCountPaymentBlocks() == 1)
                {
                    // list[0] is the first known item, but the payment fields set below come from
                    // pack.Items[0]. The two are the same entry when the pack's first item is
                    // known.
                    var item = ApplicationConfig.Instance.Dictionaries.GetItem((int) list[0].ItemId);
                    if (item == null)
                    {
                        PaymentProvider.CheckAnswer.Answer = CheckIdentAgregateAnswerType.WithoutCheckId;
                        InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);
                        return;
                    }

                    // Commissions and fee text are set from the known item before
                    // PaymentProvider.Item switches to it.
                    CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(), list[0].Commissions,
                        list[0].AcquiringCommissions, Commons.IsEmoneyFundsType, (int) list[0].ItemId);
                    SharedElements.ResetFeeText();
                    // PaymentProvider.Item becomes the package's dictionary item, so later screens
                    // and limits use its settings.
                    PaymentProvider.Item = item;

                    PaymentProvider.CurrentPayment.Created = DateTime.Now;
                    PaymentProvider.CurrentPayment.ItemId = (int) pack.Items[0].ItemId;
                    PaymentProvider.CurrentPayment.Cheque = pack.Items[0].ChequeId;
                    PaymentProvider.CurrentPayment.PaymentSystemId = pack.Items[0].PaymentSystemId;
                    PaymentProvider.CurrentPayment.DisplayData = pack.Items[0].Display;
                    PaymentProvider.CurrentPayment.PrintData = pack.Items[0].Print;
                    PaymentProvider.CurrentPayment.Commissions = pack.Items[0].Commissions;
                    PaymentProvider.CurrentPayment.PayMethodAvailable = pack.PayMethodAvailable;
                    PaymentProvider.CurrentPayment.NeedAuth = pack.Auth;
                    PaymentProvider.CurrentPayment.NonAuthLimit = pack.NonAuthLimit;

                    // A refusal in the non-auth-limit choice stops here, after the payment fields
                    // are already filled.
                    if (!AllowToPayMoreThanNonAuthLimit())
                        return;

                    // When the item has no extra accounts and EncashmentStatus is 1, the
                    // encashment uid comes from the last stored encashment.
                    if (list[0].AdditionalAccounts == null)
                    {
                        if (pack.EncashmentStatus == 1)
                            PaymentProvider.CurrentPayment.IncassationUid = TotalStorage.Instance.MoneyEncashmentData.GetLast().Uid;

                        var msg = String.Empty;

                        // An open basket records the same encashment uid on the basket. With no
                        // groups it opens the AuthNotAllowed page with a reduced payment whose
                        // DesiredAmount is the parsed pay_amount; with groups it opens the page
                        // with the package. Convert.ToDecimal throws on text it cannot read.
                        if (PaymentLogicBasket.IsOpenedBasket)
                        {
                            if (pack.EncashmentStatus == 1)
                                PaymentLogicBasket.GetBasket().EncashmentGuid =
                                    TotalStorage.Instance.MoneyEncashmentData.GetLast().Uid;

                            if (pack.Groups.Length == 0)
                            {
                                var example = PaymentReduced.ConvertFromPayment(PaymentProvider.CurrentPayment);

                                if (example.DisplayData != null && example.DisplayData.ContainsKey("pay_amount") &&
                                    !String.IsNullOrEmpty(example.DisplayData["pay_amount"]))
                                {
                                    var sumStr = example.DisplayData["pay_amount"];
                                    example.DesiredAmount =
                                        Convert.ToDecimal(sumStr, ApplicationConfig.Instance.Culture);
                                }

                                InterfaceSettings.SetCurentPage(InterfacePage.AuthNotAllowed, example);
                            }
                            else
                                InterfaceSettings.SetCurentPage(InterfacePage.AuthNotAllowed, pack);
                        }
                        else
                        {
                            // The display text joins pack.Text and the item's text with a newline.
                            // "A" and "B" give "A\nB"; an empty pack text with "B" gives "B".
                            if (pack.Groups.Length == 0)
                            {
                                if (!String.IsNullOrEmpty(pack.Text))
                                    msg = pack.Text + "\n";
                                if (pack.Items[0].Display.ContainsKey("text") &&
                                    !String.IsNullOrEmpty(pack.Items[0].Display["text"]))
                                    msg += pack.Items[0].Display["text"];

                                PaymentProvider.CurrentPayment.DisplayData["text"] = msg;
                                // pay_amount presets the amount unless it is absent or exactly the
                                // string "0"; "0.00" still counts as an amount.
                                if (pack.Items[0].Display.ContainsKey("pay_amount") &&
                                    pack.Items[0].Display["pay_amount"] != "0")
                                    CalcExactlyAmount.SetAmount(pack.Items[0]);
                                var accounts =
                                    AdditionalAccountHelper.GetAdditionalAccountBeforePay(
                                        PaymentProvider.CurrentPayment.AdditionalAccountsGet);

                                if (accounts == null)
                                {
                                    // Items that always go to the basket clear the recipient and
                                    // open the AuthNotAllowed page instead of taking cash.
                                    if (PaymentProvider.Item.IsAlwaysInBasket) //Если в корзину
                                    {
                                        EnterData.Instance.ClearAllRecipient();
                                        InterfaceSettings.SetCurentPage(InterfacePage.AuthNotAllowed,
                                            PaymentReduced.ConvertFromPayment(PaymentProvider.CurrentPayment));
                                    }
                                    else
                                    {
                                        // A PaymentLogic built around CurrentPayment replaces the
                                        // one SendData created, before the validator starts.
                                        PaymentProvider.PaymentLogic = new PaymentLogic(PaymentProvider.CurrentPayment);
                                        Engine.Equipment.Instance.StartValidator();
                                    }
                                }
                                else
                                    InterfaceSettings.SetCurentPage(InterfacePage.CheckAdditionalInfo, accounts);
                            }
                            else
                            {
                                if (PaymentProvider.Item.IsAlwaysInBasket) //Если в корзину
                                {
                                    EnterData.Instance.ClearAllRecipient();
                                    InterfaceSettings.SetCurentPage(InterfacePage.AuthNotAllowed,
                                        PaymentReduced.ConvertFromPayment(PaymentProvider.CurrentPayment));
                                }
                                else
                                {
                                    // Groups become payment bundles, and only the first bundle is
                                    // paid. An empty bundle list counts as an unsuccessful check.
                                    var bundles = PaymentsBundle.CreateFromPackage(pack);
                                    if (!bundles.Any())
                                    {
                                        PaymentProvider.CheckAnswer.Answer = CheckIdentAgregateAnswerType.VerifiedUnSuccess;
                                        InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);
                                        return;
                                    }

                                    // An open personal session puts its ident and the
                                    // suspended-package payment type on the bundle.
                                    if (PersonalPaymentLogic.IsOpenedSession)
                                    {
                                        bundles[0].Ident = PersonalPaymentLogic.Ident;
                                        bundles[0].PaymentType = PaymentType.AutoPaySuspendedPackage;
                                    }

                                    // CalculateAmount(false) returns the credited amount and the
                                    // commission, in that order. Values 100 and 5 give a total of
                                    // 105.
                                    var totalSum = bundles[0].CalculateAmount(false);
                                    CalcExactlyAmount.TotalAmount = totalSum[0] + totalSum[1];
                                    CalcExactlyAmount.CreditedAmount = totalSum[0];
                                    CalcExactlyAmount.CommissionAmount = totalSum[1];
                                    // The bundle is attached to the payment before the new
                                    // PaymentLogic copies it in.
                                    PaymentProvider.CurrentPayment.PaymentsBundle = bundles[0];
                                    PaymentProvider.PaymentLogic = new PaymentLogic(PaymentProvider.CurrentPayment);
                                    Engine.Equipment.Instance.StartValidator();
                                }
                            }
                        }
                    }
                    else
                    {
                        // Items with extra accounts preset the amount and take DesiredAmount from
                        // the credited amount CalcExactlyAmount computed. The server's accounts
                        // are then merged into the payment's list before the accounts page opens.
                        if (pack.Items[0].Display.ContainsKey("pay_amount") &&
                            pack.Items[0].Display["pay_amount"] != "0")
                        {
                            CalcExactlyAmount.SetAmount(pack.Items[0]);
                            PaymentProvider.CurrentPayment.DesiredAmount = CalcExactlyAmount.CreditedAmount;
                        }

                        AdditionalAccount.UniteAdditionalAcounts(
                            PaymentProvider.CurrentPayment.AdditionalAccountsGet, pack.Items[0].AdditionalAccounts);
                        var tmpaccounts =
                            AdditionalAccountHelper.GetAdditionalAccountBeforePay(
                                PaymentProvider.CurrentPayment.AdditionalAccountsGet);
                        InterfaceSettings.SetCurentPage(InterfacePage.CheckAdditionalInfo, tmpaccounts);
                    }
                }
                else
                {
                    // With several blocks, the package keeps only its known items and opens the
                    // AuthNotAllowed page as a whole.
                    pack.Items = list.ToArray();
                    InterfaceSettings.SetCurentPage(InterfacePage.AuthNotAllowed, pack);
                }
            }
        }

        /// <summary>
        /// A public package check that returns its verdict and the package rather than changing
        /// screens, except when _cancel never appears. pack is null on that early return. count and
        /// fundsType go to the server unchanged.
        /// </summary>
        public CheckIdentAgregateAnswer RunCheckPackage6(out Package6 pack, UInt16 count, int recipientInfoId = 0,
            string fundsType = null)
        {
            pack = null;
            // The returned verdict is a new object, separate from PaymentProvider.CheckAnswer.
            var chechAnswer = new CheckIdentAgregateAnswer();
            if (_cancel == null)
            {
                // The same ten-second wait for _cancel as in the void overload.
                for (var i = (byte) 0; i < 10; i++)
                {
                    Thread.Sleep(1000);
                    if (_cancel != null)
                        break;
                }

                // On this path PaymentProvider.CheckAnswer becomes Error and the error page opens,
                // while the returned verdict is VerifiedUnSuccess.
                if (_cancel == null)
                {
                    PaymentProvider.CheckAnswer.Answer = CheckIdentAgregateAnswerType.Error;
                    InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);

                    chechAnswer.Answer = CheckIdentAgregateAnswerType.VerifiedUnSuccess;
                    return chechAnswer;
                }
            }

            //Проверка реквезитов
            var billingProtocol = new BillingProtocol();
            PaymentProvider.CurrentPayment.IncassationUid = PaymentProvider.PaymentLogic.CurrentMoneyEncashment.Uid;
            // Unlike the void overload, basket residue does not change the payment type here.
            if (PersonalPaymentLogic.IsOpenedSession || PaymentProvider.CurrentPayment.Type == PaymentType.AutoPaySuspendedENum)
                PaymentProvider.CurrentPayment.Type = PaymentType.AutoPaySuspendedENum;
            else
                PaymentProvider.CurrentPayment.Type = PaymentType.SimpleVariables;

            var start = DateTime.Now;
            var itemId = PaymentProvider.CurrentPayment.ItemId;
            var requis = string.Join("|", PaymentProvider.CurrentPayment.AdditionalIdents.ToArray());
            // The same limit rule: item timeout with a 25000 ms fallback, plus 25000 ms.
            var time = BillingProtocol.GetTimeout(itemId, 25000) + 25000;

            var authData = Commons.GetAuthData();
            var user = authData.SocialLogin;
            var token = authData.SocialToken;
            
            var authData1 = Commons.GetAuthData();
            var user1 = authData1.SocialLogin;
            var token1 = authData1.SocialToken;
            PrePaymentData[] paymentDatas = null;
            // Pre-payment data is built as in the void overload: PaymentReduced entries when the
            // basket has nominals, Basket.Instance data otherwise, and null when nothing is found.
            if (PaymentLogicBasket.IsOpenedBasket)
            {
                var listData = new List<PrePaymentData>();
                if (PaymentLogicBasket.GetBasket().Nominals.Any())
                {
                    foreach (var payment in PaymentLogicBasket.GetBasket().Payments)
                    {
                        var paymentReduced = payment as PaymentReduced;
                        if (paymentReduced != null)
                            listData.Add(new PrePaymentData(paymentReduced.ChequeId, payment.PayAmount));
                    }
                }
                else
                    listData.AddRange(Basket.Instance.GetPrePaymentData());

                if (listData.Any())
                    paymentDatas = listData.ToArray();
            }


            pack = billingProtocol.CheckContractPackage(PaymentProvider.CurrentPayment,
                PersonalPaymentLogic.Ident,
                paymentDatas, recipientInfoId, count, fundsType, user1, token1);

            // This applies the same late-answer rule as the void overload. The exception unwinds
            // the caller (as Thread.Abort did; it throws on .NET) and nothing is returned to it.
            if (Math.Abs((DateTime.Now - start).TotalMilliseconds) > time)
            {
                Logs.Payments.Warning("Платіж з реквізитами " + requis + " перевірявся більше таймаута");
                throw new TimeoutException("Платіж з реквізитами " + requis + " перевірявся більше таймаута");
            }

            // WrongParams gives WithoutCheckId. Success with Ok gives VerifiedSuccess, after
            // storing extra accounts, setting the account and checking notifications. Success with
            // NoConnectionToService gives Error, and other Success statuses give VerifiedUnSuccess
            // with the server message. Timeouts, connection and service errors give Error plus a
            // FailedCheckContract event; the rest give VerifiedUnSuccess.
            switch (pack.Result)
            {
                case PaymentStatus.WrongParams:
                    chechAnswer.Answer = CheckIdentAgregateAnswerType.WithoutCheckId;
                    break;
                case PaymentStatus.Success:
                    // The encashment step here is the same as in the void overload.
                    if (pack.EncashmentStatus == 1)
                        if (PaymentProvider.PaymentLogic.SendMoneyIncassation(new User()) !=
                            PaymentStatus.Success)
                            ExecuteDepositionIncassation.Instance.Enqueue(PaymentProvider.PaymentLogic
                                .CurrentMoneyEncashment);
                    switch (pack.Status)
                    {
                        case PaymentStatus.Ok:
                            foreach (var item in pack.Items)
                            {
                                if (item.AdditionalAccounts != null && item.AdditionalAccounts.Any())
                                    Commons.FillAdditionalAccounts(item.AdditionalAccounts);
                            }

                            var s = Common.Instance.CreateSubtitution(PaymentProvider.CurrentPayment.ItemId,
                                PaymentProvider.CurrentPayment.AdditionalIdents.ToArray());
                            pack.Account = s ?? PaymentProvider.CurrentPayment.AdditionalIdents.ToArray();
                            chechAnswer.Answer = CheckIdentAgregateAnswerType.VerifiedSuccess;
                            Commons.CheckNotifications();
                            break;
                        case PaymentStatus.NoConnectionToService:
                            chechAnswer.Answer = CheckIdentAgregateAnswerType.Error;
                            chechAnswer.AnswerMessage = pack.AnswerMessage;
                            break;
                        default:
                            chechAnswer.Answer = CheckIdentAgregateAnswerType.VerifiedUnSuccess;
                            chechAnswer.AnswerMessage = pack.AnswerMessage;
                            break;
                    }

                    break;
                case PaymentStatus.ServiceTimeout:
                case PaymentStatus.NoConnectionToService:
                case PaymentStatus.ServiceError:
                    ClientMQ.Instance.Send(EventCreator.Processing, EventType.FailedCheckContract,
                        new FailedCheckContract(PaymentProvider.CurrentPayment.ItemId,
                            string.Join(";", PaymentProvider.CurrentPayment.AdditionalIdents),
                            ConvertStatus(pack.Status)));
                    chechAnswer.Answer = CheckIdentAgregateAnswerType.Error;
                    break;
                default:
                    chechAnswer.Answer = CheckIdentAgregateAnswerType.VerifiedUnSuccess;
                    break;
            }

            var checkRequis = string.Join(";", PaymentProvider.CurrentPayment.AdditionalIdents.ToArray());

            // The statistics event tests and sends PaymentProvider.CheckAnswer, not the returned
            // verdict, and appends a fixed word to the text.
            if (PaymentProvider.CheckAnswer.Answer >= 0)
                ClientMQ.Instance.Send(EventCreator.Terminal, EventType.MaxAmountCheckContract,
                    (checkRequis.Length > 50 ? checkRequis.Substring(0, 50) : checkRequis) + " " +
                    PaymentProvider.CheckAnswer.Answer + " " +
                    (PaymentProvider.Item.Name().Length > 50
                        ? PaymentProvider.Item.Name().Substring(0, 50)
                        : PaymentProvider.Item.Name()) + " множення");

            return chechAnswer;
        }

        /// <summary>
        /// Starts a background thread that fills _cancel. It loads the stored cancel payment for
        /// the last operation and stops if that payment has a cheque. Otherwise it repeats
        /// CheckDetails for item 1080 with the ident "basket" until an answer brings a cheque.
        /// </summary>
        private static void GeneratePaymentForCancel()
        {
            new Thread(() =>
            {
                try
                {
                    Thread.Sleep(2000);
                    // Once the 2-second pause ends, the field is cleared, so waiting package
                    // checks keep polling until this thread stores a value. A thread that finds
                    // _cancel set once it holds the lock returns without loading.
                    _cancel = null;
                    lock (_locking)
                    {
                        if (_cancel != null)
                            return;

                        // The stored payment is assigned even when it has no cheque, which already
                        // ends any wait in the package checks.
                        _cancel = TotalStorage.Instance.PaymentsData.GetCancelForLast();
                        if (!String.IsNullOrEmpty(_cancel.Cheque))
                            return;

                        var p = new Terminal.Entities.Payment
                        {
                            AdditionalIdents = new List<string>(1) {"basket"},
                            Created = DateTime.Now,
                            ItemId = 1080
                        };

                        // Each attempt uses the same PaymentLogic. time is the pause between
                        // attempts, count the number of finished rounds, and showPreloader records
                        // whether this loop took the terminal out of service.
                        var logic = new PaymentLogic();
                        var time = 20000;
                        var count = 0;
                        bool showPreloader = false;
                        // The loop holds _locking for as long as it runs, so any other generator
                        // thread blocks at the lock until a cheque arrives.
                        while (true)
                        {
                            CheckIdentAgregateAnswer check;
                            try
                            {
                                // A throwing check is logged and retried after 5 seconds, and it
                                // does not count toward the ten rounds.
                                check = logic.CheckDetails(p, null);
                            }
                            catch (Exception e)
                            {
                                Logs.AppError.Warning(e.ToString());
                                Thread.Sleep(5000);
                                continue;
                            }

                            // p becomes the payment PaymentLogic holds after the check, so the
                            // next attempt resends the updated object.
                            p = logic.GetCurrentPayment();

                            // A success publishes p even without a cheque; only a non-empty cheque
                            // ends the loop.
                            if (check.Answer == CheckIdentAgregateAnswerType.VerifiedSuccess)
                            {
                                _cancel = p;
                                // After ten rounds, out-of-service handling is undone. The handler
                                // is detached, and the main page returns if this loop showed the
                                // out-of-service page and it is still current.
                                if (count > 9)
                                {
                                    InterfaceSettings.OnChangeScreen -= InterfaceSettings_OnChangeScreen;
                                    if (showPreloader && InterfaceSettings.CurentPage == InterfacePage.OutOfService)
                                        InterfaceSettings.SetCurentPage(InterfacePage.Main);
                                }
                                if (!String.IsNullOrEmpty(p.Cheque))
                                    break;
                            }

                            // Rounds run 20 seconds apart. The tenth round, about 200 seconds in,
                            // switches to 60-second pauses, sends a ShowError18 event and takes
                            // the terminal out of service.
                            Thread.Sleep(time);
                            if (++count == 10)
                            {
                                time = 60000;
                                ClientMQ.Instance.Send(EventCreator.Terminal, EventType.ShowError18, "Проблеми з отриманням checkId на 1080");
                                // On the main page, the out-of-service page opens at once. On any
                                // other page, unless it is already out of service, the handler
                                // waits for the main page and opens it then.
                                if (InterfaceSettings.CurentPage == InterfacePage.Main)
                                {
                                    var d = new Dictionary<string, Object>(1) {{
	                                    "privateDescription", "Не можемо отримати платіж на залишок грошей"
                                    }};
                                    InterfaceSettings.SetCurentPage(InterfacePage.OutOfService, d);
                                    showPreloader = true;
                                }
                                else if (InterfaceSettings.CurentPage != InterfacePage.OutOfService)
                                {
                                    InterfaceSettings.OnChangeScreen += InterfaceSettings_OnChangeScreen;
                                    showPreloader = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception ends the thread after logging and leaves _cancel as last
                    // assigned.
                    Logs.AppError.Warning(e.ToString());
                }
            })
            {IsBackground = true, Name = Thread.CurrentThread.Name + "/t_142"}.Start();
        }

        /// <summary>
        /// Handler attached by the generator loop. The first switch to the main page detaches it
        /// and replaces that page with the out-of-service page.
        /// </summary>
        private static void InterfaceSettings_OnChangeScreen(InterfacePage page, Object obj)
        {
            if (page == InterfacePage.Main)
            {
                InterfaceSettings.OnChangeScreen -= InterfaceSettings_OnChangeScreen;
                var d = new Dictionary<string, Object>(1) {{
	                "privateDescription", "Не можемо отримати платіж на залишок грошей"
                }};
                InterfaceSettings.SetCurentPage(InterfacePage.OutOfService, d);
            }
        }

        /// <summary>
        /// Starts a new generation and returns the value _cancel holds right now. The new thread
        /// clears and refills the field only after its 2-second pause, so the result comes from an
        /// earlier run and may be null.
        /// </summary>
        internal static Terminal.Entities.Payment GetPaymentForCancel()
        {
            GeneratePaymentForCancel();
            return _cancel;
        }

        /// <summary>
        /// Maps three statuses by their distance from ServiceTimeout in the enum: distance 0 gives
        /// -23, 2 gives -24 and 3 gives -22. Any other status, distance 1 included, is sent as its
        /// own numeric value; the result feeds FailedCheckContract.
        /// </summary>
        Int32 ConvertStatus(PaymentStatus status)
        {
            switch (status - PaymentStatus.ServiceTimeout)
            {
                case 0:
                    return -23;
                case 2:
                    return -24;
                case 3:
                    return -22;
            }

            return (Int32) status;
        }

        /// <summary>
        /// Assigns the basket residue to the current payment. It works out an amount from
        /// pay_amount and the MaxPayAmount and MinPayAmount overrides, checks it against the
        /// residue, picks the best commission and replaces the residue with the payment. It then
        /// pays the basket or shows the basket pop-up.
        /// </summary>
        private void AddForResidue()
        {
            var sum = 0.0M;
            // The item's limits are the defaults; keys in the display data override them below.
            var max = PaymentProvider.Item.MaxAmount;
            var min = PaymentProvider.Item.MinAmount;
            if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("pay_amount") &&
                !String.IsNullOrEmpty(PaymentProvider.CurrentPayment.DisplayData["pay_amount"]))
            {
                // decimal.TryParse with AllowDecimalPoint accepts no sign and no group separators,
                // and it stores 0 on failure. An unreadable pay_amount leaves sum at 0, and an
                // unreadable MaxPayAmount or MinPayAmount sets max or min to 0.
                decimal.TryParse(PaymentProvider.CurrentPayment.DisplayData["pay_amount"],
                    NumberStyles.AllowDecimalPoint, ApplicationConfig.Instance.Culture, out sum);
            }

            if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("MaxPayAmount") &&
                !String.IsNullOrEmpty(PaymentProvider.CurrentPayment.DisplayData["MaxPayAmount"]))
            {
                decimal.TryParse(PaymentProvider.CurrentPayment.DisplayData["MaxPayAmount"],
                    NumberStyles.AllowDecimalPoint, ApplicationConfig.Instance.Culture, out max);
            }

            if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("MinPayAmount") &&
                !String.IsNullOrEmpty(PaymentProvider.CurrentPayment.DisplayData["MinPayAmount"]))
            {
                decimal.TryParse(PaymentProvider.CurrentPayment.DisplayData["MinPayAmount"],
                    NumberStyles.AllowDecimalPoint, ApplicationConfig.Instance.Culture, out min);
            }


            // A preset amount is clamped into [min, max]: 150 with max 100 gives 100, and 5 with
            // min 10 gives 10. Without a preset, a min above the residue fails, and a max below
            // the residue becomes the amount. Residue 80 with max 50 gives 50; with max 100 the
            // sum stays 0.
            if (sum > 0)
            {
                if (sum > max)
                    sum = max;
                if (sum < min)
                    sum = min;
            }
            else
            {
                if (min > PaymentLogicBasket.Residue)
                {
                    // Interactive mode shows the mismatch notice and autopay reports false; either
                    // way the residue is marked out of range.
                    if (_actionForAutopay == null)
                        Waiting.Instance.NotifyAboutMismatchedAmount();
                    else
                        _actionForAutopay(false);
                    SelectResidue.Instance.ResidueOutOfRange();
                    return;
                }
                else if (max < PaymentLogicBasket.Residue)
                    sum = max;
            }

            // An amount above the residue fails the same way, with the notice or a false callback
            // followed by ResidueOutOfRange.
            if (sum > PaymentLogicBasket.Residue)
            {
                if (_actionForAutopay == null)
                    Waiting.Instance.NotifyAboutMismatchedAmount();
                else
                    _actionForAutopay(false);
                SelectResidue.Instance.ResidueOutOfRange();
            }
            else
            {
                Commission comm;
                try
                {
                    // In interactive mode the mismatch notice is the action passed to
                    // GetBestCommission; autopay passes an empty action.
                    Action act = _actionForAutopay == null
                        ? (Action) Waiting.Instance.NotifyAboutMismatchedAmount
                        : (() => { });
                    // Item ids 775, 1325, 190 and 1 pass false as the personal-session flag; every
                    // other item passes PersonalPaymentLogic.IsOpenedSession. A sum of 0 is passed
                    // when no amount was fixed above.
                    if (!(PaymentProvider.CurrentPayment.ItemId != 775 && PaymentProvider.CurrentPayment.ItemId != 1325 &&
                          PaymentProvider.CurrentPayment.ItemId != 190) ||
                        PaymentProvider.CurrentPayment.ItemId == 1)
                        comm = CommissionsLogic.Instance.GetBestCommission(sum, min, PaymentProvider.CurrentPayment,
                            false, PaymentLogicBasket.Residue, act);
                    else
                        comm = CommissionsLogic.Instance.GetBestCommission(sum, min, PaymentProvider.CurrentPayment,
                            PersonalPaymentLogic.IsOpenedSession, PaymentLogicBasket.Residue, act);
                }
                catch (Exception)
                {
                    // A failed commission search reports false in autopay mode and marks the
                    // residue out of range.
                    _actionForAutopay?.Invoke(false);
                    SelectResidue.Instance.ResidueOutOfRange();
                    return;
                }

                // After the replacement, zero residue or autopay mode pays the basket at once, and
                // autopay is told true first. Remaining residue in interactive mode opens the
                // basket pop-up.
                PaymentLogicBasket.CancelReplaceResidue(PaymentProvider.CurrentPayment, comm);
                if (PaymentLogicBasket.Residue == 0 || _actionForAutopay != null)
                {
                    _actionForAutopay?.Invoke(true);
                    Commons.PayBasket(true);
                }
                else
                    InterfaceSettings.SetCurentPage(InterfacePage.PopUpPayBasket, true);
            }
        }

        /// <summary>
        /// Looks up recipient info for one field through BillingProtocol.FindRecipientInfo while a
        /// preloader is shown. The finally block closes the preloader even when the call throws,
        /// and the exception then reaches the caller.
        /// </summary>
        internal FindRecipientInfoResponce SearchByDetail(int itemId, string detail, int recipientInfoId,
            int fieldOrder)
        {
            Preloader.Instance.Show("~ОТРИМАННЯ ДАНИХ З СЕРВЕРУ...");
            FindRecipientInfoResponce resp = null;

            try
            {
                resp = new BillingProtocol().FindRecipientInfo(itemId, detail, recipientInfoId, fieldOrder);
            }
            finally
            {
                Preloader.Instance.Close();
            }

            return resp;
        }

        /// <summary>
        /// Decides whether the expected enrolment plus the basket payments for the same item and
        /// requisites exceeds nonAuthLimit. It throws when the item is not in the dictionary or the
        /// commission search fails, and both callers catch this.
        /// </summary>
        private bool NeedAuthWithNonAuthLimit(int itemId, decimal nonAuthLimit)
        {
            var item = ApplicationConfig.Instance.Dictionaries.GetItem(itemId);
            var sum = 0.0M;
            var max = item.MaxAmount;
            var min = item.MinAmount;
            // The item maximum is passed as the sum only when it is below the residue; otherwise 0
            // is passed.
            if (max < PaymentLogicBasket.Residue)
                sum = max;
            Commission comm;
            try
            {
                Action act = _actionForAutopay == null
                    ? (Action) Waiting.Instance.NotifyAboutMismatchedAmount
                    : (() => { });
                // The same item-id rule for the personal-session flag as in AddForResidue.
                if (!(PaymentProvider.CurrentPayment.ItemId != 775 && PaymentProvider.CurrentPayment.ItemId != 1325 &&
                      PaymentProvider.CurrentPayment.ItemId != 190) ||
                    PaymentProvider.CurrentPayment.ItemId == 1)
                    comm = CommissionsLogic.Instance.GetBestCommission(sum, min, PaymentProvider.CurrentPayment, false,
                        PaymentLogicBasket.Residue, act);
                else
                    comm = CommissionsLogic.Instance.GetBestCommission(sum, min, PaymentProvider.CurrentPayment,
                        PersonalPaymentLogic.IsOpenedSession, PaymentLogicBasket.Residue, act);
            }
            catch (Exception)
            {
                // The exception is rethrown unchanged, so callers can tell
                // InvalidOperationException apart from other failures.
                throw;
            }

            // With limit 500 and enrolment 300, one matching basket payment of 250 gives 550, so
            // authorization is needed. With 150 the total stays at 450 and it is not.
            if (comm.CurrentEnrolment > nonAuthLimit)
                return true;
            else
            {
                var currentAmount = comm.CurrentEnrolment;
                foreach (var payment in PaymentLogicBasket.GetBasket().Payments)
                {
                    var pr = payment as PaymentReduced;
                    if (pr != null)
                        if (pr.ItemId == itemId)
                        {
                            var equal = true;
                            // Requisites are compared position by position over pr.Requisites, so
                            // AdditionalIdents must hold at least as many entries.
                            for (var i = 0; i < pr.Requisites.Length; i++)
                            {
                                if (pr.Requisites[i] != PaymentProvider.CurrentPayment.AdditionalIdents[i])
                                {
                                    equal = false;
                                    break;
                                }
                            }

                            if (equal)
                            {
                                currentAmount += pr.PayAmount;
                                if (currentAmount > nonAuthLimit)
                                    return true;
                            }
                        }
                }

                // No running total exceeded the limit, so payment may go ahead without
                // authorization.
                return false;
            }
        }

        /// <summary>
        /// Offers an unauthorized customer whose payment has a positive NonAuthLimit two choices:
        /// continue under that cap, or authorize by phone. Returns true when the customer is
        /// authorized or allowed, or has accepted the cap. Otherwise it resets the flow and returns
        /// false.
        /// </summary>
        private bool AllowToPayMoreThanNonAuthLimit()
        {
            var isAuthorized = false;
            var choosedWithoutAuth = false;
            if (PaymentProvider.CurrentPayment.NonAuthLimit > 0 && !Commons.IsAuthorized())
            {
                // The switch to the waiting page runs on the next drawn frame and closes this choice
                // (ScreenManager.ActivateScreenByName), so it must be done before the choice opens.
                InterfaceSettings.IsCurrentPageTheSame(InterfacePage.Waiting);
                // Accepting the cap writes NonAuthLimit as a currency string into MaxPayAmount and
                // adds the key when it is absent; the amount logic and AddForResidue read that key
                // later. The flags below count only if the callbacks ran before Show returned.
                MbAboutChargingAmount.Instance.Show(PaymentProvider.CurrentPayment.NonAuthLimit, (() =>
                    {
                        choosedWithoutAuth = true;
                        if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("MaxPayAmount"))
                            PaymentProvider.CurrentPayment.DisplayData["MaxPayAmount"] =
                                PaymentProvider.CurrentPayment.NonAuthLimit.ToCurrencyString();
                        else
                            PaymentProvider.CurrentPayment.DisplayData.Add("MaxPayAmount",
                                PaymentProvider.CurrentPayment.NonAuthLimit.ToCurrencyString());
                    }),
                    (() => { Commons.StartAuthByPhone(() => { isAuthorized = true; }); }));
            }
            else
                isAuthorized = true;

            // On refusal, a funds type chosen with an empty basket is cleared. A payment whose
            // skip list covers every input field goes back to the previous payment. Otherwise
            // EnterData opens when IsCurrentPageTheSame(Main) returns false.
            if (!choosedWithoutAuth && !isAuthorized)
            {
                if (!String.IsNullOrEmpty(Commons.FundsType) && Basket.Instance.CountPaymentsInBasket == 0)
                    Commons.FundsType = null;

                if (EnterData.Instance.SkipAndVariantsAccount != null &&
                    EnterData.Instance.SkipAndVariantsAccount.Skip != null &&
                    EnterData.Instance.SkipAndVariantsAccount.Skip.Length ==
                    PaymentProvider.Item.InputFields.Count())
                    EnterData.Instance.ToPreviousPayment();
                else if (!InterfaceSettings.IsCurrentPageTheSame(InterfacePage.Main))
                    InterfaceSettings.SetCurentPage(InterfacePage.EnterData);
                // false tells every caller to stop, since the screen has already moved.
                return false;
            }
            else
                return true;
        }
    }
}
