/*
 * Whether money is a banknote or a coin; Banknote is the default.
 */
namespace Terminal.Providers.Hardware.BillValidator
{
    public enum CurrencyForm
    {
        Banknote,
        Coin
    }
}
