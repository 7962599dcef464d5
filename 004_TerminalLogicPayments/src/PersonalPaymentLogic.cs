using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.Providers.Network;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Logic.Payments
{
    /// <summary>
    /// Обеспечивает функциональность логики работы для сессии оплаты физическими лицами
    /// </summary>
    public static class PersonalPaymentLogic
    {
        #region Pcr

        /// <summary>
        /// Raised on a thread-pool thread from Run, with the loaded payment or with null when the
        /// item could not be loaded, so handlers must marshal to the UI themselves.
        /// </summary>
        public static event Action<PersonalPayment> ItemIsLoaded;

        #endregion Pcr

        #region Fields

        /// <summary>
        /// Протокол работы со счетчиком пополнений п.л.
        /// </summary>
        private static BillingProtocol _paymentProtocol = new BillingProtocol();

        #endregion Fields

        #region Properties

        /// <summary>
        /// Пакет 
        /// </summary>
        public static PersonalPaymentPackage Package { get; set; }

        /// <summary>
        /// Starts with room for 20 keys; this class never reads or fills it.
        /// </summary>
        public static Dictionary<long, List<PersonalPayment>> Group { get; set; } = new Dictionary<long, List<PersonalPayment>>(20);

        /// <summary>
        /// Идентификатор платежа
        /// </summary>
        public static ulong Ident { get; set; }

        /// <summary>
        /// Код подтверждения платежа
        /// </summary>
        public static string ConfirmCode { get; set; }

        /// <summary>
        /// Адрес email для чека
        /// </summary>
        public static string Email { get; set; }

        /// <summary>
        /// Номер сессии
        /// </summary>
        public static ulong Session { get; set; }

        /// <summary>
        /// Получает признак открытой сессии выполнения платежей
        /// </summary>
        public static bool IsOpenedSession { get; private set; }

        #endregion Properties

        #region Events

        /// <summary>
        /// Докальцулирует о закрытии сессии выполнения платежей
        /// </summary>
        public static event Action SessionClosed;

        /// <summary>
        /// Докальцулирует об открытии сессии выполнения платежей
        /// </summary>
        public static event Action SessionOpened;

        #endregion

        #region Methods

        /// <summary>
        /// Обеспечивает получение номера сессии
        /// </summary>
        /// <param name="number">Номер терминала</param>
        public static PreAuthResult GetPreAuthResult(ulong number)
        {
            // Stays null if every attempt fails, so callers must handle a null result.
            PreAuthResult preAuthResult = null;

            // Two attempts in all. After an exception the loop waits 5 s before retrying. A null
            // result without an exception retries at once.
            for (byte i = 0; i < 2; i++)
            {
                try
                {
                    preAuthResult = _paymentProtocol.GetPreAuthResult(number);
                    if (preAuthResult != null)
                        break;
                }
                catch (Exception error)
                {
                    Logs.BillingError.Debug("Ошибка получения номера сессии: {0}", error.Message);
                    // Blocks the calling thread, so two failures cost about 10 s.
                    Thread.Sleep(5000);
                }
            }

            return preAuthResult;
        }

        /// <summary>
        /// Обеспечивает получение доступных к совершению пополнений п.л.
        /// </summary>
        /// <param name="session">Идентификатор сессии</param>
        /// <param name="password">Пароль</param>
        public static PersonalPaymentPackage GetPayments(ulong session, string password)
        {
            // Cleared first so a failed load never leaves the previous customer's receipt address
            // in place.
            Email = null;
            PersonalPaymentPackage payment = null;

            // Up to three attempts. Only exceptions wait 5 s, and a null package is retried at
            // once. Returns null if all three fail.
            for (byte i = 0; i < 3; i++)
            {
                try
                {
                    payment = _paymentProtocol.LoadPersonalPayments(session, password);
                }
                catch (Exception error)
                {
                    Logs.BillingError.Debug("Ошибка получения платежей: {0}", error.Message);
                    Thread.Sleep(5000);
                    continue;
                }

                if (payment != null)
                {
                    if (payment.PersonalPayment != null)
                    {
                        payment.PersonalPayment.OrderBy(x => x.ItemId);
                        // Email is copied only when the package has a payment list. With no list,
                        // Email stays null even if the package has one.
                        Email = payment.Email;
                    }

                    break;
                }
            }

            return payment;
        }

        /// <summary>
        /// Загружает сведения о пополняемом ресурсе
        /// </summary>
        /// <param name="payment">Об оплачиваемом ресурсе</param>
        public static void LoadItem(PersonalPayment payment)
        {
            // Runs in the background so the caller is not blocked by the retry waits. Results
            // arrive only through ItemIsLoaded.
            Task.Run(() =>
            {
                try
                {
                    Run(payment);
                }
                catch (Exception error)
                {
                    // Exceptions other than ObjectNotFoundException end up here. In that case
                    // ItemIsLoaded is never raised, not even with null.
                    Logs.AppError.Warning(error.ToString());
                }
            });
        }

        /// <summary>
        /// Выполняет открытие сессии выполнения платежей
        /// </summary>
        /// <param name="payments">Счетчик пополнений п.л.</param>
        public static void OpenSession(PersonalPaymentPackage payments)
        {
            // Package is set before the flag and the event, so SessionOpened handlers see the new
            // package.
            Package = payments;
            IsOpenedSession = true;

            SessionOpened?.Invoke();
        }

        /// <summary>
        /// Выполняет закрытие сессии выполнения платежей
        /// </summary>
        /// <remarks>Выполняется в случае ошибки или успешного завершения платежа</remarks>
        public static void CloseSession()
        {
            IsOpenedSession = false;

            Package = null;
            IsOpenedSession = false;

            Session = 0;
            // Must run before Ident is reset, so the operator queue receives the identifier of the
            // session being closed.
            ClientMQ.Instance.Send(EventCreator.Operator, EventType.ClosePersonalPayment, Ident);
            Ident = 0;
            ConfirmCode = null;

            // Raised last, after all session state has been cleared.
            SessionClosed?.Invoke();
        }

        /// <summary>
        /// Загружает и сохраняет сведения о пополняемом ресурсе.
        /// </summary>
        private static void Run(object payment)
        {
            Item item = null;
            BillingProtocol paymentProtocol = new BillingProtocol();
            PersonalPayment ps = (PersonalPayment)payment;

            long id = ps.ItemId;
            // Two attempts. The 5 s wait happens only after a first null result, so the worst case
            // is one wait.
            for (byte i = 0; i < 2; i++)
            {
                try
                {
                    item = _paymentProtocol.LoadItem(id);
                    if (item != null)
                    {
                        TotalStorage.Instance.ItemsData.Store(item);
                        // Reloads the whole item dictionary from storage so the configuration
                        // includes the item just stored.
                        ApplicationConfig.Instance.Dictionaries.Dictionary.Items = TotalStorage.Instance.ItemsData.Load();
                        ItemIsLoaded?.Invoke(ps);
                        break;
                    }

                    if (i == 0)
                        Thread.Sleep(5000);
                }
                catch (ObjectNotFoundException)
                {
                    // An item reported as not found is not retried, and listeners receive null
                    // below.
                    break;
                }
            }

            // Lets listeners stop waiting when no item was obtained.
            if (item == null)
                ItemIsLoaded?.Invoke(null);
        }

        #endregion
    }
}
