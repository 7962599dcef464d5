/*
 * Sends stored payment baskets to the billing server, handling one PaymentsInBasket per DoWork
 * call on a single shared instance. E-money baskets first get up to two write attempts and become
 * Cheat if both fail. Money is distributed across the basket before PayBasket is called. Only an
 * Ok answer counts as done: the basket result is stored, each entry is split out as its own Remote
 * payment in PaymentsData, and the cheques of zero-amount reduced entries are reported in one
 * event. Every other answer returns Repeat.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Terminal.Entities;
using Terminal.Logic.Payments;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;

namespace Terminal.Logic.LifeCycle
{
    public class ExecuteDepositedPaymentsBasket : BaseThreadQueue<PaymentsInBasket>
    {
        /// <summary>
        /// If construction throws, the full exception text is logged and Instance stays null.
        /// </summary>
        static ExecuteDepositedPaymentsBasket()
        {
            try
            {
                Instance = new ExecuteDepositedPaymentsBasket();
            }
            catch (Exception e)
            {
                Logs.AppError.Error(e.ToString());
            }
        }

        private ExecuteDepositedPaymentsBasket() : base(TotalStorage.Instance.PaymentsGroupData)
        {
            _protocolJson = new BillingProtocol();
        }

        public static ExecuteDepositedPaymentsBasket Instance { get; private set; }

        private BillingProtocol _protocolJson;

        protected override TimeSpan GetTimeout()
        {
            return TimeSpan.FromSeconds(45);
        }

        protected override QueueItemState DoWork(PaymentsInBasket basket)
        {
            Thread.Sleep(2000);

            var result = PaymentStatus.Unknown;

            // A null basket is reported Processed without touching storage or the server.
            if (basket == null)
            {
                return QueueItemState.Processed;
            }

            // Same two-attempt e-money write as for single payments: the first Ok confirms the
            // basket, and if both attempts fail it is stored as Cheat and not sent.
            if (basket.Status == PaymentStatus.PaymentByEMoney)
            {
                //последняя попытка
                for (int i = 0; i < 2; ++i)
                {
                    var eresult = _protocolJson.EMoneyTransaction(EMoneyTransactionType.Write, 0, ElectronicMoneyLimit.BaseLimit, 0, null, basket.EMoneyPaymentId);

                    if (eresult.Result == PaymentStatus.Ok)
                    {
                        basket.Status = PaymentStatus.Confirmed;
                        _storage.Store(basket);
                        break;
                    }
                }

                if (basket.Status != PaymentStatus.Confirmed)
                {
                    basket.Status = PaymentStatus.Cheat;
                    _storage.Store(basket);
                    return QueueItemState.Processed;
                }
            }

            // Skipped when IsDistributed is already set, so a basket that comes back as Repeat is
            // not redistributed.
            if (!basket.IsDistributed)
                PaymentLogicBasket.DistributeMoney(basket);

            var payment = _protocolJson.PayBasket(basket);

            // Only Ok leads to Processed. Unlike direct payments, NoProviderResponce and
            // LongProviderWork are not listed here, so they fall to the default branch and leave
            // result Unknown.
            switch (payment.Status)
            {
                case PaymentStatus.Error:
                case PaymentStatus.Cheat:
                case PaymentStatus.NoDealerResponce:
                case PaymentStatus.ProtocolObsolete:
                    result = PaymentStatus.Error;
                    break;
                case PaymentStatus.NoConnection:
                case PaymentStatus.Fatal:
                case PaymentStatus.BadRequest:
                case PaymentStatus.TechnicalBreaks:
                case PaymentStatus.GeneralError:
                    break;
                case PaymentStatus.Ok:
                    result = PaymentStatus.Ok;
                    break;
                case PaymentStatus.UnknownTicket:
                default:
                    break;
            }

            if (result != PaymentStatus.Error && result != PaymentStatus.Unknown)
            {
                _storage.Store(payment);
                var cheques = new List<string>();
                // Each entry becomes a standalone Payment with Remote status, stored under its own
                // Id. A PaymentReduced whose PayAmount and CommissionAmount are both zero also has
                // its ChequeId collected.
                for (int i = 0; i < basket.Payments.Length; ++i)
                {
                    Payment pay;

                    if (basket.Payments[i] is PaymentReduced reduced)
                    {
                        if (basket.Payments[i].PayAmount == 0 && basket.Payments[i].CommissionAmount == 0)
                            cheques.Add(reduced.ChequeId);

                        pay = reduced.ConvertToPayment(basket);
                    }
                    else
                        pay = (basket.Payments[i] as PaymentsBundle).ConvertToPayment(basket);

                    pay.Status = PaymentStatus.Remote;
                    TotalStorage.Instance.PaymentsData.Store(pay, pay.Id);
                }

                // Sent only when at least one cheque was collected. Two cheques A and B are sent
                // as "A | B".
                if (cheques.Count > 0)
                    ClientMQ.Instance.Send(EventCreator.INSTANCE_KEY_00, EventType.DEPOSITING_7015, string.Join(" | ", cheques.ToArray()));

                return QueueItemState.Processed;
            }

            return QueueItemState.Repeat;
        }
    }
}
