/*
 * Marks what a validator is doing: refreshing status or receiving bills.
 */
namespace Terminal.Providers.Hardware.BillValidator
{
    public enum ActionType
    {
        RefreshingStatus,
        ReceivingBills
    }
}
