/*
 * Holds one cheque's identifier paired with an amount to pay against it.
 */
namespace Terminal.Providers
{
    public class Cheque
    {
        public uint ChequeId { get; set; }

        public float Amount { get; set; }
    }
}
