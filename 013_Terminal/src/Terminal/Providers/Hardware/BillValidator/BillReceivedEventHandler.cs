
/*
 * Callback that hands each subscriber the message for a received bill.
 */
namespace Terminal.Providers.Hardware.BillValidator
{
    public delegate void BillReceivedEventHandler(BillReceivingMessage aBillReceivingMessage);
}
