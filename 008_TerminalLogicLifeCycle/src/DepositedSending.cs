/*
 * Runs follow-up and deferred operations for the terminal against the billing service:
 * personal-cabinet payments and emails, outgoing mail, settings, questionnaire, support-message,
 * wizard-decline and game-result uploads, and exact-amount baskets that add an outgoing payment.
 * Each public entry point tries the call at once through a new BillingProtocol, and on failure
 * wraps the matching Deposited* method as a DepositionTask for ExecuteDepositionTask to run later.
 * Finished baskets are stored in TotalStorage and queued on ExecuteDepositedPaymentsBasket.
 * DepositedSendingPosLogs uploads POS log files named by cheque and, when asked to check errors,
 * reports unsettled card charges through the OnPosUnforeseenError event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Logic.Payments;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using GameWcfService;

namespace Terminal.Logic.LifeCycle
{
    /// <summary>
    /// The class is serializable, and DepositionTask.CreateObject receives this instance as the
    /// object its task calls later.
    /// </summary>
    [Serializable]
    public class DepositedSending
    {
        /// <summary>
        /// The field-targeted NonSerialized attribute keeps the event's delegate backing field out
        /// of serialization, so subscribers are not written along with a serialized instance. The
        /// first argument passed by this class is always 2, the cheque or a heading comes next,
        /// then the text, then a value taken from a new Guid's hash code.
        /// </summary>
        [field: NonSerialized]
        public event Action<byte, string, string, uint> OnPosUnforeseenError;

        /// <summary>
        /// Single shared instance; the constructor is private, so every caller and every queued
        /// task works on this one object.
        /// </summary>
        public static DepositedSending Instance { get; }

        /// <summary>
        /// The static constructor sets Instance once, before the type is first used.
        /// </summary>
        static DepositedSending()
        {
            Instance = new DepositedSending();
        }

        private DepositedSending()
        {
        }

        #region AddingPaymentToPersonalCab
        /// <summary>
        /// Sends a payment to the client's personal cabinet right away and, if that call reports
        /// failure, queues DepositedSendingPayment with the same cheque and ident for a later
        /// retry.
        /// </summary>
        public void AddingPaymentToPersonalCab(string cheque, ulong ident)
        {
            // Ident 0 means there is no client to credit, so nothing is sent and nothing is
            // queued; only a warning is logged.
            if (ident == 0)
            {
                Logs.AppError.Warning("Не указан идентификатор клиента для добавления платежа в его личный кабинет");
                return;
            }
            var bp = new BillingProtocol();
            if (!bp.AddPayment(cheque, ident))
            {
                // The task names its retry method by a string, so this string has to match
                // DepositedSendingPayment, and the argument array has to match that method's
                // parameters in order and type.
                var task = DepositionTask.CreateObject<DepositedSending>(this, "DepositedSendingPayment", new object[] { cheque, ident }, TaskType.Parameterless);
                ExecuteDepositionTask.Instance.Enqueue(task);
            }
        }

        /// <summary>
        /// Retry target for AddingPaymentToPersonalCab; it returns the billing result so the queue
        /// can tell whether the task is done.
        /// </summary>
        public bool DepositedSendingPayment(string cheque, ulong ident)
        {
            if (ident == 0) return true; // если идентификационного номера нет, то мы просто отускаем задачу
            var bp = new BillingProtocol();
            return bp.AddPayment(cheque, ident);
        }
        #endregion

        #region SettingPersonToPersonalCab
        /// <summary>
        /// Sets the client email in the personal cabinet and queues
        /// DepositedSettingPersonToPersonalCab on failure. Unlike AddingPaymentToPersonalCab, an
        /// ident of 0 is not checked here and is passed to billing.
        /// </summary>
        public void SettingPersonToPersonalCab(string email, ulong ident)
        {
            var bp = new BillingProtocol();
            if (!bp.SetPersonEmail(email, ident))
            {
                // No TaskType is given here, unlike the payment task above, so the task is built
                // with the factory's default type.
                var task = DepositionTask.CreateObject<DepositedSending>(this, "DepositedSettingPersonToPersonalCab", new object[] { email, ident });
                ExecuteDepositionTask.Instance.Enqueue(task);
            }
        }

        /// <summary>
        /// Retry target that repeats the same SetPersonEmail call with the stored arguments.
        /// </summary>
        public bool DepositedSettingPersonToPersonalCab(string email, ulong ident)
        {
            var bp = new BillingProtocol();
            return bp.SetPersonEmail(email, ident);
        }
        #endregion

        #region SendingMail
        /// <summary>
        /// Sends an email once and queues a retry only for transport or remote errors. Every other
        /// status, including a rejection, ends the work here.
        /// </summary>
        public void SendEmail(string address, string subject, string text)
        {
            var bp = new BillingProtocol();
            var state = bp.SendEmail(address, subject, text);
            switch (state)
            {
                case PaymentStatus.ERR_TRANSPORT:
                case PaymentStatus.ERR_REMOTE:
                    {
                        var task = DepositionTask.CreateObject<DepositedSending>(this, "DepositedSendingEmail", new object[] { address, subject, text });
                        ExecuteDepositionTask.Instance.Enqueue(task);
                        break;
                    }
                default:
                    break;
            }
            // A remote error also posts a notice over ClientMQ after the retry has been queued. A
            // transport error queues a retry silently.
            if (state == PaymentStatus.ERR_REMOTE) ClientMQ.Instance.Send(EventCreator.SELF, EventType.REQUEST_SENDED, "Помилка відправки пошти");
        }

        /// <summary>
        /// Выполняет задачу отложенной отправки сообщения
        /// </summary>
        /// <returns>Если вернется false, то задачу отправки сообщения выполнить не удалось, но можно попробовать еще раз. Если возвращается true, то задачу выполнить невозможно и нужно удалить ее из очереди</returns>
        public bool DepositedSendingEmail(string address, string subject, string text)
        {
            var bp = new BillingProtocol();
            var state = bp.SendEmail(address, subject, text);
            switch (state)
            {
                case PaymentStatus.ERR_TRANSPORT:
                    return false;
                // Each retry that ends with a remote error posts the notice again, so a task that
                // keeps failing remotely sends one message per attempt.
                case PaymentStatus.ERR_REMOTE:
                    ClientMQ.Instance.Send(EventCreator.SELF, EventType.REQUEST_SENDED, "Помилка відправлення пошти");
                    return false;
                default:
                    return true; // удачная отправка, даже если сервер отклонил запрос. Потому что данный вид запросов не может быть выполнен когда-либо
            }
        }
        #endregion

        /// <summary>
        /// Splits a payment that carries more money than it credited into a two-payment basket: the
        /// original payment, plus an outgoing payment of the leftover to itemId, checked with
        /// requisite. With the default item the cheque is used as the ident and requisite is
        /// ignored.
        /// </summary>
        public bool CreateBasketWithExactlyAmount(Payment paymentWithExactlyAmount, ushort itemId = (ushort)ItemType.Монетное_казино, string requisite = null)
        {
            // A payment that belongs to a bundle is handled by the bundle overload, which works
            // out the leftover from the bundle's nominals.
            if (paymentWithExactlyAmount.PaymentsBundle != null) return CreateBasketWithExactlyAmount(paymentWithExactlyAmount.PaymentsBundle, itemId, requisite);
            // The leftover is what the first payment did not credit. Example: TotalAmount 100,
            // AmountToCredited 87, CommissionAmount 3 gives 13 for the Монетное_казино item and 10
            // for any other item, whose commission is also subtracted.
            var totalMoney = paymentWithExactlyAmount.ItemId == (ushort)Terminal.Entities.ItemType.Монетное_казино ? paymentWithExactlyAmount.TotalAmount - paymentWithExactlyAmount.AmountToCredited : paymentWithExactlyAmount.TotalAmount - paymentWithExactlyAmount.AmountToCredited - paymentWithExactlyAmount.CommissionAmount;
            var payment = new Payment();
            payment.AdditionalIdents = new List<string>(1);
            // The second payment's ident is the original cheque for Монетное_казино and the given
            // requisite for every other item.
            payment.AdditionalIdents.Add(itemId == (ushort)ItemType.Монетное_казино ? paymentWithExactlyAmount.Cheque : requisite);
            payment.Created = DateTime.Now;
            payment.ItemId = itemId;
            var plogic = new PaymentLogic();
            var answer = plogic.CheckDetails(payment);
            // The payment is replaced by the one PaymentLogic holds after CheckDetails, so the
            // basket gets the checked data and not the bare object built above.
            payment = plogic.GetCurrentPayment();
            if (answer.Answer == CheckIdentAgregateAnswerType.OK)
            {
                // Pauses the calling thread one second before building the basket; anything that
                // calls this method synchronously waits that long.
                Thread.Sleep(1000);
                // The basket is tied to the Uid of the latest MoneyEncashmentData record.
                var basket = new PaymentsInBasket(TotalStorage.Instance.MoneyEncashmentData.GetLast().Uid);
                basket.CreatedDT = DateTime.Now;
                basket.Time = basket.CreatedDT.ToString("yyyy-MM-dd HH:mm:ss");
                basket.Nominals = paymentWithExactlyAmount.Nominals; // Номиналы
                basket.Payments = new IPayment[2]; // все платежи
                // The first payment keeps the original commission and credited amount unchanged;
                // only the leftover goes into the second payment.
                var first = PaymentReduced.ConvertFromPayment(paymentWithExactlyAmount); // Первый платеж
                basket.Ident = paymentWithExactlyAmount.Ident;
                first.CommissionAmount = paymentWithExactlyAmount.CommissionAmount;
                first.PayAmount = paymentWithExactlyAmount.AmountToCredited;
                basket.Payments[0] = first; // добавление первого платежа в корзину
                basket.Payments[1] = PaymentReduced.ConvertFromPayment(payment); // второй платеж
                // Marks the second entry as the outgoing transfer of the leftover.
                basket.Payments[1].PaymentType = PaymentType.OutgoingPayment;
                // добавление обработки внешних операций
                if (itemId == (int)ItemType.Монетное_казино) basket.Payments[1].PayAmount = totalMoney;
                else
                {
                    Commission comm = null;
                    try
                    {
                        // For other items the leftover is split into credited amount and
                        // commission by the best commission rule for the item's MinAmount and the
                        // leftover sum.
                        var minAmount = ApplicationConfig.Instance.Dictionaries.GetItem(itemId).MinAmount;
                        comm = CommissionsLogic.Instance.GetBestCommission(0, minAmount, basket.Payments[1].ConvertToPayment(basket), false, totalMoney, null);
                        basket.Payments[1].PayAmount = comm.CurrentEnrolment;
                        basket.Payments[1].CommissionAmount = comm.CurrentAmount;
                    }
                    catch (InvalidOperationException)
                    {
                        // If no commission can be chosen, the whole leftover is booked as
                        // commission and nothing is credited. Example: leftover 10 gives PayAmount
                        // 0 and CommissionAmount 10.
                        basket.Payments[1].PayAmount = 0;
                        basket.Payments[1].CommissionAmount = totalMoney;
                    }
                }
                // Both payments carry the original TotalAmount, so every entry of the basket shows
                // the full deposited sum.
                basket.Payments[1].TotalAmount = paymentWithExactlyAmount.TotalAmount;
                // The PackageId is read here before GeneratePackageId runs; GeneratePackageId then
                // gives every payment of the basket the new id as its GroupId.
                basket.Payments[1].GroupId = basket.PackageId;
                basket.Payments[0].TotalAmount = paymentWithExactlyAmount.TotalAmount;
                basket.Payments[0].GroupId = basket.PackageId;
                basket.GeneratePackageId(ApplicationConfig.Instance.Point.Id);
                basket.IsDistributed = true; //Если платежи и так уже распределены, надо то же установить этот флаг
                basket.Status = PaymentStatus.PackageReadyToSendToServer;
                // The basket record is stored first and then each of its payments, before anything
                // is queued, so the stored state is in place when the sender picks the basket up.
                TotalStorage.Instance.PaymentsGroupData.Store(basket);
                TotalStorage.Instance.PaymentsGroupData.StoreAllPayments(basket);
                Logs.Payments.Info("Отправка корзины с точной суммой {0} добавлена в задачи", basket.PackageId);
                // Returns true once the basket is queued; sending happens later on
                // ExecuteDepositedPaymentsBasket.
                ExecuteDepositedPaymentsBasket.Instance.Enqueue(basket); // отправка корзины AcceptPaymentPackage
                return true;
            }
            Logs.Payments.Info("Не удалось выполнить отложеную проверку реквизита {0} для точной суммы.", requisite);
            // A temporarily unavailable check returns false without queuing anything here, so the
            // retry is left to whoever called this method.
            if (answer.Answer == CheckIdentAgregateAnswerType.TEMPORARY_UNAVAILABLE) return false;
            if (itemId == (ushort)ItemType.Монетное_казино) return false; // Монетный перевод больше одной транзакции не принимает
            // For any other failed check with a non-Монетное_казино item, the same method is
            // queued again with Монетное_казино as the item and the original cheque as the
            // requisite. That retry can only return false on failure, so the fallback is queued at
            // most once per chain.
            var task = DepositionTask.CreateObject<DepositedSending>(this, "CreateBasketWithExactlyAmount", new object[] { paymentWithExactlyAmount, (ushort)ItemType.Монетное_казино, paymentWithExactlyAmount.Cheque }); // вызов отложенного платежа по идентификатору МПЕС
            ExecuteDepositionTask.Instance.Enqueue(task);
            return true;
        }

        /// <summary>
        /// Bundle form of the exact-amount basket: copies every payment of the bundle into one
        /// basket and, when money is left over, appends an outgoing payment of that leftover to
        /// itemId.
        /// </summary>
        public bool CreateBasketWithExactlyAmount(PaymentsBundle paymentWithExactlyAmount, ushort itemId, string requisite)
        {
            decimal totalMoney = 0;
            // Adds up every inserted note. Example: nominals 50, 20 and 10 give 80.
            foreach (var item in paymentWithExactlyAmount.Nominals) totalMoney += (decimal)item.Nominal;
            // Keeps the full nominal sum, because DistributeMoney changes totalMoney through ref,
            // and every copied payment gets this full sum as its TotalAmount.
            var ammo = totalMoney;
            // Distribution is done against the POS encashment when the bundle has one, and against
            // the noted encashment otherwise; the boolean before the guid tells which of the two
            // is used.
            if (paymentWithExactlyAmount.PosEncashmentGuid != 0) paymentWithExactlyAmount.DistributeMoney(ref totalMoney, true, paymentWithExactlyAmount.PosEncashmentGuid, true);
            else paymentWithExactlyAmount.DistributeMoney(ref totalMoney, false, paymentWithExactlyAmount.NotedEncashmentGuid, true);
            // A positive totalMoney after distribution is treated as money left over for an
            // outgoing payment. Zero or less sends the bundle's payments alone through the else
            // branch.
            if (totalMoney > 0) // есть у нас деньги или нам хватает того что есть в корзине?
            {
                var payment = new Payment();
                payment.AdditionalIdents = new List<string>(1);
                // Payments[0] is read here and in the fallback task below, so the bundle needs at
                // least one payment.
                payment.AdditionalIdents.Add(itemId == (ushort)ItemType.Монетное_казино ? paymentWithExactlyAmount.Payments[0].ChequeId : requisite);
                payment.Created = DateTime.Now;
                payment.ItemId = itemId;
                var plogic = new PaymentLogic();
                var answer = plogic.CheckDetails(payment);
                if (answer.Answer == CheckIdentAgregateAnswerType.OK)
                {
                    Thread.Sleep(1000);
                    // Here the checked payment is taken only after an OK answer, and it is typed
                    // as outgoing before its amounts are filled in.
                    payment = plogic.GetCurrentPayment();
                    payment.Type = PaymentType.OutgoingPayment;
                    // добавление обработки внешних операций
                    if (itemId == (int)ItemType.Монетное_казино) payment.AmountToCredited = totalMoney;
                    else
                    {
                        try
                        {
                            var minAmount = ApplicationConfig.Instance.Dictionaries.GetItem(itemId).MinAmount;
                            Commission comm = CommissionsLogic.Instance.GetBestCommission(0, minAmount, payment, false, totalMoney, null);
                            payment.AmountToCredited = comm.CurrentEnrolment;
                            payment.CommissionAmount = comm.CurrentAmount;
                        }
                        catch (InvalidOperationException)
                        {
                            // When no commission applies, the whole leftover becomes commission
                            // with nothing credited, the same as in the single-payment overload.
                            payment.AmountToCredited = 0;
                            payment.CommissionAmount = totalMoney;
                        }
                    }
                    // отправка корзины
                    var basket = new PaymentsInBasket(TotalStorage.Instance.MoneyEncashmentData.GetLast().Uid);
                    basket.CreatedDT = DateTime.Now;
                    basket.Time = basket.CreatedDT.ToString("yyyy-MM-dd HH:mm:ss");
                    basket.Nominals = paymentWithExactlyAmount.Nominals; // Номиналы
                    // One slot more than the bundle holds, so the outgoing payment can be placed
                    // last.
                    basket.Payments = new IPayment[paymentWithExactlyAmount.Payments.Length + 1]; // все платежи
                    // The package id is generated before the loop here, so the GroupId set on each
                    // copied payment reads the new PackageId.
                    basket.GeneratePackageId(ApplicationConfig.Instance.Point.Id);
                    for (short i = 0; i < paymentWithExactlyAmount.Payments.Length; i++)
                    {
                        basket.Payments[i] = paymentWithExactlyAmount.Payments[i];
                        // Every copied payment gets the full nominal sum kept in ammo, not the sum
                        // left after distribution.
                        basket.Payments[i].TotalAmount = ammo;
                        basket.Payments[i].GroupId = basket.PackageId;
                    }
                    // The outgoing payment takes the last slot and is not stamped in the loop with
                    // the full sum or the group id.
                    basket.Payments[basket.Payments.Length - 1] = PaymentReduced.ConvertFromPayment(payment);
                    basket.IsDistributed = true; //Если платежи и так уже распределены, надо то же установить этот флаг
                    basket.Status = PaymentStatus.PackageReadyToSendToServer;
                    TotalStorage.Instance.PaymentsGroupData.Store(basket);
                    TotalStorage.Instance.PaymentsGroupData.StoreAllPayments(basket);
                    Logs.Payments.Info("Отправка корзины с точной суммой {0} добавлена в задачи", basket.PackageId);
                    ExecuteDepositedPaymentsBasket.Instance.Enqueue(basket);
                    return true;
                }
                Logs.Payments.Info("Не удалось выполнить отложеную проверку реквизита {0} для точной суммы.", requisite);
                // Same outcome rules as the single-payment overload: temporary unavailability and
                // the Монетное_казино item return false and nothing is queued; other failures fall
                // through to the queued fallback below.
                if (answer.Answer == CheckIdentAgregateAnswerType.TEMPORARY_UNAVAILABLE) return false;
                if (itemId == (ushort)ItemType.Монетное_казино) return false; // Монетный перевод больше одной транзакции не принимает
            }
            else
            {
                // отправка корзины с одноразовыми платежами, когда нвет монетного платежа
                var basket = new PaymentsInBasket(TotalStorage.Instance.MoneyEncashmentData.GetLast().Uid);
                basket.CreatedDT = DateTime.Now;
                basket.Time = basket.CreatedDT.ToString("yyyy-MM-dd HH:mm:ss");
                basket.Nominals = paymentWithExactlyAmount.Nominals; // Номиналы
                // No outgoing payment here, so the basket holds exactly the bundle's payments.
                basket.Payments = new IPayment[paymentWithExactlyAmount.Payments.Length]; // все платежи
                for (short i = 0; i < paymentWithExactlyAmount.Payments.Length; i++)
                {
                    basket.Payments[i] = paymentWithExactlyAmount.Payments[i];
                    basket.Payments[i].TotalAmount = ammo;
                    basket.Payments[i].GroupId = basket.PackageId;
                }
                // GeneratePackageId runs after the GroupId assignment in this branch, the same
                // order as in the single-payment overload.
                basket.GeneratePackageId(ApplicationConfig.Instance.Point.Id);
                basket.IsDistributed = true; //Если платежи и так уже распределены, надо то же установить этот флаг
                basket.Status = PaymentStatus.PackageReadyToSendToServer;
                TotalStorage.Instance.PaymentsGroupData.Store(basket);
                TotalStorage.Instance.PaymentsGroupData.StoreAllPayments(basket);
                Logs.Payments.Info("Отправка корзины с точной суммой {0} добавлена в задачи", basket.PackageId);
                ExecuteDepositedPaymentsBasket.Instance.Enqueue(basket);
                return true;
            }
            // The fallback retries with Монетное_казино and the first payment's ChequeId as the
            // ident; the argument array matches this overload's three parameters.
            var task = DepositionTask.CreateObject<DepositedSending>(this, "CreateBasketWithExactlyAmount", new object[] { paymentWithExactlyAmount, (ushort)ItemType.Монетное_казино, paymentWithExactlyAmount.Payments[0].ChequeId }); // вызов отложенного платежа по идентификатору МПЕС
            ExecuteDepositionTask.Instance.Enqueue(task);
            return true;
        }

        #region DepositedChangeMessageStatus
        /// <summary>
        /// Deferred change of a support message's status; it returns whatever billing reports.
        /// </summary>
        public bool DepositedChangeMessageStatus(ulong messageId, long userId)
        {
            var billingData = new BillingProtocol();
            return billingData.ChangeStatusSupportMessage(messageId, userId);
        }
        #endregion

        #region Отправка настроек
        /// <summary>
        /// Deferred upload of the terminal settings. The ten-second sleep blocks the thread that
        /// runs this task for that long before uploading.
        /// </summary>
        public bool DepositedSendSettings()
        {
            //Даем некоторое время для работы чеков, чтобы можно было точно указать время установки настроек
            Thread.Sleep(10000);
            return new BillingProtocol().UploadSettings();
         
        }
        #endregion

        #region DepositedChangePosStatus
        /// <summary>
        /// Posts a NodeStateChanged event and always returns true, so a queued task of this kind
        /// runs a single time.
        /// </summary>
        public bool DepositedChangePosStatus()
        {
            ClientMQ.Instance.Send(EventCreator.Self, EventType.NodeStateChanged, null);
            return true;
        }
        #endregion


        #region DepositedSendingQuestionnaire

        /// <summary>
        /// Deferred upload of questionnaire answers; the array goes to billing unchanged.
        /// </summary>
        public bool DepositedSendingQuestionnaire(QuestionnaireResponce[] responce)
        {
            var billing = new BillingProtocol();
            return billing.SendQuestionnaireResult(responce);
        }

        #endregion

        #region DepositedSendingPosLogs
        /// <summary>
        /// Synchronized locks on the instance, and since there is only the one shared instance, two
        /// threads never upload POS logs at the same time. The method returns at once when the POS
        /// directory under WorkDir is missing or the process user is not root.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void DepositedSendingPosLogs(bool checkError)
        {
            //если вдруг эта функция вызывается под виндой например
            if (!Directory.Exists(ApplicationConfig.Instance.WorkDir + "/POS") || Environment.UserName != "root") return;
            var billingData = new BillingProtocol();
            var dir = new DirectoryInfo(ApplicationConfig.Instance.WorkDir + "/POS");
            try
            {
                // Each file is named by cheque number, for example 12345.log for cheque 12345. A
                // file is deleted only once it is handled, so files that fail to upload stay for
                // the next call.
                foreach (var file in dir.GetFiles())
                {
                    //если сейчас проверяем онлайн в бд, то не мешаем.
                    if (InterfaceSettings.CurentPage == InterfacePage.ProcessSettings || InterfaceSettings.CurentPage == InterfacePage.CheckInBasket)
                    {
                        // While either of these screens is shown, the whole scan stops and the
                        // remaining files wait for a later call.
                        break;
                    }
                    // Files whose names start with an underscore are never touched.
                    if (!File.Exists(file.FullName) || file.Name.StartsWith("_")) continue;
                    uint cheque = 0;
                    // Only the part before the first dot is parsed; a name that is not a uint,
                    // such as abc.log, is skipped and kept on disk.
                    if (!UInt32.TryParse(file.Name.Split('.')[0], out cheque))
                        continue;
                    string log = string.Empty;
                    using (StreamReader reader = new StreamReader(file.FullName))
                    {
                        log = reader.ReadToEnd();
                    }
                    // An empty log with error checking on is not uploaded. The file is deleted
                    // first, then the cheque's payment, or its basket when GroupId is not 0, is
                    // looked up, and an event is raised if either is missing or its status is not
                    // one of the four accepted statuses.
                    if (checkError && string.IsNullOrEmpty(log))
                    {
                        try
                        {
                            // A failed delete is ignored, so the file may be seen again on the
                            // next call.
                            File.Delete(file.FullName);
                        }
                        catch (Exception)
                        {
                        }
                        Payment payment = null;
                        //проверяем корзину
                        try
                        {
                            payment = TotalStorage.Instance.PaymentsData.LoadByCheque(cheque.ToString());
                        }
                        catch (ObjectNotFoundException ex)
                        {
                            OnPosUnforeseenError?.Invoke(2, cheque.ToString(), "Нет платежа " + cheque.ToString() + ". Лог пустой, статус неизвестный", (uint)Guid.NewGuid().GetHashCode());
                            continue; //нет платежа вообще
                        }
                        if (payment.GroupId != 0)
                        {
                            PaymentsInBasket basket = null;
                            try
                            {
                                basket = TotalStorage.Instance.PaymentsGroupData.Load(payment.GroupId);
                            }
                            catch (ObjectNotFoundException ex)
                            {
                                OnPosUnforeseenError?.Invoke(2, cheque.ToString(), "Нет корзины з платежем " + cheque.ToString() + ". Лог пустой, статус неизвестный", (uint)Guid.NewGuid().GetHashCode());
                                continue; //нет платежа вообще
                            }
                            if (basket.Status != PaymentStatus.PackageIsReceived && basket.Status != PaymentStatus.PackageReadyToSendToServer && basket.Status != PaymentStatus.PayPackageDuplicateSuccessStatus && basket.Status != PaymentStatus.PackageIsReceivedFromPos)
                            {
                                OnPosUnforeseenError?.Invoke(2, cheque.ToString(), "Корзина з платежем " + cheque.ToString() + " имееет статус " + ((int)basket.Status).ToString() + ". Лог пустой", (uint)Guid.NewGuid().GetHashCode());
                            }
                        }
                        else
                        {
                            if (payment.Status != PaymentStatus.PackageIsReceived && payment.Status != PaymentStatus.PackageReadyToSendToServer && payment.Status != PaymentStatus.PayPackageDuplicateSuccessStatus && payment.Status != PaymentStatus.PackageIsReceivedFromPos)
                            {
                                OnPosUnforeseenError?.Invoke(2, cheque.ToString(), "Платеж " + cheque.ToString() + " имееет статус " + ((int)payment.Status).ToString() + ". Лог пустой", (uint)Guid.NewGuid().GetHashCode());
                            }
                        }
                        // Empty logs never reach the upload below.
                        continue;
                    }
                    // Cheque 0 is never uploaded; its file is deleted in the else branch below.
                    if (cheque != 0)
                    {
                        string receiptText = string.Empty;
                        // The receipt comes from the payment, or from its basket when the payment
                        // is grouped. Any failure leaves the receipt empty, and the log is still
                        // uploaded.
                        try
                        {
                            Payment payment = TotalStorage.Instance.PaymentsData.LoadByCheque(cheque.ToString());
                            if (payment.GroupId == 0) receiptText = payment.Receipt;
                            else
                            {
                                PaymentsInBasket basket = TotalStorage.Instance.PaymentsGroupData.Load(payment.GroupId);
                                receiptText = basket.Receipt;
                            }
                        }
                        catch (Exception) { }
                        // If the upload fails, the file is kept and nothing else is done for it
                        // until a later call.
                        if (billingData.SendPosLogs(log, receiptText, cheque))
                        {
                            // Only a log containing resp = 3 leads to the settlement check;
                            // FillPosParams uses the same marker.
                            if (checkError && log.Contains("resp = 3"))
                            {
                                Payment payment = null;
                                //проверяем корзину
                                try
                                {
                                    // A missing payment or basket at this point is reported as a
                                    // card charge with no record, and its file is deleted before
                                    // the next file is taken.
                                    payment = TotalStorage.Instance.PaymentsData.LoadByCheque(cheque.ToString());
                                }
                                catch (ObjectNotFoundException ex)
                                {
                                    try
                                    {
                                        File.Delete(file.FullName);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    //мы уже списали деньги и загрузили логи, а тут не нашли платеж вообще, даже в корзине.
                                    OnPosUnforeseenError?.Invoke(2, cheque.ToString(), "Нет платежа " + cheque.ToString() + ". Но деньги были списаны с карты", (uint)Guid.NewGuid().GetHashCode());
                                    continue; //нет платежа вообще
                                }
                                if (payment.GroupId != 0)
                                {
                                    PaymentsInBasket basket = null;
                                    try
                                    {
                                        basket = TotalStorage.Instance.PaymentsGroupData.Load(payment.GroupId);
                                    }
                                    catch (ObjectNotFoundException ex)
                                    {
                                        try
                                        {
                                            File.Delete(file.FullName);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        //мы уже списали деньги и загрузили логи, а тут не нашли платеж вообще, даже в корзине.
                                        OnPosUnforeseenError?.Invoke(2, cheque.ToString(), "Нет корзины з платежем " + cheque.ToString() + ". Но деньги были списаны с карты", (uint)Guid.NewGuid().GetHashCode());
                                        continue; //нет платежа вообще
                                    }
                                    // The basket is reported only when it has none of the accepted
                                    // statuses and the payment is not ExecutedSuccessfully.
                                    if (basket.Status != PaymentStatus.PackageIsReceived && basket.Status != PaymentStatus.PackageReadyToSendToServer && basket.Status != PaymentStatus.PayPackageDuplicateSuccessStatus && basket.Status != PaymentStatus.PackageIsReceivedFromPos && payment.Status != PaymentStatus.ExecutedSuccessfully)
                                    {
                                        //ясно, корзина на сервер не отправилась.
                                        int amount = 0;
                                        // The charged amount in minor units comes from the stored
                                        // POS data when it has the key, or else is parsed from the
                                        // log into a new dictionary.
                                        if (basket.POS != null && basket.POS.ContainsKey("amount")) amount = Convert.ToInt32(basket.POS["amount"]);
                                        else
                                        {
                                            basket.POS = new Dictionary<string, object>();
                                            amount = FillPosParams(log, basket.POS);
                                        }
                                        // Adds up everything the basket's payments book, credited
                                        // plus commission.
                                        decimal usedAmmo = 0;
                                        foreach (var bpa in basket.Payments)
                                        {
                                            usedAmmo += bpa.PayAmount + bpa.CommissionAmount;
                                        }
                                        // Example: entries of 87 + 3 and 10 + 0 sum to 100.00,
                                        // which becomes 10000 and is compared with the POS amount;
                                        // any other amount zeroes every entry of the report.
                                        if (amount != (int)(usedAmmo * 100))
                                        {
                                            for (short i = 0; i < basket.Payments.Length; i++)
                                            {
                                                basket.Payments[i].TotalAmount = basket.Payments[i].CommissionAmount = basket.Payments[i].PayAmount = 0;
                                            }
                                        }
                                        // These changes only shape the copy sent in the report;
                                        // the command is set to PayBasket, and login and password
                                        // are masked before the basket is turned into text.
                                        basket.Receipt = null;
                                        basket.Command = "PayBasket"; // установка команды для корзины
                                        basket.IsDistributed = true;
                                        basket.EncashmentGuid = 0;
                                        basket.Login = "******";
                                        basket.Password = "******";
                                        // The heading names the cheque and the text is the whole
                                        // basket as a string.
                                        OnPosUnforeseenError?.Invoke(2, "Нужно провести платеж " + cheque.ToString(), basket.ToString(), (uint)Guid.NewGuid().GetHashCode());
                                    }
                                }
                                else
                                {
                                    // A payment without a group is reported only when it has none
                                    // of the accepted statuses.
                                    if (payment.Status != PaymentStatus.PackageIsReceived && payment.Status != PaymentStatus.PackageReadyToSendToServer && payment.Status != PaymentStatus.PayPackageDuplicateSuccessStatus && payment.Status != PaymentStatus.PackageIsReceivedFromPos)
                                    {
                                        //ясно, платеж на сервер не отправился
                                        PaymentLogic plogic = new PaymentLogic(payment);
                                        int amount = 0;
                                        if (payment.POS != null && payment.POS.ContainsKey("amount")) amount = Convert.ToInt32(payment.POS["amount"]);
                                        else
                                        {
                                            payment.POS = new Dictionary<string, object>();
                                            amount = FillPosParams(log, payment.POS);
                                        }
                                        // The POS amount is in minor units; for example 12550
                                        // becomes a TotalAmount of 125.50.
                                        payment.TotalAmount = amount / 100m;
                                        // Commission is worked out again from the charged amount
                                        // and the payment's creation time of day, so credited and
                                        // commission match what the card actually paid.
                                        Commission com = CommissionsLogic.Instance.GetCommission(payment.ItemId, payment.TotalAmount, payment.Created.TimeOfDay.Ticks, payment.Type, true, payment.Commissions);
                                        payment.CommissionAmount = com.CurrentAmount;
                                        payment.AmountToCredited = com.CurrentEnrolment;
                                        // The status, encashment and amounts are set only on the
                                        // payment used to build the report package.
                                        payment.Status = PaymentStatus.PackageIsReceived;
                                        payment.IncassationUid = 0;
                                        ulong tcheque = 0;
                                        // A cheque that is not numeric leaves tcheque at 0.
                                        ulong.TryParse(payment.Cheque, out tcheque);
                                        PayPackage pack = new PayPackage(payment.PayerIdent, payment.ConfirmCode, null, tcheque, payment.AmountToCredited, payment.CommissionAmount, payment.IncassationUid, payment.PosEncashmentGuid, (ushort)payment.RejectedNotes, payment.Nominals, payment.Type, payment.Ident, payment.AdditionalAccounts, payment.POS, payment.MasterPassCardId, 0, payment.Assistance);
                                        // Credentials are masked and the client key is cleared
                                        // before the package is turned into text for the event.
                                        pack.Login = "******";
                                        pack.Password = "******";
                                        pack.ClientKey = string.Empty;
                                        OnPosUnforeseenError?.Invoke(2, "Нужно провести платеж " + cheque.ToString(), pack.ToString(), (uint)Guid.NewGuid().GetHashCode());
                                    }
                                }

                                }
                            // Reached after every successful upload, whether or not a report was
                            // raised.
                            try
                            {
                                File.Delete(file.FullName);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        // Files for cheque 0 are deleted without being uploaded.
                        try
                        {
                            File.Delete(file.FullName);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception ends the scan for this call; the files not yet handled stay
                // for the next call.
                NetworkCommons.SendBug(ex, true);
            }
        }
        #endregion

        /// <summary>
        /// Reads the POS parameters of an approved log into pos and returns the amount in minor
        /// units, or 0 if the log has no amount value. pos must not already hold OperationStatus,
        /// because Add would throw; both callers pass a new dictionary.
        /// </summary>
        private int FillPosParams(string log, Dictionary<string, object> pos)
        {
            int amount = 0;
            // Logs without resp = 3 throw InvalidOperationException, so callers use this only on
            // approved logs.
            if (log.Contains("resp = 3"))
            {
                // Removing carriage returns lets the log split cleanly on line feeds.
                log = log.Replace("\r", string.Empty);
                string[] lines = log.Split('\n');
                string param = null;
                string value = null;
                foreach (string strLog in lines)
                {
                    // A par line names the parameter for the next val line; the last
                    // space-separated word is mapped to a key, and an unknown name is kept as it
                    // is.
                    if (strLog.Contains("par = "))
                    {
                        // An unknown name has no case in the value switch below, so its value is
                        // dropped and the name stays pending until the next par line.
                        param = strLog.Split(' ').Last();
                        switch (param)
                        {
                            case "amount":
                                param = "Amount";
                                break;
                            case "date_time":
                                param = "DateTime";
                                break;
                            case "currency":
                                param = "Currency";
                                break;
                            case "receipt":
                                param = "TransactionId";
                                break;
                            case "trans_rcpt":
                                param = "TransactionReceipt";
                                break;
                            case "rrn":
                                param = "TransactionCode";
                                break;
                            case "approval":
                                param = "TransactionApproval";
                                break;
                        }
                    }
                    else if (strLog.Contains("val = ") && param != null && !pos.ContainsKey(param))
                    {
                        // A val line is used only while a name is pending and not yet stored, so a
                        // repeated parameter keeps its first value. Each stored value clears the
                        // pending name.
                        switch (param)
                        {
                            case "Amount":
                                {
                                    value = strLog.Split(' ').Last();
                                    // Non-numeric text makes Convert throw, and in
                                    // DepositedSendingPosLogs that ends the scan in its outer
                                    // catch.
                                    amount = Convert.ToInt32(value);
                                    pos.Add(param, amount);
                                    param = null;
                                    break;
                                }
                            case "DateTime":
                                {
                                    value = strLog.Split(' ').Last();
                                    // Separators are inserted from the right so earlier positions
                                    // do not shift: yyyyMMddHHmmss becomes yyyyMMddHHmm:ss, then
                                    // yyyyMMddHH:mm:ss, then yyyyMMdd HH:mm:ss, then yyyyMM-dd
                                    // HH:mm:ss, and finally yyyy-MM-dd HH:mm:ss. A value shorter
                                    // than 13 characters makes Insert throw.
                                    value = value.Insert(12, ":");
                                    value = value.Insert(10, ":");
                                    value = value.Insert(8, " ");
                                    value = value.Insert(6, "-");
                                    value = value.Insert(4, "-");
                                    pos.Add(param, value);
                                    param = null;
                                    break;
                                }
                            case "Currency":
                            case "TransactionId":
                            case "TransactionReceipt":
                            case "TransactionCode":
                                {
                                    value = strLog.Split(' ').Last();
                                    // These four values are stored as long integers;
                                    // TransactionApproval below stays a string.
                                    pos.Add(param, Convert.ToInt64(value));
                                    param = null;
                                    break;
                                }
                            case "TransactionApproval":
                                {
                                    value = strLog.Split(' ').Last();
                                    pos.Add(param, value);
                                    param = null;
                                    break;
                                }

                        }
                    }
                }
                // The marker is added on every successful parse, after the loop.
                pos.Add("OperationStatus", 0);
                return amount;
            }
            throw new InvalidOperationException("Операция не может быть выполнена, когда деньги не списаны");
        }

        /// <summary>
        /// Finds the id of the POS encashment for the item's MCC that covers the created time,
        /// searching the stored list first and then the current record; it returns 0 when neither
        /// fits.
        /// </summary>
        private ulong GetEncashmentId(DateTime created, ushort itemId)
        {
            byte mcc = ApplicationConfig.Instance.Dictionaries.GetItem(itemId).Mcc;
            // Loads every stored POS encashment for this MCC.
            var pesList = TotalStorage.Instance.PosEncashmentData.Load(mcc);
            DateTime from;
            DateTime to;
            // Bounds are parsed from each record's text fields with DateTime.Parse under the
            // current culture, and the first record that matches wins.
            for (short i = 0; i < pesList.Count(); i++)
            {
                from = DateTime.Parse(pesList.ElementAt(i).From);
                to = DateTime.Parse(pesList.ElementAt(i).From);
                if (created >= from && created <= to) return pesList.ElementAt(i).Id;
            }
            PosEncashment pes;
            try
            {
                // Fallback: the current encashment matches any created time on or after its From.
                pes = TotalStorage.Instance.PosEncashmentData.LoadCurent(mcc);
            }
            catch (ObjectNotFoundException)
            {
                // No current encashment for the MCC gives 0.
                return 0;
            }
            from = DateTime.Parse(pes.From);
            to = DateTime.Parse(pes.From);
            if (created >= from) return pes.Id;
            return 0;
        }

        #region DepositedSendingWizzartDecline
        /// <summary>
        /// Deferred upload of a wizard decline; true only when billing answers PaymentIsSuccess,
        /// and every other status counts as not done.
        /// </summary>
        public bool DepositedSendingWizzartDecline(string type, string description)
        {
            var billingData = new BillingProtocol();
            return billingData.UploadWizzardDecline(type, description) == PaymentStatus.PaymentIsSuccess;
        }
        #endregion

        #region DepositedSendingGameResult
        public bool DepositedSendingGameResult(uint[] chequesId, int status, int score, int gameTime, GameCurrency[] currencies)
        {
            var billingData = new BillingProtocol();
            var answer = billingData.SendGameResult(chequesId, status, score, gameTime, currencies);
            // The numeric Result of the answer is read as a PaymentStatus, and only
            // PaymentIsSuccess counts as done.
            var state = (PaymentStatus)answer.Result;
            return state == PaymentStatus.PaymentIsSuccess;
        }
        #endregion
    }
}
