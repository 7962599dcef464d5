/*
 * Runs the terminal's customer dialogs for the personal cabinet, for paying from an e-money wallet
 * and for entering a bonus account after a payment. Each dialog is a blocking sequence of steps. A
 * step installs Authorization.Instance.OnClickNext and OnClickCancel handlers and opens a page
 * through InterfaceSettings.SetCurentPage with an argument dictionary. It then waits on an
 * AutoResetEvent until a handler records the customer's choice in captured locals and signals.
 * Server work goes through PersonalPaymentLogic, BillingProtocol and DepositedSending while a
 * ProcessingOFun waiting page is shown, and failures end on a PaymentTreatyPage error page or a
 * MessageBox. The shared personal-cabinet state in PersonalPaymentLogic (Session, Ident, Package,
 * ConfirmCode) is set on success and cleared on cancel or server error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.Logic.Payments;
using Terminal.Mediator;
using Terminal.Payment.UI;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Service.Loging;
using XNA.Controls;

namespace Terminal.Payment.API
{
    /// <summary>
    /// Entry point for the authorization dialogs, reached only through Instance because the
    /// constructor is private. It holds no fields of its own; all dialog state lives in method
    /// locals captured by the button handlers, or in the static logic classes.
    /// </summary>
    public class AuthorizationAPI
    {
        /// <summary>
        /// Created once by the static constructor. If that construction throws, the error is logged
        /// as fatal and Instance stays null for the rest of the process.
        /// </summary>
        public static AuthorizationAPI Instance { get; }

        static AuthorizationAPI()
        {
            try
            {
                Instance = new AuthorizationAPI();
            }
            catch (Exception ex)
            {
                Logs.AppError.Fatal(ex.ToString());
            }
        }

        private AuthorizationAPI()
        {

        }               

        /// <summary>
        /// Offers to add the payment just made to the customer's personal cabinet. The offer is
        /// made only when at least one paid item is not in Common's non-suitable set. In a basket,
        /// each entry is checked directly if it is a PaymentReduced, otherwise the items of its
        /// PaymentsBundle are checked. Without a basket, only PaymentProvider.CurrentPayment is
        /// checked. The result of PersonalCabinet is ignored, so the page left showing is whatever
        /// the dialog ended on.
        /// </summary>
        internal void AddPaymentToPersonalCabinet()
        {
            // Becomes true as soon as one suitable item is found. It is never reset, so one
            // suitable item anywhere is enough.
            bool add = false;

            if (PaymentLogicBasket.IsOpenedBasket)
            {
                var basket = PaymentLogicBasket.GetBasket();
                foreach (var item in basket.Payments)
                {
                    if (item is PaymentReduced)
                    {
                        if (!Common.Instance.IsNonSuitableItems((item as PaymentReduced).ItemId))
                        {
                            add = true;
                            // Leaves the basket loop at once, because add can no longer change.
                            break;
                        }
                    }
                    else
                    {
                        // Every basket entry that is not a PaymentReduced is read as a
                        // PaymentsBundle.
                        var bundle = item as PaymentsBundle;
                        for (int i = 0; i < bundle.Payments.Length; i++)
                        {
                            if (!Common.Instance.IsNonSuitableItems(bundle.Payments[i].ItemId))
                            {
                                add = true;
                                // This break only leaves the loop over the bundle's items. The
                                // outer foreach goes on over the remaining basket entries, which
                                // does not change the result because add is already true.
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                if (!Common.Instance.IsNonSuitableItems(PaymentProvider.CurrentPayment.ItemId))
                    add = true;
            }

            if (add)
            {
                string title = "~АВТОРИЗАЦІЯ КЛІЄНТА";
                string instruction = "~Введіть Ваш номер телефону.";
                string information = "~Після авторизації реквізити щойно проведеного платежу будуть додані до Вашого особистого кабінету.\n\nВ подальшому буде достатньо авторизуватися в особистому кабінеті на будь-яких терміналах ТОВ ФК \"Фенікс\", щоб провести оплату на користь данного оператора, не вводячи реквізитів";
                // addPayment is true, so PersonalCabinet only asks for the phone number and
                // attaches the payment. It requests no session and no confirmation code.
                PersonalCabinet(title, instruction, information, true);
            }
        }

        /// <summary>
        /// Sign-in from the menu. The page shown before the dialog is remembered so that a
        /// cancelled or failed sign-in can return to it. A successful sign-in goes to the Splash
        /// page instead.
        /// </summary>
        internal void EnterPersonalCabinet()
        {
            var prew = InterfaceSettings.CurentPage;

            string title = "~ВХІД ДО ОСОБИСТОГО КАБІНЕТУ";
            string instruction = "~Введіть Ваш номер телефону та натисніть кнопку \"Далі\".\nНа введений номер буде здійснено виклик, в якому Вам повідомлять код авторизації.";
            string information = "~Після авторизації Ви зможете бачити реквізити всіх оплат, проведених на терміналах ТОВ ФК \"Фенікс\" за участю введеного номеру телефона, а також здійснювати платежі на користь будь-якого доступного сервісу.\n\nРеквізити цих оплат будуть відображені при наступних авторизаціях на будь-яких терміналах ТОВ ФК \"Фенікс\".\nЦе дає Вам можливість не вводити при кожній оплаті ідентичні реквізити - достатньо просто ввести Ваш номер телефону.";
            if (PersonalCabinet(title, instruction, information, false))
            {
                InterfaceSettings.SetCurentPage(InterfacePage.Splash, true);
            }
            else
            {
                InterfaceSettings.SetCurentPage(prew);
            }
        }

        /// <summary>
        /// Shared personal-cabinet dialog with an outer loop and an inner loop. The outer loop asks
        /// for the phone number. When addPayment is true it attaches the payment and returns true.
        /// Otherwise it requests a session and enters the inner loop, which asks for the
        /// confirmation code and loads the customer's payments. It returns true once the payments
        /// are loaded. It returns false, with Ident cleared, when the customer cancels the phone
        /// page or chooses to go home. Cancelling the code page goes back to the phone page.
        /// </summary>
        private bool PersonalCabinet(string titleKey, string instructionKey, string informationKey, bool addPayment)
        {
            // Written by the button handlers: true after "Next", false after "Cancel". Read after
            // every wait to tell the two apart.
            bool toExit = true;
            // Kept across passes of the outer loop, so when the phone page is shown again after a
            // failed session request or a cancelled code page, the last number is filled in.
            ulong userNumber = 0;
            // One event serves every wait in this method. The handlers and the GetSession and
            // GetUserPayments callbacks all end the current wait by setting it.
            using (System.Threading.AutoResetEvent actionCompleted = new System.Threading.AutoResetEvent(false))
            {
                Dictionary<string, object> additionalArgs = new Dictionary<string, object>();

                while (true)
                {
                    #region Запрос номера
                    // The same dictionary is reused for each page, so it is cleared before every
                    // page's arguments are added.
                    additionalArgs.Clear();
                    additionalArgs.Add("mask", "38(***)***-**-**");
                    // Zero means no number has been entered yet, so the field is only pre-filled
                    // from the second pass on.
                    if (userNumber != 0)
                        additionalArgs.Add("userNumber", userNumber.ToString());
                    additionalArgs.Add("inputType", InputType.Phone);
                    additionalArgs.Add("title", titleKey);
                    additionalArgs.Add("instruction", instructionKey);
                    additionalArgs.Add("information", informationKey);
                    additionalArgs.Add("useSmsButton", false);
                    additionalArgs.Add("automaticGoNext", false);

                    // On this first page the cancel argument is ignored and every cancel leaves
                    // the dialog. Each handler clears both handlers before signalling, so a second
                    // click cannot signal the same wait again.
                    Authorization.Instance.OnClickCancel = (bool userChoice) =>
                    {
                        toExit = false;
                        Authorization.Instance.OnClickCancel = null;
                        Authorization.Instance.OnClickNext = null;
                        actionCompleted?.Set();
                    };
                    Authorization.Instance.OnClickNext = (string number) =>
                    {
                        toExit = true;
                        // Convert.ToUInt64 turns the entered digits into the number sent to the
                        // server and stored in Ident. Text that is not digits would make it throw
                        // FormatException.
                        userNumber = Convert.ToUInt64(number);
                        Authorization.Instance.OnClickNext = null;
                        Authorization.Instance.OnClickCancel = null;
                        actionCompleted?.Set();
                    };
                    InterfaceSettings.SetCurentPage(InterfacePage.Authorization, additionalArgs);
                    #region Ожидание нажатия кнопки (Далее, Отмена)
                    // Dropping any earlier signal here means the wait below only ends on a click
                    // from the page just opened.
                    actionCompleted.Reset();
                    actionCompleted.WaitOne();
                    #endregion
                    #endregion

                    // В случае нажатия кнопки "Отмена"
                    if (!toExit)
                    {
                        // The only exit from the outer loop. toExit is false here, which is why
                        // the code after the loop always clears Ident and returns false.
                        break;
                    }

                    // From here on, the customer has entered a phone number and pressed "Next".
                    additionalArgs.Clear();
                    if (addPayment)
                    {
                        #region Добавление платежа
                        additionalArgs.Add("waitingType", WaitingType.InfinityWithCancelButton);
                        additionalArgs.Add("title", "~Додавання платежу в особистий кабінет");
                        InterfaceSettings.SetCurentPage(InterfacePage.ProcessingOFun, additionalArgs);

                        // Runs on this thread while the waiting page with its cancel button is
                        // displayed. Adding the payment needs only the number; no session is
                        // opened and no code is asked for.
                        SetPaymentsInPersonalCabinet(userNumber);

                        // The page switch runs on the next drawn frame and closes every message box
                        // (ScreenManager.ActivateScreenByName), so it must be done before the modal opens.
                        InterfaceSettings.IsCurrentPageTheSame(InterfacePage.ProcessingOFun);
                        // A success message always follows, and true is returned regardless of
                        // what the add calls did.
                        MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Платіж успішно додано");
                        return true;
                        #endregion
                    }

                    #region Получение сессии
                    // The waiting page is shown before GetSession, so it is visible while the
                    // pre-auth request runs.
                    additionalArgs.Add("waitingType", WaitingType.InfinityWithCancelButton);
                    additionalArgs.Add("title", "~Виконується запит");
                    InterfaceSettings.SetCurentPage(InterfacePage.ProcessingOFun, additionalArgs);

                    bool toHome = false;
                    // The callback runs only when GetSession failed and its error page later
                    // reports a choice. isExit true marks the "home" choice, while any call ends
                    // the wait below.
                    bool isSuccess = GetSession(userNumber, (isExit) =>
                    {
                        if (isExit) // В случае нажатия кнопки "В начало"
                            toHome = true;

                        // В случае нажатия кнопки "В начало" или после таймаута
                        actionCompleted?.Set();
                    });

                    #region Ожидание получения сессии
                    // Reset happens before the check so that a successful request, which never
                    // waits, leaves no signal behind for the code page's wait.
                    actionCompleted.Reset();
                    if (!isSuccess)
                    {
                        // Waits for the error page shown by GetSession to report the customer's
                        // choice.
                        actionCompleted.WaitOne();

                        // Не успешный запрос
                        // В случае нажатия кнопки "В начало"
                        if (toHome)
                        {
                            return false;
                        }
                        // Any failure other than "home" starts the outer loop again, which shows
                        // the phone page with the number pre-filled.
                        continue;
                    }
                    #endregion
                    #endregion

                    // Успешный запрос на получение сессии
                    byte count = 2;
                    // Asks for the confirmation code. count starts at 2 and is post-decremented
                    // per request, so the triesLeft values shown after a wrong code are 2, then 1,
                    // then 0.
                    while (true)
                    {
                        string confirmationCode = null;

                        additionalArgs.Clear();
                        // The code page uses a four-character mask. useSmsButton and
                        // automaticGoNext, both false on the phone page, are set to true for it.
                        additionalArgs.Add("mask", "**-**");
                        additionalArgs.Add("inputType", InputType.Phone);
                        additionalArgs.Add("title", titleKey);

                        // The instruction text has to contain the entered number, so a record
                        // under this key is rebuilt for every language. The number is appended to
                        // each language's translation of the base text. The old record is removed
                        // first so a previous number does not remain.
                        var keyB = "~~AuthInstruction";
                        XNA.Controls.ControlUtils.RemoveRecordByKey(keyB);
                        foreach (string lang in XNA.Controls.ControlUtils.GetAllLanguages())
                        {
                            XNA.Controls.ControlUtils.AddRecordToLang(lang, keyB, XNA.Controls.ControlUtils.GetTextForLangAndKey(lang, "~Введіть код, отриманий на номер телефону ") + userNumber.ToString() + ".");
                        }
                        additionalArgs.Add("instruction", keyB);

                        additionalArgs.Add("useSmsButton", true);
                        additionalArgs.Add("automaticGoNext", true);
                        // The session obtained by GetSession is passed to the page along with the
                        // other arguments.
                        additionalArgs.Add("session", PersonalPaymentLogic.Session);

                        // Unlike the phone page, the cancel argument matters here. false sets
                        // toHome and ends the dialog. true only leaves the code loop, and the
                        // outer loop shows the phone page again.
                        Authorization.Instance.OnClickCancel = (bool userChoice) =>
                        {
                            if (!userChoice)
                                toHome = true;

                            toExit = false;
                            Authorization.Instance.OnClickCancel = null;
                            Authorization.Instance.OnClickNext = null;
                            actionCompleted?.Set();
                        };
                        Authorization.Instance.OnClickNext = (string number) =>
                        {
                            toExit = true;
                            confirmationCode = number;
                            Authorization.Instance.OnClickNext = null;
                            Authorization.Instance.OnClickCancel = null;
                            actionCompleted?.Set();
                        };
                        InterfaceSettings.SetCurentPage(InterfacePage.Authorization, additionalArgs);
                        #region Ожидание нажатия кнопки (Далее, Отмена)
                        actionCompleted.Reset();
                        actionCompleted.WaitOne();
                        #endregion

                        // В случае нажатия кнопки "Отмена"
                        if (!toExit)
                        {
                            // Going home ends the whole dialog and forgets the signed-in number.
                            if (toHome)
                            {
                                PersonalPaymentLogic.Ident = 0;
                                return false;
                            }
                            else
                            {
                                // Returns to the outer loop, which asks for the phone number again
                                // and requests a new session.
                                break;
                            }
                        }

                        // Cleared so that only the callback of the request below can set it.
                        toHome = false;

                        #region Получение списка платежей
                        // Dropped before the request so that a signal raised by the callback,
                        // including one raised inside GetUserPayments itself, is the one the wait
                        // below sees.
                        actionCompleted.Reset();
                        // The callback always means "go home". GetUserPayments calls it
                        // synchronously when the code-entry limit is reached. The error page calls
                        // it later for a server error.
                        if (!GetUserPayments(confirmationCode, count--, (isExit) =>
                        {
                            toHome = true;
                            actionCompleted?.Set();
                        }))
                        {
                            // A server error clears Session and shows an error page; its callback ends this wait.
                            if (!toHome && PersonalPaymentLogic.Session == 0)
                                actionCompleted.WaitOne();
                            // Не успешный запрос
                            // В случае нажатия кнопки "В начало"
                            if (toHome)
                            {
                                // Reached when the limit was hit or the customer left the error
                                // page. After a wrong code, toHome stays false and the session
                                // stays set, so the loop shows the code page again.
                                PersonalPaymentLogic.Ident = 0;
                                return false;
                            }
                        }
                        else
                        {
                            // The payments were loaded and the session opened by GetUserPayments,
                            // so the dialog ends successfully.
                            return true;
                        }
                        #endregion
                    }
                }
            }
            // Reached only through the cancel on the phone page, where toExit is false, so Ident
            // is always cleared and false returned.
            if (!toExit)
                PersonalPaymentLogic.Ident = 0;

            return toExit;
        }

        /// <summary>
        /// Asks the server for a pre-auth session. It returns false when there is no response
        /// or the response is not Success, and in that case an error page is shown whose callback
        /// later receives the user's choice.
        /// </summary>
        private bool GetSession(ulong userNumber, Action<bool> action)
        {
            // Sends the pre-auth request for the entered number. Its result decides between an
            // error page and a stored session.
            PreAuthResult result = new PreAuthResult();
            result = PersonalPaymentLogic.GetPreAuthResult(userNumber);
            // A missing response is treated like a failed one. The session is cleared and the
            // error page gets a fixed status together with the caller's callback, which it
            // receives to report the choice.
            if (result == null || result.Result != PaymentStatus.Success)
            {
                PersonalPaymentLogic.Session = 0;
                var dic = new Dictionary<string, object>(3);
                dic.Add("status", PaymentStatus.PersonalCabinetServiceIsNotSupported);
                dic.Add("callback", action);
                InterfaceSettings.SetCurentPage(InterfacePage.PaymentTreatyPage, dic);
                return false;
            }
            else
            {
                // On success both the server's session and the number are stored.
                // PersonalCabinet's later requests read Session, and Ident records who is signed
                // in.
                if (result.Result == PaymentStatus.Success)
                {
                    PersonalPaymentLogic.Session = result.Session;
                    PersonalPaymentLogic.Ident = userNumber;
                }
            }
            return true;
        }

        /// <summary>
        /// Requests the customer's payments with the current session and the entered code, and
        /// reports the outcome as an event. It returns true only when the package is opened as the
        /// new session. Server errors and a reached limit end through the callback. A wrong code
        /// returns false with the session kept, so the code can be entered again.
        /// </summary>
        private bool GetUserPayments(string confirmationCode, byte triesLeft, Action<bool> action)
        {
            var dic = new Dictionary<string, object>(2);
            dic.Add("waitingType", WaitingType.InfinityWithCancelButton);
            dic.Add("title", "~Збір даних");
            // The waiting page is opened before the blocking request, so it is visible while the
            // request runs.
            InterfaceSettings.SetCurentPage(InterfacePage.ProcessingOFun, dic);
            PersonalPaymentPackage result = PersonalPaymentLogic.GetPayments(PersonalPaymentLogic.Session, confirmationCode);
            // The page switch runs on the next drawn frame and closes every message box
            // (ScreenManager.ActivateScreenByName), so it must be done before the modals below open.
            InterfaceSettings.IsCurrentPageTheSame(InterfacePage.ProcessingOFun);
            // A missing response is handled like an unsupported-service response, so it takes the
            // server-error branch below.
            if (result == null)
            {
                result = new PersonalPaymentPackage();
                result.Result = PaymentStatus.PersonalCabinetServiceIsNotSupported;
            }

            // Отправка eventa
            ClientMQ.Instance.Send(EventCreator.Assistant, EventType.PersonalCabinet_PaymentsList, confirmationCode + " " + result.Result.ToString());

            // Statuses not listed here, Success included, fall through to opening the session.
            switch (result.Result)
            {
                // These three statuses clear all cabinet state and hand the callback to the error
                // page. PersonalCabinet sees Session equal to 0 and waits for that page.
                case PaymentStatus.PersonalCabinetServiceIsNotSupported:
                case PaymentStatus.SessionInvalid:
                case PaymentStatus.ErroneusResponse:
                    #region Ошибка на сервере
                    // Сброс сессии
                    PersonalPaymentLogic.Session = 0;
                    PersonalPaymentLogic.Package = null;
                    PersonalPaymentLogic.Ident = 0;

                    var dic1 = new Dictionary<string, object>(3);
                    dic1.Add("status", PaymentStatus.PersonalCabinetServiceIsNotSupported);
                    dic1.Add("callback", action);
                    InterfaceSettings.SetCurentPage(InterfacePage.PaymentTreatyPage, dic1);
                    return false;
                #endregion
                case PaymentStatus.InvalidPassword:
                    #region Неверный пароль. Повторный запрос
                    // The remaining tries are substituted into the message, which closes on its
                    // own after a timeout. Session is left as it is, which tells PersonalCabinet
                    // not to wait and to ask for the code again.
                    XNA.Controls.MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Введений пароль не вірний.\nПеревірте коректність введеного паролю.\nЗалишилось спроб: {0}", XNA.Controls.MessageBoxButtons.Ok, null, 10000, triesLeft);
                    return false;
                #endregion
                case PaymentStatus.LimitInputOfConfirmCodeInvalid:
                    #region Потрачены все попытки. Окончание сессии
                    // The session ends, and the callback is invoked synchronously with true.
                    // toHome is therefore already set when PersonalCabinet checks it after this
                    // false return.
                    PersonalPaymentLogic.Session = 0;
                    XNA.Controls.MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Ліміт спроб введеня паролю вичерпано!");
                    // В случае нажатия кнопки "В начало"
                    action.Invoke(true);
                    return false;
                #endregion  
            }

            // The package becomes the open session. SessionTime is set to 40, and the code is kept
            // in ConfirmCode for later requests.
            PersonalPaymentLogic.OpenSession(result);
            Commons.SessionTime = 40;
            PersonalPaymentLogic.ConfirmCode = confirmationCode;
            return true;
        }

        /// <summary>
        /// Shows a waiting page without a cancel button and asks the given protocol for the
        /// customer's cards under the current session and code. Any exception is logged as a
        /// warning and null is returned.
        /// </summary>
        private MasterPassResponce GetCards(BillingProtocol paymentProtocol, string confirmationCode)
        {
            MasterPassResponce cards = null;

            var dic = new Dictionary<string, object>();
            dic.Add("title", "~Отримання списку карток");
            dic.Add("waitingType", WaitingType.InfinityWithoutCancelButton);
            InterfaceSettings.SetCurentPage(InterfacePage.ProcessingOFun, dic);

            try
            {
                cards = paymentProtocol.GetMasterPassCards(PersonalPaymentLogic.Session, confirmationCode);
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
            }
            return cards;
        }

        /// <summary>
        /// Recomputes the displayed amounts when the target page is NotedPay, and clears them for
        /// any other page.
        /// </summary>
        private void ReturnToNotedPay(InterfacePage page)
        {
            if (page == InterfacePage.NotedPay)
            {
                if (PaymentProvider.CurrentPayment.PaymentsBundle == null)
                {
                    // For a single payment the commission is worked backwards from the credited
                    // amount, using the payment's time of day, type and commission list.
                    // BringedAmount becomes the total and CurrentAmount the commission.
                    Commission commission = CommissionsLogic.Instance.GetCommissionReverse(PaymentProvider.Item.Id, CalcExactlyAmount.CreditedAmount, PaymentProvider.CurrentPayment.Created.TimeOfDay.Ticks, PaymentProvider.CurrentPayment.Type, false, PaymentProvider.CurrentPayment.Commissions);
                    CalcExactlyAmount.TotalAmount = commission.BringedAmount;
                    CalcExactlyAmount.CommissionAmount = commission.CurrentAmount;
                }
                else
                {
                    // For a bundle, each payment's CalculateAmount pair is summed as [credited,
                    // commission]. For example, [100, 2] and [50, 1] give credited 150, commission
                    // 3 and total 153.
                    decimal[] amount = new decimal[2];
                    foreach (var item in PaymentProvider.CurrentPayment.PaymentsBundle.Payments)
                    {
                        decimal[] am = item.CalculateAmount();
                        amount[0] += am[0]; amount[1] += am[1];
                    }
                    CalcExactlyAmount.TotalAmount = amount[0] + amount[1];
                    CalcExactlyAmount.CreditedAmount = amount[0];
                    CalcExactlyAmount.CommissionAmount = amount[1];
                }
            }
            else
            {
                CalcExactlyAmount.Reset();
            }
        }

        /// <summary>
        /// Pays from an e-money wallet identified by a phone number. It asks for the wallet number,
        /// creates the transaction, and through LogicEMoneyAlfaBank and ConfirmEMoneyAlfaBank asks
        /// for the confirmation code. answer and eMoneyPaymentId are reset first, so a cancelled
        /// dialog returns false with null and 0. The phone argument only pre-fills the field.
        /// </summary>
        internal bool PayAlfaBankElectronicMoney(string phone, Dictionary<uint, float> packageCheck, InterfacePage previousPage
            , out string answer, ref int eMoneyPaymentId, Action<int> actionAferCreateTransaction)
        {
            Logs.Main.Info($"Переход на страницу оплаты E-money");
            answer = null;
            eMoneyPaymentId = 0;
            bool result = false;

            using (AutoResetEvent actionCompleted = new AutoResetEvent(false))
            {
                Dictionary<string, object> dic = new Dictionary<string, object>();
                // Set by the handlers: 0 when the page reports no user choice, 1 when the customer
                // cancels, 2 when a number is entered.
                byte action = 0;
                long phoneNumber = 0;

                #region Ввод номера кошелька(Альфа Банк)
                dic.Clear();
                dic.Add("mask", "38(***)***-**-**");
                if (!string.IsNullOrEmpty(phone))
                    dic.Add("userNumber", phone);
                dic.Add("inputType", InputType.Phone);
                dic.Add("title", "~СПЛАТА ЕЛЕКТРОННИМИ КОШТАМИ АЛЬФА БАНК");
                dic.Add("instruction", "~Вкажіть № гаманця Альфа-Банк і натисніть кнопку \"Далі\".");
                dic.Add("information", null);
                dic.Add("useSmsButton", false);
                dic.Add("automaticGoNext", false);

                Authorization.Instance.OnClickCancel = (bool userChoice) =>
                {
                    // On a real cancel, the previous page is reopened only for an open basket paid
                    // with "e-money". The bill validator is restarted when the customer came from
                    // a money-insertion page or NotedPay.
                    if (userChoice)
                    {
                        //Возвращения к предыдущему интерфейсу и возврат на устройства ввода
                        if (PaymentLogicBasket.IsOpenedBasket && Commons.FundsType == "e-money")
                            InterfaceSettings.SetCurentPage(previousPage);

                        if (previousPage == InterfacePage.InsertMoney || previousPage == InterfacePage.BasketInsertMoney || previousPage == InterfacePage.NotedPay)
                            Engine.Equipment.Instance.StartValidator();

                        Logs.Payments.Info($"Клиент отказался вводить № кошелька");
                        action = 1;
                    }
                    else
                    {                        
                        Logs.Payments.Info($"Клиент бездействовал");
                        action = 0;
                    }
                    Authorization.Instance.OnClickCancel = null;
                    Authorization.Instance.OnClickNext = null;
                    actionCompleted.Set();
                };
                Authorization.Instance.OnClickNext = (string number) =>
                {                    
                    // The wallet number is parsed as a long. Text that is not digits would make
                    // Convert.ToInt64 throw.
                    phoneNumber = Convert.ToInt64(number);
                    action = 2;
                    Logs.Payments.Info($"Клиент ввел номер кошелька (номер мобильного) {number}");
                    Authorization.Instance.OnClickNext = null;
                    Authorization.Instance.OnClickCancel = null;
                    actionCompleted.Set();
                };
                InterfaceSettings.SetCurentPage(InterfacePage.Authorization, dic);
                // The event was just created unsignalled, so no Reset is needed before this first
                // wait.
                actionCompleted.WaitOne();
                #endregion
                // В случае нажатия кнопки "Отмена"
                if (action != 2)
                {
                    // Both the cancel and the no-choice case end here without reaching the server.
                    return false;
                }

                // Успешный ввод номера мобильного
                #region Реализация операции
                dic.Clear();
                dic.Add("title", "~Створення транзакції сплати гаманцем Альфа-Банк");
                dic.Add("waitingType", WaitingType.InfinityWithCancelButton);
                InterfaceSettings.SetCurentPage(InterfacePage.ProcessingOFun, dic);
                // The waiting page with a cancel button stays visible while the transaction is
                // created and the confirmation dialog starts.
                result = LogicEMoneyAlfaBank(phoneNumber, packageCheck, previousPage, out answer, ref eMoneyPaymentId, actionAferCreateTransaction);
                #endregion
            }
            return result;
        }

        /// <summary>
        /// Creates the e-money transaction for the wallet and the items in packageCheck. If
        /// creation fails it shows the reason and restores the previous page. If it succeeds it
        /// hands over to the confirmation dialog and returns that dialog's result.
        /// </summary>
        private bool LogicEMoneyAlfaBank(long phone, Dictionary<uint, float> packageCheck, InterfacePage previousPage
            , out string answer, ref int emoneyBillingId, Action<int> actionAferCreateTransaction)
        {
            bool toExit = false;
            answer = null;

            try
            {
                BillingProtocol payProtocol = new BillingProtocol();

                // The creation request, with 20000 as its third argument. Only the status
                // TransactionCreated counts as success.
                ElectronicMoneyResponse result = payProtocol.EMoneyTransaction(2, 0, 20000, phone, packageCheck);

                // On failure, the server's description is shown if it has one, otherwise a fixed
                // text. The previous page is then restored and the validator restarted so the
                // customer can pay another way.
                if (result.Result != PaymentStatus.TransactionCreated)
                {

                    string message = string.IsNullOrEmpty(result.Description) ? "Помилка платежу" : result.Description;
                    //Выводим обращение к клиенту
                    MessageBox.ShowModal(SharedElements.MessageBoxTitle, message);

                    //Возврат на устройства ввода и возвращения к предыдущему интерефейсу 
                    InterfaceSettings.SetCurentPage(previousPage);
                    Engine.Equipment.Instance.StartValidator();

                    Logs.Payments.Info($"Неуспешное создание транзакции");

                    return false;
                }

                #region Запрос выполнен. Успешное создание транзакции
                // The id is written to the ref parameter before confirmation, and the callback
                // receives it as well. The caller therefore knows the transaction even if
                // confirmation fails.
                emoneyBillingId = result.EMoneyPaymentId;
                if (actionAferCreateTransaction != null)
                    actionAferCreateTransaction(emoneyBillingId);

                toExit = ConfirmEMoneyAlfaBank(ref emoneyBillingId, payProtocol, phone.ToString(), packageCheck, out answer, previousPage
                    , actionAferCreateTransaction);
                return toExit;
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception is reported through SendBug and false is returned, because toExit
                // is still false when creation or confirmation throws.
                NetworkCommons.SendBug(ex, true, "Ошибка при оплате EMoney");
            }
            return toExit;
        }

        /// <summary>
        /// Confirmation loop for a created transaction. Each pass asks for the code and sends it.
        /// The loop ends when the server gives a final answer, the retries are used up, the
        /// customer cancels, or the time runs out. A cancel with the user's choice reopens the
        /// wallet-number dialog, and that dialog's result replaces this one.
        /// </summary>
        private bool ConfirmEMoneyAlfaBank(ref int eMoneyPaymentId, BillingProtocol protocol, string phoneNumber, Dictionary<uint, float> packageCheck, out string answer
            , InterfacePage previousPage, Action<int> actionAferCreateTransaction)
        {
            Logs.Main.Info($"Переход на страницу ввода кода подверждения E-money");
            answer = null;
            bool result = false;
            byte action = 0;
            Dictionary<string, object> dic = new Dictionary<string, object>();
            // Created without using, so it is disposed in the finally block on every path.
            AutoResetEvent actionCompleted = new AutoResetEvent(false);
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // 300000 ms is five minutes, counted from the start of this method. The limit is
            // checked only at the start of each pass, so time spent on a page shows up on the next
            // pass.
            var timeOfSession = 300000;
            // At most three code entries. The server-response branches set attempts to 0 to end
            // the loop, and only the retry button lowers it by one.
            var attempts = 3;
            try
            {

                do
                {
                    Logs.Payments.Info($"У клиента осталось попыток {attempts}");
                    if (timeOfSession > stopwatch.ElapsedMilliseconds)
                    {
                        // Будет выполняться пока не введен код подтверждения или не закончится время отведенное на попытки ввести проверочный code или не закончатся попытки или клиент не нажмет на кнопку отмены 
                        string confirmationCode = string.Empty;

                        #region Ввод кода подтверждения
                        // The instruction shows the wallet number, formatted into each language's
                        // translation and stored under a fixed key that is rebuilt on every pass.
                        var key = "~~AuthInstruction";
                        XNA.Controls.ControlUtils.RemoveRecordByKey(key);
                        foreach (string lang in XNA.Controls.ControlUtils.GetAllLanguages())
                        {
                            XNA.Controls.ControlUtils.AddRecordToLang(lang, key, string.Format(XNA.Controls.ControlUtils.GetTextForLangAndKey(lang, "~Введіть код підтвердження, отриманий в дзвінку чи в sms-повідомлені телефону {0}, вказаного при авторизації в особистому кабінеті"), phoneNumber));
                        }
                        dic.Clear();
                        dic.Add("title", "~Підтвердження списання коштів з гаманця Альфа-Банк");
                        dic.Add("instruction", key);
                        dic.Add("inputType", InputType.Phone);
                        dic.Add("mask", null);
                        dic.Add("useSmsButton", false);
                        dic.Add("automaticGoNext", false);

                        // Both handlers are replaced on every pass, and each one clears both
                        // before it signals.
                        Authorization.Instance.OnClickCancel = (bool userChoice) =>
                        {
                            if (userChoice)
                            {
                                Logs.Payments.Info($"Клиент отказался вводить код подтверждения");
                                action = 1;
                            }
                            else
                            {
                                Logs.Payments.Info($"Клиент бездействовал");
                                action = 0;
                            }
                            Authorization.Instance.OnClickCancel = null;
                            Authorization.Instance.OnClickNext = null;
                            actionCompleted.Set();
                        };
                        Authorization.Instance.OnClickNext = (string comf) =>
                        {
                            confirmationCode = comf;
                            action = 2;
                            Logs.Payments.Info($"Клиент ввел код подтверждения");
                            Authorization.Instance.OnClickNext = null;
                            Authorization.Instance.OnClickCancel = null;
                            actionCompleted.Set();
                        };
                        InterfaceSettings.SetCurentPage(InterfacePage.Authorization, dic);
                        actionCompleted.WaitOne();
                        #endregion

                        // action 1 leads to the wallet-number dialog after the loop. action 0 ends
                        // with result false.
                        if (action != 2)
                        {
                            break;
                        }

                        #region Реализация операции
                        dic.Clear();
                        dic.Add("title", "~Підтвердження списання коштів з гаманця Альфа-Банк");
                        dic.Add("waitingType", WaitingType.InfinityWithCancelButton);
                        InterfaceSettings.SetCurentPage(InterfacePage.ProcessingOFun, dic);

                        Logs.Payments.Info($"Отправляем запрос на подтверждение платежа {eMoneyPaymentId.ToString()}");



                        // The confirm request carries the transaction id and the entered code, and
                        // its status picks one of the cases below.
                        var eMoneyTransactionResponse = protocol.EMoneyTransaction(1, 0, 20000, 0, null, eMoneyPaymentId, confirmationCode);
                        var responseDescription = eMoneyTransactionResponse.Description;
                        var status = eMoneyTransactionResponse.Result;

                        switch (status)
                        {
                            // An answer of this status is followed by a status query for the same
                            // transaction. Success and a repeat of the same status both count as
                            // paid, each with its own answer text. Any other status counts as not
                            // paid. Either way the loop ends.
                            case PaymentStatus.NoAnswerErroneusResponseButPaymentSuccess:
                                {
                                    Logs.Payments.Info($"Отправка повторного запроса проверки статуса транзакции {eMoneyPaymentId.ToString()}");
                                    ElectronicMoneyResponse statusTransaction = protocol.EMoneyTransaction(0, 60000, 20000, 0, null, eMoneyPaymentId);
                                    if (statusTransaction.Result == PaymentStatus.Success)
                                    {
                                        Logs.Payments.Info($"Успешное проведение транзакции {eMoneyPaymentId.ToString()}");
                                        answer = "~Успішне проведення транзакції";
                                        result = true;
                                    }
                                    else if (statusTransaction.Result == PaymentStatus.NoAnswerErroneusResponseButPaymentSuccess)
                                    {
                                        Logs.Payments.Info($"Неизвестен статус списания средств с электронного кошелька {eMoneyPaymentId.ToString()}");
                                        answer = "~Невідомий статус списання коштів з електронного гаманця";
                                        result = true;
                                    }
                                    else
                                    {
                                        Logs.Payments.Info($"Платеж не проведен {eMoneyPaymentId.ToString()}");
                                        answer = null;
                                        result = false;
                                    }
                                    attempts = 0;
                                    break;
                                }
                            // A wrong code changes attempts only in the button callbacks. On the
                            // last attempt the Ok callback sets it to 0. Otherwise button 0
                            // (retry) lowers it by one and any other button sets it to 0. For
                            // example, 3 becomes 2 after a retry, and the next pass shows the code
                            // page again.
                            case PaymentStatus.InvalidPassword:
                            case PaymentStatus.InvalidAuth:
                                {
                                    Logs.Payments.Info($"Неверный код подтверждения {eMoneyPaymentId.ToString()}. Попыток {attempts.ToString()}");
                                    string des1 = !string.IsNullOrEmpty(eMoneyTransactionResponse.Description) ? responseDescription : "~Невірний код підтвердження";
                                    if (attempts == 1) {
                                        MessageBox.ShowModal(SharedElements.MessageBoxTitle, des1, XNA.Controls.MessageBoxButtons.Ok, (pressButtonId) => {
                                            attempts = 0;
                                        }, 20000);
                                        break;
                                    }
                                    MessageBox.ShowModal(SharedElements.MessageBoxTitle, des1, new string[] { "~Спробувати ще", "~Скасувати" }, (pressButtonId) =>
                                    {
                                        if (pressButtonId == 0)
                                        {
                                            attempts--;
                                        }
                                        else
                                            attempts = 0;
                                    }, 20000);
                                    break;
                                }
                            // The server's description is shown in the message, and the loop ends
                            // with result still false.
                            case PaymentStatus.ErrorListeningEMoneyServer:
                                {
                                    Logs.Payments.Info($"Неуспешное списание средств {eMoneyPaymentId.ToString()}");
                                    MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Неуспішне списання коштів: {0}", XNA.Controls.MessageBoxButtons.Ok, null, 6000, eMoneyTransactionResponse.Description);
                                    attempts = 0;
                                    break;
                                }
                            // The only case that confirms the charge directly. It sets result and
                            // the success answer and ends the loop.
                            case PaymentStatus.Success:
                                {
                                    Logs.Payments.Info($"Списание денег с кошелька Альфа-Банк подтверждено {eMoneyPaymentId.ToString()}");
                                    MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Списання коштів з гаманця Альфа-Банк підтверджено");
                                    attempts = 0;                                   
                                    result = true;
                                    answer = "~Успішне проведення транзакції";
                                    break;
                                }
                            // Every other status ends the loop with result false. The server's
                            // description is shown if it has one.
                            default:
                                {
                                    string des = !string.IsNullOrEmpty(eMoneyTransactionResponse.Description) ? responseDescription : "~Відповідь сервера не відповідає протоколу";
                                    Logs.Payments.Info($"Ответ сервера не соответствует протоколу {eMoneyPaymentId.ToString()}");
                                    MessageBox.ShowModal(SharedElements.MessageBoxTitle, des);
                                    attempts = 0;
                                    Logs.Payments.Info($"Ответ сервера не соответствует протоколу");
                                    break;
                                }
                        }
                        #endregion
                    }
                    else
                    {
                        // The time limit was reached before a new code entry, so the loop ends
                        // without asking.
                        Logs.Payments.Info($"Время сессии завершено {eMoneyPaymentId.ToString()}");
                        attempts = 0;
                        MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Час сесії завершено");
                        break;
                    }
                }
                while (attempts > 0);

                stopwatch.Stop();
                // Клиент нажал кнопку "Отмена" (т.е. "Исправить стмс")
                if (action == 1)
                {
                    #region Возвращение на страницу Ввода номера мобильного
                    Logs.Payments.Info($"Переход на страницу ввода номера кошелька (номер телефона). Номер по умолчанию: {phoneNumber}");

                    // action keeps the last handler value, so this runs only when the last page
                    // was cancelled by the customer. The wallet dialog starts over with this
                    // number pre-filled.
                    result = PayAlfaBankElectronicMoney(phoneNumber, packageCheck, previousPage, out answer, ref eMoneyPaymentId, actionAferCreateTransaction);
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // An exception is logged as a warning, and result is returned as it stood.
                Logs.AppError.Warning(ex.ToString());
            }
            finally
            {
                actionCompleted.Dispose();
            }
            return result;
        }

        /// <summary>
        /// After a payment, asks for the additional account offered by accountAfterPay, such as a
        /// mobile number for bonuses. The page is built from localized records for title,
        /// instruction and information. On "Next" the account is sent to billing in the background.
        /// isMobileAdditional is true when the customer skips, and otherwise tells whether the
        /// field is a mobile number. It stays false on each early return.
        /// </summary>
        internal void Bonus(AdditionalAccount accountAfterPay, uint cheque, string phone, out bool isMobileAdditional)
        {
            isMobileAdditional = false;
            if (accountAfterPay == null) return;
            byte action = 0;

            #region Диалог с клиентом для получения кошелька
            Logs.Main.Info($"Авторизация для получения бонусов");
            string phoneNumber = string.Empty;

            var keyname = "~~AuthTitle";
            XNA.Controls.ControlUtils.RemoveRecordByKey(keyname);
            // With no page names, or fewer than three, the title is the translation of a generic
            // text in every language.
            if (accountAfterPay.PageName == null || accountAfterPay.PageName.Length < 3)
            {
                foreach (string lang in XNA.Controls.ControlUtils.GetAllLanguages())
                {
                    XNA.Controls.ControlUtils.AddRecordToLang(lang, keyname, XNA.Controls.ControlUtils.GetTextForLangAndKey(lang, "~бонус"));
                }
            }
            else
            {
                if (accountAfterPay.PageName != null && accountAfterPay.PageName.Any())
                {
                    foreach (string lang in XNA.Controls.ControlUtils.GetAllLanguages())
                    {
                        // Each language gets the account's page name in that language, or the
                        // default language's name when none exists for it.
                        XNA.Controls.ControlUtils.AddRecordToLang(lang, keyname, accountAfterPay.PageName.FirstOrDefault(x => x.Language == lang) == null ? accountAfterPay.GetPageName(XNA.Controls.ControlUtils.DefaultLang) : accountAfterPay.GetPageName(lang));
                    }
                }
                else
                    return;
            }
            // Only the first account field is asked for. Without a field there is nothing to
            // enter, so no page is shown.
            InputField acftInputField = accountAfterPay.AccountFields.FirstOrDefault();
            if (acftInputField == null) return;
            var key = "~~AuthInstruction";
            XNA.Controls.ControlUtils.RemoveRecordByKey(key);
            foreach (string lang in XNA.Controls.ControlUtils.GetAllLanguages())
            {
                // The instruction falls back to the default language when the field has no
                // instruction in the given language.
                XNA.Controls.ControlUtils.AddRecordToLang(lang, key, acftInputField.Instructions.FirstOrDefault(x => x.Language == lang) == null ? acftInputField.InstructionInput(XNA.Controls.ControlUtils.DefaultLang) : acftInputField.InstructionInput(lang));
            }

            var keyI = "~~AuthInformation";
            XNA.Controls.ControlUtils.RemoveRecordByKey(keyI);
            foreach (string lang in XNA.Controls.ControlUtils.GetAllLanguages())
            {
                // The choice of language here depends on whether PageName has an entry for that
                // language, not on the information text itself.
                XNA.Controls.ControlUtils.AddRecordToLang(lang, keyI, accountAfterPay.PageName.FirstOrDefault(x => x.Language == lang) == null ? accountAfterPay.TextAdditionalAccount(XNA.Controls.ControlUtils.DefaultLang) : accountAfterPay.TextAdditionalAccount(lang));
            }

            Dictionary<string, object> dic = new Dictionary<string, object>();
            {
                dic.Clear();
                dic.Add("mask", acftInputField.Mask);
                if (!string.IsNullOrEmpty(phone))
                    dic.Add("userNumber", phone);
                dic.Add("inputType", acftInputField.KeyboardType);
                dic.Add("title", keyname);
                dic.Add("instruction", key);
                dic.Add("information", keyI);
                dic.Add("useSmsButton", false);
                dic.Add("automaticGoNext", false);
                // The title color is given as three integer components, and the panel icon type is
                // 3.
                dic.Add("colorTitle", new int[3] { 255, 70, 18 });
                dic.Add("iconTypePanel", 3);

                using (AutoResetEvent actionCompleted = new AutoResetEvent(false))
                {
                    // Both handlers are replaced, and each one clears both before it signals.
                    Authorization.Instance.OnClickCancel = (bool userChoice) =>
                    {
                        if (userChoice)
                        {
                            Logs.Payments.Info($"Клиент отказался вводить номер мобильного");
                            action = 1;
                        }
                        else
                        {
                            Logs.Payments.Info($"Клиент бездействовал");
                            action = 0;
                        }
                        Authorization.Instance.OnClickCancel = null;
                        Authorization.Instance.OnClickNext = null;
                        actionCompleted.Set();
                    };
                    Authorization.Instance.OnClickNext = (string number) =>
                    {
                        phoneNumber = number;
                        action = 2;
                        Logs.Payments.Info($"Клиент ввел номер мобильного {number}");
                        Authorization.Instance.OnClickNext = null;
                        Authorization.Instance.OnClickCancel = null;
                        actionCompleted.Set();
                    };
                    InterfaceSettings.SetCurentPage(InterfacePage.Authorization, dic);
                    actionCompleted.WaitOne();
                }

                // Клиент нажал кнопку "Отмена" (т.е. "Пропустить")
                if (action != 2)
                {
                    // A skip or a no-choice result counts as mobile, and nothing is sent.
                    isMobileAdditional = true;
                    return;
                }
                else
                {
                    // Both the field type and the IsMobile flag mark a mobile field.
                    isMobileAdditional = acftInputField.FieldType == DetailType.Mobile || acftInputField.IsMobile;
                }
            }
            #endregion

            // The calling thread's name is captured here, because inside the task the current
            // thread is a pool thread. Its name is reused with a suffix so the task's logs can be
            // traced to the caller.
            string threadName = Thread.CurrentThread.Name;
            // The send is not awaited, so Bonus returns before billing is contacted. Exceptions
            // inside the task are only logged.
            Task.Run(() =>
           {
               try
               {
                   Thread.CurrentThread.SetName(threadName + "/t_86");
                   var accountSend = new AdditionalAccountSend()
                   {
                       Id = accountAfterPay.Id,
                       ID = accountAfterPay.ID,
                       Type = accountAfterPay.Type,
                       Accounts = new string[] { phoneNumber }
                   };
                   AdditionalAccountSend[] accountsSend = new AdditionalAccountSend[] { accountSend };
                   // The single entered value is sent as the account list of one
                   // AdditionalAccountSend for this cheque.
                   new BillingProtocol().SendAdditionalAccounts(cheque, accountsSend);

                     // A mobile number that parses as an unsigned number is also used to attach
                     // the payments to the personal cabinet.
                     if (acftInputField.FieldType == DetailType.Mobile || acftInputField.IsMobile)
                       if (ulong.TryParse(phoneNumber, out ulong ph))
                           SetPaymentsInPersonalCabinet(ph);
               }
               catch (Exception ex)
               {
                   Logs.AppError.Warning(ex.ToString());
               }
           });
        }

        /// <summary>
        /// Attaches the paid cheques to the cabinet of the given number. With an open basket, each
        /// PaymentReduced whose item is not non-suitable is added by its ChequeId, and bundles are
        /// skipped. Without a basket, the current payment's cheque is added. An event is sent in
        /// both cases.
        /// </summary>
        private void SetPaymentsInPersonalCabinet(ulong userNumber)
        {
            if (PaymentLogicBasket.IsOpenedBasket)
            {
                // A missing basket or payment list is only logged at debug level before the loop.
                if (PaymentLogicBasket.GetBasket() == null)
                    Logs.Main.Debug("PaymentLogicBasket.GetBasket() is NULL");

                else if (PaymentLogicBasket.GetBasket().Payments == null)
                    Logs.Main.Debug("PaymentLogicBasket.GetBasket().Payments is NULL");

                foreach (var item in PaymentLogicBasket.GetBasket().Payments)
                {
                    if (item is PaymentsBundle)
                    {
                        continue;
                    }
                    var payment = item as PaymentReduced;
                    if (Common.Instance.IsNonSuitableItems(payment.ItemId))
                    {
                        continue;
                    }
                    DepositedSending.Instance.AddingPaymentToPersonalCab(payment.ChequeId, userNumber);
                }
            }
            else
                DepositedSending.Instance.AddingPaymentToPersonalCab(PaymentProvider.CurrentPayment.Cheque, userNumber);

            // The event text is the number, a space, then the current payment's AdditionalIdents
            // joined with ";". For example, 123 with idents "a" and "b" gives "123 a;b".
            ClientMQ.Instance.Send(EventCreator.Assistant, EventType.PersonalCabinet_ConnectedPayment, userNumber.ToString() + " " + string.Join(";", PaymentProvider.CurrentPayment.AdditionalIdents));
        }
    }
}
