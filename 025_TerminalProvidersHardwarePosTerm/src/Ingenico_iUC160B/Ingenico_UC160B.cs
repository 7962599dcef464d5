/*
 * Adapts a card payment terminal to the IPos interface, passing most operations to a
 * CommandWrapper created in the constructor. Receipts that the wrapper reports are relayed through
 * TransReceiptReceiver to OnTransReceiptGotten subscribers. Init runs first: it checks for a
 * native library file, stores the timeout and retries connecting to a fixed address. Pay retries
 * quick failures, and the other calls use profile as a merchant byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Terminal.Service.Loging;
using Terminal.Service.Settings;


namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_iUC160B
{
    public class Ingenico_UC160B : IPos
    {
        public event Action<string> OnTransReceiptGotten;
        public string Address { get; private set; }
        private CommandWrapper _commandWrapper;
        private int _timeout;

        public Ingenico_UC160B()
        {
            // The wrapper gets this callback at construction, so receipts raised during any later
            // call reach OnTransReceiptGotten.
            _commandWrapper = new CommandWrapper(TransReceiptReceiver);
        }

        private void TransReceiptReceiver(string transReceipt)
        {
            OnTransReceiptGotten?.Invoke(transReceipt);
        }

        public bool Init(out string msg, string profile, int timeout, string logFolder)
        {
            msg = "Не вдалось ініціювати NFC термінал";
            
            // When the library file is missing from the work directory, Init returns its own
            // message before any connection attempt.
            if(!File.Exists(ApplicationConfig.Instance.WorkDir + "/libcBPOSLib.so.1.4.19"))
            {
                msg = "Відсутня бібліотека";
                return false;    
            }
            
            _timeout = timeout;
            
            // Tries three times and sleeps 5 s after each failure, including the last, so an
            // unreachable terminal blocks for about 15 s plus connect time.
            for(byte i=0;i<3; i++)
            {
                if(_commandWrapper.Init("10.1.1.2", 2000, logFolder, 1))
                {
                    msg = "OK";
                    Address = "10.1.1.2";
                    return true;
                }
                Thread.Sleep(5000);
            }
            return false;
        }

        public bool CloseDay(List<string> parametres, string profile, out string cause)
        {
            // The log suffix has the form "_<year>_<month>.log" with an unpadded month.
            // Convert.ToByte throws if profile is not numeric.
            return _commandWrapper.CloseDay(parametres, "_"+ DateTime.Now.Year + "_" + DateTime.Now.Month +".log",60000,Convert.ToByte(profile), out cause);
        }

        public string GetBankName()
        {
            return "Аваль NFC";
        }

        public string[] GetCopyCloseDay()
        {
            // Always returns one copy, read for merchant 1.
            return new string[] { _commandWrapper.GetLastCopyClosedDay(1) };
        }

        public string GetBatch(byte merchantId, string log = null)
        {
            return _commandWrapper.GetBatch(merchantId, log);
        }

        public bool GetOperationStatus(List<string> parametres, string transId, byte merchantId, string logPath = null)
        {
            return _commandWrapper.CheckTransaction(parametres, transId, merchantId, logPath);
        }

        public string GetSoftwareVersion()
        {
            return "Аваль iUC160 B";
        }

        public bool Pay(List<string> parametres, uint amount, string currency, string chequeId, string profile)
        {
            bool status = false;
            // A profile that is not a number from 0 to 255 skips payment, logs a warning and
            // returns false.
            if (byte.TryParse(profile, out byte profileId))
            {
                Stopwatch timer = new Stopwatch();
                for (byte i = 0; i < 3; i++)
                {
                    timer.Start();
                    status = _commandWrapper.Pay(parametres, (int)amount, chequeId, profileId, 90000);
                    timer.Stop();
                    // Only quick failures are retried: an attempt that fails within 2 s is
                    // repeated after 1 s, up to three tries. A failure that takes longer is not
                    // repeated.
                    if (status || timer.ElapsedMilliseconds > 2000)
                    {
                        break;
                    }
                    timer.Reset();
                    Thread.Sleep(1000);
                }

            }
            else
                Logs.PosTerminal.Warning("Не валидный клише");
            return status;
        }

        public bool ReversalPayment(List<string> parametres, string receipt, string transReceipt, string profile)
        {
            // Unlike Pay, byte.Parse throws on an invalid profile instead of returning false.
            return _commandWrapper.Reversal(parametres, transReceipt, byte.Parse(profile), "_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log");
        }
    }
}
