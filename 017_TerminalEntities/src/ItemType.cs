namespace Terminal.Entities
{
    /// <summary>
    /// Коды типов услуги (<see cref="Item.Types"/>, приходят с сервера), плюс идентификатор
    /// услуги монетного перевода, с которым сравнивают <c>ItemId</c>. Значения явные, их не
    /// перенумеровывать: 14, 24 и 25 — коды сервера; остальным даны номера от 101.
    /// </summary>
    public enum ItemType
    {
        /// <summary> Сумму на дисплее нельзя менять (CalcExactlyAmount проверяет код 14) </summary>
        DisableTotalAmount = 14,
        /// <summary> Не показывается (Dictionaries убирает тип 24) </summary>
        NotShown = 24,
        /// <summary> Кофе (Commons проверяет код 25 перед CookCoffee) </summary>
        Coffee = 25,
        AllowAddAccount = 101,
        AllowMobileApiPaying = 102,
        AnywayItem = 103,
        AskBalance = 104,
        AvtodorPoints = 105,
        BilletStore = 106,
        CarParking = 107,
        Cash = 108,
        Coupons = 109,
        Deposit = 110,
        DisableAmountPay = 111,
        DonationIndefinite = 112,
        Fiscal = 113,
        Gate = 114,
        Handmade = 115,
        MobileApi = 116,
        MobileApiDirect = 117,
        MobileApiViaCommonProcessing = 118,
        Monobank = 119,
        MultiplyPay = 120,
        OrderByDocument = 121,
        Parking = 122,
        ParkingMdl = 123,
        PayClient = 124,
        PayInvoice = 125,
        PayThroughValidator = 126,
        SubscriberTerminal = 127,
        TelephonyVSAT = 128,
        TransfromGate = 129,
        Voucher = 130,

        /// <summary> Услуга монетного перевода (сравнивается с ItemId, не с Types) </summary>
        Монетное_казино = 3000,
    }
}
