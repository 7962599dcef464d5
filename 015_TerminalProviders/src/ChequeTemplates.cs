/*
 * Response carrying cheque and encashment template arrays, a day-update number and QR code data,
 * on top of BaseResponce.
 */
using Terminal.Entities;

namespace Terminal.Providers
{
    public class ChequeTemplates : BaseResponce
    {
        public ChequeTemplate[] Templates { get; set; }

        public ChequeTemplate[] EncashmentTemplates { get; set; }

        public int DayUpdate { get; set; }

        public QrCodeData QrCode { get; set; }
    }
}
