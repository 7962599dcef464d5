using Terminal.Entities;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Типы позиций (коды Item.Types), по которым экран поиска отбирает и ведёт позиции: те же коды
    /// ItemType, которыми главное меню ведёт те же позиции (MainMenuScreen.OnSelectItem).
    /// </summary>
    internal static class TypeItemList
    {
        internal const short IsCoffeeCooker = (short)ItemType.Coffee;
        internal const short IsMonobank = (short)ItemType.Monobank;
        internal const short IsServiceForOtherServices = (short)ItemType.NotShown;
        internal const short IsGameItem = (short)ItemType.Cash;
        internal const short IsTalon = (short)ItemType.Voucher;
        internal const short IsEmittenceMilk = (short)ItemType.Gate;
        internal const short IsBorzhomi = (short)ItemType.Fiscal;
        internal const short IsAffirmation = (short)ItemType.TransfromGate;
    }
}
