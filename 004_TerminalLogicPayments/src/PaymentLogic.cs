using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Terminal.Entities;
using Terminal.Providers.Network;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Logic.Payments
{
    public class PaymentLogic : IPaymentLogic
    {
        #region Fields

        //прокси-провайдер
        private static readonly BillingProtocol _paymentProtocol;

        //текущий платеж
        private Payment _currentPayment;

        //хранилище для платежей
        private static readonly PaymentStorage _paymentStorage;

        //хранилище для монетных инкассаций
        private static readonly IDataStorage<Incassation, ulong> _moneyEncashmentStorage;

        //хранилище для POS инкассаций
        private static readonly PosEncashmentStorage _posEncashmentStorage;

        /// <summary>Текущая монетная инкассация. Записываются типы банкнот!</summary>
        private static Incassation _currentMoneyEncashment;

        //информация по текущей POS-инкассации для каждого мерчанта (СПТ)
        private static readonly Dictionary<byte, PosEncashment> _currentPosEncashment;

        /// <summary>Задание для оборудования по результату проверки реквизита</summary>
        public static event Action<string, int, string[]> OnTaskForHardware;

        private volatile bool _checking;

        #endregion Fields

        #region Construct и другое, вызываемое во время старта прился

        /// <summary>При первом создании статикку надо инициализировать только 1 раз</summary>
        static PaymentLogic()
        {
            _paymentStorage = TotalStorage.Instance.PaymentsData;
            _moneyEncashmentStorage = TotalStorage.Instance.MoneyEncashmentData;
            _posEncashmentStorage = TotalStorage.Instance.PosEncashmentData;
            if (ApplicationConfig.Instance.PosMerchants != null)
                _currentPosEncashment = new Dictionary<byte, PosEncashment>(ApplicationConfig.Instance.PosMerchants.Length);
            _paymentProtocol = new BillingProtocol();
        }

        /// <summary>пустой конструктор</summary>
        public PaymentLogic()
        {
            IsPaymentClosed = true;
            _checking = false;
            _currentPayment = new Payment();
        }

        /// <summary>Конструктор на основе данного платежа</summary>
        /// <param name="payment">платеж</param>
        public PaymentLogic(Payment payment)
        {
            _currentPayment = payment;
        }

        #endregion Construct и другое, вызываемое во время старта прился

        #region Open API for Remote legacy

        /// <summary>
        /// Добавляем очередную банкноту к уже принятым (если они есть)
        /// </summary>
        /// <param name="nominal">номинал принятой купюры</param>
        /// <param name="type" >используем для монет задвоенных номиналов</param>
        /// <param name="deposited">считали ли сумму из входящего платежа или распознали купюру</param>
        /// <returns>ссылка на данный объект</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public Payment AddMoneyCash(decimal nominal, MoneyType type, bool deposited = false)
        {
            // Coins of these withdrawn denominations are only logged. They are not added to the
            // payment or to the encashment.
            if (type == MoneyType.Coin && nominal < 1 &&
                (nominal == 0.01m || nominal == 0.02m || nominal == 0.05m || nominal == 0.25m))
            {
                Logs.Payments.Warning($"Уложена монета {nominal}, которая выведена из оборота");
                return _currentPayment;
            }

            IsPaymentClosed = false;

            if (_currentPayment.Cheque == null)
            {
                Logs.Main.Warning("_cheque = null!");
            }

            if (_currentPayment.Nominals == null)
                _currentPayment.Nominals = new List<MoneyNominalForPay>(20);

            // When the first note arrives on a payment that has a confirm code, the authorization
            // time is moved from the protocol onto the payment. It is then cleared so that it is
            // used only once.
            if (!_currentPayment.Nominals.Any() && !string.IsNullOrEmpty(_currentPayment.ConfirmCode))
            {
                _currentPayment.AuthorizationTime = BillingProtocol.AuthorizationTime;
                BillingProtocol.AuthorizationTime = null;
            }

            _currentPayment.Nominals.Add(new MoneyNominalForPay(nominal, type));
            _currentPayment.TotalAmount += nominal;

            if (CurrentMoneyEncashment == null)
            {
                Logs.Main.Warning("_currentIncassation = null!");
                CurrentMoneyEncashment = _moneyEncashmentStorage.GetLast();
            }
            _currentPayment.IncassationUid = CurrentMoneyEncashment.Uid;

            // A cash payment is never tied to a POS encashment.
            _currentPayment.PosEncashmentGuid = 0;

            // A single payment gets its commission from CommissionsLogic. With a bundle, the money
            // is split across the bundle's payments, and the commission is what remains after
            // their PayAmounts. For example, 100 total with PayAmounts 60 and 38 gives 98 credited
            // and 2 commission.
            if (_currentPayment.PaymentsBundle == null)
            {
                // Amounts read from an incoming payment use the item-specific commission,
                // including the payment's own Commissions. Recognised notes use the general rate
                // for the amount and the time of day.
                var comis = deposited
                    ? CommissionsLogic.Instance.GetCommission(_currentPayment.ItemId, _currentPayment.TotalAmount,
                        _currentPayment.Created.TimeOfDay.Ticks, _currentPayment.Type, false, _currentPayment.Commissions)
                    : CommissionsLogic.Instance.GetCommission(_currentPayment.TotalAmount, _currentPayment.Created.TimeOfDay.Ticks);
                _currentPayment.CommissionAmount = comis.CurrentAmount;
                _currentPayment.AmountToCredited = comis.CurrentEnrolment;
            }
            else
            {
                var totalMoney = _currentPayment.TotalAmount;
                _currentPayment.PaymentsBundle.DistributeMoney(ref totalMoney, false, _currentPayment.IncassationUid);
                _currentPayment.AmountToCredited = 0;
                foreach (var pay in _currentPayment.PaymentsBundle.Payments)
                {
                    _currentPayment.AmountToCredited += pay.PayAmount;
                }
                _currentPayment.CommissionAmount = _currentPayment.TotalAmount - _currentPayment.AmountToCredited;
            }
            _currentPayment.Status = PaymentStatus.requestSend;
            // The encashment is stored before the payment, so every accepted note is recorded in
            // the money encashment even if storing the payment fails.
            CurrentMoneyEncashment.To = DateTime.Now;
            CurrentMoneyEncashment.AddBanknote(nominal, type);
            if (_moneyEncashmentStorage == null) Logs.Main.Warning("_incassStorage = null!");
            _moneyEncashmentStorage.Store(CurrentMoneyEncashment);
            if (_paymentStorage == null)
                Logs.Main.Warning("_paymentStorage = null!");
            _paymentStorage.Store(_currentPayment);
            return _currentPayment;
        }

        public void Save()
        {
            _paymentStorage.Store(_currentPayment);
        }

        /// <summary>
        /// Добавляем сумму для проведения безналичного платежа.
        /// </summary>
        /// <param name="chargedAmount">суммы платежа</param>
        /// <param name="mcc">из какого эквайринга списываем деньги</param>
        /// <param name="addToEncashment">списывать ли деньги из эквайринга</param>
        /// <returns>ссылка на данный объект</returns>
        public Payment AddMoney(decimal chargedAmount, byte mcc, bool addToEncashment)
        {
            IsPaymentClosed = false;

            if (_currentPayment == null)
            {
                Logs.Main.Warning("_cheque = null!");
            }

            _currentPayment.TotalAmount = chargedAmount;
            if (_currentPayment.PaymentsBundle == null)
            {
                var comis = CommissionsLogic.Instance.GetCommission(_currentPayment.TotalAmount,
                    _currentPayment.Created.TimeOfDay.Ticks);
                _currentPayment.CommissionAmount = comis.CurrentAmount;
                _currentPayment.AmountToCredited = comis.CurrentEnrolment;
            }
            else
            {
                var totalMoney = _currentPayment.TotalAmount;
                _currentPayment.PaymentsBundle.DistributeMoney(ref totalMoney, true, _currentPayment.IncassationUid);
            }
            _currentPayment.Status = PaymentStatus.requestSend;

            try
            {
                _currentPayment.PosEncashmentGuid = CurrentPosEncashment(mcc).Id;
                if (addToEncashment)
                {
                    CurrentPosEncashment(mcc).To = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // The POS encashment amount is kept in hundredths, so 12.34 adds 1234.
                    // Fractions below a hundredth are cut off by the uint cast.
                    CurrentPosEncashment(mcc).Amount += (uint) (chargedAmount*100.0m);
                    _posEncashmentStorage.Store(CurrentPosEncashment(mcc), CurrentPosEncashment(mcc).Id);
                }
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
            }

            // Card payments are never tied to a money encashment.
            _currentPayment.IncassationUid = 0;
            // The payment is stored only when the amount is also charged to the encashment.
            if (addToEncashment)
                _paymentStorage.Store(_currentPayment);

            return _currentPayment;
        }

        public void SetMasterPassData(int idCard, decimal credited, decimal fee)
        {
            if (_currentPayment == null)
            {
                Logs.Main.Warning("_cheque = null!");
            }
            _currentPayment.MasterPassCardId = idCard;
            // The total is the credited amount plus the fee, for example 100 + 2.5 = 102.5.
            _currentPayment.TotalAmount = credited + fee;
            _currentPayment.AmountToCredited = credited;
            _currentPayment.CommissionAmount = fee;
            _currentPayment.Status = PaymentStatus.requestSend;
            if (_paymentStorage == null)
                Logs.Main.Warning("_paymentStorage = null!");
            _paymentStorage.Store(_currentPayment);
        }

        /// <summary>
        /// Проверяет сдачу под код и добавляет ее
        /// </summary>
        /// <param name="code">код сдачи</param>
        /// <returns>Цифровое значение суммы сдачи. Если код не действителен, то возвращается ноль</returns>
        public decimal CheckAndAddChangeCode(string code)
        {
            return 0;
        }

        /// <summary>
        /// Проверка реквизитов.
        /// </summary>
        /// <param name="payment">платеж</param>
        /// <param name="checkIds">данные по реквизитам</param>
        /// <param name="deposited">считали ли сумму из входящего платежа или распознали купюру</param>
        /// <param name="recipientInfoId"></param>
        /// <param name="fundsType"></param>
        /// <param name="payerIdent"></param>
        /// <param name="confirmCode">Код для подтверждения платежа</param>
        /// <returns>результат проверки реквизитов</returns>
        public CheckIdentAgregateAnswer CheckDetails(Payment payment, string[] checkIds = null, Terminal.Providers.PrePaymentData[] paymentDatas = null, bool deposited = false,
            int recipientInfoId = 0, string fundsType = null, string payerIdent = null, string confirmCode = null, string userMail = null, string userGuid = null)
        {
            CheckIdentAgregateAnswer answer = new CheckIdentAgregateAnswer();
            // Requisites may be checked only before any money is taken. A payment that already
            // holds nominals or an amount sends the UI to the wait page and queues a restart.
            if (payment.Nominals.Count > 0 || payment.TotalAmount > 0)
            {
                //проверка реквизита только при открытой сессии!!!
                InterfaceSettings.SetCurentPage(InterfacePage.Wait);
                Thread.Sleep(500);
                ClientMQ.AddCommandRestart($"ошибки в создании платежа");
                answer.Answer = CheckIdentAgregateAnswerType.Cancel;
                return answer;
            }

            // A second check started while one is running aborts the calling thread (.NET 10 has no
            // Thread.Abort: the ThreadAbortException is thrown, which the check screen's threads
            // take quietly). _checking is volatile so that the flag set by one thread is seen by
            // another. The finally block below clears it on every exit from the try.
            if (_checking)
            {
                Logs.AppError.Error("Наслоение проверки номера");
#if NETFRAMEWORK
                Thread.CurrentThread.Abort();
#else
                throw (ThreadAbortException)Activator.CreateInstance(typeof(ThreadAbortException), true);
#endif
            }
            try
            {
                _checking = true;
                _currentPayment = payment;
                _currentPayment.IncassationUid = CurrentMoneyEncashment.Uid;
                if (!deposited)
                {
                    if (_currentPayment.ItemId != 1080 && _currentPayment.ItemId != 1617)
                    {
                        //определяем тип
                        if (PersonalPaymentLogic.IsOpenedSession || _currentPayment.Type == PaymentType.CloseSessionPay)
                        {
                            if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count > 0)
                                _currentPayment.Type = PaymentType.MixedSession;
                            else
                                _currentPayment.Type = PaymentType.CloseSessionPay; //закрытие сессии (интернет)
                        }
                        else
                        {
                            if (PaymentLogicBasket.IsOpenedBasket &&
                                PaymentLogicBasket.GetBasket().Nominals.Count > 0)
                            {
                                if (PersonalPaymentLogic.IsOpenedSession ||
                                    _currentPayment.Type == PaymentType.CloseSessionPay)
                                    _currentPayment.Type = PaymentType.MixedSession;
                                else
                                    _currentPayment.Type = PaymentType.MixedUseOffline; //платеж и корзина
                            }
                            else
                                _currentPayment.Type = PaymentType.Default; //обычный платеж
                        }

                        var item = ApplicationConfig.Instance.Dictionaries.GetItem(_currentPayment.ItemId);
                        if (item == null)
                        {
                            answer.Answer = CheckIdentAgregateAnswerType.Cancel;
                            return answer;
                        }
                    }
                    else if (_currentPayment.ItemId == 1080)
                        _currentPayment.Type = PaymentType.MixedUseOffline;
                }

                // The payment must not be completed until a definite answer arrives. RegulHalf
                // also makes the loop below run at least once.
                _currentPayment.Status = PaymentStatus.RegulHalf; // нельзя завершать, пока не получим честный ответ, что так и надо!
                var phaseNeedWait = 0;
                var fromTime = DateTime.Now;
                var itemId = _currentPayment.ItemId;
                var checkString = string.Join("|", _currentPayment.AdditionalIdents);
                // Overall budget for the check loop: the item's timeout (20000 ms if none is set)
                // tripled plus 25000 ms. With the default that is 20000*3+25000 = 85000 ms. Item
                // 1080 never hits this limit.
                var timeout = BillingProtocol.GetTimeout(itemId, 20000) * 3 + 25000;

                // Repeats while the centre reports an interim registration state. Each pass calls
                // CheckContract, which is expected to move the status out of these three values.
                // RegulHalf is set just above, so the first pass always runs.
                while (_currentPayment.Status == PaymentStatus.RegulHalf ||
                       _currentPayment.Status == PaymentStatus.regulCompletedRegStarted ||
                       _currentPayment.Status == PaymentStatus.regulCompletedRegNotAccepted)
                {
                    phaseNeedWait++;
                    try
                    {
                        _paymentProtocol.CheckContract(_currentPayment, PersonalPaymentLogic.Ident, checkIds,
                            recipientInfoId, fundsType, payerIdent, confirmCode);
                        if (itemId != 1080 && Math.Abs((DateTime.Now - fromTime).TotalMilliseconds) > timeout)
                        {
                            throw new TimeoutException();
                        }
                    }
                    catch (TimeoutException)
                    {
                        Logs.Payments.Warning($"Платіж з реквізитами {checkString} перевірявся більше таймаута");
                        // The late answer is not used: the check ends as timed out (it aborted
                        // its thread, which .NET 10 cannot do).
                        answer.Answer = CheckIdentAgregateAnswerType.Timeout;
                        return answer;
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        Logs.AppError.Warning($"Ошибка при проверке реквизита: {ex.Message}");
                        answer.Answer = CheckIdentAgregateAnswerType.Cancel;
                        return answer;
                    }
                    catch (PaymentProtocolException ex)
                    {
                        Logs.AppError.Warning($"Ошибка при проверке реквизита: {ex.Message}");
                        _currentPayment.Status = ex.Status;
                        // PaymentProtocolException statuses not listed here fall through. The
                        // status stays as set above, and the loop ends unless it is one of the
                        // three pending states.
                        switch (ex.Status)
                        {
                            case PaymentStatus.SystemError:
                            case PaymentStatus.LargeAmount:
                            case PaymentStatus.OperatorError:
                            case PaymentStatus.SocketTimeout:
                            case PaymentStatus.ErrorIncassNotFound:
                            case PaymentStatus.ErrorCheckIdentifierNotFound:
                                answer.Answer = CheckIdentAgregateAnswerType.Cancel;
                                return answer;
                            case PaymentStatus.InvalidData:
                                answer.Answer = CheckIdentAgregateAnswerType.Cancel;
                                return answer;
                            case PaymentStatus.ErrorCheckIdentifierMultiCurrency:
                                answer.Answer = CheckIdentAgregateAnswerType.MultiCurrency;
                                return answer;
                            case PaymentStatus.ErrorCheckIdentifierChoice:
                                answer.Answer = CheckIdentAgregateAnswerType.Choice;
                                return answer;
                            case PaymentStatus.GatewayTimeout:
                                answer.Answer = CheckIdentAgregateAnswerType.Timeout;
                                return answer;
                        }
                    }
                    catch (ThreadAbortException abortEx)
                    {
                        Logs.AppError.Warning("Ошибка при проверке реквизита: ThreadAbortException: " + abortEx.StackTrace);
                        if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.Residue > 0)
                        {
                            ClientMQ.AddCommandRestart($"ошибки при проверке реквизита");
                        }
                        else
                        {
                            InterfaceSettings.SetCurentPage(InterfacePage.Wait);
                            Thread.Sleep(5000);
                            Environment.Exit(0);
                        }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Warning("Ошибка при проверке реквизита: {0}", ex.ToString());
                        answer.Answer = CheckIdentAgregateAnswerType.Cancel;
                        ClientMQ.AddCommandRestart($"ошибки при проверке реквизита");
                        return answer;
                    }

                    if (_currentPayment.Status == PaymentStatus.RegulHalf ||
                        _currentPayment.Status == PaymentStatus.regulCompletedRegStarted ||
                        _currentPayment.Status == PaymentStatus.regulCompletedRegNotAccepted)
                    {
                        // The first two passes that are still pending each sleep 5 s before
                        // retrying. On the third pending pass the event is sent and ErrorPreRegul
                        // is returned, so there are at most three CheckContract calls.
                        if (phaseNeedWait < 3)
                        {
                            Thread.Sleep(5000);
                        }
                        else
                        {
                            ClientMQ.Instance.Send(EventCreator.ContractCheckNoRespond, EventType.RegulMaxWaitLimitCheck,
                                new FailedCheckContract(_currentPayment.ItemId,
                                    string.Join(";", _currentPayment.AdditionalIdents), ConvertStatus(_currentPayment.Status)));
                            answer.Answer = CheckIdentAgregateAnswerType.ErrorPreRegul;
                            // The status is reset to RegulHalf so the payment stays marked as not
                            // finished. ConvertStatus has already turned the real interim status
                            // into the code sent in the event.
                            _currentPayment.Status = PaymentStatus.RegulHalf;
                            return answer;
                        }
                    }
                }

                _paymentStorage.Store(_currentPayment);
                if (_currentPayment == null)
                {
                    Logs.Main.Warning("_currentPayment in check = null!");
                }
                answer.Answer = CheckIdentAgregateAnswerType.RegissterSuccess;
                if (_currentPayment.HardwareSignal != null && _currentPayment.HardwareSignal.Length != 0)
                    OnTaskForHardware?.Invoke(_currentPayment.Cheque, _currentPayment.ItemId, _currentPayment.HardwareSignal);
                // A zero encashment uid means no money encashment is open. The pending one is sent
                // first, then the payment and any open basket are bound to the new current
                // encashment.
                if (_currentPayment.IncassationUid == 0)
                {
                    if (SendMoneyIncassation(new User()) != PaymentStatus.galmeVoCompleted)
                        ClientMQ.AddCommandRestart($"доотправки отложеной инкассации");
                    _currentPayment.IncassationUid = CurrentMoneyEncashment.Uid;
                    if (PaymentLogicBasket.IsOpenedBasket)
                        PaymentLogicBasket.GetBasket().EncashmentGuid = CurrentMoneyEncashment.Uid;
                }
                return answer;
            }
            finally
            {
                _checking = false;
            }
        }

        /// <summary>
        /// Проведение платежа.
        /// </summary>
        /// <returns>результат проведения платежа</returns>
        public PaymentAgregateAnswer Pay()
        {
            _currentPayment.Status = PaymentStatus.GalmeVoStarted;
            _paymentStorage.Store(_currentPayment);
            PaymentAgregateAnswer answer = new PaymentAgregateAnswer();

            try
            {
                // Up to three PayDirect attempts are made. A retry happens only for a MasterPass
                // payment that comes back still at RegulHalf.
                for (byte i = 0; i < 3; i++)
                {
                    _currentPayment = _paymentProtocol.PayDirect(_currentPayment);
                    if (_currentPayment.MasterPassCardId == 0 || _currentPayment.Status != PaymentStatus.RegulHalf)
                        break;
                }
            }
            catch (Exception)
            {
                _currentPayment.Status = PaymentStatus.GalmeVoStarted;
            }

            IsPaymentClosed = true;
            switch (_currentPayment.Status)
            {
                // Unfinished or transport-error outcomes are answered NoCredited, so the caller
                // queues the payment for deposit. The status is normalised to GalmeVoStarted,
                // which marks the payment as still to be completed.
                case PaymentStatus.RegulHalf:
                case PaymentStatus.GalmeVoStarted:
                case PaymentStatus.ServiceError:
                case PaymentStatus.ConnectionRefused:
                case PaymentStatus.SystemError:
                case PaymentStatus.OperatorError:
                case PaymentStatus.SocketTimeout:
                    answer.Answer = PaymentAgregateAnswerType.NoCredited;
                    _currentPayment.Status = PaymentStatus.GalmeVoStarted;
                    break;
                case PaymentStatus.ActionOk: // платеж проведен
                    answer.Answer = PaymentAgregateAnswerType.Success;
                    break;
                case PaymentStatus.LargeAmount:
                case PaymentStatus.SecondAttempt:
                case PaymentStatus.OperatorNotFound:
                    answer.Answer = PaymentAgregateAnswerType.Busy;
                    break;
                default:
                    answer.Answer = PaymentAgregateAnswerType.Cancel;
                    break;
            }

            Logs.Payments.Info("Результат проведения платежа {0} равен {1}", _currentPayment.Cheque, _currentPayment.Status);

            _paymentStorage.Store(_currentPayment);

            return answer;
        }

        /// <summary>
        /// Инкассация монет
        /// </summary>
        /// <returns>статус инкассации</returns>
        public PaymentStatus SendMoneyIncassation(User cashier)
        {
            if (CurrentMoneyEncashment == null)
                CurrentMoneyEncashment = _moneyEncashmentStorage.GetLast();
            CurrentMoneyEncashment.Status = IncassationStatus.RequestSend;
            CurrentMoneyEncashment.TimeClosing = DateTime.Now;
            CurrentMoneyEncashment.CashierId = cashier.CashierId;
            _moneyEncashmentStorage.Store(CurrentMoneyEncashment);

            PaymentStatus res = _paymentProtocol.Incassation(CurrentMoneyEncashment);

            if (res == PaymentStatus.galmeVoCompleted)
            {
                CurrentMoneyEncashment.Status = IncassationStatus.Success;
                _moneyEncashmentStorage.Store(CurrentMoneyEncashment);
            }
            // The current encashment is reloaded from storage whatever the result. The next note
            // goes to whatever GetLast now returns.
            CurrentMoneyEncashment = _moneyEncashmentStorage.GetLast();
            return res;
        }

        /// <summary>
        /// Инкассация POS-терминала.
        /// </summary>
        /// <param name="mcc">какой эквайринг проводим</param>
        /// <param name="posAmount">сумма по POS-терминалу</param>
        /// <param name="reportId">идентификатор отчета</param>
        /// <returns>статус инкассации</returns>
        public static PaymentStatus SendPosEncashment(byte mcc, uint posAmount, string reportId)
        {
            // The merchant's encashment is loaded lazily from storage, the same way
            // CurrentPosEncashment does it.
            if (!_currentPosEncashment.ContainsKey(mcc))
                _currentPosEncashment.Add(mcc, _posEncashmentStorage.GetLast(mcc));
            else if (_currentPosEncashment[mcc] == null)
                _currentPosEncashment[mcc] = _posEncashmentStorage.GetLast(mcc);

            _currentPosEncashment[mcc].Status = IncassationStatus.RequestSend;
            _currentPosEncashment[mcc].ReportId = reportId;
            _currentPosEncashment[mcc].PosAmount = posAmount;
            _posEncashmentStorage.Store(_currentPosEncashment[mcc], _currentPosEncashment[mcc].Id);

            PaymentStatus res = _paymentProtocol.PosEncashment(_currentPosEncashment[mcc]);
            if (res == PaymentStatus.galmeVoCompleted)
            {
                _currentPosEncashment[mcc].Status = IncassationStatus.Success;
                _posEncashmentStorage.Store(_currentPosEncashment[mcc], _currentPosEncashment[mcc].Id);
            }
            // The cached entry is cleared whatever the result. The next access reloads the
            // merchant's latest encashment from storage.
            _currentPosEncashment[mcc] = null;
            return res;
        }

        public Payment GetCurrentPayment()
        {
            return _currentPayment;
        }

        public Incassation CurrentMoneyEncashment
        {
            // Lazily filled from storage. The cache is static, so it is shared by all PaymentLogic
            // instances.
            get => _currentMoneyEncashment ?? (_currentMoneyEncashment = _moneyEncashmentStorage.GetLast());
            private set => _currentMoneyEncashment = value;
        }

        /// <summary>
        /// Synchronized locks on this instance, but the dictionary is static and SendPosEncashment
        /// uses it without this lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public PosEncashment CurrentPosEncashment(byte mcc)
        {

            if (!_currentPosEncashment.ContainsKey(mcc))
                _currentPosEncashment.Add(mcc, _posEncashmentStorage.GetLast(mcc));
            else if (_currentPosEncashment[mcc] == null)
                _currentPosEncashment[mcc] = _posEncashmentStorage.GetLast(mcc);
            return _currentPosEncashment[mcc];
        }

        /// <summary>
        /// В зависимости от наличия сессии определяем тип платежа.
        /// </summary>
        /// <returns></returns>
        public static PaymentType GetPaymentType()
        {
            PaymentType paymentType;
            if (PersonalPaymentLogic.IsOpenedSession)
                paymentType = PaymentLogicBasket.IsOpenedBasket
                    ? PaymentLogicBasket.GetBasket().Nominals.Count > 0
                        ? PaymentType.MixedSession
                        : PaymentType.OpenSessionPay
                    : PaymentType.CloseSessionPay;
            else
                paymentType = PaymentLogicBasket.IsOpenedBasket
                    ? PaymentLogicBasket.GetBasket().Nominals.Count > 0
                        ? PaymentType.MixedUseOffline
                        : PaymentType.OpenBusketPay
                    : PaymentType.Default;
            return paymentType;
        }

        /// <summary>
        /// Пересчет статуса платежа после регистрации (ответа с регула) в статус,
        /// который будет отдан пользователю, т.е. из более точного в менее точный, где отдается код ошибки
        /// </summary>
        private int ConvertStatus(PaymentStatus status)
        {
            switch (status)
            {
                case PaymentStatus.regulCompletedRegNotAccepted:
                    return (int)PaymentStatus.ErrorCheckIdentifierUnknown;
                case PaymentStatus.RegulHalf:
                    return (int)PaymentStatus.chequeFormattingError;
                case PaymentStatus.regulCompletedRegStarted:
                    return (int)PaymentStatus.RegulNotResponding;
            }

            return (int)status;
        }

        #endregion Open API for Remote legacy

        ///<exclude/>

        #region Новый технический API

        public bool IsPaymentClosed { get; private set; }

        /// <summary>
        /// Добавляем сумму для проведения безналичного платежа.
        /// </summary>
        /// <param name="chargedAmount">суммы платежа</param>
        /// <param name="isTotalAmount">была ли сумма внесена</param>
        /// <returns>ссылка на данный объект</returns>
        public Payment AddMoney(decimal chargedAmount, bool isTotalAmount = false)
        {
            IsPaymentClosed = false;

            if (_currentPayment == null)
            {
                Logs.Main.Warning("_cheque = null!");
            }

            // With isTotalAmount set, the commission is computed from the amount actually entered.
            // Otherwise the amount is kept as DesiredAmount and the commission is computed from
            // that.
            if (isTotalAmount)
            {
                _currentPayment.TotalAmount = chargedAmount;
                if (_currentPayment.PaymentsBundle == null)
                {
                    var comis = CommissionsLogic.Instance.GetCommission(_currentPayment.TotalAmount,
                        _currentPayment.Created.TimeOfDay.Ticks);
                    _currentPayment.CommissionAmount = comis.CurrentAmount;
                    _currentPayment.AmountToCredited = comis.CurrentEnrolment;
                }
                else
                {
                    var totalMoney = _currentPayment.TotalAmount;
                    _currentPayment.PaymentsBundle.DistributeMoney(ref totalMoney, true, _currentPayment.IncassationUid);
                }
            }
            else
            {
                _currentPayment.DesiredAmount = chargedAmount;
                if (_currentPayment.PaymentsBundle == null)
                {
                    var comis = CommissionsLogic.Instance.GetCommission(_currentPayment.DesiredAmount,
                        _currentPayment.Created.TimeOfDay.Ticks);
                    _currentPayment.CommissionAmount = comis.CurrentAmount;
                    _currentPayment.AmountToCredited = comis.CurrentEnrolment;
                }
                else
                {
                    var totalMoney = _currentPayment.DesiredAmount;
                    _currentPayment.PaymentsBundle.DistributeMoney(ref totalMoney, true, _currentPayment.IncassationUid);
                }
            }
            _currentPayment.Status = PaymentStatus.ReadyToPayCash;
            // The payment is detached from any money encashment before it is stored as ready for
            // cash.
            _currentPayment.IncassationUid = 0;
            _paymentStorage.Store(_currentPayment);
            return _currentPayment;
        }

        #endregion Технический API
    }
}
