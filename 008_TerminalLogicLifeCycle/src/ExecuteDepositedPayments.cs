/*
 * Re-sends stored payments that still need to be carried out, handling one queued Payment per
 * DoWork call on a single shared instance. A confirmed payment whose desired amount is positive
 * but below the credited amount is turned into a basket instead of being paid directly. An e-money
 * payment first gets up to two write attempts and is marked Cheat if both fail. Everything else
 * goes to BillingProtocol.PayDirect, and the returned status decides whether the item is stored
 * and reported Processed or returned as Repeat.
 */
using System;
using System.Threading;
using Terminal.Entities;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;

namespace Terminal.Logic.LifeCycle
{
    public class ExecuteDepositedPayments : BaseThreadQueue<Payment>
    {
        /// <summary>
        /// Builds the singleton once; if the constructor throws, only the exception message is
        /// logged and Instance stays null.
        /// </summary>
        static ExecuteDepositedPayments()
        {
            try
            {
                Instance = new ExecuteDepositedPayments();
            }
            catch (Exception e)
            {
                Logs.AppError.Error(e.Message);
            }
        }

        private ExecuteDepositedPayments() : base(TotalStorage.Instance.PaymentsData)
        {
            _protocolJson = new BillingProtocol();
        }

        public static ExecuteDepositedPayments Instance { get; private set; }

        private BillingProtocol _protocolJson;

        protected override TimeSpan GetTimeout()
        {
            return TimeSpan.FromSeconds(35);
        }

        protected override QueueItemState DoWork(Payment item)
        {
            // Fixed two-second pause before every attempt, so each item takes at least this long
            // whatever the outcome.
            Thread.Sleep(2000);

            // Example: DesiredAmount 100 with AmountToCredited 150 takes this branch, while
            // DesiredAmount 0 or 150 does not. When the basket cannot be created, the item comes
            // back as Repeat with its status unchanged.
            if (item.Status == PaymentStatus.Confirmed && item.DesiredAmount > 0 && item.DesiredAmount < item.AmountToCredited)
            {
                if (DepositedSending.Instance.CreateBasketWithExactlyAmount(item))
                {
                    item.Status = PaymentStatus.PaymentInBasket;
                    _storage.Store(item);
                    Logs.Main.Info("Платеж {0} был успешно конвертирован в корзину при допроводке", item.Cheque);
                    return QueueItemState.Processed;
                }
                return QueueItemState.Repeat;
            }
            
            var result = PaymentStatus.Unknown;

            // At most two write attempts are made, and the loop stops at the first Ok. If neither
            // succeeds, the payment is stored as Cheat and reported Processed, so it never reaches
            // PayDirect.
            if (item.Status == PaymentStatus.PaymentByEMoney)
            {
                //последняя попытка
                for (int i = 0; i < 2; ++i)
                {
                    var eresult = _protocolJson.EMoneyTransaction(EMoneyTransactionType.Write, 0, ElectronicMoneyLimit.BaseLimit, 0, null, item.EMoneyPaymentId);

                    if (eresult.Result == PaymentStatus.Ok)
                    {
                        item.Status = PaymentStatus.Confirmed;
                        _storage.Store(item);
                        break;
                    }
                }

                if (item.Status != PaymentStatus.Confirmed)
                {
                    item.Status = PaymentStatus.Cheat;
                    _storage.Store(item);
                    return QueueItemState.Processed;
                }
            }

            var payment = _protocolJson.PayDirect(item);

            switch (payment.Status)
            {
                case PaymentStatus.Error:
                case PaymentStatus.Cheat:
                case PaymentStatus.NoProviderResponce:
                case PaymentStatus.NoDealerResponce:
                case PaymentStatus.ProtocolObsolete:
                case PaymentStatus.LongProviderWork:
                    result = PaymentStatus.Error;
                    break;
                // Connectivity and server-side failures leave result as Unknown, so the item is
                // repeated. PayDirect reports a request without an answer as ConnectionRefused or SocketTimeout.
                case PaymentStatus.NoConnection:
                case PaymentStatus.ConnectionRefused:
                case PaymentStatus.SocketTimeout:
                case PaymentStatus.Fatal:
                case PaymentStatus.BadRequest:
                case PaymentStatus.TechnicalBreaks:
                case PaymentStatus.GeneralError:
                    break;
                default:
                    result = PaymentStatus.PaymentInBasket;
                    break;
            }

            // Only the default branch of the switch sets PaymentInBasket, so this block runs only
            // for statuses outside both lists, Ok included. What gets stored is the object
            // returned by PayDirect, not item.
            if (result != PaymentStatus.Error && result != PaymentStatus.Unknown)
            {
                _storage.Store(payment);
                Logs.Main.Info("Результат проведения платежа {0} равен {1}", item.Cheque, result);
                return QueueItemState.Processed;
            }
            return QueueItemState.Repeat;
        }
    }
}
