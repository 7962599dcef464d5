/*
 * Contract every terminal driver fulfils. Init must succeed first: the VeriFone implementation
 * throws from its other operations while Address is still empty. Each operation then fills the
 * caller's list of result strings and returns whether the terminal approved it.
 */
using System;
using System.Collections.Generic;
using Terminal.Providers.Hardware.PosTerminal.VeriFone;

namespace Terminal.Providers.Hardware.PosTerminal
{
    public interface IPos
    {
        /// <summary>
        /// Raised with a transaction receipt id while a response is being read, so callers can
        /// learn the id before the operation finishes.
        /// </summary>
        event Action<string> OnTransReceiptGotten;
        string Address { get; }

        string GetSoftwareVersion();
        string GetBankName();
        bool Init(out string msg, string profile, int timeout, string logFolder);
        bool CloseDay(List<string> parametres, string profile, out string cause);
        string[] GetCopyCloseDay();
        
        bool GetOperationStatus(List<string> parametres, string transId, byte merchantId, string logPath = null);

        bool Pay(List<string> parametres, uint amount, string currency, string chequeId, string profile);

        bool ReversalPayment(List<string> parametres, string receipt, string transReceipt, string profile);
    }
}
