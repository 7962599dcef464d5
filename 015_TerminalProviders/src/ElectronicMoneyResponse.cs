/*
 * Response returning the e-money payment id with message and description texts.
 */
namespace Terminal.Providers
{
    public class ElectronicMoneyResponse : BaseResponce
    {
        public int EMoneyPaymentId { get; set; }

        public string Message { get; set; }

        public string Description { get; set; }
    }
}
