/*
 * Error callback; the flag tells listeners whether the error is critical.
 */
namespace Terminal.Providers.Hardware.BillValidator
{
    public delegate void BillErrorsEventHandler(bool isCriticalError);
}
