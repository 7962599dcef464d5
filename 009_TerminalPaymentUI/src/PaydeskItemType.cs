namespace Terminal.Payment.UI
{
    /// <summary>
    /// Типы позиций кассы (коды Item.Types) для экрана точной суммы: свои номера после TypeItemList.
    /// </summary>
    internal enum PaydeskItemType : short
    {
        Taxes = 211,
        MobileTopup = 212,
        MoneyToOther = 213
    }

    /// <summary>
    /// Тип позиции (код Item.Types): оплата на лицевой счёт.
    /// </summary>
    internal enum EnterType : short
    {
        Account = 214
    }

    /// <summary>
    /// Item.Pos: 0 - позиция без оплаты картой.
    /// </summary>
    internal enum PosType : short
    {
        Not = 0
    }

    /// <summary>
    /// Способ подтверждения номера плательщика (authType в BillingProtocol.GetPayerConfirmCode):
    /// повторный код звонком.
    /// </summary>
    internal enum PayerIdentConfirmMethod
    {
        Call = 1
    }
}
