/*
 * Declares what each operator class supplies: numeric operator codes, a display name, dial strings
 * for internet, balance and number lookups, balance-reply parsing, and login defaults.
 */
namespace Terminal.Providers.Hardware.Modem
{
    public interface ICellOperator
    {
        int[] GetOperatorUIDs();

        string GetOperatorName();

        string GetInternetServiceNumber();
        float ParceBalance(string msg);

        string GetBalanceServiceNumber();

        string GetPhoneNumber();

        bool IsHaveBalance { get; }

        bool NeedAuth { get; }

        string DefaultLogin { get; }

        string DefaultPassword { get; }
    }
}
