namespace Terminal.Providers
{
    /// <summary>
    /// Чек и сумма для предварительной проверки корзины (PrePaymentRequest.ChequeIdsList)
    /// </summary>
    public class PrePaymentData
    {
        public string ChequeId { get; set; }
        public decimal Amount { get; set; }

        public PrePaymentData(string chequeId, decimal amount)
        {
            ChequeId = chequeId;
            Amount = amount;
        }
    }
}
