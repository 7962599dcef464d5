/*
 * Emulates the payment-terminal interface without hardware: most calls succeed after a fixed
 * delay. Pay approves only when a file named virtualPay appears in the working directory while it
 * waits; it then fills the result list with generated values and raises OnTransReceiptGotten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.PosTerminal.VirtualPos
{
    public class VirtualPos : IPos
    {
        public event Action<string> OnTransReceiptGotten;
        public string Address { get; private set; }

        public string GetSoftwareVersion()
        {
            return "Virtual POS emulator";
        }

        public string GetBankName()
        {
            return "Bank#1";
        }

        /// <summary>
        /// Takes five seconds, always succeeds, and reports a fixed device path as Address.
        /// </summary>
        public bool Init(out string msg, string profile, int timeout, string logFolder)
        {
            Thread.Sleep(5000);
            Address = "/dev/ttyACM0";
            msg = "ініційовано успішно";
            return true;
        }

        public bool CloseDay(List<string> parametres, string profile, out string cause)
        {
            cause = string.Empty;
            return true;
        }

        public string[] GetCopyCloseDay()
        {
            return new[] { "Копія закриття дня №1\nMCC: 1\nTerminal: 321\nAmount: 132141" };
        }

        public bool GetOperationStatus(List<string> parametres, string transId, byte merchantId, string logPath = null)
        {
            Thread.Sleep(5000);
            return true;
        }

        public bool Pay(List<string> parametres, uint amount, string currency, string chequeId, string profile)
        {
            #region + emulate +
            // Any leftover file is deleted first, so only a file created during this call counts.
            // The check runs every 3 s for 10 rounds, about 30 s in total, before returning false.
            const string path = "virtualPay";
            if (File.Exists(path)) File.Delete(path);
            for (byte j = 0; j < 10; j++)
            {
                Thread.Sleep(3000);
                if (File.Exists(path))
                {
                    File.Delete(path);
                    // The fixed seed makes every approved payment produce the same sequence of
                    // generated values within one runtime.
                    var random = new Random(120); //any number here
                    parametres.Add("amount^" + amount);
                    // The currency entry is always 980, whatever currency was passed; all entries
                    // use the key^value form.
                    parametres.Add("currency^" + 980);
                    var receipt = random.Next(100000, 999999999);
                    parametres.Add("receipt^" + receipt);
                    parametres.Add("trans_rcpt^" + random.Next(1, 999));
                    parametres.Add("rrn^" + random.Next(1, 999));
                    parametres.Add("date_time^" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                    parametres.Add("approval^" + random.Next(1000, 999999));
                    parametres.Add("merchant_id^" + random.Next(1, 10));
                    parametres.Add("terminal_id^" + random.Next(1, 999999));
                    parametres.Add("card_pan^5" + random.Next(4000, 5999) + "43514534" + random.Next(1000, 9999));
                    parametres.Add("print^USO v3.111.14\n  VeriFone EMV Kernel\n Райффайзен Банк Аваль\n         SHOP\n     ТОВ ПРИКЛАД\nм.Місто, вул. Прикладна\n     буд. 1\n  19.09.2019 09:00:02\n         ОПЛАТА\n       MASTERCARD\n4000 0000 0000 0002\nPKMMG/GOLD\nСУМА:          523.00ГРН\n         ПIН OK\nПiдпис держателя картки\n    не вимагається.\nКАСИР:..................\n1234567    Term:S0000001\n40005.5055          AV46\nЗвiт:219\n1310 Квитанцiя:001728\nКод транз.:926208002628\nКод авторизацiї:722676");
                    // The event carries the same receipt number that was added to parametres.
                    OnTransReceiptGotten?.Invoke(receipt.ToString());
                    return true;
                }
            }
            return false;
            #endregion
        }

        public bool ReversalPayment(List<string> parametres, string receipt, string transReceipt, string profile)
        {
            Thread.Sleep(5000);
            return true;
        }
    }
}
