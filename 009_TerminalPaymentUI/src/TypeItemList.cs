using Terminal.Entities;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Типы позиций (коды Item.Types), по которым экран поиска отбирает и ведёт позиции. Где код
    /// уже есть в ItemType - тот же код; остальные - свои номера (с 201, вне номеров ItemType).
    /// </summary>
    internal static class TypeItemList
    {
        internal const short IsCoffeeCooker = (short)ItemType.Coffee;
        internal const short IsMonobank = (short)ItemType.Monobank;
        internal const short IsServiceForOtherServices = 201;
        internal const short IsGameItem = 202;
        internal const short IsTalon = 203;
        internal const short IsEmittenceMilk = 204;
        internal const short IsBorzhomi = 205;
        internal const short IsAffirmation = 206;
    }
}
