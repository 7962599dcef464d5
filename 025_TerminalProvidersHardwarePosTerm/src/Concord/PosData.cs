/*
 * Plain mutable record of the fields of one terminal exchange: amounts and counters are int,
 * response and approval codes are long, and card, receipt and host data are strings. It holds no
 * logic, so every property keeps its type's default (null or zero) until a caller sets it.
 */
using System;

namespace Terminal.Providers.Hardware.PosTerminal.Concord
{
    internal class PosData
    {
        public string Action { get; set; }
        public int MessageType { get; set; }
        public long RspCode { get; set; }
        public string EcrNumber { get; set; }
        public string EcrReceiptNumber { get; set; }
        /// <summary>
        /// Amounts and counters use int, so values outside the Int32 range cannot be stored here.
        /// </summary>
        public int TransAmount { get; set; }
        public int TotalSettleAmount { get; set; }
        public int TotalSalesCount { get; set; }
        public int TransDiscount { get; set; }
        public int TotalTransactionsCount { get; set; }
        public int TotalRefundsCount { get; set; }
        public string PAN { get; set; }
        public string CardDateExpiring { get; set; }
        public string Track1 { get; set; }
        public string Track2 { get; set; }
        public string Track3 { get; set; }
        public string InvoiceNumber { get; set; }
        public long ApprovalCode { get; set; }
        public string Date { get; set; }
        public string IssuerName { get; set; }
        public string MerchantNumber { get; set; }
        public string ProcCode { get; set; }
        public string CardEntryMode { get; set; }
        public string ConditionCode { get; set; }
        public string CaptureRef { get; set; }
        public string RRN { get; set; }
        public string CardHolderName { get; set; }
        public string TerminalId { get; set; }
        public string HostData { get; set; }
        public string BankName { get; set; }
        public string Cheque { get; set; }
        public string Sign { get; set; }
    }
}
