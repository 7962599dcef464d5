/*
 * Repeating-message kinds with explicit values; WaitReceiveBillsThreadStop is zero, the default.
 */
namespace Terminal.Providers.Hardware.BillValidator
{
    public enum ValidatorRepeatingMessage
    {
        WaitReceiveBillsThreadStop = 0,
        StatusRequest = 2,
        PortWrite = 3,
        PortRead = 4
    }
}
