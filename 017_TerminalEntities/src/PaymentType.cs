namespace Terminal.Entities
{
    /// <summary>
    /// How a payment's amount is determined. Values are stored with payments, so they must not be
    /// renumbered.
    /// </summary>
    public enum PaymentType
    {
        /// <summary>
        /// Простой платеж
        /// </summary>
        Simple = 0,

        /// <summary>
        /// Платеж с фиксированной суммой
        /// </summary>
        ExactlyAmount = 1,

        /// <summary>
        /// Платеж с резиудентной суммой
        /// </summary>
        Residue = 2,

        /// <summary>
        /// Платеж с не фиксированной суммой, которые пользователь вводит в ручную
        /// </summary>
        Personal = 3,

        /// <summary>
        /// Сложный платеж с отдельной комиссией
        /// </summary>
        Complex = 4,

        /// <summary>
        /// комбинированный платеж с резидентной частью
        /// </summary>
        Combine3_4 = 5,

        /// <summary>
        /// комбинированный платеж с фиксированной суммой
        /// </summary>
        Combine1_3 = 6,

        /// <summary>
        /// комбинированный платеж с индивидуальной суммой
        /// </summary>
        Combine2_3 = 7,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Default = Simple,
        Usual = Simple,
        Payment = Simple,
        PersonalPayment = Personal,
        AdvancePayment = 8,
        AutoPaySuspendedENum = 9,
        AutoPaySuspendedOnBasket = 10,
        AutoPaySuspendedPackage = 11,
        Basket = 12,
        PayBasket = Basket,
        BasketCash = 13,
        BasketCashPersonalCabinet = 14,
        BillingPaymentLk = 15,
        BillsFromPersonalCabinet = 16,
        BillsFromPersonalCabinetPatch = 17,
        BillsFromTu = 18,
        BillsFromTuPatch = 19,
        Card = 20,
        CardTransfer = 21,
        Cash = 22,
        CashTax = 23,
        CloseSessionPay = 24,
        FinanceServersShowFromLocalFromLocalKeyboard = 25,
        ForPayment = 26,
        MixedSession = 27,
        MixedUseOffline = 28,
        OpenBusketPay = 29,
        OpenSessionPay = 30,
        OutgoingPayment = 31,
        PersonalAdvancePayment = 32,
        PersonalCabinetMobile = 33,
        SimpleVariables = 34,
        CardTransferTax = 35,
        CellCharging = 36,
    }
}
